/*
 * Reads the update step's parameters from the tree and passes them to IKosi.Update. A missing
 * sourcePath, sourceRegistry or deploymentName is logged as an error and ends Run with false.
 * Missing optional keys (userHub, nameSpace, values, local) are only logged at debug level. When
 * local is true, the chart file is first copied into the current working directory and the path of
 * that copy is used instead. The library's "update" result is logged as info, and any exception
 * from the library call is logged and turns into a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Kosi.KosiLib;

/// <summary>
/// The namespace <c>PluginKosi</c> contains classes and methods for implementing a plugin for kosi.
/// </summary>
namespace PluginKosi
{
    /// <summary>
    /// Class that sends an update command to kosi.
    /// </summary>
    internal class Update
    {
        /// <summary>
        /// Set once by the constructor and used only in Run; V1.Run calls SetConfig on it before
        /// handing it here.
        /// </summary>
        private IKosi kosiLib;
        /// <summary>
        /// Every log line from this class goes to the default logging channel.
        /// </summary>
        private string channel = KubeOps.Commons.Interface.Logging.ILogging.channelDefault;

        /// <summary>
        /// Constructor of the update plugin class
        /// </summary>
        /// <param name="kosiLib">Instance of kosi library object</param>
        public Update(IKosi kosiLib)
        {
            this.kosiLib = kosiLib;
        }

        /// <summary>
        /// Run the update command based on the parameters
        /// </summary>
        /// <param name="sandbox">Sandbox containing the plugin environment</param>
        /// <param name="kosiTree">Tree containing the input parameters read from yaml</param>
        /// <returns>Run successful</returns>
        public bool Run(ISandbox sandbox, ITree kosiTree)
        {
            // These defaults are what the library receives when an optional key is absent: userHub
            // stays empty, nameSpace stays null, values stays an empty list and local stays false.
            String sourcePath = ""; // where the chart is stored
            String userHub = string.Empty; // which kosi hub to use
            String sourceRegistry = ""; // where to upload the helm chart too
            String deploymentName = ""; // name of the helm deployment
            String? nameSpace = null; // which namespace the chart should be deployed to
            IList<object> packageVersion = new List<object>(); // all package versions that need to be updated
            bool local = false; // if this step should use the kubeconfig

            // Any exception from GetElement is treated as the key being absent. Required keys are
            // checked in this order, and the first missing one returns false, so the keys after it
            // are never read.
            try
            {
                sourcePath = kosiTree.GetElement("sourcePath");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Could not find required parameter sourcePath", false);
                return false;
            }

            try
            {
                userHub = kosiTree.GetElement("userHub");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug2(channel, "Parameter userHub not set, defaulted to false", false);
            }

            try
            {
                sourceRegistry = kosiTree.GetElement("sourceRegistry");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Could not find required parameter sourceRegistry", false);
                return false;
            }

            try
            {
                deploymentName = kosiTree.GetElement("deploymentName");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Could not find required parameter deploymentName", false);
                return false;
            }

            try
            {
                nameSpace = kosiTree.GetElement("nameSpace");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug2(channel, "Parameter nameSpace not set, defaulted to null", false);
            }

            try
            {
                // If values is missing, the empty list later becomes an empty string array rather
                // than null.
                packageVersion = kosiTree.GetList("values");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug2(channel, "Parameter values not set, defaulted to null", false);
            }

            try
            {
                // Any exception here, including one from assigning the element to a bool, leaves
                // local false.
                local = kosiTree.GetElement("local");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug1(channel, "Key 'values' not set. Using default value null.", false);
            }

            // Example: with sourcePath /charts/app.tgz and working directory /work, the file is
            // copied to /work/app.tgz, overwriting an existing file of that name, and sourcePath
            // becomes /work/app.tgz.
            if (local)
            {
                string output_filepath = Path.Combine(Directory.GetCurrentDirectory(), Path.GetFileName(sourcePath));
                File.Copy(sourcePath, output_filepath, true);
                sourcePath = output_filepath;
            }

            try
            {
                // The values list is converted to strings here; if converting any entry throws,
                // the helper returns null and null is passed instead of an array.
                ITree output = kosiLib.Update(sourcePath, sourceRegistry, DynamicListToStringArray(packageVersion), 
                    null, null,
                    local,
                    userHub, deploymentName, nameSpace);
                // The library result is read from its "update" element and cast to string; a
                // missing element or a non-string value throws into the catch below.
                sandbox.GetLoggingManager().Info(channel, (string)output.GetElement("update"), false);
            }
            catch (Exception e)
            {
                // Only the message is logged here; the false return makes V1.Run add its own
                // "update failed" line after it.
                sandbox.GetLoggingManager().Error(channel, e.Message, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an array of the list's length and calls ToString on each entry through dynamic
        /// dispatch, so each value's own override is used; for [1, true] the result is ["1",
        /// "True"]. A null list or a null entry throws, and the method then returns null instead of
        /// a partial array.
        /// </summary>
        private String[] DynamicListToStringArray(IList<object> list)
        {
            try
            {
                String[] result = new String[list.Count];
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
