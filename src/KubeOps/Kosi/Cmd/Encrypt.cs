/*
 * Builds the `encrypt` subcommand, which asks for a password and hands the value files given with
 * -f to the library's Encrypt call. The -f option is required, so the parser rejects the command
 * without it, and the handler also checks for a null or empty list. The password is read from the
 * console key by key before the library is created, and the 'encrypt' element of the result is
 * logged. Failures are logged by message and return 1; success returns 0.
 */
using System.CommandLine;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;
using KubeOps.Commons.Interface.Logging;

namespace KubeOps.Kosi.Cmd;
public class Encrypt
{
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
    /// CLI-Command encrypts value files with a password.
    /// </summary>
    public Encrypt(string kubeopsroot, KosiLib.Config config)
    { 
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    /// <summary>
    /// Returns the configured command; nothing runs until System.CommandLine invokes its handler.
    /// </summary>
    public System.CommandLine.Command EncryptHandler()
    {
        ILogging Log = LoggingManager.Instance;

        System.CommandLine.Command command = new ("encrypt", "Gives you the possibility to encrypt your values with a password."){
            new System.CommandLine.Option<string[]>(aliases: new[] { "-f" }, description: "to encrypted YAML Files")
            {
                // Must match the lambda parameter name below, since CommandHandler.Create binds by
                // name.
                Name = "toEncryptedFileNames",
                AllowMultipleArgumentsPerToken = true,
                IsRequired = true
            },
        };

        command.Handler = System.CommandLine
                              .Invocation
                              .CommandHandler
                              .Create<string[]>((toEncryptedFileNames) => {
                                try{
                                    if(toEncryptedFileNames == null || toEncryptedFileNames.Length == 0){
                                        throw new AppException(1000, "-f requires parameter");
                                    }
                                
                                    string passWord=string.Empty;
                                    // Always true after the guard above, so every run prompts for
                                    // a password. The loop masks input with '*', removes the last
                                    // character on Backspace, ignores other control keys and stops
                                    // at Enter.
                                    if(toEncryptedFileNames.Length>0){
                                        if(passWord==null || passWord.Length<=0){
                                            Log.Info(logChannel, "Please enter password");
                                            passWord=string.Empty;
                                            ConsoleKey key;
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

                                    // The library receives the file names, not their contents,
                                    // plus the typed password, which is empty if Enter was pressed
                                    // straight away.
                                    var kosiresult = Application.CreateKosiLib(_config).Encrypt(toEncryptedFileNames, passWord);
                                    Log.Info(logChannel, $"{(string)kosiresult.GetElement("encrypt")}");
                                }
                                catch (Exception e)
                                {
                                    Log.Error(this.logChannel, e.Message);
                                    return 1;
                                }
                                return 0;
                              });
        return command;
    }     
}
