/*
 * Logs in to the package hub with the values of userVar and passwordVar from the tree. Since Run
 * returns nothing, a missing key or a library failure is only written to the error log and never
 * reported to the caller.
 */
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using KubeOps.Kosi.KosiLib;
using System;

namespace PluginKosi
{
    public class Login
    {
        private IKosi kosiLib;
        private string channel = ILogging.channelDefault;

        public Login(IKosi kosiLib)
        {
            this.kosiLib = kosiLib;
        }

        public void Run(ISandbox sandbox, ITree kosiTree)
        {
            try
            {
                string user = kosiTree.GetElement("userVar");
                string password = kosiTree.GetElement("passwordVar");

                this.kosiLib.Login(user, password);
            }
            catch (Exception ex)
            {
                sandbox.GetLoggingManager().Error(channel, "Login failed. Please use a valid user/password variable for your values. Exception: " + ex.Message, false);
            }
        }
    }
}
