/*
 * Builds the "pull" subcommand, which downloads a named package from a hub without installing it.
 * The handler checks the registry options, then calls the library's Pull with the package, output
 * file name, registries, hub and a retag flag. If the result has an "error" element, that message
 * is logged and the exit code is 1. Otherwise the "Pulled" message is logged and 0 is returned.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Pull
{
    public readonly string logChannel = "kosi";

    private Config _config { get; set; }
    private string _kubeopsroot { get; set; }
    /// <summary>
    /// The logger is captured when the instance is constructed, not each time the command is built.
    /// </summary>
    private ILogging Log = LoggingManager.Instance;

    public Pull(Config config, string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Puller()
    {
        var command = new Command("pull", "Downloads an existing package from the hub without installing.");
        command.Add(new Option<string?>("-o")
        {
            Name = "filename",
            Description = "name for kosi package",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        });
        command.Add(new Option<string?>("-r")
        {
            Name = "registry",
            Description = "destination registry for retaging the Images.",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });   
        command.Add(new Option<string?>("-t")
        {
            Name = "targetRegistry",
            Description = "for airgap installation. Use the cluster´s internal adress for the registry, which is resolvable by nodes. (Can only be used with the -r Flag)",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });        
        command.Add(new Option<string>("--hub")
        {
            Name = "hub",
            Description = "pulls a kosi package from your repository",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true,
        });
        // Arity 0..1 lets the package be omitted, in which case null is passed on to Pull.
        command.Add(new Argument<string>("package")
        {
            Name = "package",
            Arity = new ArgumentArity(0, 1),
            Description = "packagename for downloading",
        });
        command.Handler = CommandHandler.Create
        <string?, string?, string?, string?, string?>((package,filename,registry,targetRegistry, hub) =>
        {
            try
            {
                
                // tag is passed to Pull and is true exactly when a non-empty registry is given.
                var tag = false;
                if(!string.IsNullOrEmpty(registry))
                {
                    tag = true;
                }
                else if(!string.IsNullOrEmpty(targetRegistry) && string.IsNullOrEmpty(registry))
                {
                    Log.Error(logChannel, "-t can only be used in combination with -r");
                    return 1;
                }
                var ret = Application.CreateKosiLib(_config).Pull(package, filename, registry,targetRegistry, hub, tag);
                // The presence of any non-null "error" element marks the pull as failed, whatever
                // its content.
                if (ret.GetElement("error") != null)
                {
                    Log.Error(logChannel, (string)ret.GetElement("error"));
                    Log.Error(logChannel, "Package or image pull failed.");
                    return 1;
                }
                Log.Info(logChannel, (string)ret.GetElement("Pulled"));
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
