/*
 * Sets up and runs the kosi command-line tool. Main creates an Application, and Init then does
 * these steps in order: registers the logging channels, prepares the kosi and tmp directories
 * under the KUBEOPSROOT path, fills a Config from config.yaml or from defaults, and applies the
 * configured log level. It then registers each subcommand on a System.CommandLine root command and
 * invokes that command with the process arguments. Every command object gets the same Config
 * instance. CreateKosiLib turns that Config into a configured KosiLib whenever a command needs
 * one.
 */
using System.CommandLine;
using System.Collections.Generic;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Kosi.KosiLib.FileHandling;

namespace KubeOps.Kosi.Cmd;
public class Application
{
  /// <summary>
  /// The command classes use the same channel name, so their messages go to the channel and stdout
  /// observer that Init registers.
  /// </summary>
  public readonly string logChannel = "kosi";

  /// <summary>
  /// The value returned here becomes the process exit code; it is whatever the invoked subcommand's
  /// handler returned.
  /// </summary>
  private static int Main(string[] args)
  {
    var app = new Application();
    return app.Init(args);
  }

  /// <summary>
  /// KUBEOPSROOT is read from the environment again here rather than passed in, with the same
  /// /var/kubeops fallback when it is unset or empty. Every other setting comes from the Config, so
  /// callers must finish filling the Config before calling this.
  /// </summary>
  public static KosiLib.KosiLib CreateKosiLib(Config config)
  {
    var hub = config.GetHub().ToString();
    var housekeeping = config.GetHousekeeping();
    var proxy = config.GetIsProxy();
    var logging = config.GetLogging();
    var kubeopsroot = Environment.GetEnvironmentVariable("KUBEOPSROOT");

    var pluginPath = config.GetPluginPath();
    if (string.IsNullOrEmpty(kubeopsroot))
    {
      kubeopsroot = "/var/kubeops";
    }

    var kosiLib = new KosiLib.KosiLib();
    // SetConfig takes the root, hub, housekeeping, logging, plugin path and proxy values in this
    // order.
    kosiLib.SetConfig(kubeopsroot, hub, housekeeping, logging, pluginPath, proxy);

    return kosiLib;
  }

