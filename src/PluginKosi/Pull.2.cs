using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Plugin.V1;

namespace PluginKosi;

internal class Pull
{
    private IKosi kosiLib;
    private string channel = KubeOps.Commons.Interface.Logging.ILogging.channelDefault;

    public Pull(IKosi kosiLib)
    {
        this.kosiLib = kosiLib;
    }

    public bool Run(ISandbox sandbox, ITree kosiTree)
    {
        string package;
        string destinationPath;
        string destinationRegistry;
        string targetRegistry;
        string userHub;
        var retag = false;

        sandbox.GetLoggingManager().Debug3(channel, "##################################", false);
        sandbox.GetLoggingManager().Debug3(channel, kosiTree.Map.ToString(), false);
        try
        {
            package = kosiTree.GetElement("package");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter package", false);
            return false;
        }

        try
        {
            destinationPath = kosiTree.GetElement("packageDestinationPath");
            if (string.IsNullOrEmpty(destinationPath) || Directory.Exists(destinationPath))
            {
                sandbox.GetLoggingManager().Error(channel, "The given path is a Directory. Please give a filename.", false);
            }
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter destinationPath", false);
            return false;
        }

        try
        {
            destinationRegistry = kosiTree.GetElement("destinationRegistry");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter destinationRegistry", false);
            return false;
        }

        try
        {
            targetRegistry = kosiTree.GetElement("targetRegistry");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter targetRegistry", false);
            return false;
        }

        try
        {
            userHub = kosiTree.GetElement("userHub");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter hub", false);
            return false;
        }

        try
        {
            retag = (bool)kosiTree.GetElement("retag");
        }
        catch (Exception)
        {
            retag = false;
        }

        try
        {
            var pullResult = kosiLib.Pull(
                package,
                destinationPath,
                destinationRegistry,
                targetRegistry,
                userHub,
                retag);

            sandbox.GetLoggingManager().Info(channel, (string)pullResult.GetElement("Pulled"), false);
        }
        catch (Exception e)
        {
            sandbox.GetLoggingManager().Error(channel, e.Message, false);
            return false;
        }

        return true;
    }
}
