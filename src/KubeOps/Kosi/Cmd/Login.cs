/*
 * Builds the "login" subcommand with a required username and an optional password. When the
 * password is missing or empty, the handler reads it from the console key by key without echoing
 * it, then passes both values to the library's Login. Any exception, credential-related or not, is
 * logged and gives exit code 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Security.Authentication;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Login
{
    public string _kubeopsroot { get; set; }
    private Config _config { get; set; }

    public readonly string logChannel = "kosi";
    public Login(string kubeopsroot,Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Handler()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new Command("login", "Login");
        command.Add(new Option<string>("-u")
        {
            Name = "username",
            Description = "your username for the login.",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        });
        command.Add(new Option<string?>("-p")
        {
            Name = "password",
            Description = "your password for the login.",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false,
        });
        // CommandHandler.Create binds parameters by name, so username and password match the Name
        // values given to the options above.
        command.Handler = CommandHandler.Create<string,string?>((username,password) =>
        {
            try
            {
                if (password is null or { Length: 0 })
                {
                    Log.Info(logChannel, "Please enter password");
                    password = string.Empty;
                    ConsoleKeyInfo key;
                    // The loop ends after Enter; Enter's KeyChar is a control character, so it is
                    // not added to the password.
                    do
                    {
                        // ReadKey(true) keeps the typed character off the screen, and an asterisk
                        // is printed in its place.
                        key = Console.ReadKey(true);

                        // Backspace on an empty buffer falls through to the next test and is
                        // ignored as a control character. For example, typing "ab", Backspace, "c"
                        // leaves "ac".
                        if (key.Key == ConsoleKey.Backspace && password.Length > 0)
                        {
                            // Moves the cursor back, blanks the last asterisk, then moves back
                            // again.
                            Console.Write("\b \b");
                            password = password.Substring(0, password.Length - 1);
                        }
                        else if (!char.IsControl(key.KeyChar))
                        {
                            Console.Write("*");
                            password += key.KeyChar;
                        }
                    } while (key.Key != ConsoleKey.Enter);
                }

                // Here the library is created on each invocation, after the password has been
                // collected.
                IKosi kosiLib = Application.CreateKosiLib(_config);
                kosiLib.Login(username,password);
                return 0;
            }
            catch (InvalidCredentialException ex)
            {
                Log.Error(logChannel, ex.Message);
                return 1;
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message);
                return 1;
            }
        });
        return command;

    }
}
