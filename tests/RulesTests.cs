/*
 * Checks the rules that the kosi library and CLI keep, using small inline inputs. YAML trees are
 * looked up by dotted paths, and only plain scalars are typed. FileValidator rejects text that is
 * not a YAML map. Logging honours a per-channel level. The grammar places containers under
 * includes, lint reports all faults at once, and plug-ins are matched to tasks by name. The
 * logging test shares the LoggingManager.Instance singleton, so it writes only to its own channel.
 */
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.Cmd;
using KubeOps.Kosi.KosiLib;
using KubeOps.Kosi.KosiLib.FileHandling;

namespace Kosi.Tests;

public class RulesTests
{
    [Fact]
    public void Tree_FollowsPathsAndThrowsOnAbsentKey()
    {
        // "spec.none" has no value, so it reads as null. "list" mixes a string and an int.
        var tree = Tree.FromYaml("spec:\n  hub: x\n  none:\nlist: [a, 1]\n");
        Assert.Equal("x", tree.GetElement("spec.hub"));
        Assert.Null(tree.GetElement("spec.none"));
        Assert.Equal(["a", 1], tree.GetList("list"));
        Assert.Equal(["spec", "list"], tree.GetAllKeys());
        // The exception message names the full dotted path. Stepping below a scalar, as in
        // "spec.hub.deeper", also throws instead of returning null.
        var missing = Assert.Throws<KeyNotFoundException>(() => tree.GetElement("spec.port"));
        Assert.Contains("spec.port", missing.Message);
        Assert.Throws<KeyNotFoundException>(() => tree.GetElement("spec.hub.deeper"));
    }

    [Fact]
    public void Tree_TypesPlainScalarsOnly()
    {
        // Plain true/False become bools and plain 5 an int, while quoted values stay strings. 1.5
        // is not typed as a number and comes back as the string "1.5".
        var tree = Tree.FromYaml("a: true\nb: 'true'\nc: 5\nd: \"5\"\ne: 1.5\nf: False\n");
        Assert.Equal(true, tree.GetElement("a"));
        Assert.Equal("true", tree.GetElement("b"));
        Assert.Equal(5, tree.GetElement("c"));
        Assert.Equal("5", tree.GetElement("d"));
        Assert.Equal("1.5", tree.GetElement("e"));
        Assert.Equal(false, tree.GetElement("f"));
    }

    [Fact]
    public void FileValidator_RefusesTextThatIsNoYamlMap()
    {
        Assert.Throws<AppException>(() => FileValidator.Validate(new MemoryStream("a: [1"u8.ToArray())));
        Assert.Throws<AppException>(() => FileValidator.Validate(new MemoryStream("- a\n- b\n"u8.ToArray())));
    }

    /// <summary>
    /// Collects every line the channel emits, so the test can count and inspect them.
    /// </summary>
    private sealed class Lines : List<string>, ILoggingObserver
    {
        public void Write(string line) => Add(line);
    }

    [Fact]
    public void Logging_WritesMessagesAtOrBelowTheChannelLevel()
    {
        var log = LoggingManager.Instance;
        var lines = new Lines();
        log.AddChannelObserver("rules-test", lines);
        // At the channel's starting level, Debug1 is dropped and Info is kept.
        log.Debug1("rules-test", "hidden at info");
        log.Info("rules-test", "shown");
        log.SetLogLevel("rules-test", LoggingLevel.Warning);
        log.Info("rules-test", "hidden at warning");
        // Error still passes at Warning. Per the asserts below, this call with false produces no
        // timestamp, unlike the Info line.
        log.Error("rules-test", "failed", false);
        Assert.Equal(2, lines.Count);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[Info\] shown$", lines[0]);
        Assert.Equal("[Error] failed", lines[1]);
    }

    [Fact]
    public void Grammar_ContainersWithoutFiles_GoUnderIncludes()
    {
        const string code = """
            languageversion = "1.0.0";
            apiversion = "kosi/v1";
            name = "demo";
            version = "1.0";
            containers = {
              web = ["registry.local", "library/web", "2.1"];
            }
            install {
              kosi(command = "pull", package = "a:1");
              kosi();
              kosi() { kosi(); }
            }
            """;
        var grammar = new KosiGrammar();
        Assert.True(grammar.CheckSyntax(code, out _));
        // The second argument is true only when the source has no FILE_INCLUDES node. That is what
        // puts the containers under "includes".
        var yaml = grammar.GetRoot(code).ToYamlString(4, !grammar.ContainsNode(code, "FILE_INCLUDES"));
        var tree = Tree.FromYaml(yaml);
        Assert.Equal(["apiversion", "name", "version", "includes", "installation"], tree.GetAllKeys());
        Assert.Equal("registry.local", tree.GetElement("includes.containers.web.registry"));
        // Three entries: the kosi() nested in the third task does not count as a fourth.
        Assert.Equal(3, tree.GetList("installation.tasks").Count);
        var task = (IDictionary<string, object>)tree.GetList("installation.tasks")[0];
        Assert.Equal("a:1", new Tree((IDictionary<string, object>)task["kosi"]).GetElement("package"));
    }

    [Fact]
    public void Lint_ReportsEveryFault()
    {
        var folder = Directory.CreateTempSubdirectory("kosi-lint").FullName;
        File.WriteAllText(Path.Combine(folder, "package.yaml"), """
            apiversion: kosi/v1
            version: 1.0.0
            includes:
              files:
                chart: chart.tgz
            installation:
              tasks:
                - helm:
                    command: install
            """);
        var kosiLib = new KosiLib();
        // The plugins folder does not exist, so no plug-in can match the helm task.
        kosiLib.SetConfig(folder, "http://localhost:5080/", false, new Dictionary<string, int>(), Path.Combine(folder, "plugins"));
        var faults = kosiLib.Lint(Path.Combine(folder, "package.yaml")).Map.Values.Cast<string>().ToList();
        // The folder is removed before the asserts run, so a failing assert leaves no temp folder
        // behind.
        Directory.Delete(folder, true);
        // Expected order: missing name, then the missing chart.tgz, then the unmatched task.
        Assert.Equal(3, faults.Count);
        Assert.Contains("Required key 'name'", faults[0]);
        Assert.Equal("Included file chart.tgz not found.", faults[1]);
        Assert.Equal("No plug-in found for task 'helm' in section installation.", faults[2]);
    }

    [Fact]
    public void Plugins_AreFoundByTaskName_AndATaskWithoutOneFails()
    {
        using var kosi = new KosiHome();
        kosi.InstallPlugin();
        var plugins = Path.Combine(kosi.Root, "plugins");
        // Matching ignores case, so "KOSI" finds PluginKosi. A missing plug-in directory yields
        // null rather than an exception.
        Assert.Equal("PluginKosi", PluginHost.Find(plugins, "KOSI")?.GetName());
        Assert.Null(PluginHost.Find(plugins, "helm"));
        Assert.Null(PluginHost.Find(Path.Combine(kosi.Root, "missing"), "kosi"));

        var package = Path.Combine(kosi.Work, "helm.tgz");
        File.WriteAllBytes(package, PackageArchive.Write(new Dictionary<string, byte[]>
        {
            ["package.yaml"] = "name: chart\nversion: 1\ninstallation:\n  tasks:\n    - helm: {command: install}\n"u8.ToArray(),
        }));
        // The only task is helm, and no plug-in matches it, so install exits with code 1.
        var (code, output) = kosi.Run("install", "-p", package);
        Assert.Equal(1, code);
        Assert.Contains("No plug-in found for task 'helm'.", output);
    }
}
