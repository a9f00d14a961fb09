using KubeOps.Commons.Interface.Fio;
using YamlDotNet.Core;

namespace KubeOps.Kosi.KosiLib.FileHandling;

public static class FileValidator
{
    /// <summary>
    /// Reads a YAML map from the stream and closes it; throws an AppException that says what is wrong when it is no YAML map.
    /// </summary>
    public static ITree Validate(Stream stream)
    {
        using var reader = new StreamReader(stream);
        try
        {
            return Tree.FromYaml(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is YamlException or InvalidDataException)
        {
            throw new AppException(1000, "The file is no valid YAML: " + ex.Message);
        }
    }
}
