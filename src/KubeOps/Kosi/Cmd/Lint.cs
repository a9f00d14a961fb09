/*
 * Builds the "lint" subcommand, which validates the package description in the current working
 * directory. The handler first looks for package.kosi. When that file is absent, it hands
 * package.yaml to the library's Lint call and walks the returned keys, failing on the first
 * element that is not "successful". When package.kosi exists, its text is checked against the Kosi
 * grammar and each collected error message is logged. The handler returns 0 on success and -1 on a
 * reported failure or a caught exception.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Lint
{
    public readonly string logChannel = "kosi";

    private Config _config { get; set; }
    private string _kubeopsroot { get; set; }

    public Lint(Config config, string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }


    public Command LintHandler()
    {
        ILogging Log = LoggingManager.Instance;

        // The library instance is created once, when the command is built, and is reused by every
        // invocation of the handler.
        IKosi kosiLib = Application.CreateKosiLib(_config);

        var command = new Command("lint", "lint your files for your .kosi package");
        command.Handler = CommandHandler.Create(() =>
        {
            try
            {
                string commandSpace = Directory.GetCurrentDirectory();
                commandSpace = commandSpace + @"/package.kosi";
                if (!File.Exists(commandSpace))
                {
                    //not existing old package
                    Log.Info(logChannel, "package.kosi not found or exists. Trying package.yaml instead.");
                    //calling new lint package.yaml
                    commandSpace = Directory.GetCurrentDirectory();
                    commandSpace = commandSpace + @"/package.yaml";
                    var lintResult = kosiLib.Lint(commandSpace);
                    try
                    {
                        // A null result logs nothing and the handler goes on to return 0.
                        // Exceptions thrown in the loop are caught just below and only logged at
                        // debug level, so they also end with 0.
                        if (lintResult != null)
                            foreach (var s in lintResult.GetAllKeys())
                            {
                                // The cast needs each element to be a string; any other type
                                // throws InvalidCastException, which the inner catch swallows.
                                if ((string)lintResult.GetElement(s) == "successful")
                                    Log.Info(logChannel, lintResult.GetElement(s));
                                else
                                {
                                    Log.Error(logChannel, lintResult.GetElement(s));
                                    // Returning here stops the loop at the first entry that is not
                                    // "successful", so later entries are never logged.
                                    return (-1);
                                }
                            }
                    }
                    catch
                    {
                        Log.Debug1(logChannel, "Unable to read lint result");
                    }
                }
                else if (File.Exists(commandSpace))
                {
                    string rawText = File.ReadAllText(commandSpace);
                    // When CheckSyntax returns false, errorMessages holds the problems it found,
                    // and each one is logged below.
                    if (KosiGrammarExtensions.CheckSyntax(
                            new KosiGrammar(), rawText,
                            out List<string> errorMessages))
                        Log.Info(logChannel, "Kosi syntax validation was successful.");
                    else
                    {
                        Log.Error(logChannel, "kosi syntax error");
                        foreach (var item in errorMessages)
                        {
                            Log.Error(logChannel, item);
                        }

                        return (-1);
                    }
                }
                else
                {
                    Log.Error(logChannel, "package.kosi or package.yaml not found.");
                    return (-1);
                }
            }
            catch (Exception ex)
            {
                // Failures such as an unreadable package.kosi end here with -1 rather than
                // propagating to the command line.
                Log.Error(logChannel, "Lint of package.kosi or package.yaml failed: " + ex.Message);
                return (-1);
            }

            return 0;
        });
        return command;
    }
}
