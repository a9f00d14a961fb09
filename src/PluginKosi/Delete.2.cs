using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Plugin.V1;

namespace PluginKosi;

internal class Delete
{
    private IKosi kosiLib;
    private string channel = KubeOps.Commons.Interface.Logging.ILogging.channelDefault;

    public Delete(IKosi kosiLib)
    {
        this.kosiLib = kosiLib;
    }

    public bool Run(ISandbox sandbox, ITree parameter)
    {
        string sourcePath;
        try
        {
            sourcePath = parameter.GetElement("sourcePath");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not get required parameter sourcePath", false);
            return false;
        }

        string userHub = string.Empty;
        try
        {
            userHub = parameter.GetElement("userHub");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Debug2(channel, "Parameter userHub not set, defaulted to false", false);
        }

        string sourceRegistry;
        try
        {
            sourceRegistry = parameter.GetElement("sourceRegistry");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not get required parameter sourceRegistry", false);
            return false;
        }

        string deploymentName;
        try
        {
            deploymentName = parameter.GetElement("deploymentName");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not get required parameter deploymentName", false);
            return false;
        }

        string nameSpace = null;
            try
            {
                nameSpace = parameter.GetElement("nameSpace");
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error(channel, "Parameter nameSpace not set, defaulted to null", false);
            }

        IList<dynamic> values = new List<dynamic>();
        try
        {
            values = parameter.GetList("values");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Debug2(channel, "Parameter values not set, defaulted to null", false);
        }

        bool local;
        try
        {
            local = parameter.GetElement("local");
        }
        catch (Exception)
        {
            local = false;
            sandbox
                .GetLoggingManager()
                .Debug1(
                    channel,
                    "Key 'values' not set. Using default value null.",
                    false
                );
        }
        if (local)
        {
            var newFilePath = Path.Combine(Directory.GetCurrentDirectory(), Path.GetFileName(sourcePath));
            File.Copy(sourcePath, newFilePath, true);
            sourcePath = newFilePath;
        }

        try
        {
            var deleteResult = kosiLib.Delete(
                sourcePath,
                sourceRegistry,
                V1.DynamicListToStringArray(values),
                variableArray: null,
                path: null,
                local,
                userHub,
                deploymentName,
                nameSpace
            );

            sandbox.GetLoggingManager().Info(channel, (string)deleteResult.GetElement("delete"), false);
        }
        catch (Exception e)
        {
            sandbox.GetLoggingManager().Error(channel, e.Message, false);
            return false;
        }

        return true;
    }
}
