using KubeOps.Commons.Interface.Plugin;

namespace PluginKosi;

public class Info : KubeOps.Commons.Interface.Plugin.V1.IPluginInfo, IPluginInfo
{
    public object GetInstance(int version)
    {
        switch (version)
        {
            case 1:
                return new V1();
            default:
                throw new Exception(
                    "Plugin kosi APIVersion not supported: " + version
                );
        }
    }

    public IList<int> GetVersionInfo(IList<int> versionList)
    {
        versionList.Add(1);
        return versionList;
    }
}
