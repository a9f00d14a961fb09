/*
 * Gives each test its own temporary KUBEOPSROOT and working folder, writes config, plug-in and
 * package files into them, and runs the built kosi.dll as a child process, returning its exit code
 * and output. HubFixture starts one hub server on a free loopback port and waits until it answers.
 * The hub collection shares it among its test classes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Kosi.Tests;

/// <summary>
/// A KUBEOPSROOT and a working folder of their own; kosi runs in them as a process.
/// </summary>
public sealed class KosiHome : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("kosi-root").FullName;

    public string Work { get; } = Directory.CreateTempSubdirectory("kosi-work").FullName;

    /// <summary>
    /// These are set after KUBEOPSROOT, so they can override it.
    /// </summary>
    public Dictionary<string, string> Environment { get; } = new();

    public static string RepoRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up to the first parent folder holding kosi.sln, so tests must run below that
            // folder.
            while (!File.Exists(Path.Combine(directory.FullName, "kosi.sln")))
            {
                directory = directory.Parent!;
            }

            return directory.FullName;
        }
    }

    public (int Code, string Output) Run(params string[] args) => RunIn(Work, null, args);

    /// <summary>
    /// Runs kosi on a terminal (script) and types the password at its prompt.
    /// </summary>
    public (int Code, string Output) RunWithPassword(string password, params string[] args) => RunIn(Work, password, args);

    public (int Code, string Output) RunIn(string folder, string? password, params string[] args)
    {
        string[] command = ["dotnet", Path.Combine(AppContext.BaseDirectory, "kosi.dll"), .. args];
        var start = password == null
            ? new ProcessStartInfo(command[0], command[1..])
            : new ProcessStartInfo("script", ["-qec", string.Join(' ', command.Select(a => "'" + a.Replace("'", "'\\''") + "'")), "/dev/null"]);
        start.WorkingDirectory = folder;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.Environment["KUBEOPSROOT"] = Root;
        foreach (var (name, value) in Environment)
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        // A carriage return acts as Enter after the password. Closing stdin gives end of input.
        process.StandardInput.Write(password + "\r");
        process.StandardInput.Close();
        // stderr is read in the background while stdout is read to the end, so neither pipe fills
        // and blocks the process. The result puts all of stdout before stderr.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void WriteConfig(string hub, string? plugins = null, bool housekeeping = false, string logging = "info", bool proxy = false)
    {
        // Write keeps this absolute path. The plug-ins folder defaults to the root's plugins
        // folder, where InstallPlugin puts PluginKosi.dll.
        Write(Path.Combine(Root, "kosi", "config.yaml"), $"""
            apiversion: "kosi/v1"
            spec:
              hub: "{hub}"
              plugins: "{plugins ?? Path.Combine(Root, "plugins")}"
              housekeeping: {(housekeeping ? "true" : "false")}
              logging: "{logging}"
              proxy: {(proxy ? "true" : "false")}
            """);
    }

    public void InstallPlugin()
    {
        Directory.CreateDirectory(Path.Combine(Root, "plugins"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "PluginKosi.dll"), Path.Combine(Root, "plugins", "PluginKosi.dll"), true);
    }

    /// <summary>
    /// Writes a file under the working folder (or at an absolute path) and returns its path.
    /// </summary>
    public string Write(string file, string text)
    {
        var path = Path.Combine(Work, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Writes package.yaml and its files into a folder of the working folder, runs kosi build there and returns package.tgz.
    /// </summary>
    public string Build(string folder, string packageYaml, params (string Name, string Text)[] files)
    {
        Write(Path.Combine(folder, "package.yaml"), packageYaml);
        foreach (var (name, text) in files)
        {
            Write(Path.Combine(folder, name), text);
        }

        var (code, output) = RunIn(Path.Combine(Work, folder), null, "build");
        Assert.True(code == 0, output);
        return Path.Combine(Work, folder, "package.tgz");
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped so the hub can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
        Directory.Delete(Work, true);
    }
}

/// <summary>
/// The hub stub on a free loopback port, with the one user bob:secret.
/// </summary>
public sealed class HubFixture : IDisposable
{
    private readonly Process process;

    public string Url { get; } = $"http://127.0.0.1:{KosiHome.FreePort()}";

    public HubFixture()
    {
        // Takes the most recently written hub.dll under the hub project's bin folder, whatever
        // configuration built it.
        var hub = Directory.GetFiles(Path.Combine(KosiHome.RepoRoot, "stubs", "hub", "bin"), "hub.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        process = Process.Start("dotnet", [hub, "--urls", Url, "--user", "bob:secret", "--Logging:LogLevel:Default", "Warning"]);
        using var http = new HttpClient();
        // Polls the package list, which needs no login, up to 100 times with 200 ms pauses (about
        // 20 seconds) before giving up.
        for (var i = 0; !Ready(http); i++)
        {
            if (i == 100)
            {
                throw new TimeoutException("The hub stub did not start.");
            }

            Thread.Sleep(200);
        }
    }

    private bool Ready(HttpClient http)
    {
        try
        {
            return http.GetAsync(Url + "/api/hubs/any/packages").Result.IsSuccessStatusCode;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}

/// <summary>
/// xUnit creates one HubFixture for all classes in this collection and disposes it after them.
/// Tests in one collection do not run in parallel.
/// </summary>
[CollectionDefinition("hub")]
public class HubCollection : ICollectionFixture<HubFixture>
{
}
