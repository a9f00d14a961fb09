using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Plugin.V1;

namespace PluginKosi;

public class Install
{
    private IKosi kosiLib;
    private string channel = KubeOps.Commons.Interface.Logging.ILogging.channelDefault;

    public Install(IKosi kosiLib)
    {
        this.kosiLib = kosiLib;
    }

    public bool Execute(ISandbox sandbox, ITree runConfiguration)
    {
        var sourcePath = string.Empty;
        var sourceRegistry = string.Empty;
        var userHub = string.Empty;
        string deploymentName = null;
        string nameSpace = null;
        var local = false;
        IList<dynamic> values = new List<dynamic>();
        
        sandbox.GetLoggingManager().Debug3(channel, "Install: read all keys", false);
        try
        {
            sourcePath = runConfiguration.GetElement("sourcePath");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Error(channel, "Unable to read the value of sourcePath.", false);
            return false;
        }

        try
        {
            sourceRegistry = runConfiguration.GetElement("sourceRegistry");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Error(channel, "Unable to read the value of sourceRegistry.", false);
            return false;
        }

        try
        {
            deploymentName = runConfiguration.GetElement("deploymentName");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Debug1(
                    channel,
                    "Key 'deploymentName' not set. Using packageName as default value.",
                    false
                );
        }

        try
        {
            nameSpace = runConfiguration.GetElement("nameSpace");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Debug1(
                    channel,
                    "Key 'namespaceName' not set. Using default value 'default'.",
                    false
                );
        }

        try
        {
            userHub = runConfiguration.GetElement("userHub");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Debug1(
                    channel,
                    "Key 'userHub' not set. Using default value 'false'.",
                    false
                );
        }

        try
        {
            values = runConfiguration.GetList("values");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Debug1(
                    channel,
                    "Key 'values' not set. Using default value null.",
                    false
                );
        }

        try
        {
            local = runConfiguration.GetElement("local");
        }
        catch (Exception)
        {
            sandbox
                .GetLoggingManager()
                .Debug1(
                    channel,
                    "Key 'values' not set. Using default value null.",
                    false
                );
        }
        sandbox.GetLoggingManager().Debug3(channel, "Install: finished reading all keys", false);

        if (local)
        {
            sandbox
                .GetLoggingManager()
                .Info(channel, $"Local package destination: {sourcePath}", false);
        }
        
        try
        {
            var installResult = kosiLib.Install(
                sourcePath,
                sourceRegistry,
                DynamicListToStringArray(values),
                variableArray: null,
                path: "",
                local,
                userHub,
                deploymentName,
                nameSpace
            );

            sandbox
                .GetLoggingManager()
                .Info(channel, (string)installResult.GetElement("install"), false);
        }
        catch (Exception e)
        {
            sandbox.GetLoggingManager().Error(channel, e.Message, false);
            return false;
        }

        return true;
    }

    private string[] DynamicListToStringArray(IList<dynamic> list)
    {
        try
        {
            var valuesArray = new string[list.Count];
            var index = 0;
            foreach (dynamic item in list)
            {
                valuesArray[index] = item.ToString();
                index++;
            }
            return valuesArray;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
