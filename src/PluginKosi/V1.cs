/*
 * Plugin entry point for package commands. Run logs its parameters and reads the hub. It resolves
 * the root directory from KUBEOPSROOT, falling back to /var/kubeops, and configures a new library
 * with it. It then dispatches on the "command" value to a handler class that shares that library.
 * For delete, install, update and pull, the handler's bool result is turned into a success or
 * failure log line. Login's result is not checked. Lint does nothing.
 */
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin;
using KubeOps.Commons.Interface.Plugin.V1;
using System.Reflection;

namespace PluginKosi;

public class V1 : IPlugin
{
    private ISandbox tmpSandbox;

    private readonly string channel = ILogging.channelDefault;

    public string GetName()    // The unique name of the plugin
    {
        return typeof(V1).Assembly.GetName().Name!;
    }

    public string GetVersion() // The version of the plugin
    {
        // Relies on the assembly carrying an informational version attribute; without it, reading
        // InformationalVersion throws.
        return typeof(V1).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
    }

    public void Lint(ISandbox sandbox, ITree parameter)
    {
    }

    [Obsolete]
    public void Run(ISandbox sandbox, ITree parameter)
    {
        sandbox.GetLoggingManager().Debug1(channel, $"run plugin {GetName()}, version {GetVersion()} with parameter: \n{parameter.Map}");
        sandbox.GetLoggingManager().Debug3(channel, parameter.Map.ToString());


        // Read outside any try, so a missing hub throws out of Run before any command is handled.
        string hub = parameter.GetElement("hub");
        sandbox.GetLoggingManager().Debug3(channel, hub);

        // These settings and the verbosity map are handed to SetConfig below.
        bool housekeeping = false;
        var verbosityLevels = new Dictionary<string, int>
        {
            { "kosi-install", (int)LoggingLevel.Debug2 }
        };

        // An empty variable is treated the same as an unset one and falls back to the default
        // root.
        var kubeOpsRoot = Environment.GetEnvironmentVariable("KUBEOPSROOT");
        if (string.IsNullOrEmpty(kubeOpsRoot))
        {
            kubeOpsRoot = "/var/kubeops";
            sandbox.GetLoggingManager().Debug1(channel, "No $KUBEOPSROOT environment variable set, using " + kubeOpsRoot);
        }
       

        Config config = new Config(kubeOpsRoot);
        IKosi kosiLib = new KosiLib();
        // Plugins are looked up under the root, for example /var/kubeops/plugins with the default
        // root.
        kosiLib.SetConfig(kubeOpsRoot, hub, housekeeping, verbosityLevels, Path.Combine(kubeOpsRoot, "plugins"));

        // Stays empty when the key cannot be read, so the switch falls to default and logs "Could
        // not find command " with nothing after it.
        var command = string.Empty;
        try
        {
            command = parameter.GetElement("command");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Unable to read the value of command key.");
        }
        switch (command)
        {
            // The login result is ignored, so no success or failure line is written for this
            // command.
            case "login":
                var login = new Login(kosiLib);
                login.Run(sandbox, parameter);
                break;
            case "delete":
                var delete = new Delete(kosiLib);
                if (delete.Run(sandbox, parameter) is true)
                {
                    sandbox.GetLoggingManager().Info(channel, "Package deleted successfully.");
                }    
                else
                {
                    sandbox.GetLoggingManager().Error(channel, "Package delete failed.");
                }
                break;
            case "install":
                var install = new Install(kosiLib);
                // Install is started through Execute, while the other handlers use Run.
                if (install.Execute(sandbox, parameter) is true)
                {
                    sandbox.GetLoggingManager().Info(channel, "Package installed successfully.");
                }    
                else
                {
                    sandbox.GetLoggingManager().Error(channel, "Package install failed.");
                }
                break;
            case "update":
                var update = new Update(kosiLib);
                if (update.Run(sandbox, parameter) is true)
                {
                    sandbox.GetLoggingManager().Info(channel, "Package updated successfully.");
                }
                else
                {
                    sandbox.GetLoggingManager().Error(channel, "Package update failed.");
                }
                break;
            case "pull":
                var pull = new Pull(kosiLib);
                if (pull.Run(sandbox, parameter) is true)
                {
                    sandbox.GetLoggingManager().Info(channel, "Package pulled successfully.");
                }
                else
                {
                    sandbox.GetLoggingManager().Error(channel, "Package pull failed.");
                }
                break;
            default:
                sandbox.GetLoggingManager().Error(channel, "Could not find command " + command);
                break;
        } 
    }
    /// <summary>
    /// Converts each element with ToString() into an array of equal length. Any exception, such as
    /// a null list or a null element, yields null instead of an array.
    /// </summary>
    public static string[]? DynamicListToStringArray(IList<object> list)
    {
        try
        {
            string[] array = new string[list.Count];
            var i = 0;
            foreach (var element in list)
            {
                array[i] = element.ToString();
                i++;
            }

            return array;
        }
        catch (Exception)
        {
            return null!;
        }
    }
}
