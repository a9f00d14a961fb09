/*
 * Builds the `delete` subcommand of the kosi CLI and the handler that runs when it is invoked.
 * DeleteHandler declares the options and the optional package argument, and System.CommandLine
 * binds their parsed values by name to the handler lambda's parameters. The handler first makes
 * sure a package source is given and that the plain and encrypted value files exist and carry the
 * right extensions. It then picks a local package or a hub package, prompts for a password when
 * encrypted files are present, and passes everything to the library's Delete call. The result is
 * logged, and the handler returns 0 on success and 1 on any failure.
 */
using System.CommandLine;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;
using KubeOps.Commons.Interface.Logging;

namespace KubeOps.Kosi.Cmd;
public class Delete
{

    /// <summary>
    /// Library configuration set once by the constructor and handed to Application.CreateKosiLib on
    /// every handler invocation.
    /// </summary>
    private KosiLib.Config _config { get; set; }
    /// <summary>
    /// Kubeops-Root directory.
    /// </summary>
    public string _kubeopsroot { get; set; }

    /// <summary>
    /// LogChannel for this class.
    /// </summary>
    public readonly string logChannel = "kosi";

    /// <summary>
    /// CLI-Command runs the delete section of a package from a local file or a repository.
    /// </summary>
    public Delete(string kubeopsroot, KosiLib.Config config)
    {   
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    /// <summary>
    /// Command invocation handler.
    /// </summary>
    public System.CommandLine.Command DeleteHandler()
    {
        // Shared logger singleton, captured by the handler lambda below.
        ILogging Log = LoggingManager.Instance;

        System.CommandLine.Command command = new ("delete", "Runs delete section of a .tgz file and if it is required, download it"){
            new System.CommandLine.Option<string[]>(aliases: new[] { "-f" }, description: "YAML File")
            {
                // Each option's Name must equal a parameter name of the handler lambda, because
                // CommandHandler.Create matches parameters by name; renaming only one side leaves
                // that parameter unbound. AllowMultipleArgumentsPerToken lets `-f a.yaml b.yaml`
                // fill the array from a single flag.
                Name = "fileNames",
                AllowMultipleArgumentsPerToken = true,
                IsRequired = false
            },
            new System.CommandLine.Option<string[]>(aliases: new[] { "--cf" }, description: "encrypted YAML File")
            {
                Name = "encryptedFileNames",
                AllowMultipleArgumentsPerToken = true,
                IsRequired = false
            },
            new System.CommandLine.Option<string>(aliases: new[] { "-p" }, description: "local file")
            {
                Name = "localPackage",
                Description = "if a local .tgz file is already present, run delete directly",
                AllowMultipleArgumentsPerToken = false,
                IsRequired = false
            },
            new System.CommandLine.Option<string>(aliases: new[] { "--hub" }, description: "run delete section a kosi package from your repository")
            {
                Name = "hub",
                AllowMultipleArgumentsPerToken = false
            },
            new System.CommandLine.Option<string>(aliases: new[] { "--dname" }, description: "set deployment name for delete section"){
            // Required here, so the parser rejects a delete without --dname before the handler
            // runs; the install command leaves it optional.
            Name = "deploymentname",
            IsRequired = true
            },
            new System.CommandLine.Option<string>(aliases: new[] { "--namespace" }, description: "set kubernetes namespace for delete section"){
            Name = "namespacename" 
            },
            new System.CommandLine.Argument<string>(name: "packagename",
                                                    getDefaultValue: () => null!)
            {
                Name = "packagename",
                Description = "packagename for downloading",
                Arity = new ArgumentArity(0, 1)
            },
        };

        // The type parameters follow the lambda's parameter order: packagename, fileNames,
        // encryptedFileNames, localPackage, hub, deploymentname, namespacename.
        command.Handler = System.CommandLine
                              .Invocation
                              .CommandHandler
                              .Create<string, string[], string[], string, string, string, string>((packagename, fileNames, encryptedFileNames, localPackage, hub, deploymentname, namespacename) =>
        {
            try
            {
                // The package argument defaults to null when omitted, so this branch runs only
                // when neither a package name nor -p was given; it prints a hand-written usage
                // text and exits with 1. An empty -p value is not null and passes this check, then
                // fails later with the 'Neither' exception.
                if(packagename == null && localPackage==null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Required argument missing for command: delete");
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("");
                    Console.WriteLine("delete:");
                    Console.WriteLine("  delete a .tgz file from a public or private repository");
                    Console.WriteLine("");
                    Console.WriteLine("Usage:");
                    Console.WriteLine("  kosi delete [options] [<package>]");
                    Console.WriteLine("");
                    Console.WriteLine("Arguments:");
                    Console.WriteLine("  <package>");
                    Console.WriteLine("");
                    Console.WriteLine("Options:");
                    Console.WriteLine("  f, -f <f>                           YAML File");
                    Console.WriteLine("  encrypted YAML Files, --cf <crypted files>                 encrypted YAML File.");
                    Console.WriteLine("  local-package, -p <p>               If a local .tgz file is already present, delete it directly");
                    Console.WriteLine("  pub, --public                    Deletes a kosi package from the public repository");
                    Console.WriteLine("  deploymentname, --dname             Set deployment name from installation");
                    Console.WriteLine("  namespacename, --namespace          Set kubernetes namespace from installation");
                    Console.WriteLine("  -?, -h, --help                      Show help and usage information");
                    Console.WriteLine("");
                    return 1;
                }
                // Opens each -f file to confirm it exists and can be read, then disposes all the
                // streams; the library receives the file names, not these streams. A missing file
                // or one ending in .enc raises AppException, which the catch below turns into exit
                // code 1.
                List<FileStream> _fileStreamList = new List<FileStream>();
                if (fileNames.Length > 0){
                    foreach(string file in fileNames){
                        if (File.Exists(file))
                        {
                            if(file.EndsWith(".enc")){throw new AppException(1000, $"Cannot use encrypted {file} as value file.");}
                            _fileStreamList.Add(File.OpenRead(file));
                        }
                        else
                        {
                            throw new AppException(1000, $"{file} not found");                    
                        }
                    }
                    _fileStreamList.ForEach(stream => stream.Dispose());
                }

                // Encrypted files are checked by existence and extension only: a missing one is
                // logged and returns 1 directly, and a name ending in .yaml or .yml is rejected.
                // EndsWith is case-sensitive here, so 'values.YAML' passes.
                if (encryptedFileNames.Length > 0){
                    foreach(string encfile in encryptedFileNames){
                        if(!File.Exists(encfile)){
                            Log.Error(logChannel, $"encrypted yaml file {encfile} doesn't exist");
                            return 1;
                        }
                        if(encfile.EndsWith(".yaml") || encfile.EndsWith(".yml")){
                            throw new AppException(1000, $"Cannot use value file {encfile} as encrypted value file.");
                        }
                    }
                }

                // A non-empty -p wins over the package argument when both are given, and sets
                // localPackageCheck so the library treats package as a local path. Otherwise a
                // package name needs a non-blank --hub, so `kosi delete mypkg --dname d` alone
                // fails.
                string package = string.Empty;
                bool localPackageCheck = false;
                if (!string.IsNullOrEmpty(localPackage))
                {               
                    package= localPackage;
                    localPackageCheck = true;
                }
                else if (!string.IsNullOrEmpty(packagename))
                {
                    if(string.IsNullOrWhiteSpace(hub)){
                        throw new AppException(1000, "--hub flag requires parameter");
                    }
                    package = packagename;
                }
                else
                {
                    throw new AppException(1000, "Neither local package or package name was specificed");
                }

                // The password stays empty unless encrypted files were given, and the library
                // receives the empty string in that case.
                string passWord=string.Empty;
                if(encryptedFileNames.Length>0){
                    if(passWord==null || passWord.Length<=0){
                        Log.Info(logChannel, "Please enter password");
                        passWord=string.Empty;
                        ConsoleKey key;
                        // Reads keys without echoing them and prints '*' per character. Backspace
                        // erases the last star ('\b \b' steps back, blanks, steps back) and drops
                        // the last character; other control keys, Enter included, are not
                        // appended. Typing a, b, Backspace, c, Enter yields "ac".
                        do {
                          var keyInfo = Console.ReadKey(intercept: true);
                          key = keyInfo.Key;

                          if (key == ConsoleKey.Backspace && passWord.Length > 0){
                            Console.Write("\b \b");
                            passWord = passWord[0..^1];
                          }else if (!char.IsControl(keyInfo.KeyChar)){
                            Console.Write("*");
                            passWord += keyInfo.KeyChar;
                          }                        
                        }while(key != ConsoleKey.Enter);    
                    }

                }

                // A new library object is created from _config per invocation, with the empty
                // string in the second parameter; the result's 'delete' element is cast to string
                // and logged.
                var kosiresult = Application.CreateKosiLib(_config).Delete(package,"",fileNames,encryptedFileNames,passWord, localPackageCheck, hub, deploymentname, namespacename);
                Log.Info(logChannel, $"{(string)kosiresult.GetElement("delete")}");

            }
            catch (Exception e)
            {
                // Any exception, including the AppExceptions thrown above, is reduced to its
                // message and exit code 1.
                Log.Error(this.logChannel, e.Message);
                return 1;
            }
            return 0;
        });
        return command;
    }     
}
