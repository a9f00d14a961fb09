/*
 * Builds the "list" subcommand, whose handler calls the library's List method and returns 1 if it
 * throws, otherwise 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class List
{
    public readonly string logChannel = "kosi";

    private Config _config { get; set; }
    private string _kubeopsroot { get; set; }

    public List(Config config, string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Lister()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new Command("list", "Lists packages from storage");
        // Created once at command build time and shared by every invocation of the handler.
        KosiLib.KosiLib kosiLib = Application.CreateKosiLib(_config);

        // The int returned from this lambda becomes the process exit code.
        command.Handler = CommandHandler.Create<bool>((pub) =>
        {
            try
            {
                //List the files if kosi is logged in
                kosiLib.List();
            }
            catch (Exception ex)
            {
                Log.Error(logChannel,"Error while executing kosi list: " + ex.Message);
                return 1;
            }
            return 0;
        });
        return command;
    }
}
