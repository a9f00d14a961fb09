/*
 * Runs kosi install, update and delete as processes with the shared hub server, on packages whose
 * tasks are kosi plug-in commands. Each test renders values into those commands and checks two
 * things: the output, where the plug-in names each command it cannot find, and the deployment
 * record kept under the root's kosi/deployments/<namespace>/<name>.yaml.
 */
namespace Kosi.Tests;

[Collection("hub")]
public class DeployTests(HubFixture hub)
{
    /// <summary>
    /// With $$$, only triple braces interpolate, so the name and hub URL are filled in here while
    /// {{ values.greeting }} stays literal for kosi to render. With greeting hello, the install
    /// command becomes install-hello.
    /// </summary>
    private string Package(string name) => $$$"""
        apiversion: kosi/v1
        name: {{{name}}}
        version: 1.0.0
        installation:
          tasks:
            - kosi:
                hub: "{{{hub.Url}}}"
                command: "install-{{ values.greeting }}"
        update:
          tasks:
            - kosi:
                hub: "{{{hub.Url}}}"
                command: "update-{{ values.greeting }}"
        delete:
          tasks:
            - kosi:
                hub: "{{{hub.Url}}}"
                command: "delete-{{ values.greeting }}"
        """;

    /// <summary>
    /// Each test gets a fresh home whose config points at the shared hub. It has the plug-in in the
    /// default plug-ins folder and a values.yaml with greeting hello.
    /// </summary>
    private KosiHome Home()
    {
        var kosi = new KosiHome();
        kosi.WriteConfig(hub.Url);
        kosi.InstallPlugin();
        kosi.Write("values.yaml", "greeting: hello\nname: web\n");
        return kosi;
    }

    private static string Record(KosiHome kosi, string space, string name) => Path.Combine(kosi.Root, "kosi", "deployments", space, name + ".yaml");

    [Fact]
    public void Install_RunsTheTasksWithTheValuesAndRecordsTheDeployment()
    {
        using var kosi = Home();
        var package = kosi.Build("web-app", Package("web-app"));
        // The plug-in reports the unknown install-hello, yet install exits 0, and the shop/web
        // record holds the rendered command.
        var (code, output) = kosi.Run("install", "-p", package, "-f", "values.yaml", "--dname", "web", "--namespace", "shop");
        Assert.True(code == 0, output);
        Assert.Contains("Could not find command install-hello", output);
        Assert.Contains("install-hello", File.ReadAllText(Record(kosi, "shop", "web")));

        // Without --dname and --namespace, the record lands at default/web-app.
        Assert.Equal(0, kosi.Run("install", "-p", package, "-f", "values.yaml").Code);
        Assert.True(File.Exists(Record(kosi, "default", "web-app")));

        (code, output) = kosi.Run("install", "-p", package);
        Assert.Equal(1, code);
        Assert.Contains("No value for placeholder values.greeting.", output);
    }

    [Fact]
    public void Install_WithEncryptedValues_AsksForThePassword()
    {
        using var kosi = Home();
        var package = kosi.Build("secret-app", Package("secret-app"));
        // encrypt writes values.yaml.enc, which install reads through --cf, prompting for the
        // password on the terminal RunWithPassword provides.
        Assert.Equal(0, kosi.RunWithPassword("pa55", "encrypt", "-f", "values.yaml").Code);
        var (code, output) = kosi.RunWithPassword("pa55", "install", "-p", package, "--cf", "values.yaml.enc");
        Assert.True(code == 0, output);
        Assert.Contains("Could not find command install-hello", output);

        (code, output) = kosi.RunWithPassword("wrong", "install", "-p", package, "--cf", "values.yaml.enc");
        Assert.Equal(1, code);
        Assert.Contains("Decryption failed: wrong password", output);
    }

    [Fact]
    public void Install_FromTheHub()
    {
        using var kosi = Home();
        var package = kosi.Build("hub-app", Package("hub-app"));
        Assert.Equal(0, kosi.Run("login", "-u", "bob", "-p", "secret").Code);
        // push runs in the package's folder and uploads it to the hub repository deploy. install
        // then fetches hub-app:1.0.0 from there.
        Assert.Equal(0, kosi.RunIn(Path.GetDirectoryName(package)!, null, "push", "--hub", "deploy").Code);
        var (code, output) = kosi.Run("install", "hub-app:1.0.0", "--hub", "deploy", "-f", "values.yaml");
        Assert.True(code == 0, output);
        Assert.True(File.Exists(Record(kosi, "default", "hub-app")));
    }

    [Fact]
    public void Update_RewritesTheRecordWithTheLastValues_AndNeedsTheDeployment()
    {
        using var kosi = Home();
        var package = kosi.Build("web-app", Package("web-app"));
        // later.yaml comes after values.yaml, so its greeting bye wins. The command renders as
        // update-bye, and the record is rewritten with install-bye.
        kosi.Write("later.yaml", "greeting: bye\n");
        Assert.Equal(0, kosi.Run("install", "-p", package, "-f", "values.yaml", "--dname", "web", "--namespace", "shop").Code);
        var output = kosi.Run("update", "-p", package, "-f", "values.yaml", "later.yaml", "--dname", "web", "--namespace", "shop").Output;
        Assert.Contains("Could not find command update-bye", output);
        Assert.Contains("install-bye", File.ReadAllText(Record(kosi, "shop", "web")));

        (var code, output) = kosi.Run("update", "-p", package, "-f", "values.yaml", "--dname", "other", "--namespace", "shop");
        Assert.Equal(1, code);
        Assert.Contains("Deployment other not found in namespace shop.", output);
        Assert.DoesNotContain("update-hello", output);
    }

