/*
 * Defines the "create" subcommand. Its handler builds a KosiLib from the shared Config and calls
 * Create on the directory the process is running in. It returns 1 after logging any exception's
 * message, and 0 otherwise.
 */
using System.CommandLine;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;
public class Create
{
  private Config _config { get; set; }
  public string _kubeopsroot { get; set; }
  public readonly string logChannel = "kosi";

  public Create(string kubeopsroot, Config config)
  {
    _config = config;
    _kubeopsroot = kubeopsroot;
  }

  public Command CreateHandler()
  {
    ILogging Log = LoggingManager.Instance;
    var create = new Command("create", "Creates a package.yaml and a template.yaml for you to manipulate")
    {
      Handler = System.CommandLine.Invocation.CommandHandler.Create(() =>
      {
        try
        {
          // run kosi lib to create package.yaml
          var kosiLib = Application.CreateKosiLib(_config);
          // The target is the working directory at invocation time, not the kubeopsroot this class
          // stores.
          kosiLib.Create(Directory.GetCurrentDirectory());
        }
        catch (Exception ex)
        {
          Log.Error(logChannel, ex.Message);
          return 1;
        }
        return 0;
      })
    };

    return create;
  }
}
