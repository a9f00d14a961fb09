/*
 * Runs a package update from a parameter tree. Run reads the required and optional parameters one
 * at a time, and returns false as soon as a required one is missing. Optional ones fall back to
 * defaults. When the package is local, it copies the source file into the working directory. It
 * then passes everything to the library's Update call and logs the "update" element of the result.
 * The caller turns the returned bool into a success or failure message.
 */
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Interface.Plugin.V1;
using System.Collections;
using KubeOps.Kosi.KosiLib;

namespace PluginKosi;

internal class Update
{
    /// <summary>
    /// Library instance supplied by the caller. In V1 it is already configured through SetConfig
    /// before this class is constructed.
    /// </summary>
    private IKosi kosiLib;

    private string channel = ILogging.channelDefault;

    public Update(IKosi kosiLib)
    {
        this.kosiLib = kosiLib;
    }

    [Obsolete]
    public bool Run(ISandbox sandbox, ITree kosiTree)
    {
        string sourcePath;
        // Starts empty, so a missing userHub reaches the library as an empty string.
        string userHub = string.Empty;
        string sourceRegistry;
        string deploymentName;
        string? nameSpace = null;
        // Starts as an empty list, so a missing values key becomes a zero-length array rather than
        // null.
        IList<object> values = new List<object>();

        // Each required lookup returns false on failure, so no later parameters are read and the
        // library is never called.
        try
        {
            sourcePath = kosiTree.GetElement("sourcePath");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter sourcePath");
            return false;
        }
        try
        {
            userHub = kosiTree.GetElement("userHub");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Debug2(channel, "Parameter userHub not set, defaulted to false");
        }

        try
        {
            sourceRegistry = kosiTree.GetElement("sourceRegistry");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter sourceRegistry");
            return false;
        }

        try
        {
            deploymentName = kosiTree.GetElement("deploymentName");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Error(channel, "Could not find required parameter deploymentName");
            return false;
        }

        try
        {
            nameSpace = kosiTree.GetElement("nameSpace");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Debug2(channel, "Parameter nameSpace not set, defaulted to null");
        }

        try
        {
            values = kosiTree.GetList("values");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Debug2(channel, "Parameter values not set, defaulted to null");
        }

        bool local = false;
        try
        {
            local = kosiTree.GetElement("local");
        }
        catch (Exception)
        {
            sandbox.GetLoggingManager().Debug1(channel, "Key 'values' not set. Using default value null.");
        }
        try
        {
            // Copies the package into the current directory under the same file name, overwriting any
            // existing file, and the library gets the copy's path. For example, /tmp/pkg.tgz with
            // working directory /work becomes /work/pkg.tgz.
            if (local)
            {
                var destination = Path.Combine(Directory.GetCurrentDirectory(), Path.GetFileName(sourcePath));
                File.Copy(sourcePath, destination, true);
                sourcePath = destination;
            }

            // Exceptions from the copy, the update or from reading "update" are logged by message
            // and make Run return false.
            var resultTree = kosiLib.Update(
                sourcePath,
                sourceRegistry,
                DynamicListToStringArray(values),
                null,
                null,
                local,
                userHub,
                deploymentName,
                nameSpace
            );
            sandbox.GetLoggingManager().Info(channel, (string?)resultTree.GetElement("update"));
        }
        catch (Exception e)
        {
            sandbox.GetLoggingManager().Error(channel, e.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fills a same-length array with each element's ToString(). Any exception, such as from a null
    /// list or a null element, makes it return null instead.
    /// </summary>
    private string[]? DynamicListToStringArray(IList<object> list)
    {
        try
        {
            string[] array = new string[list.Count];
            var i = 0;
            foreach (var element in list)
            {
                array[i] = element.ToString();
                i++;
            }

            return array;
        }
        catch (Exception)
        {
            return null!;
        }
    }
}
