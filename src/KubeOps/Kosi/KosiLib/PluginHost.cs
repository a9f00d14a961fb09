using System.Reflection;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// Finds the plug-in of a task among the Plugin*.dll of the plug-in folder and hands it the sandbox.
/// </summary>
public class PluginHost : ISandbox
{
    public static PluginHost Sandbox { get; } = new();

    public ILogging GetLoggingManager() => LoggingManager.Instance;

    /// <summary>
    /// The plug-in of API version 1 whose name is Plugin + task (case-insensitive), or null.
    /// </summary>
    public static IPlugin? Find(string folder, string task)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }

        foreach (var file in Directory.GetFiles(folder, "Plugin*.dll"))
        {
            var infos = Assembly.LoadFrom(file).GetExportedTypes()
                .Where(type => typeof(IPluginInfo).IsAssignableFrom(type) && !type.IsAbstract);
            foreach (var type in infos)
            {
                var info = (IPluginInfo)Activator.CreateInstance(type)!;
                if (info.GetVersionInfo(new List<int>()).Contains(1)
                    && info.GetInstance(1) is IPlugin plugin
                    && string.Equals(plugin.GetName(), "Plugin" + task, StringComparison.OrdinalIgnoreCase))
                {
                    return plugin;
                }
            }
        }

        return null;
    }
}
