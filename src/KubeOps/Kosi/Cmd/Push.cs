/*
 * Builds the "push" subcommand, which uploads package.tgz from the current working directory to
 * the hub named by the required --hub option. A missing file is raised as an exception so it takes
 * the same failure path as library errors: both messages are logged and the exit code is 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Security.Cryptography;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Push
{
    public readonly string logChannel = "kosi";

    private Config kosiConfig { get; set; }
    private string _kubeopsroot { get; set; }

    public Push(Config config, string kubeopsroot)
    {
        kosiConfig = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Pusher()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new Command("push", "Push package.tgz to your Hub.");
        command.Add(new Option<string>("--hub")
        {
            Name = "hub",
            Description = "push package to your repository",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true,
        });
        command.Handler = CommandHandler.Create<string>((hub) =>
        {
            try
            {
                string commandSpace;
                // The assignment inside the condition keeps the path for the Push call below.
                if (!File.Exists(commandSpace = Directory.GetCurrentDirectory() + @"/package.tgz"))
                    throw new Exception("package.tgz not found or exists.");

                //Call the push method in Kosi Library to push the package
                IKosi kosiLib = Application.CreateKosiLib(kosiConfig);
                kosiLib.Push(commandSpace, hub,null,false);
            }
            catch (Exception ex)
            {
                // The first message gives the specific cause and the second a fixed summary.
                Log.Error(logChannel, ex.Message);
                Log.Error(logChannel, "Package push failed.");
                return 1;
            }
            return 0;
        });
        return command;
    }
}
