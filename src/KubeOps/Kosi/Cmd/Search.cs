/*
 * Builds the "search" subcommand, which lists the packages available on the hub given by the
 * required --hub option, optionally narrowed by the --ps filter. The filter is validated before
 * the library is created, so a rejected filter never reaches the hub.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Text.RegularExpressions;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Search
{
    public string _kubeopsroot { get; set; }
    private Config _config { get; set; }

    public readonly string logChannel = "kosi";
    public Search(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command SearchHandler()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new Command("search", "Shows you all the available packages on the softwarehub");
        command.Add(new Option<string>("--ps")
        {
            Name = "filter",
            Description = "filter for packages",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false,
        });
        command.Add(new Option<string>("--hub")
        {
            Name = "hub",
            Description = "shows all available packages on the specific repository",
            IsRequired = true,
        });

        command.Handler = CommandHandler.Create<string, string>((filter, hub) =>
        {
            try
            {
                // An omitted --ps arrives as null. Turning it into an empty string lets it pass
                // the check below, because the pattern also matches zero characters.
                if (filter == null)
                {
                    filter = string.Empty;
                }
            // Only ASCII letters, digits and spaces are allowed, in any count. For example, "nginx
            // 1" passes, while "nginx-1" fails with exit code 1.
            Regex ItemRegex = new Regex(@"^[a-zA-Z0-9 ]*$");
                
                             if (!ItemRegex.IsMatch(filter)) {

                            Log.Error(logChannel, $"search filter contains invalid special characters.");
                            return 1;                  
                 }
                IKosi kosiLib = Application.CreateKosiLib(_config);
                // Errors raised by the search are caught below and turned into exit code 1.
                kosiLib.Search(filter, hub);
            }
            catch (Exception ex)
            {
                Log.Error(logChannel,ex.Message);
                return 1;
            }
            return 0;
        });
        return command;
    }
}
