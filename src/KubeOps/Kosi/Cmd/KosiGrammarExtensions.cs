/*
 * Works on parse trees of the kosi grammar. CheckSyntax validates source and its declared language
 * version; GetRoot and ContainsNode parse source again for callers. ToYamlString walks a tree and
 * turns metadata, includes and operation nodes into YAML lines of a package file. Each parsing
 * method builds a fresh Parser, so no parse state is shared between calls. The YAML writers read
 * children by fixed index and rely on punctuation tokens staying in the tree, for example '=' at
 * index 1 of every assignment. Task blocks recurse through TasksToYaml, which dispatches on the
 * three task forms and passes a growing indentation level down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Irony.Parsing;

namespace KubeOps.Kosi.Cmd;

public static class KosiGrammarExtensions
{
    /// <summary>
    /// Returns true only when parsing produced a root and its languageversion equals the grammar's
    /// LanguageAttribute version. Parser messages go into errors, with Irony's zero-based positions
    /// shifted to one-based.
    /// </summary>
    public static bool CheckSyntax(this KosiGrammar grammar, string sourceCode, out List<string> errors)
    {
        errors = new List<string>();
        var parser = new Parser(new LanguageData(grammar));
        var parseTree = parser.Parse(sourceCode);

        if (parseTree.Status == ParseTreeStatus.Error)
        {
            foreach (var m in parseTree.ParserMessages)
            {
                errors.Add(m + " at line " + (m.Location.Line + 1) + ", column " + (m.Location.Column + 1));
            }
        }

        var packageRoot = parseTree.Root;

        if (packageRoot != null)
        {
            var version = string.Empty;
            // Walks PACKAGE, then METADATA, then METADATA_LIST to reach the metadata items; each
            // item's first child names the key it holds. If languageversion appears more than
            // once, the last one wins.
            foreach (var parseTreeNode in packageRoot?.ChildNodes[0].ChildNodes[0].ChildNodes)
            {
                var first = parseTreeNode.ChildNodes.FirstOrDefault();

                if (first.Term.Name == "LANGUAGEVERSION")
                {
                    version = first.ChildNodes[2].Token.ValueString;
                }
            }

            var attribute = typeof(KosiGrammar).GetCustomAttribute<LanguageAttribute>(false);

            // A missing languageversion leaves version empty, so this comparison fails and a
            // version error is reported.
            if (attribute.Version != version)
            {
                errors.Add("KOSI Language version " + version + " not supportet! please use " + attribute.Version);
                return false;
            }
        }

        return packageRoot != null;
    }

    /// <summary>
    /// Parses the source from scratch and returns whatever root the parser produced; callers such
    /// as CheckSyntax treat a null root as a failed parse.
    /// </summary>
    public static ParseTreeNode GetRoot(this KosiGrammar grammar, string sourceCode)
    {
        var parser = new Parser(new LanguageData(grammar));
        var parseTree = parser.Parse(sourceCode);
        return parseTree.Root;
    }

    /// <summary>
    /// Only the root's direct children are examined, looking for one whose single child has the
    /// searched term name. For example, "METADATA_LIST" is found because METADATA holds only that
    /// list.
    /// </summary>
    public static bool ContainsNode(this KosiGrammar grammar, string sourceCode, string search)
    {
        var parser = new Parser(new LanguageData(grammar));
        var parseTree = parser.Parse(sourceCode);
        var rootNode = parseTree.Root;

        foreach (var child in rootNode.ChildNodes)
        {
            if (child.ChildNodes.Count == 1 && child.ChildNodes[0].Term.Name == search)
            {
                return true;
            }
        }

        return false;
    }
    
    // Method to display the parse tree
    public static void DisplayTree(ParseTreeNode node, int level)
    {
        for (var i = 0; i < level; i++)
            Console.Write("  "); // Indentation for tree structure

        Console.WriteLine(node); // Write the current node

        foreach (var child in node.ChildNodes) // Iterate over child nodes
        {
            DisplayTree(child, level + 1); // Recursive call for nested structure
        }
    }

    // Method to convert the parse tree to yaml
    public static string ToYamlString(this ParseTreeNode node, int level, bool addIncludes, bool debug = false)
    {
        var stringBuilder = new StringBuilder();

        // nodes to yaml --> remove the first line with includes, if package is splitted
        switch (node.ToString())
        {
            case "METADATA_ITEM":
                stringBuilder.AppendLine(MetadataItemToYaml(node));
                if (debug)
                {
                    Console.WriteLine(MetadataItemToYaml(node));
                }

                break;
            case "FILE_INCLUDES":
                stringBuilder.Append(FileIncludesToYaml(node));
                if (debug)
                {
                    Console.WriteLine(FileIncludesToYaml(node));
                }

                break;
            case "CONTAINER_INCLUDES":
                // addIncludes decides whether containers get their own "includes:" header. When
                // FILE_INCLUDES has already written one, passing false keeps a single includes key
                // with files and containers beneath it.
                stringBuilder.Append(ContainerIncludesToYaml(node,addIncludes));
                if (debug)
                {
                    Console.WriteLine(ContainerIncludesToYaml(node,addIncludes));
                }

                break;
            case "INSTALL":
                stringBuilder.Append(OperationToYaml(node, 0, "installation"));
                if (debug)
                {
                    Console.WriteLine(OperationToYaml(node, 0, "installation"));
                }

                break;
            case "UPDATE":
                stringBuilder.Append(OperationToYaml(node, 0, "update"));
                if (debug)
                {
                    Console.WriteLine(OperationToYaml(node, 0, "update"));
                }

                break;
            case "DELETE":
                stringBuilder.Append(OperationToYaml(node, 0, "delete"));
                if (debug)
                {
                    Console.WriteLine(OperationToYaml(node, 0, "delete"));
                }

                break;
        }

        foreach (var child in node.ChildNodes) // Iterate over child nodes
        {
            stringBuilder.Append(ToYamlString(child, level + 1, addIncludes,debug));
        }

        return stringBuilder.ToString();
    }

    private static string MetadataItemToYaml(ParseTreeNode node)
    {
        // The first child is the specific rule node (NAME, VERSION and so on), and its lower-cased
        // term name becomes the YAML key.
        var name = node.ChildNodes.First().ToString();
        var value = string.Empty;

        if (name == "NAME")
        {
            // NAME stores its value as one-character tokens under child 3, so their texts are
            // joined: name = "my-pkg"; yields name: "my-pkg".
            foreach (var prop in node.ChildNodes[0].ChildNodes[3].ChildNodes)
            {
                value += prop.Token.Text;
            }
        }
        else
        {
            value = node.ChildNodes[0].ChildNodes[2].Token.ValueString;
        }

        value = EscapeQuoted(value);
        var word = name.ToLower() + ": \"" + value + "\"";

        // languageversion is kept only as a YAML comment line, so it is not a key in the package
        // file.
        if (name == "LANGUAGEVERSION")
        {
            word = "# " + name.ToLower() + ": \"" + value + "\"";
        }

        return word;
    }

    private static string FileIncludesToYaml(ParseTreeNode node)
    {
        var word = $"includes:" + Environment.NewLine;
        word += Indent(1) + $"files:" + Environment.NewLine;

        // Child 3 is the FILE_LIST. Values use Token.Text, the raw source with its quotes and
        // escapes, so readme = "docs/a.md"; becomes four spaces followed by readme: "docs/a.md".
        foreach (var fileInclude in node.ChildNodes[3].ChildNodes)
        {
            var key = fileInclude.ChildNodes[0];
            var value = fileInclude.ChildNodes[2];
            word += Indent(2) + $"{key.Token.Text}: {value.Token.Text}" + Environment.NewLine;
        }

        return word;
    }

    public static string ContainerIncludesToYaml(ParseTreeNode node, bool addIncludes)
    {
        string word = string.Empty;

        if (addIncludes)
        {
            word = $"includes:" + Environment.NewLine;
        }
        
        word += Indent(1) + $"containers:" + Environment.NewLine;
        
        // Indices 3, 5 and 7 skip the '[' and comma tokens to reach the three strings. Each string
        // is unescaped by the parser and then re-escaped for a double-quoted YAML value.
        foreach (var containerInclude in node.ChildNodes[3].ChildNodes)
        {
            var key = containerInclude.ChildNodes[0];
            var registry = EscapeQuoted(containerInclude.ChildNodes[3].Token.ValueString);
            var image = EscapeQuoted(containerInclude.ChildNodes[5].Token.ValueString);
            var tag = EscapeQuoted(containerInclude.ChildNodes[7].Token.ValueString);

            word += Indent(2) + $"{key.Token.Text}:" + Environment.NewLine;
            word += Indent(3) + $"registry: \"{registry}\"" + Environment.NewLine;
            word += Indent(3) + $"image: \"{image}\"" + Environment.NewLine;
            word += Indent(3) + $"tag: \"{tag}\"" + Environment.NewLine;
        }

        return word;
    }

    // Operations to Yaml
    private static string OperationToYaml(ParseTreeNode node, int level, string operation)
    {
        var word = $"{operation}:" + Environment.NewLine;
        // Child 0 is the operation keyword and child 1 is the TASKS node.
        var tasks = node.ChildNodes[1];
        return word + TasksToYaml(tasks, level);
    }

    /// <summary>
    /// TASKS children are '{', TASK_LIST and '}'. Each list item is a TASK whose only child is one
    /// of the three forms. At level 0, tasks: sits at two spaces and task entries at four.
    /// </summary>
    private static string TasksToYaml(ParseTreeNode node, int level)
    {
        var word = Indent(level + 1) + $"tasks:" + Environment.NewLine;

        var taskList = node.ChildNodes[1];

        foreach (var item in taskList.ChildNodes)
        {
            var child = item.ChildNodes[0];

            switch (child.Term.Name)
            {
                case "TASK_STANDARD":
                    word += TaskStandardToYaml(child, level);
                    break;
                case "TASK_NESTED_1":
                    word += TaskNested1ToYaml(child, level);
                    break;
                case "TASK_NESTED_2":
                    word += TaskNested2ToYaml(child, level);
                    break;
            }
        }

        return word;
    }

    private static string TaskStandardToYaml(ParseTreeNode node, int level)
    {
        var word = string.Empty;

        var name = node.ChildNodes[0].ChildNodes[0].Token.ValueString;

        word += Indent(level + 2) + $"- {name}:" + Environment.NewLine;

        // Child 1 of the task is PARAMETER, and its child 1 holds the optional parameter list. The
        // two-level SelectMany must land on PARAMETER_DEFINITION nodes made of name, '=' and
        // STRING_PLUS, so ChildNodes[2].ChildNodes[0] is the string literal.
        var optionList = node.ChildNodes[1].ChildNodes[1];

        foreach (var item in optionList.ChildNodes.SelectMany(parameterList => parameterList.ChildNodes))
        {
            var key = item.ChildNodes[0].Token.ValueString;

            var value = item.ChildNodes[2].ChildNodes[0].Token.ValueString;

            // Example: kubectl(file = "deploy/app.yaml", mode = "apply"); at level 0 gives four
            // spaces and - kubectl:. It then writes file: "deploy/app.yaml", quoted because of
            // '/', and mode: apply, left bare, both at eight spaces. An empty value is written
            // bare as the key, a colon and nothing after.
            if (ContainSpecialCharacter(value))
            {
                value = "\"" + EscapeQuoted(value) + "\"";
            }

            word += Indent(level + 4) + $"{key}: {value}" + Environment.NewLine;
        }

        return word;
    }

    // Escapes a value for a double-quoted YAML scalar
    private static string EscapeQuoted(string value)
    {
        // Backslashes are doubled before quotes are escaped; in the other order, the backslash
        // added before each quote would be doubled too. Example: a"b\c becomes a\"b\\c.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static bool ContainSpecialCharacter(string value)
    {
        // Any of these characters makes the caller quote the value, since bare YAML treats several
        // of them as syntax. A value without them, such as 1.2.3, is written unquoted.
        string[] substrings = { "{", "}", "&", ":", "*", "#", "?", "|", "-", "<", ">", "=", "!", "%", "@", "/" };
        return substrings.Any(value.Contains);
    }

    private static string TaskNested1ToYaml(ParseTreeNode node, int level)
    {
        var word = string.Empty;

        var name = node.ChildNodes[0].ChildNodes[0].Token.ValueString;

        word += Indent(level + 2) + $"- {name}:" + Environment.NewLine;

        var optionList = node.ChildNodes[1].ChildNodes[1];

        foreach (var item in optionList.ChildNodes.SelectMany(parameterList => parameterList.ChildNodes))
        {
            var key = item.ChildNodes[0].Token.ValueString;

            var value = item.ChildNodes[2].ChildNodes[0].Token.ValueString;

            if (ContainSpecialCharacter(value))
            {
                value = "\"" + EscapeQuoted(value) + "\"";
            }

            word += Indent(level + 4) + $"{key}: {value}" + Environment.NewLine;
        }

        // 4 child elements --> key value present 
        if (node.ChildNodes.Count == 4 && node.ChildNodes[2].ChildNodes.Count != 0)
        {
            // Child 2 holds the optional identifier. When present, it is written as a key at the
            // parameters' column and tasks: goes one level deeper under it. At level 0 the key
            // sits at eight spaces, tasks: at ten and nested entries at twelve.
            var keyName = node.ChildNodes[2].ChildNodes[0].Token.ValueString;
            word += Indent(level + 4) + $"{keyName}: " + Environment.NewLine;
            word += TasksToYaml(node.ChildNodes[3], level + 4);
        }
        else
        // only services element present
        {
            // Without an identifier, level+3 puts tasks: at the parameters' column, eight spaces
            // for level 0, with nested entries at ten.
            word += TasksToYaml(node.ChildNodes[3], level + 3);
        }

        return word;
    }

    private static string TaskNested2ToYaml(ParseTreeNode node, int level)
    {
        var word = string.Empty;
        
        var name = node.ChildNodes[0].ChildNodes[0].Token.ValueString;

        // Unlike the other forms, this writes no '- ' list marker; the name sits at level+4 and
        // its tasks: one level deeper.
        word += Indent(level + 4) + $"{name}:" + Environment.NewLine;
        
        word += TasksToYaml(node.ChildNodes[1], level + 4);
        
        return word;
    }

    /// <summary>
    /// Two spaces per level by default, so Indent(3) is six spaces.
    /// </summary>
    private static string Indent(int level, int spaces = 2)
    {
        return new string(' ', level * spaces);
    }
}
