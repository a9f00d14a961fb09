/*
 * Installs a package. Execute first reads every key from the run configuration, returning false
 * with an error when sourcePath or sourceRegistry is absent and keeping defaults for the optional
 * deploymentName, nameSpace, userHub, values and local. DynamicListToStringArray turns values into
 * a string array, and everything goes to the library's Install call. Its result tree's install
 * element is logged at Info level; an exception from the call or from reading that element is
 * logged and yields false. Unlike delete, setting local copies no file; it only logs the path.
 */
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Kosi.KosiLib;
using System;
using System.Collections.Generic;

namespace PluginKosi
{
    public class Install
    {
        /// <summary>
        /// Library supplied by the constructor and shared by every Execute call.
        /// </summary>
        private IKosi kosiLib;
        private string channel = ILogging.channelDefault;

        public Install(IKosi kosiLib)
        {
            this.kosiLib = kosiLib;
        }

        /// <summary>
        /// Returns true only if both required keys were read and the install call, including
        /// logging its result, did not throw.
        /// </summary>
        public bool Execute(ISandbox sandbox, ITree runConfiguration)
        {
            string fileLocalPath = string.Empty;
            string sourceRegistry = string.Empty;
            string userHub = string.Empty;
            // default value is packageName
            string deploymentName = null;
            // if namespace == null or empty it defaults to 'default'
            string namespaceName = null;
            // defaulted to false
            bool local = false;
            // Empty by default, so the conversion below gets a list even when the values key is
            // missing.
            IList<object> values = new List<object>();

            sandbox.GetLoggingManager().Debug3(this.channel, "Install: read all keys", false);

            // read out all parameters
            try
            {
                fileLocalPath = runConfiguration.GetElement("sourcePath");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Unable to read the value of sourcePath.", false);
                return false;
            }

            try
            {
                sourceRegistry = runConfiguration.GetElement("sourceRegistry");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Error(this.channel, "Unable to read the value of sourceRegistry.", false);
                return false;
            }

            try
            {
                deploymentName = runConfiguration.GetElement("deploymentName");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Debug1(this.channel, "Key 'deploymentName' not set. Using packageName as default value.", false);
            }

            try
            {
                namespaceName = runConfiguration.GetElement("nameSpace");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Debug1(this.channel, "Key 'namespaceName' not set. Using default value 'default'.", false);
            }

            try
            {
                userHub = runConfiguration.GetElement("userHub");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Debug1(this.channel, "Key 'userHub' not set. Using default value 'false'.", false);
            }

            try
            {
                values = runConfiguration.GetList("values");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Debug1(this.channel, "Key 'values' not set. Using default value null.", false);
            }

            try
            {
                // Any exception while reading or converting local keeps the false default.
                local = runConfiguration.GetElement("local");
            }
            catch (Exception _)
            {
                sandbox.GetLoggingManager().Debug1(this.channel, "Key 'values' not set. Using default value null.", false);
            }

            sandbox.GetLoggingManager().Debug3(this.channel, "Install: finished reading all keys", false);

            // Only logs the path; fileLocalPath is passed to the library unchanged.
            if (local)
            {
                sandbox.GetLoggingManager().Info(this.channel, "Local package destination: " + fileLocalPath, false);
            }


            try
            {
                // Passes null and an empty string for the two arguments between values and local.
                // deploymentName and namespaceName may still be null here when their keys were
                // absent.
                ITree kubeOpsCtlTree = this.kosiLib.Install(fileLocalPath, sourceRegistry, this.DynamicListToStringArray(values), null, "", local, userHub, deploymentName, namespaceName);
                sandbox.GetLoggingManager().Info(this.channel, (string)kubeOpsCtlTree.GetElement("install"), false);
            }
            catch (Exception ex)
            {
                sandbox.GetLoggingManager().Error(this.channel, ex.Message, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts each element with ToString through dynamic dispatch and keeps the list order.
        /// For example, [3, "x", true] gives ["3", "x", "True"]. A null list or any null element
        /// throws inside the try, and the whole result becomes null rather than a partial array.
        /// </summary>
        private string[] DynamicListToStringArray(IList<object> list)
        {
            try
            {
                // Sized from Count up front; index fills the slots in list order.
                string[] result = new string[list.Count];
                int index = 0;
                foreach (dynamic value in list)
                {
                    result[index] = value.ToString();
                    index++;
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
