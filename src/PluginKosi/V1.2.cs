/*
 * Implements IPlugin for the host: GetName and GetVersion report the assembly's name and
 * informational version, and Lint performs no checks. Run configures one KosiLib instance, then
 * dispatches on the "command" parameter to the Login, Delete, Install, Update or Pull class. All
 * of these share that instance and read their own parameters from the same tree. Except for login,
 * each command's boolean result becomes either a success info line or a failure error line. An
 * unknown or unreadable command is logged as an error and nothing runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Kosi.KosiLib;

/// <summary>
/// The namespace <c>PluginKosi</c> contains classes and methods for implementing a plugin for kosi.
/// </summary>
namespace PluginKosi
{
    /// <summary>
    /// The class <c>V1</c> represents a plugin that will be executed by kosi.
    /// </summary>
    public class V1 : IPlugin
    {
        private readonly string channel = ILogging.channelDefault;
        private ISandbox tmpSandbox = default(ISandbox);

        /// <summary>
        /// Method returns the name of this plugin
        /// </summary>
        /// <returns>Name of the plugin</returns>
        public string GetName()
        {
            // Uses the assembly's simple name, so renaming the assembly changes the name the
            // plugin reports.
            var name = typeof(V1).Assembly.GetName().Name;
            return name;
        }

        /// <summary>
        /// Method returns the version of this plugin
        /// </summary>
        /// <returns>Version number</returns>
        public string GetVersion()
        {
            // Reports the informational version string, which can include suffixes beyond the
            // numeric assembly version.
            var version = typeof(V1).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            return version;
        }

        /// <summary>
        /// Method is called when running <code>kosi lint</code> for a package
        /// </summary>
        /// <param name="sandbox">Sandbox that contains this plugin</param>
        /// <param name="parameter">Tree containing parameters from kosi</param>
        public void Lint(ISandbox sandbox, ITree parameter)
        {
        }

        /// <summary>
        /// Method is called when running <code>kosi install</code> for a package
        /// </summary>
        /// <param name="sandbox">Sandbox that contains this plugin</param>
        /// <param name="parameter">Tree containing parameters from kosi</param>
        public void Run(ISandbox sandbox, ITree parameter)
        {
            // The full parameter map is logged twice: with the name and version at Debug1, and on
            // its own at Debug3.
            sandbox.GetLoggingManager().Debug1(channel, $"run plugin {this.GetName()}, version {this.GetVersion()} " +
                                                         $"with parameter: \n{parameter.Map}", false);
            sandbox.GetLoggingManager().Debug3(channel, parameter.Map.ToString(), false);

            // hub is read without a catch, so a missing hub key ends Run with that exception
            // before any configuration or command handling.
            String kubeopsFolder = parameter.GetElement("hub");

            sandbox.GetLoggingManager().Debug3(channel, kubeopsFolder, false);

            // These values and the two trailing false flags are fixed, so only the root directory
            // and the hub differ between runs of SetConfig.
            bool create_hub = false;
            IDictionary<string, int> dict = new Dictionary<string, int>();
            dict.Add("kosi-install", 4);
            // Example: with KUBEOPSROOT unset or empty, the root becomes /var/kubeops and the
            // plugins directory passed to SetConfig is /var/kubeops/plugins.
            string kubeopsRoot = Environment.GetEnvironmentVariable("KUBEOPSROOT");
            if (string.IsNullOrEmpty(kubeopsRoot))
            {
                kubeopsRoot = "/var/kubeops";
                sandbox.GetLoggingManager().Debug1(channel, "No $KUBEOPSROOT environment variable set, using " + kubeopsRoot, false);
            }

            Config cfg = new Config(kubeopsRoot);
            IKosi kosiLib = new KosiLib();
            // SetConfig runs before any command object is created, so every command class below
            // receives an already configured instance.
            kosiLib.SetConfig(kubeopsRoot, kubeopsFolder, create_hub, dict, Path.Combine(kubeopsRoot, "plugins"), false, false);

            // If reading command fails, it stays empty and falls to the default case, which logs a
            // second error with an empty command name.
            string command = string.Empty;
            try
            {
                command = parameter.GetElement("command");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Unable to read the value of command key.", false);
            }

            // Matching is exact and case-sensitive, so a value such as "Update" reaches the
            // default case.
            switch (command)
            {
                case "login":
                    // Login's outcome is not checked, so no summary line is logged for it here.
                    Login login = new Login(kosiLib);
                    login.Run(sandbox, parameter);
                    break;
                case "delete":
                    Delete delete = new Delete(kosiLib);
                    bool del = delete.Run(sandbox, parameter);
                    if (del)
                    {
                        sandbox.GetLoggingManager().Info(channel, "Package deleted successfully.", false);
                    }
                    else
                    {
                        sandbox.GetLoggingManager().Error(channel, "Package delete failed.", false);
                    }
                    break;
                case "install":
                    Install install = new Install(kosiLib);
                    // Install is started through Execute rather than Run, but its boolean is
                    // handled the same way as the others.
                    bool ins = install.Execute(sandbox, parameter);
                    if (ins)
                    {
                        sandbox.GetLoggingManager().Info(channel, "Package installed successfully.", false);
                    }
                    else
                    {
                        sandbox.GetLoggingManager().Error(channel, "Package install failed.", false);
                    }
                    break;
                case "update":
                    Update update = new Update(kosiLib);
                    // Update.Run has already logged the specific cause before returning false, so
                    // a failed update produces two error lines: the cause and this summary.
                    bool up = update.Run(sandbox, parameter);
                    if (up)
                    {
                        sandbox.GetLoggingManager().Info(channel, "Package updated successfully.", false);
                    }
                    else
                    {
                        sandbox.GetLoggingManager().Error(channel, "Package update failed.", false);
                    }
                    break;
                case "pull":
                    Pull pull = new Pull(kosiLib);
                    bool pl = pull.Run(sandbox, parameter);
                    if (pl)
                    {
                        sandbox.GetLoggingManager().Info(channel, "Package pulled successfully.", false);
                    }
                    else
                    {
                        sandbox.GetLoggingManager().Error(channel, "Package pull failed.", false);
                    }
                    break;
                default:
                    sandbox.GetLoggingManager().Error(channel, "Could not find command " + command, false);
                    break;
            }
        }

        /// <summary>
        /// Converts a list of unknown values to a list of strings
        /// </summary>
        /// <param name="list">List of unknown values</param>
        /// <returns>List of strings</returns>
        public static string[] DynamicListToStringArray(IList<object> list)
        {
            // Performs the same conversion as Update's private helper: ToString on each entry
            // through dynamic dispatch, with null returned on any exception; for [3, "a"] the
            // result is ["3", "a"].
            try
            {
                string[] result = new string[list.Count];
                int i = 0;
                foreach (dynamic entry in list)
                {
                    result[i] = entry.ToString();
                    i++;
                }

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
