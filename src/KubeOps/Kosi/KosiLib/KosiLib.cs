/*
 * Carries out the KOSI commands against package files, the hub and local deployment records. A
 * package.yaml lists files under includes.files, images under includes.containers and task lists
 * under installation, update and delete. Lint and Build check and archive a package, and Push and
 * Pull move archives through HubClient. Install, Update and Delete all run Deploy, which renders
 * values into package.yaml, runs each task's plug-in and keeps a record under kosiDir/deployments.
 * SetConfig must run first, because kosiDir, hubUrl and pluginPath are unset until then.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib.FileHandling;

namespace KubeOps.Kosi.KosiLib;

public class KosiLib : IKosi
{
    private const string Channel = "kosi";
    /// <summary>
    /// Lint checks the tasks of all three sections, while Deploy runs only the section it is given.
    /// </summary>
    private static readonly string[] Sections = { "installation", "update", "delete" };
    /// <summary>
    /// Matches {{ values.a.b }} with optional spaces inside the braces; group 1 is the dotted path,
    /// here "a.b", which is looked up in the value tree.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{\s*values\.([\w.-]+)\s*\}\}");
    private readonly ILogging log = LoggingManager.Instance;
    private string kosiDir;
    private string hubUrl;
    private bool housekeeping;
    private string pluginPath;
    private bool proxy;

    public string AppVersion =>
        typeof(KosiLib).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

    /// <summary>
    /// A new client is created on each access, always with kosiDir/token, the same file that Logout
    /// deletes.
    /// </summary>
    private HubClient Hub => new(hubUrl, Path.Combine(kosiDir, "token"), proxy);

    public void SetConfig(string kubeopsRoot, string hub, bool housekeeping, IDictionary<string, int> logging, string pluginPath, bool proxy = false)
    {
        kosiDir = Path.Combine(kubeopsRoot, "kosi");
        hubUrl = hub;
        this.housekeeping = housekeeping;
        this.pluginPath = pluginPath;
        this.proxy = proxy;
        foreach (var (channel, level) in logging)
        {
            // Levels are LoggingLevel numbers, so {"kosi": 2} sets the kosi channel to Info;
            // SetLogLevel creates any channel that does not exist yet.
            log.SetLogLevel(channel, (LoggingLevel)level);
        }
    }

    public ITree Version()
    {
        return Entries(("version", "KOSI version: " + AppVersion), ("hub", "Hub: " + hubUrl), ("plugins", "Plugins: " + pluginPath));
    }

    public ITree Create(string directory)
    {
        // Any package.yaml or template.yaml already in the directory is overwritten.
        File.WriteAllText(Path.Combine(directory, "package.yaml"), SamplePackage);
        File.WriteAllText(Path.Combine(directory, "template.yaml"), SampleValues);
        var message = $"Created package.yaml and template.yaml in {directory}.";
        log.Info(Channel, message);
        return Entries(("create", message));
    }

    public ITree Lint(string packageFile)
    {
        var package = FileValidator.Validate(File.OpenRead(packageFile));
        var directory = Path.GetDirectoryName(Path.GetFullPath(packageFile))!;
        var faults = new List<string>();
        foreach (var key in new[] { "apiversion", "name", "version" })
        {
            // A key whose value is null or empty text counts as absent, so a bare "name:" line
            // fails.
            if (!package.Map.TryGetValue(key, out var value) || string.IsNullOrEmpty(value?.ToString()))
            {
                faults.Add($"Required key '{key}' is missing in {packageFile}.");
            }
        }

        // Included files are resolved against the directory of package.yaml, not the current
        // directory.
        foreach (var file in IncludedFiles(package).Where(file => !File.Exists(Path.Combine(directory, file))))
        {
            faults.Add($"Included file {file} not found.");
        }

        foreach (var section in Sections)
        {
            foreach (var (task, parameters) in Tasks(package, section))
            {
                var plugin = PluginHost.Find(pluginPath, task);
                if (plugin == null)
                {
                    faults.Add($"No plug-in found for task '{task}' in section {section}.");
                }
                else
                {
                    // Only a task with no plug-in becomes a fault here; a plug-in that is found
                    // runs its own Lint on the task's parameters.
                    plugin.Lint(PluginHost.Sandbox, parameters);
                }
            }
        }

        var result = new Tree();
        if (faults.Count == 0)
        {
            // The result holds either "successful" alone or fault1, fault2 and so on, numbered
            // from 1 in the order found; for example, an empty version and an absent file give
            // fault1 and fault2.
            result.Map["successful"] = "successful";
        }

        for (var i = 0; i < faults.Count; i++)
        {
            result.Map["fault" + (i + 1)] = faults[i];
        }

        return result;
    }

    public ITree Build(string packageFile, string workdir)
    {
        // The "error" key exists from the start with a null value, which stays null on success, so
        // callers must test its value rather than its presence.
        var result = Entries(("error", null));
        try
        {
            var lint = Lint(packageFile);
            if (!lint.Map.ContainsKey("successful"))
            {
                // Without "successful", every value is a fault message, so the messages are joined
                // one per line.
                result.Map["error"] = string.Join(Environment.NewLine, lint.Map.Values);
                return result;
            }

            var directory = Path.GetDirectoryName(Path.GetFullPath(packageFile))!;
            // The archive holds package.yaml under that name and each included file under its
            // relative path from includes.files.
            var entries = new Dictionary<string, byte[]> { ["package.yaml"] = File.ReadAllBytes(packageFile) };
            foreach (var file in IncludedFiles(FileValidator.Validate(File.OpenRead(packageFile))))
            {
                entries[file] = File.ReadAllBytes(Path.Combine(directory, file));
            }

            var archive = Path.Combine(workdir, "package.tgz");
            File.WriteAllBytes(archive, PackageArchive.Write(entries));
            result.Map["Info"] = $"Package {archive} built, sha256: {PackageArchive.Sha256(archive)}";
        }
        catch (Exception ex)
        {
            // Any failure, including unreadable YAML found by Lint, becomes the error text instead
            // of propagating.
            result.Map["error"] = ex.Message;
        }

        return result;
    }

    public ITree Encrypt(string[] files, string password)
    {
        foreach (var file in files)
        {
            // Each file gets a sibling with .enc appended, for example values.yaml.enc, and an
            // existing one is overwritten.
            File.WriteAllBytes(file + ".enc", Crypto.Encrypt(File.ReadAllBytes(file), password));
        }

        return Entries(("encrypt", "Encrypted: " + string.Join(", ", files.Select(file => file + ".enc"))));
    }

    public ITree Login(string username, string password)
    {
        Hub.Login(username, password);
        log.Info(Channel, "Login successful.");
        return Entries(("login", "Login successful."));
    }

    public ITree Logout()
    {
        var tokenFile = Path.Combine(kosiDir, "token");
        if (!File.Exists(tokenFile))
        {
            return Entries(("logout", "Nobody is logged in."));
        }

        File.Delete(tokenFile);
        return Entries(("logout", "Logout successful."));
    }

    public ITree List()
    {
        var hub = Hub;
        // Checked here so that being logged out produces a message instead of the AppException
        // that Send would throw.
        if (hub.Token == null)
        {
            log.Info(Channel, "Nobody is logged in. Please use kosi login first.");
            return Entries(("list", "Nobody is logged in."));
        }

        // Passing false drops the timestamp so the header and rows line up as a table padded to 20
        // and 30 columns.
        log.Info(Channel, $"{"HUB",-20} {"NAME",-30} VERSION", false);
        foreach (var package in hub.List().EnumerateArray())
        {
            log.Info(Channel, $"{package.GetProperty("hub"),-20} {package.GetProperty("name"),-30} {package.GetProperty("version")}", false);
        }

        return Entries(("list", "successful"));
    }

    public ITree Search(string filter, string hub)
    {
        // Search sends no token, so it works without a login; a null filter is sent as an empty
        // one.
        var packages = Hub.Search(hub, filter ?? string.Empty).EnumerateArray().ToList();
        if (packages.Count == 0)
        {
            log.Info(Channel, $"No packages found in hub {hub}.");
        }
        else
        {
            log.Info(Channel, $"{"NAME",-30} {"VERSION",-15} SHA256", false);
        }

        foreach (var package in packages)
        {
            log.Info(Channel, $"{package.GetProperty("name"),-30} {package.GetProperty("version"),-15} {package.GetProperty("sha256")}", false);
        }

        return Entries(("search", "successful"));
    }

    public ITree Push(string package, string hub, string? user, bool isPublic)
    {
        var bytes = File.ReadAllBytes(package);
        var entries = PackageArchive.Read(bytes);
        if (!entries.TryGetValue("package.yaml", out var yaml))
        {
            throw new AppException(1000, $"{package} holds no package.yaml.");
        }

        var tree = Tree.FromYaml(Encoding.UTF8.GetString(yaml));
        // Interpolation turns whatever type the YAML produced into text, so a plain version 2,
        // read as an int, becomes "2".
        var name = $"{tree.GetElement("name")}";
        var version = $"{tree.GetElement("version")}";
        // The archive bytes are uploaded unchanged; name and version only select the address.
        Hub.Push(hub, name, version, bytes);
        log.Info(Channel, $"Pushed {name}:{version} to hub {hub}.");
        return Entries(("push", "successful"));
    }

    public ITree Pull(string package, string filename, string registry, string targetRegistry, string hub, bool tag)
    {
        // As in Build, failures land in the "error" entry, which stays null on success.
        var result = Entries(("error", null));
        try
        {
            var (name, version) = NameVersion(package);
            var bytes = Hub.Pull(hub, name, version);
            if (tag)
            {
                bytes = Retag(bytes, registry, targetRegistry);
            }

            File.WriteAllBytes(filename, bytes);
            result.Map["Pulled"] = $"Pulled {package} from hub {hub} to {filename}.";
        }
        catch (Exception ex)
        {
            result.Map["error"] = ex.Message;
        }

        return result;
    }

    public ITree Remove(string package, string user, string password, string hub, bool isPublic)
    {
        var (name, version) = NameVersion(package);
        Hub.Remove(hub, name, version);
        log.Info(Channel, $"Removed {package} from hub {hub}.");
        return Entries(("remove", "successful"));
    }

    public ITree Install(string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName)
    {
        var done = Deploy("installation", package, registry, valueFiles, encryptedValueFiles, password, local, hub, deploymentName, namespaceName);
        return Entries(("install", "Installed " + done));
    }

    public ITree Update(string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName)
    {
        var done = Deploy("update", package, registry, valueFiles, encryptedValueFiles, password, local, hub, deploymentName, namespaceName);
        return Entries(("update", "Updated " + done));
    }

    public ITree Delete(string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName)
    {
        var done = Deploy("delete", package, registry, valueFiles, encryptedValueFiles, password, local, hub, deploymentName, namespaceName);
        return Entries(("delete", "Deleted " + done));
    }

    /// <summary>
    /// Unpacks the package, puts the values into its placeholders, runs the section's tasks and keeps the
    /// deployment's record; returns what was deployed.
    /// </summary>
    private string Deploy(string section, string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName)
    {
        var values = new Dictionary<string, object>();
        // Value files merge in order, plain ones before encrypted ones, and a later file replaces
        // a top-level key whole: {db: {host: a, port: 1}} followed by {db: {host: b}} leaves db as
        // {host: b}.
        foreach (var file in valueFiles ?? [])
        {
            Merge(values, File.ReadAllText(file));
        }

        foreach (var file in encryptedValueFiles ?? [])
        {
            // Every encrypted file is decrypted with the same password.
            Merge(values, Encoding.UTF8.GetString(Crypto.Decrypt(File.ReadAllBytes(file), password)));
        }

        byte[] archive;
        if (local)
        {
            // With local set, package is the path of an archive; otherwise it must be name:version
            // on the hub.
            archive = File.ReadAllBytes(package);
        }
        else
        {
            var (name, version) = NameVersion(package);
            archive = Hub.Pull(hub, name, version);
        }

        // Each run unpacks into its own directory, named by a GUID written without dashes.
        var workspace = Directory.CreateDirectory(Path.Combine(kosiDir, "tmp", Guid.NewGuid().ToString("N")));
        var previous = Directory.GetCurrentDirectory();
        try
        {
            PackageArchive.Unpack(archive, workspace.FullName);
            // Placeholders are replaced in the raw text before parsing, so each value lands as
            // YAML text and takes the type that text reads as; an absent value throws before any
            // task runs.
            var tree = Tree.FromYaml(Render(File.ReadAllText(Path.Combine(workspace.FullName, "package.yaml")), new Tree(values)));
            if (!string.IsNullOrEmpty(registry))
            {
                foreach (var container in Containers(tree))
                {
                    // Containers returns the maps inside tree, so this change reaches the tree
                    // itself and the record written below.
                    container["registry"] = registry;
                }
            }

            deploymentName = string.IsNullOrEmpty(deploymentName) ? $"{tree.GetElement("name")}" : deploymentName;
            namespaceName = string.IsNullOrEmpty(namespaceName) ? "default" : namespaceName;
            var record = Path.Combine(kosiDir, "deployments", namespaceName, deploymentName + ".yaml");
            // Update and delete need an earlier record, while installation writes over any record
            // with the same name and namespace.
            if (section != "installation" && !File.Exists(record))
            {
                throw new AppException(1000, $"Deployment {deploymentName} not found in namespace {namespaceName}.");
            }

            // The process-wide current directory is set to the workspace, so relative paths used
            // while tasks run resolve against the unpacked files.
            Directory.SetCurrentDirectory(workspace.FullName);
            foreach (var (task, parameters) in Tasks(tree, section))
            {
                var plugin = PluginHost.Find(pluginPath, task) ?? throw new AppException(1000, $"No plug-in found for task '{task}'.");
                plugin.Run(PluginHost.Sandbox, parameters);
            }

            // The record is deleted or rewritten only after every task has run without throwing,
            // so a failing task leaves the old record as it was.
            if (section == "delete")
            {
                File.Delete(record);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(record)!);
                File.WriteAllText(record, tree.ToYaml());
            }

            return $"{tree.GetElement("name")}:{tree.GetElement("version")} as deployment {deploymentName} in namespace {namespaceName}.";
        }
        finally
        {
            // The directory is restored even when a task throws; the workspace is kept unless
            // housekeeping is on.
            Directory.SetCurrentDirectory(previous);
            if (housekeeping)
            {
                workspace.Delete(true);
            }
        }
    }

    /// <summary>
    /// Copies every container image of the package to the registry and names targetRegistry (else registry) in its package.yaml.
    /// </summary>
    private byte[] Retag(byte[] archive, string registry, string targetRegistry)
    {
        var entries = PackageArchive.Read(archive);
        var tree = Tree.FromYaml(Encoding.UTF8.GetString(entries["package.yaml"]));
        foreach (var container in Containers(tree))
        {
            // For a container with registry R, image app and tag 1.0, and a registry argument Q,
            // the source is R/app:1.0 and the destination is Q/app:1.0.
            var image = $"{container["image"]}:{container["tag"]}";
            var source = $"{container["registry"]}/{image}";
            var destination = $"{registry}/{image}";
            var skopeo = Process.Start(new ProcessStartInfo("skopeo", ["copy", "docker://" + source, "docker://" + destination])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // Standard error is read asynchronously while standard output is drained, so neither
            // full pipe can stall skopeo before it exits.
            var error = skopeo.StandardError.ReadToEndAsync();
            skopeo.StandardOutput.ReadToEnd();
            skopeo.WaitForExit();
            if (skopeo.ExitCode != 0)
            {
                throw new AppException(1000, $"Copy of {source} to {destination} failed: {error.Result.Trim()}");
            }

            log.Info(Channel, $"Copied {source} to {destination}.");
            container["registry"] = string.IsNullOrEmpty(targetRegistry) ? registry : targetRegistry;
        }

        entries["package.yaml"] = Encoding.UTF8.GetBytes(tree.ToYaml());
        return PackageArchive.Write(entries);
    }

    private static string Render(string text, ITree values)
    {
        return Placeholder.Replace(text, match =>
        {
            object value;
            try
            {
                value = values.GetElement(match.Groups[1].Value);
            }
            catch (KeyNotFoundException)
            {
                throw new AppException(1000, $"No value for placeholder values.{match.Groups[1].Value}.");
            }

            // A bool becomes lowercase "true" or "false" instead of .NET's "True"; a null value
            // renders as nothing, which a plain YAML scalar reads back as null.
            return value is bool flag ? (flag ? "true" : "false") : value?.ToString() ?? string.Empty;
        });
    }

    private static void Merge(IDictionary<string, object> values, string yaml)
    {
        foreach (var (key, value) in Tree.FromYaml(yaml).Map)
        {
            values[key] = value;
        }
    }

    private static (string Name, string Version) NameVersion(string package)
    {
        // The last colon splits the text, so "a:b:1.0" gives name "a:b" and version "1.0"; null,
        // no colon, a leading colon or a trailing colon all throw.
        var index = package?.LastIndexOf(':') ?? -1;
        if (index <= 0 || index == package!.Length - 1)
        {
            throw new AppException(1000, $"Package '{package}' must be given as name:version.");
        }

        return (package[..index], package[(index + 1)..]);
    }

    private static IDictionary<string, object>? MapAt(ITree tree, string path)
    {
        try
        {
            // Returns null when the path is absent or its value is not a map, so callers treat
            // both cases as empty.
            return tree.GetElement(path) as IDictionary<string, object>;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    private static IEnumerable<string> IncludedFiles(ITree package) =>
        MapAt(package, "includes.files")?.Values.Select(file => $"{file}") ?? [];

    private static IEnumerable<IDictionary<string, object>> Containers(ITree package) =>
        MapAt(package, "includes.containers")?.Values.OfType<IDictionary<string, object>>() ?? [];

    private static IEnumerable<(string Task, ITree Parameters)> Tasks(ITree package, string section)
    {
        // A section's tasks value is a list of maps, where each key is a task name and its value
        // the parameters, so [{copy: {...}}, {run: null}] yields copy with its map and run with an
        // empty tree.
        var tasks = MapAt(package, section) is { } map && map.TryGetValue("tasks", out var list) ? list as IList<object> : null;
        foreach (var task in (tasks ?? []).OfType<IDictionary<string, object>>().SelectMany(item => item))
        {
            yield return (task.Key, new Tree(task.Value as IDictionary<string, object> ?? new Dictionary<string, object>()));
        }
    }

    private static Tree Entries(params (string Key, object? Value)[] entries)
    {
        var tree = new Tree();
        foreach (var (key, value) in entries)
        {
            // Null values are kept as entries, which Build and Pull rely on for "error".
            tree.Map[key] = value!;
        }

        return tree;
    }

    /// <summary>
    /// The description is a placeholder filled from template.yaml at deploy time, and the version
    /// is quoted so that it stays a string.
    /// </summary>
    private const string SamplePackage = """
        apiversion: "kosi/v1"
        name: "mypackage"
        description: "{{ values.description }}"
        version: "0.1.0"
        includes:
          files:
            values: "template.yaml"
        installation:
          tasks: []
        update:
          tasks: []
        delete:
          tasks: []

        """;

    private const string SampleValues = """
        # Values for the placeholders of package.yaml: kosi install -p package.tgz -f template.yaml
        description: "My first package"

        """;
}
