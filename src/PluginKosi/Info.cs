/*
 * Exposes the plugin to its host. It reports API version 1 by appending to the caller's list and
 * returns a V1 instance only when version 1 is requested; any other version throws.
 */
using KubeOps.Commons.Interface.Plugin.V1;
using System;
using System.Collections.Generic;

namespace PluginKosi
{
    public class Info : IPluginInfo
    {
        public object GetInstance(int version)
        {
            if (version == 1)
            {
                return new V1();
            }
            else
            {
                throw new Exception("Plugin kosi APIVersion not supported: " + version);
            }
        }

        public IList<int> GetVersionInfo(IList<int> versionList)
        {
            versionList.Add(1);
            return versionList;
        }
    }
}