  /// <summary>
  /// The logging channels are registered first so that the debug messages written during directory
  /// and config setup have somewhere to go. Commands are registered only after the config and log
  /// level are in place, because each one captures the Config when it is built.
  /// </summary>
  public int Init(string[] args)
  {
    // Configure loggers
    var log = LoggingManager.Instance;
    log.AddChannel(logChannel);
    log.AddChannelObserver(logChannel, new DefaultObserverStdout());

    // The "default" channel also gets a stdout observer, so anything logged there is printed as
    // well.
    log.AddChannelObserver("default", new DefaultObserverStdout());

    // Load environment variables
    var kubeopsroot = Environment.GetEnvironmentVariable("KUBEOPSROOT");

    if (string.IsNullOrEmpty(kubeopsroot))
    {
      // Used when KUBEOPSROOT is unset or an empty string.
      kubeopsroot = Path.GetFullPath("/var/kubeops");
      log.Debug1(logChannel, "No $KUBEOPSROOT environment variable set, using " + kubeopsroot);
    }
    else
    {
      log.Debug1(logChannel, "Found $KUBEOPSROOT environment variable as " + kubeopsroot);
    }

    // Check kosi directory
    var kosiDir = new DirectoryInfo(Path.Combine(kubeopsroot, "kosi"));

    if (!kosiDir.Exists)
    {
      // DirectoryInfo.Create also creates any missing parent directories, so a fresh machine
      // without /var/kubeops works.
      kosiDir.Create();
    }

    // Check temp directory
    var tempdir = new DirectoryInfo(Path.Combine(kosiDir.FullName, "tmp"));

    if (tempdir.Exists)
    {
      // The tmp directory is deleted recursively and recreated on every run, so each invocation
      // starts with an empty workspace and nothing in it survives between runs.
      tempdir.Delete(true);
    }

    tempdir.Create();

    // load config
    var kosiConfig = new Config(kosiDir.FullName);
    var path = Path.Combine(kosiDir.FullName, "config.yaml");

    // check if file exists, otherwise read the default config
    if (File.Exists(path))
    {
      // The validated document is read by dotted key paths such as "spec.hub". Each value is cast
      // directly, so a key of the wrong type fails the cast.
      var file = FileValidator.Validate(File.OpenRead(path));

      // set apiversion
      kosiConfig.SetConfigApiversion((string)file.GetElement("apiversion")!);

      // set hub
      kosiConfig.SetHub((string)file.GetElement("spec.hub")!);

      // set plugin
      kosiConfig.SetPluginPath((string)file.GetElement("spec.plugins")!);

      // The fresh tmp directory becomes the workspace. This is set only when config.yaml exists.
      kosiConfig.SetWorkspacePath(tempdir.FullName);

      // set housekeeping
      kosiConfig.SetHousekeeping((bool)file.GetElement("spec.housekeeping")!);

      // set SpecLogging
      var level = (string)file.GetElement("spec.logging")!;
      kosiConfig.SetLoggingLevel(level);

      // set proxy
      kosiConfig.SetIsProxy((bool)file.GetElement("spec.proxy")!);

      var logging = new Dictionary<string, int>();

      // The match is case-sensitive, and unknown or missing values fall back to Error. For
      // example, "debug2" maps to Debug2, while "Info" or "verbose" map to Error.
      switch (level)
      {
        case "error": logging.Add(logChannel, (int)LoggingLevel.Error); break;
        case "warning": logging.Add(logChannel, (int)LoggingLevel.Warning); break;
        case "info": logging.Add(logChannel, (int)LoggingLevel.Info); break;
        case "debug1": logging.Add(logChannel, (int)LoggingLevel.Debug1); break;
        case "debug2": logging.Add(logChannel, (int)LoggingLevel.Debug2); break;
        case "debug3": logging.Add(logChannel, (int)LoggingLevel.Debug3); break;
        default: logging.Add(logChannel, (int)LoggingLevel.Error); break;
      }

      kosiConfig.SetLogging(logging);
    }
    else
    {
      log.Debug1(logChannel, "read default config ");
      // Used only when kosi/config.yaml does not exist. Everything the later lines read, including
      // the logging entry for the kosi channel, must then come from the defaults.
      kosiConfig.ReadDefault();
    }

    // The level is applied only now, so the debug messages written earlier in Init were emitted
    // before the configured level took effect.
    log.SetLogLevel(logChannel, (LoggingLevel)kosiConfig.GetLogging()[logChannel]);

    log.Debug1(logChannel, "config SpecHub: " + kosiConfig.GetHub().AbsoluteUri);
    log.Debug1(logChannel, "config SpecHousekeeping: " + kosiConfig.GetHousekeeping().ToString());
    log.Debug1(logChannel, "config SpecLogging: " + (LoggingLevel)kosiConfig.GetLogging()[logChannel]);
    log.Debug1(logChannel, "config SpecPlugins: " + kosiConfig.GetPlugins().FullName);
    log.Debug1(logChannel, "config SpecWorkspace: " + kosiConfig.GetWorkspace().FullName);
    log.Debug1(logChannel, "config SpecProxy: " + kosiConfig.GetIsProxy().ToString());

    // Built here only to report its version. Each command creates its own KosiLib when it runs.
    var kosiLib = CreateKosiLib(kosiConfig);

    log.Info(logChannel, "KOSI version: " + kosiLib.AppVersion);

    if (kosiConfig.GetHousekeeping())
    {
      log.Debug1(logChannel, "Pre cleanup workspaces started.");
      // Housekeeping is checked twice. The guard skips the call when housekeeping is off, and the
      // flag is also passed to PreCleanup, which works on the kosi directory under the root.
      WorkspaceCleanup.PreCleanup(Path.Combine(kubeopsroot, "kosi"), kosiConfig.GetHousekeeping());
      log.Debug1(logChannel, "Pre cleanup workspaces finished.");
    }

    var rootCommand = new RootCommand("Kosi is a software installer for kubernetes cluster")
    {
      Name = "kosi",
    };

    // login command register
    var login = new Login(kubeopsroot, kosiConfig).Handler();
    // Each command is built from the same kubeopsroot and Config, so any changes a command makes
    // to the Config are visible to the others.
    rootCommand.AddCommand(login);
    log.Debug3(logChannel, "add login command");

    // search command register
    var search = new Search(kubeopsroot, kosiConfig).SearchHandler();
    rootCommand.AddCommand(search);
    log.Debug3(logChannel, "add search command");

    // builder command register
    var builder = new Build(kosiConfig, kubeopsroot).Builder();
    rootCommand.AddCommand(builder);
    log.Debug3(logChannel, "add build command");

    // pusher command register
    var pusher = new Push(kosiConfig, kubeopsroot).Pusher();
    rootCommand.AddCommand(pusher);
    log.Debug3(logChannel, "add push command");

    // puller command register
    var puller = new Pull(kosiConfig, kubeopsroot).Puller();
    rootCommand.AddCommand(puller);
    log.Debug3(logChannel, "add pull command");

    // registerInstall
    var installer = new Install(kosiConfig, kubeopsroot).Installer();
    rootCommand.AddCommand(installer);
    log.Debug3(logChannel, "add install command");

    // registerUpdate
    var updater = new Update(kosiConfig, kubeopsroot).Updater();
    rootCommand.AddCommand(updater);
    log.Debug3(logChannel, "add update command");

    // deleteHandler
    var deleter = new Delete(kubeopsroot, kosiConfig).DeleteHandler();
    rootCommand.AddCommand(deleter);
    log.Debug3(logChannel, "add delete command");

    // listHandler
    var lister = new List(kosiConfig, kubeopsroot).Lister();
    rootCommand.AddCommand(lister);
    log.Debug3(logChannel, "add list command");

    // lintHandler
    var lintHandler = new Lint(kosiConfig, kubeopsroot).LintHandler();
    rootCommand.AddCommand(lintHandler);
    log.Debug3(logChannel, "add lint command");

    // versionHandler
    var versionHandler = new Version(kosiConfig, kubeopsroot).VersionPrinter();
    rootCommand.AddCommand(versionHandler);
    log.Debug3(logChannel, "add version command");

    // createHandler
    var createHandler = new Create(kubeopsroot, kosiConfig).CreateHandler();
    rootCommand.AddCommand(createHandler);
    log.Debug3(logChannel, "add create command");

    // logoutHandler
    var logoutHandler = new Logout(kubeopsroot, kosiConfig).LogoutHandler();
    rootCommand.AddCommand(logoutHandler);
    log.Debug3(logChannel, "add logout command");

    // removeHandler
    var removeHandler = new Remove(kubeopsroot, kosiConfig).RemoveHandler();
    rootCommand.AddCommand(removeHandler);
    log.Debug3(logChannel, "add remove command");

    // encryptHandler
    var encryptHandler = new Encrypt(kubeopsroot, kosiConfig).EncryptHandler();
    rootCommand.AddCommand(encryptHandler);
    log.Debug3(logChannel, "add encrypt command");

    // checkHandler
    var checkHandler = new Check(kubeopsroot, kosiConfig).CheckHandler();
    rootCommand.AddCommand(checkHandler);
    log.Debug3(logChannel, "add check command");

    // Invoke parses the arguments, runs the matching command's handler and returns its integer
    // result.
    return rootCommand.Invoke(args);
  }
}