    [Fact]
    public void Delete_RunsTheDeleteTasksAndRemovesTheRecord()
    {
        using var kosi = Home();
        var package = kosi.Build("web-app", Package("web-app"));
        Assert.Equal(0, kosi.Run("install", "-p", package, "-f", "values.yaml", "--dname", "web", "--namespace", "shop").Code);
        // The delete tasks run and the record is removed, so a second delete exits 1.
        var output = kosi.Run("delete", "-p", package, "-f", "values.yaml", "--dname", "web", "--namespace", "shop").Output;
        Assert.Contains("Could not find command delete-hello", output);
        Assert.False(File.Exists(Record(kosi, "shop", "web")));
        (var code, output) = kosi.Run("delete", "-p", package, "-f", "values.yaml", "--dname", "web", "--namespace", "shop");
        Assert.Equal(1, code);
        Assert.Contains("Deployment web not found", output);
    }

    [Fact]
    public void KosiTasks_RunPluginKosiCommands()
    {
        using var kosi = Home();
        // This login lets push put inner into the repository plugin. The logout afterwards means
        // outer's login task must log in again.
        Assert.Equal(0, kosi.Run("login", "-u", "bob", "-p", "secret").Code);
        var inner = kosi.Build("inner", """
            apiversion: kosi/v1
            name: inner
            version: 0.1.0
            includes:
              containers:
                web: {registry: docker.io, image: library/web, tag: "1"}
            update:
              tasks:
                - kosi: {hub: none, command: inner-update}
            """);
        Assert.Equal(0, kosi.RunIn(Path.GetDirectoryName(inner)!, null, "push", "--hub", "plugin").Code);
        Assert.Equal(0, kosi.Run("logout").Code);
        var pulled = Path.Combine(kosi.Work, "pulled.tgz");
        // task and nested put eight spaces after each newline. Once the raw string below loses its
        // twelve-space indent, hub, command and the nested keys then sit under "- kosi:" at column
        // four.
        var task = $"- kosi:\n        hub: \"{hub.Url}\"\n        command: ";
        var nested = "\n        sourcePath: packages/inner.tgz\n        sourceRegistry: registry.local:5000\n        local: true\n        deploymentName: nested\n        nameSpace: shop";
        // missing names a file that outer does not contain, so the tasks using it fail.
        var missing = nested.Replace("inner.tgz", "missing.tgz");
        Directory.CreateDirectory(Path.Combine(kosi.Work, "outer", "packages"));
        File.Copy(inner, Path.Combine(kosi.Work, "outer", "packages", "inner.tgz"));
        // {"{{ values.user }}"} emits a literal {{ values.user }}, since single braces are
        // interpolation holes here. kosi then renders it from login.yaml.
        var outer = kosi.Build("outer", $"""
            apiversion: kosi/v1
            name: outer
            version: 1.0.0
            includes:
              files:
                inner: packages/inner.tgz
            installation:
              tasks:
                {task}login
                    userVar: "{"{{ values.user }}"}"
                    passwordVar: "{"{{ values.password }}"}"
                {task}pull
                    package: "inner:0.1.0"
                    packageDestinationPath: {pulled}
                    destinationRegistry: ""
                    targetRegistry: ""
                    userHub: plugin
                {task}install{nested}
                {task}frobnicate
            update:
              tasks:
                {task}update{nested}
                {task}update{missing}
            delete:
              tasks:
                {task}delete{missing}
                {task}delete{nested}
            """);
        kosi.Write("login.yaml", "user: bob\npassword: secret\n");

        // Install does the following: it logs in and writes a token under the root, pulls inner's
        // exact bytes to pulled.tgz, records deployment nested in shop with the given source
        // registry, and reports frobnicate as unknown.
        var output = kosi.Run("install", "-p", outer, "-f", "login.yaml").Output;
        Assert.Contains("Login successful.", output);
        Assert.True(File.Exists(Path.Combine(kosi.Root, "kosi", "token")));
        Assert.Contains("Package pulled successfully.", output);
        Assert.Equal(File.ReadAllBytes(inner), File.ReadAllBytes(pulled));
        Assert.Contains("Package installed successfully.", output);
        Assert.Contains("registry: registry.local:5000", File.ReadAllText(Record(kosi, "shop", "nested")));
        Assert.Contains("Could not find command frobnicate", output);

        output = kosi.Run("update", "-p", outer, "-f", "login.yaml", "--dname", "outer").Output;
        Assert.Contains("Could not find command inner-update", output);
        Assert.Contains("Package updated successfully.", output);
        Assert.Contains("Package update failed.", output);

        // The missing package is listed first, yet nested is still deleted and its record removed,
        // so a failed task does not stop later ones.
        output = kosi.Run("delete", "-p", outer, "-f", "login.yaml", "--dname", "outer").Output;
        Assert.Contains("Package delete failed.", output);
        Assert.Contains("Package deleted successfully.", output);
        Assert.False(File.Exists(Record(kosi, "shop", "nested")));
    }
}
