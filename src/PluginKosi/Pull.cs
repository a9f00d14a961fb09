/*
 * Pulls a package into a local file. Run logs the whole parameter tree, then reads package,
 * packageDestinationPath, destinationRegistry, targetRegistry and userHub, all required, returning
 * false with an error at the first one missing. retag is optional and falls back to false. The
 * values go to the library's Pull call, and the Pulled element of its result is logged; an
 * exception from the call or from reading that element is logged and yields false.
 */
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Kosi.KosiLib;
using System;
using System.IO;

namespace PluginKosi
{
    internal class Pull
    {
        private IKosi kosiLib;
        private string channel = ILogging.channelDefault;

        public Pull(IKosi kosiLib)
        {
            this.kosiLib = kosiLib;
        }

        public bool Run(ISandbox sandbox, ITree kosiTree)
        {
            sandbox.GetLoggingManager().Debug3(this.channel, "##################################", false);
            // Dumps the full parameter map, so every key given to this step appears in the Debug3
            // log.
            sandbox.GetLoggingManager().Debug3(this.channel, kosiTree.Map.ToString(), false);

            string package; // required
            try
            {
                package = kosiTree.GetElement("package");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Could not find required parameter package", false);
                return false;
            }

            string destinationPath; // required
            try
            {
                destinationPath = kosiTree.GetElement("packageDestinationPath");
                // An empty path, or one naming an existing directory, is reported because the
                // destination has to be a file name.
                if (string.IsNullOrEmpty(destinationPath) || Directory.Exists(destinationPath))
                {
                    sandbox.GetLoggingManager().Error(this.channel, "The given path is a Directory. Please give a filename.", false);
                    return false;
                }
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Could not find required parameter destinationPath", false);
                return false;
            }

            string destinationRegistry; // required
            try
            {
                destinationRegistry = kosiTree.GetElement("destinationRegistry");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Could not find required parameter destinationRegistry", false);
                return false;
            }

            string targetRegistry; // required
            try
            {
                targetRegistry = kosiTree.GetElement("targetRegistry");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Could not find required parameter targetRegistry", false);
                return false;
            }

            string hub; // required
            try
            {
                hub = kosiTree.GetElement("userHub");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Could not find required parameter hub", false);
                return false;
            }

            bool retag;
            try
            {
                // The explicit cast throws for a value that is not a bool, and the catch then uses
                // false, exactly as for a missing key.
                retag = (bool)kosiTree.GetElement("retag");
            }
            catch (Exception)
            {
                retag = false;
            }

            ITree kubeOpsCtlTree;
            try
            {
                // hub carries the userHub value, and retag is the last argument.
                kubeOpsCtlTree = this.kosiLib.Pull(package, destinationPath, destinationRegistry, targetRegistry, hub, retag);
                // The result must hold a Pulled element castable to string; otherwise the catch
                // logs the exception and Run returns false.
                sandbox.GetLoggingManager().Info(this.channel, (string)kubeOpsCtlTree.GetElement("Pulled"), false);
            }
            catch (Exception ex)
            {
                sandbox.GetLoggingManager().Error(this.channel, ex.Message, false);
                return false;
            }

            return true;
        }
    }
}
