/*
 * Builds the "version" subcommand, whose handler asks the library for its version tree and logs
 * every value except "successful".
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;

using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Version
{
    public Config _config { get; set; }
    public string _kubeopsroot { get; set; }

    public readonly string logChannel = "kosi";


    public Version(Config config, string kubeopsroot)
    {
        this._config = config;
        this._kubeopsroot = kubeopsroot;
    }


    public Command VersionPrinter()
    {
        // Created once when the command is built, so the handler reuses this instance rather than
        // creating one per run.
        KosiLib.KosiLib sinalib = Application.CreateKosiLib(_config);
        var command = new Command("version", "Basic infos about KOSI");
        command.Handler = CommandHandler.Create(new Action(() =>
        {
            ILogging Log = LoggingManager.Instance;
            var tree = sinalib.Version();
            try
            {
                // Each value is cast to string; if a read or cast fails, the loop stops and only a
                // debug message is logged.
                foreach (string s in tree.GetAllKeys())
                {
                    string line = (string)tree.GetElement(s);
                    if (line != "successful")
                    {
                        Log.Info(logChannel, line, false);
                    }
                }
            }
            catch
            {
                Log.Debug1(logChannel, "Unable to read the output of SinaLib.Version", false);
            }
        }));
        return command;
    }
}
