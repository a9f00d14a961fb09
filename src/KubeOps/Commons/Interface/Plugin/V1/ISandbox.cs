using KubeOps.Commons.Interface.Logging;

namespace KubeOps.Commons.Interface.Plugin.V1;

/// <summary>
/// What the host hands a plug-in while it runs.
/// </summary>
public interface ISandbox
{
    ILogging GetLoggingManager();
}
