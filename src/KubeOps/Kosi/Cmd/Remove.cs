/*
 * Builds the "remove" subcommand, which passes an optional package name and an optional hub to the
 * library's Remove. Any exception is logged and gives exit code 1; otherwise the result is 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Remove
{
    public string _kubeopsroot { get; set; }

    public readonly string logChannel = "kosi";

    private Config _config { get; set; }

    public Remove(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command RemoveHandler()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new Command("remove", "Gives you the possibility to remove packages from the hub, if you have write permissions.");
        command.Add(new Option<string>("--hub")
        {
            Name = "hub",
            Description = "hub of the specific package",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });

        // With arity 0..1 the package may be left out and then reaches Remove as null; hub is
        // likewise null when --hub is absent.
        command.Add(new Argument<string>("package")
        {
            Name = "package",
            Arity = new ArgumentArity(0, 1),
            Description = "packagename for removing",
        });

        // Parameters are bound by name, so the order hub, package here need not match the order in
        // which the option and argument were added.
        command.Handler = CommandHandler.Create<string, string>((hub, package) =>
        {
            try
            {
                IKosi kosiLib = Application.CreateKosiLib(_config);
                // The two empty strings and false are fixed values supplied for the remaining
                // parameters of Remove.
                kosiLib.Remove(package, "", "", hub, false);
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message);
                return 1;
            }
            return 0;
        });
        return command;
    }
}
