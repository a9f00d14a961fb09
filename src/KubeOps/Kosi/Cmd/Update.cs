/*
 * Builds the "update" subcommand. It declares options for value files, encrypted value files, a
 * local package path, a hub, a deployment name and a namespace, plus an optional package-name
 * argument, and binds them to one handler. The handler validates these inputs and picks either the
 * local .tgz or the named package. It reads a password from the console when encrypted files are
 * given, then passes everything to the library's Update call and logs the "update" element of the
 * result. Validation failures are thrown as exceptions, caught at the end of the handler and
 * turned into exit code 1; success returns 0.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;

using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

/// <summary>
/// Holds the configuration used to create the library when the handler runs; callers get the
/// command itself from Updater.
/// </summary>
public class Update
{
    /// <summary>
    /// Passed to Application.CreateKosiLib inside the handler on each invocation.
    /// </summary>
    private Config _config { get; set; }
    private string _kubeopsroot { get; set; }

    /// <summary>
    /// Channel name under which the handler writes all of its log messages.
    /// </summary>
    public readonly string logChannel = "kosi";


    public Update(Config config, string kubeopsroot)
    {
        this._config = config;
        this._kubeopsroot = kubeopsroot;
    }


    /// <summary>
    /// Creates a new Command on every call; the handler's parameters are bound to options by name,
    /// which is why each option sets Name to match a lambda parameter.
    /// </summary>
    public Command Updater()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new Command("update", "Updates a .tgz file and if it is required, download it");

        // Accepts several files per token; when -f is absent fileNames arrives as null, which the
        // handler checks before iterating.
        command.Add(new Option<string[]>("-f", "YAML File")
        {
          Name = "fileNames",
          AllowMultipleArgumentsPerToken = true,
          IsRequired = false,
        });

        command.Add(new Option<string[]>("--cf", "encrypted YAML File")
        {
            Name = "encryptedFileNames",
            AllowMultipleArgumentsPerToken = true,
            IsRequired = false,
        });

        command.Add(new Option<string>("-p", "local file")
        {
            Name = "localPackage",
            Description = "if a local .tgz file is already present, update it directly",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false,
        });

        command.Add(new Option<string>("--hub", "updates a kosi package from your repository")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
        });

        // The only option marked required, so the parser rejects a run without --dname before the
        // handler is reached.
        command.Add(new Option<string>("--dname", "set deployment name for update")
        {
            Name = "deploymentname",
            IsRequired = true
        });

        command.Add(new Option<string>("--namespace", "set kubernetes namespace for update")
        {
            Name = "namespacename"
        });
        // Arity 0..1 makes the package name optional so a run with only -p still parses; the
        // handler then requires one of the two.
        command.Add(new Argument<string>("packagename")
        {
            Name = "packagename",
            Description = "packagename for downloading",
            Arity = new ArgumentArity(0, 1)
        });

        // The Func type arguments must follow the lambda's parameter order; the trailing int is
        // the command's exit code.
        command.Handler = CommandHandler.Create(new Func<string, string[], string[], string, string, string, string, int>(
            (packagename, fileNames, encryptedFileNames, localPackage, hub, deploymentname, namespacename) =>
            {
                try
                {
                    // When neither a package name nor a local path is given, a usage text is
                    // printed and 1 is returned without throwing.
                    if (packagename == null && localPackage == null)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Required argument missing for command: update");
                        Console.ForegroundColor = ConsoleColor.White;
                        Console.WriteLine("");
                        Console.WriteLine("update:");
                        Console.WriteLine("  update a kosi deployment");
                        Console.WriteLine("");
                        Console.WriteLine("Usage:");
                        Console.WriteLine("  kosi update [options] [<package>]");
                        Console.WriteLine("");
                        Console.WriteLine("Arguments:");
                        Console.WriteLine("  <package>");
                        Console.WriteLine("");
                        Console.WriteLine("Options:");
                        Console.WriteLine("  file, -f <f>                       YAML File");
                        Console.WriteLine("  encrypted YAML Files, --cf <crypted files>                 encrypted YAML File.");
                        Console.WriteLine("  local-package, -p <p>           if a local .tgz file is already present, update it directly");
                        Console.WriteLine("  pub, --public                update a kosi package from the public repository");
                        Console.WriteLine("  deploymentname, --dname         Set deployment name for installation");
                        Console.WriteLine("  namespacename, --namespace      Set kubernetes namespace for installation");
                        Console.WriteLine("  -?, -h, --help                  Show help and usage information");
                        Console.WriteLine("");
                        return 1;
                    }


                    string package;
                    List<FileStream> fileStreams = new List<FileStream>();
                    // Each plain value file must exist and must not end in ".enc"; for example "-f
                    // vals.yaml.enc" throws code 1000 before any package is resolved.
                    if (fileNames != null && fileNames.Length > 0)
                    {
                        foreach (string psfileiterate in fileNames)
                        {
                            if (File.Exists(psfileiterate))
                            {
                                if (psfileiterate.EndsWith(".enc"))
                                {
                                    throw new AppException(1000, $"Cannot use encrypted {psfileiterate} as value file.");

                                }
                                // Opening the file checks that it can be read; an open failure is
                                // caught by the outer handler and turns into exit code 1.
                                fileStreams.Add(File.OpenRead(psfileiterate));
                            }
                            else
                            {
                                throw new AppException(1000, $"{psfileiterate} not found");
                            }
                        }
                        fileStreams.ForEach(stream => stream.Dispose());
                    }

                    // Each encrypted file must exist and must not end in .yaml or .yml; a missing
                    // file is logged and returns 1 directly instead of throwing.
                    if (encryptedFileNames.Length > 0)
                    {
                        foreach (string psfileiterate in encryptedFileNames)
                        {
                            if (!File.Exists(psfileiterate))
                            {
                                Log.Error(logChannel, "encrypted yaml file " + psfileiterate + " doesn't exist", false);
                                return 1;
                            }

                            if (psfileiterate.EndsWith(".yaml") || psfileiterate.EndsWith(".yml"))
                            {
                                throw new AppException(1000, $"Cannot use value file {psfileiterate} as encrypted value file.");
                            }
                        }
                    }
                    bool isLocalPackage = false;
                    

                    // A local package takes priority when both are given; the package-name path
                    // additionally needs a nonblank --hub, so "kosi update app --dname d" without
                    // --hub throws.
                    if (!String.IsNullOrEmpty(localPackage))
                    {
                        package = localPackage;
                        isLocalPackage = true;

                    }
                    else if (!String.IsNullOrEmpty(packagename))
                    {
                        if (string.IsNullOrWhiteSpace(hub))
                        {
                            throw new AppException(1000, "--hub flag requires parameter");
                        }
                        package = packagename;
                    }
                    else
                    {
                        // Reached only when both values are empty strings, since the case where
                        // both are null already returned above.
                        throw new AppException(1000, "Neither local package or package name was specified.");
                    }


                    // Stays empty unless encrypted files were passed, in which case it is read
                    // interactively below.
                    string password = string.Empty;
                    if (encryptedFileNames.Length > 0)
                    {

                        if (password == null || password.Length == 0)
                        {
                            Log.Info(logChannel,"Please enter password", false);
                            password = string.Empty;
                            ConsoleKey key;
                            // Reads keys without echo until Enter: printable characters are
                            // appended and shown as "*", Backspace drops the last character and
                            // erases one asterisk with "\b \b", and other control keys are
                            // ignored; typing a, b, Backspace, c, Enter yields "ac".
                            do
                            {
                                var keyInfo = Console.ReadKey(intercept: true);
                                key = keyInfo.Key;

                                if (key == ConsoleKey.Backspace && password.Length > 0)
                                {
                                    Console.Write("\b \b");
                                    password = password[0..^1];
                                }
                                else if (!char.IsControl(keyInfo.KeyChar))
                                {
                                    Console.Write("*");
                                    password += keyInfo.KeyChar;
                                }
                            } while (key != ConsoleKey.Enter);
                        }
                    }

                    // The second argument is always an empty string; fileNames may still be null
                    // here when -f was omitted.
                    ITree kosiresult = Application.CreateKosiLib(_config).Update(package, "", fileNames, encryptedFileNames, password, isLocalPackage, hub, deploymentname, namespacename);
                    Log.Info(logChannel, (string)kosiresult.GetElement("update"), false);
                }
                catch (Exception e)
                {
                    // Any exception, including the validation AppExceptions above, is reported by
                    // its message only and mapped to exit code 1.
                    Log.Error(logChannel, e.Message, false);
                    return 1;
                }
                return 0;

            }));
        return command;
    }
}
