/*
 * Builds the "logout" subcommand, whose handler calls the library's Logout and logs the text
 * stored under the "logout" key of the result. Exit code 1 is returned if any step throws.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Logout
{
    public string _kubeopsroot { get; set; }
    private Config _config{ get; set; }

    public readonly string logChannel = "kosi";
    public Logout(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command LogoutHandler()
    {
        return new Command("logout", "Logout")
        {
            Handler = CommandHandler.Create(() =>
            {
                ILogging log = LoggingManager.Instance;
                try
                {
                    var result =  Application.CreateKosiLib(_config).Logout();
                    // If the "logout" element is not a string, the cast throws, and the catch
                    // below turns that into exit code 1.
                    log.Info(logChannel, (string)result.GetElement("logout"));
                }
                catch (Exception ex)
                {
                    log.Error(logChannel, ex.Message);
                    return 1;
                }
                return 0;
            })
        };
    }

}
