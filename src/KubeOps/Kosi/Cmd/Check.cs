/*
 * Defines the "check" subcommand. It computes the SHA-256 of the file given with -p and compares
 * the lowercase hex digest to the hash argument. It returns 0 on a match and -1 on a mismatch or
 * when the file cannot be read.
 */
using System.CommandLine;
using System.Security.Cryptography;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;
public class Check
{
  private Config _config { get; set; }
  private string _kubeopsroot { get; set; }
  public readonly string logChannel = "kosi";

  public Check(string kubeopsroot, Config config)
  {
    _config = config;
    _kubeopsroot = kubeopsroot;
  }

  public Command CheckHandler()
  {
    ILogging Log = LoggingManager.Instance;
    var kosiLib = Application.CreateKosiLib(_config);
    var check = new Command("check", "check your local package hash")
    {
      new Option<string>("-p", "local package")
        {
          Name = "localPackage",
          Description = "local .tgz file",
          AllowMultipleArgumentsPerToken = false,
          IsRequired = true,
        },
      new Argument<string>("hash", (string?)null)
      {
        Name = "hash",
        Description = "package hash",
        Arity = new ArgumentArity(0, 1),
      },
    };

    // CommandHandler.Create binds by name, so the lambda parameters localPackage and hash must
    // match the Name set on the option and on the argument.
    check.Handler = System.CommandLine.Invocation.CommandHandler.Create<string, string>((localPackage, hash) =>
    {
      try
      {
        var localHash = string.Empty;
        using (var sha256 = SHA256.Create())
        {
          using (var stream = File.OpenRead(localPackage))
          {
            // BitConverter produces uppercase pairs joined by dashes, such as "AB-CD-…". Removing
            // the dashes and lowering the case gives 64 lowercase hex characters. The comparison
            // below is case-sensitive, so an uppercase expected hash fails.
            localHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLower();
          }
        }

        if (localHash != hash)
        {
          Log.Error(logChannel, "Checksum error, local package hash: " + localHash);
          return -1;
        }
        else
        {
          Log.Info(logChannel, "Hash checked succesfully. Is equal");
        }
      }
      catch (Exception ex)
      {
        // Covers a missing or unreadable file, among other errors.
        Log.Error(logChannel, "Check of hash failed: " + ex.Message);
        return -1;
      }

      return 0;
    });

    return check;
  }
}
