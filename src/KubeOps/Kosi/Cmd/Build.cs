/*
 * Defines the "build" subcommand, which works on files in the current working directory. If
 * package.kosi exists, its syntax is checked with KosiGrammar and it is converted into
 * package.yaml, overwriting any existing one. Then package.yaml is passed to KosiLib.Build. The
 * handler returns 0 on success and 1 on a syntax error, a missing package.yaml, a build error or
 * any exception.
 */
using System.CommandLine;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;
public class Build
{
  /// <summary>
  /// Kept so that a KosiLib configured from it can be created each time the command runs.
  /// </summary>
  private Config _config { get; set; }
  private string _kubeopsroot { get; set; }
  public readonly string logChannel = "kosi";
  private ILogging Log = LoggingManager.Instance;

  public Build(Config config, string kubeopsroot)
  {
    _config = config;
    _kubeopsroot = kubeopsroot;
  }

  public Command Builder()
  {
    var builderCommand = new Command("build", "Builds your KOSI Package")
    {
      Handler = System.CommandLine.Invocation.CommandHandler.Create(() =>
        {
          try
          {
            var currentDirectory = System.IO.Directory.GetCurrentDirectory();
            var syntaxFilePath = Path.Combine(currentDirectory, "package.kosi");
            var packageFilePath = Path.Combine(currentDirectory, "package.yaml");

            if (File.Exists(syntaxFilePath))
            {
              var syntaxCode = File.ReadAllText(syntaxFilePath);
              List<string> errorMessages;
              var grammar = new KosiGrammar();

              // On failure, errorMessages is logged line by line and the handler returns 1 before
              // package.yaml is written or built.
              if (grammar.CheckSyntax(syntaxCode, out errorMessages))
              {
                // The value is the negation of ContainsNode, so it is true when the source has no
                // FILE_INCLUDES node. It is passed to ToYamlString together with an indent of 4.
                var hasIncludes = !grammar.ContainsNode(syntaxCode, "FILE_INCLUDES");
                var yaml = grammar.GetRoot(syntaxCode).ToYamlString(4, hasIncludes);
                File.WriteAllText(packageFilePath, yaml);
              }
              else
              {
                Log.Error(logChannel, "kosi syntax error");
                foreach (var message in errorMessages)
                {
                  Log.Error(logChannel, message);
                }
                return 1;
              }
            }

            // Without a package.kosi, an existing package.yaml is built as it is, so either file
            // alone is enough.
            if (File.Exists(packageFilePath))
            {
              // run kosi lib to build kosi package
              var workdir = Path.GetDirectoryName(packageFilePath);
              var kosiLib = Application.CreateKosiLib(_config);
              var result = kosiLib.Build(packageFilePath, workdir!);

              // Failure is detected only by the presence of an "error" element in the result.
              // Otherwise the "Info" element is logged as the success message.
              if (result.GetElement("error") != null)
              {
                Log.Error(logChannel, (string)result.GetElement("error")!);
                Log.Error(logChannel, "Package build failed.");
                return 1;
              }

              Log.Info(logChannel, (string)result.GetElement("Info")!);
            }
            else
            {
              Log.Error(logChannel, "package.yaml not found.");
              return 1;
            }
          }
          catch (Exception ex)
          {
            // Only the exception message is logged. The stack trace is not shown, and the exit
            // code is 1.
            Log.Error(logChannel, ex.Message);
            return 1;
          }

          return 0;
        }
      )
    };

    return builderCommand;
  }
}
