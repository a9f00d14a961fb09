using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Plugin.V1;

namespace PluginKosi;

public class Login
{
    private IKosi kosiLib;
    private string channel = KubeOps.Commons.Interface.Logging.ILogging.channelDefault;

    public Login(IKosi kosiLib)
    {
        this.kosiLib = kosiLib;
    }

    public void Run(ISandbox sandbox, ITree kosiTree)
    {
        try
        {
            string userVariable = kosiTree.GetElement("userVar");
            string passwordVariable = kosiTree.GetElement("passwordVar");

            kosiLib.Login(userVariable, passwordVariable);
        }
        catch (Exception e)
        {
            sandbox
                .GetLoggingManager()
                .Error(
                    channel,
                    $"Login failed. Please use a valid user/password variable for your values. Exception: {e.Message}",
                    false);
        }
    }
}
