/*
 * Holds KOSI settings in fields that are set either all at once by ReadDefault or one at a time by
 * the setters. The constructor stores only kosiDir, so until one of these runs, every field except
 * kosiDir and the empty logging map is unset.
 */
namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// Settings of KOSI, read from KUBEOPSROOT/kosi/config.yaml or the defaults.
/// </summary>
public class Config
{
    private readonly string kosiDir;
    private string apiversion;
    private Uri hub;
    private string pluginPath;
    private string workspacePath;
    private bool housekeeping;
    private string loggingLevel;
    private IDictionary<string, int> logging = new Dictionary<string, int>();
    private bool isProxy;

    public Config(string kosiDir)
    {
        this.kosiDir = kosiDir;
    }

    /// <summary>
    /// Sets the values used when there is no config.yaml.
    /// </summary>
    public void ReadDefault()
    {
        apiversion = "kosi/v1";
        hub = new Uri("http://localhost:5080/");
        // The plug-in directory is a sibling of kosiDir: "/root/kubeops/kosi/" is trimmed to
        // "/root/kubeops/kosi", whose parent gives "/root/kubeops/plugins". Without the trim, the
        // trailing slash would make the parent kosiDir itself.
        pluginPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(kosiDir).TrimEnd('/'))!, "plugins");
        workspacePath = Path.Combine(kosiDir, "tmp");
        housekeeping = false;
        loggingLevel = "info";
        // Level numbers follow LoggingLevel, so 2 means Info.
        logging = new Dictionary<string, int> { { "kosi", 2 } };
        isProxy = false;
    }

    public void SetConfigApiversion(string value) => apiversion = value;

    public string GetConfigApiversion() => apiversion;

    public void SetHub(string value) => hub = new Uri(value);

    public Uri GetHub() => hub;

    public void SetPluginPath(string value) => pluginPath = value;

    public string GetPluginPath() => pluginPath;

    /// <summary>
    /// Neither directory getter checks that its path exists.
    /// </summary>
    public DirectoryInfo GetPlugins() => new(pluginPath);

    public void SetWorkspacePath(string value) => workspacePath = value;

    public DirectoryInfo GetWorkspace() => new(workspacePath);

    public void SetHousekeeping(bool value) => housekeeping = value;

    public bool GetHousekeeping() => housekeeping;

    public void SetLoggingLevel(string value) => loggingLevel = value;

    public string GetLoggingLevel() => loggingLevel;

    public void SetLogging(IDictionary<string, int> value) => logging = value;

    public IDictionary<string, int> GetLogging() => logging;

    public void SetIsProxy(bool value) => isProxy = value;

    public bool GetIsProxy() => isProxy;
}
