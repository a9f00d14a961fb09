/*
 * Defines the Irony grammar for kosi package source. Its root PACKAGE is a run of metadata
 * assignments, then optional files and containers blocks, then a required install block followed
 * by optional update and delete blocks, in that fixed order. Text from '#' to the end of a line is
 * skipped as a comment. Punctuation stays in the parse tree, and the child indices read by
 * KosiGrammarExtensions depend on the exact term order in each rule here. Reordering a rule
 * therefore changes what those readers find.
 */
using Irony.Parsing;

namespace KubeOps.Kosi.Cmd;

/// <summary>
/// The version here is read back by reflection in CheckSyntax, and it must equal the source's
/// languageversion value.
/// </summary>
[Language("kosi", "1.0.0", "Kosi grammar")]
public class KosiGrammar : Grammar
{
    public KosiGrammar()
        : base(true)
    {
        GrammarComments = "Kosi syntax helps to generate kosi package.yaml";

        var semiColon = ToTerm(";");
        var equal = ToTerm("=");
        var bracesStart = ToTerm("{");
        var bracesEnd = ToTerm("}");
        var bracketStart = ToTerm("[");
        var bracketEnd = ToTerm("]");
        var parenthesesStart = ToTerm("(");
        var parenthesesEnd = ToTerm(")");
        var comma = ToTerm(",");

        var quote = ToTerm("\"");

        // Double-quoted string with escape processing: Token.ValueString gives the unescaped text
        // and Token.Text gives the raw quoted source.
        var strLit = new StringLiteral(
            "STRING",
            "\"",
            StringOptions.AllowsAllEscapes | StringOptions.IsTemplate);

        var stringPlus = new NonTerminal("STRING_PLUS");
        stringPlus.Rule = strLit;
        // A string may be followed by ';', by ',' or by nothing, so parameter definitions in a
        // list can use either separator.
        stringPlus.Rule += semiColon | comma | Empty;

        // Matches a single character, so a package name such as my-pkg_2 becomes a list of
        // one-character tokens.
        var allowedChar = new RegexBasedTerminal("ALLOWED_CHAR", "[a-z]|[0-9]|[\\-]|[_]");
        var stringLowercase = new NonTerminal("STRING_LOWERCASE");
        stringLowercase.Rule = MakePlusRule(stringLowercase, allowedChar);

        var variable = new IdentifierTerminal("VARIABLE");

        var lineComment = new CommentTerminal("LINE_COMMENT", "#", "\n", "\r\n");
        NonGrammarTerminals.Add(lineComment);

        var metadata = new NonTerminal("METADATA");

        var languageVersion = new NonTerminal("LANGUAGEVERSION");
        languageVersion.Rule = ToTerm("languageversion") + equal + strLit + semiColon;

        var apiVersionRule = new NonTerminal("APIVERSION");
        apiVersionRule.Rule = ToTerm("apiversion") + equal + strLit + semiColon;

        var nameRule = new NonTerminal("NAME");
        // The name uses explicit quote terms around the character list instead of strLit, which
        // limits names to a-z, 0-9, '-' and '_'. The reader rebuilds the name from the token texts
        // at child index 3.
        nameRule.Rule = ToTerm("name") + equal + quote + stringLowercase + quote + semiColon;

        var descriptionRule = new NonTerminal("DESCRIPTION");
        descriptionRule.Rule = ToTerm("description") + equal + strLit + semiColon;

        var versionRule = new NonTerminal("VERSION");
        versionRule.Rule = ToTerm("version") + equal + strLit + semiColon;

        var docsRule = new NonTerminal("DOCS");
        docsRule.Rule = ToTerm("docs") + equal + strLit + semiColon;

        var logoRule = new NonTerminal("LOGO");
        logoRule.Rule = ToTerm("logo") + equal + strLit + semiColon;

        var metadataItem = new NonTerminal("METADATA_ITEM");
        metadataItem.Rule = apiVersionRule | nameRule | descriptionRule | versionRule | languageVersion | docsRule |
                            logoRule;

        var metadataList = new NonTerminal("METADATA_LIST");
        // Metadata items may come in any order and may repeat; nothing here requires
        // languageversion or limits each key to one use.
        metadataList.Rule = MakePlusRule(metadataList, metadataItem);

        metadata.Rule = metadataList;

        // Includes
        var fileVariable = new NonTerminal("FILE_DEFINITION");
        fileVariable.Rule = variable + equal + strLit + semiColon;

        var fileList = new NonTerminal("FILE_LIST");
        fileList.Rule = MakePlusRule(fileList, fileVariable);

        var fileIncludes = new NonTerminal("FILE_INCLUDES");
        fileIncludes.Rule = ToTerm("files") + equal + bracesStart + fileList + bracesEnd;

        var containerVariable = new NonTerminal("CONTAINER_DEFINITION");
        // A container is a three-string array, e.g. app = ["reg", "web", "1.0"];, and the reader
        // takes the strings by index as registry, image and tag.
        containerVariable.Rule = variable + equal + bracketStart + strLit + comma + strLit + comma + strLit + bracketEnd + semiColon;

        var containerList = new NonTerminal("CONTAINER_LIST");
        containerList.Rule = MakePlusRule(containerList, containerVariable);

        var containerIncludes = new NonTerminal("CONTAINER_INCLUDES");
        containerIncludes.Rule = ToTerm("containers") + equal + bracesStart + containerList + bracesEnd;
        // End Includes

        // Tasks
        var pluginName = new NonTerminal("PLUGIN_NAME");
        pluginName.Rule = variable;

        var parameterDefinition = new NonTerminal("PARAMETER_DEFINITION");
        parameterDefinition.Rule = variable + equal + stringPlus;

        var parameterList = new NonTerminal("PARAMETER_LIST");
        parameterList.Rule = MakePlusRule(parameterList, parameterDefinition);

        var parameter = new NonTerminal("PARAMETER");
        // Empty parentheses are accepted, so a task can have no parameters.
        parameter.Rule = parenthesesStart + (parameterList | Empty) + parenthesesEnd;

        var task = new NonTerminal("TASK");
        var tasks = new NonTerminal("TASKS");
        var taskStandard = new NonTerminal("TASK_STANDARD");
        taskStandard.Rule = pluginName + parameter + semiColon;

        var taskNested1 = new NonTerminal("TASK_NESTED_1");
        // A task with parameters, an optional identifier and a braced task block; the identifier
        // becomes an extra YAML key above the nested tasks.
        taskNested1.Rule = pluginName + parameter + ((variable | Empty) + tasks);
        
        var taskNested2 = new NonTerminal("TASK_NESTED_2");
        // A name followed directly by a braced task block, with no parentheses.
        taskNested2.Rule = pluginName + tasks;

        var taskList = new NonTerminal("TASK_LIST");
        taskList.Rule = MakePlusRule(taskList, task);

        // The grammar is recursive: a task list can hold nested tasks that contain further task
        // lists. That is why tasks is declared before its rule is set.
        tasks.Rule = bracesStart + taskList + bracesEnd;

        task.Rule = taskStandard | taskNested1 | taskNested2;

        // Operations
        var installOperation = new NonTerminal("INSTALL");
        installOperation.Rule = ToTerm("install") + tasks;

        var updateOperation = new NonTerminal("UPDATE");
        updateOperation.Rule = ToTerm("update") + tasks;

        var deleteOperation = new NonTerminal("DELETE");
        deleteOperation.Rule = ToTerm("delete") + tasks;

        var operationsRule = new NonTerminal("OPERATIONS");
        operationsRule.Rule = installOperation;
        operationsRule.Rule += updateOperation | Empty;
        operationsRule.Rule += deleteOperation | Empty;

        var package = new NonTerminal("PACKAGE");
        // PACKAGE is the start symbol, so a parse succeeds only when the whole input matches the
        // section order below.
        Root = package;
        package.Rule = metadata;
        package.Rule += fileIncludes | Empty;
        package.Rule += containerIncludes | Empty;
        package.Rule += operationsRule;
    }
}
