namespace KubeOps.Commons.Interface.Plugin.V1;

/// <summary>
/// Entry point of a plug-in assembly: the API versions it serves and its instance for one of them.
/// </summary>
public interface IPluginInfo
{
    object GetInstance(int version);

    IList<int> GetVersionInfo(IList<int> versionList);
}
