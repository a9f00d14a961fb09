/*
 * Deletes a deployed package. Run reads its parameters from the tree and stops with a logged error
 * and false when sourcePath, sourceRegistry or deploymentName is missing. Missing userHub,
 * nameSpace, values or local keys keep their defaults. When local is true, the package file is
 * first copied into the working directory. All values then go to the library's Delete call, and
 * the delete element of its result tree is logged; any exception there is logged and turns into
 * false.
 */
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Kosi.KosiLib;
using System;
using System.Collections.Generic;
using System.IO;

namespace PluginKosi
{
    internal class Delete
    {
        /// <summary>
        /// Library supplied by the constructor; every call to Run goes through this same instance.
        /// </summary>
        private IKosi kosiLib;
        private string channel = ILogging.channelDefault;

        public Delete(IKosi kosiLib)
        {
            this.kosiLib = kosiLib;
        }

        /// <summary>
        /// Returns true only when every required key was read and both the library call and the
        /// logging of its result did not throw. Keys are read in a fixed order, and the first
        /// missing required key ends the run.
        /// </summary>
        public bool Run(ISandbox sandbox, ITree parameter)
        {

            string sourcePath = "";
            try
            {
                sourcePath = parameter.GetElement("sourcePath");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Could not get required parameter sourcePath", false);
                return false;
            }

            // Stays an empty string, not null, when userHub is absent, and that empty string is
            // what reaches the library.
            string userHub = string.Empty;
            try
            {
                userHub = parameter.GetElement("userHub");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug2(this.channel, "Parameter userHub not set, defaulted to false", false);
            }

            string sourceRegistry = "";
            try
            {
                sourceRegistry = parameter.GetElement("sourceRegistry");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Could not get required parameter sourceRegistry", false);
                return false;
            }

            string deploymentName = "";
            try
            {
                deploymentName = parameter.GetElement("deploymentName");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Could not get required parameter deploymentName", false);
                return false;
            }
            
            // read out all parameter values
            string namespaceName = null;
            // A missing nameSpace is logged on the error level but does not stop the run; null is
            // passed on to the library.
            try
            {
                namespaceName = parameter.GetElement("nameSpace");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Parameter nameSpace not set, defaulted to null", false);
            }

            // Starts as an empty list, so an absent values key still leaves a list to convert.
            IList<object> values = new List<object>();
            try
            {
                values = parameter.GetList("values");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug2(this.channel, "Parameter values not set, defaulted to null", false);
            }

            bool local = false;
            // Any exception while reading or converting local leaves it false.
            try
            {
                local = parameter.GetElement("local"); 
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Debug1(channel, "Key 'values' not set. Using default value null.", false);
            }

            try
            {
                if (local)
                {
                    // The copy keeps the file name but lands in the current working directory. For
                    // example, sourcePath /pkgs/app.tgz with working directory /work gives
                    // /work/app.tgz. An existing file of that name is overwritten.
                    string localPath = Path.Combine(Directory.GetCurrentDirectory(), Path.GetFileName(sourcePath));
                    File.Copy(sourcePath, localPath, true);
                    // From here on the library is handed the copy, not the original path.
                    sourcePath = localPath;
                }

                // The two null arguments sit between the converted values and local; Install
                // passes null and an empty string in the same positions.
                ITree kubeOpsCtlTree = this.kosiLib.Delete(sourcePath, sourceRegistry, V1.DynamicListToStringArray(values), null, null, local, userHub, deploymentName, namespaceName);
                // The result tree's delete element is cast to string and logged as the outcome. A
                // missing element or a failed cast falls into the catch and makes Run return
                // false.
                sandbox.GetLoggingManager().Info(this.channel, (string)kubeOpsCtlTree.GetElement("delete"), false);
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
