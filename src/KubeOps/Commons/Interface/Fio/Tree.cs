/*
 * Turns YAML text into nested dictionaries, lists and typed scalars, reads values back by dotted
 * path and writes the map out as YAML again. Because ToObject builds every map as
 * Dictionary<string, object> and every list as List<object>, GetElement and GetList can test for
 * those types. The map is stored by reference, so changes made through Map or through maps
 * returned by GetElement show in later reads and in ToYaml.
 */
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace KubeOps.Commons.Interface.Fio;

/// <summary>
/// ITree over a map of strings, bools, ints, lists, maps and nulls.
/// </summary>
public class Tree : ITree
{
    public IDictionary<string, object> Map { get; }

    public Tree() : this(new Dictionary<string, object>())
    {
    }

    public Tree(IDictionary<string, object> map)
    {
        Map = map;
    }

    /// <summary>
    /// Reads YAML text; an empty text gives an empty tree, a top level that is no map throws.
    /// </summary>
    public static Tree FromYaml(string yaml)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        // Text with no YAML document, such as an empty string, has zero documents; when there are
        // several, only the first is read.
        if (stream.Documents.Count == 0)
        {
            return new Tree();
        }

        if (ToObject(stream.Documents[0].RootNode) is not IDictionary<string, object> map)
        {
            throw new InvalidDataException("The YAML document is no map of keys and values.");
        }

        return new Tree(map);
    }

    public string ToYaml()
    {
        // Strings that would read back as another type are quoted, so a string "true" or "42"
        // stays a string after FromYaml.
        return new SerializerBuilder().WithQuotingNecessaryStrings().Build().Serialize(Map);
    }

    public dynamic GetElement(string path)
    {
        object current = Map;
        // Each segment must name a key in a map: for "spec.hub", Map["spec"] must be a map holding
        // "hub"; an absent key or a non-map on the way throws with the whole path.
        foreach (var key in path.Split('.'))
        {
            if (current is not IDictionary<string, object> map || !map.TryGetValue(key, out current!))
            {
                throw new KeyNotFoundException($"Key '{path}' not found.");
            }
        }

        return current;
    }

    public IList<object> GetList(string path)
    {
        return GetElement(path) as IList<object> ?? throw new InvalidCastException($"Key '{path}' holds no list.");
    }

    public IEnumerable<string> GetAllKeys()
    {
        return Map.Keys;
    }

    private static object ToObject(YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode mapping:
                var map = new Dictionary<string, object>();
                foreach (var entry in mapping.Children)
                {
                    map[((YamlScalarNode)entry.Key).Value!] = ToObject(entry.Value);
                }

                return map;
            case YamlSequenceNode sequence:
                return sequence.Children.Select(ToObject).ToList();
            default:
                var scalar = (YamlScalarNode)node;
                // Quoted scalars stay text, so a quoted "42" is a string while a plain 42 becomes
                // an int; a plain 0.1.0, which int.TryParse rejects, stays a string.
                if (scalar.Style != YamlDotNet.Core.ScalarStyle.Plain)
                {
                    return scalar.Value!;
                }

                return scalar.Value switch
                {
                    "" or "~" or "null" or "Null" or "NULL" => null!,
                    "true" or "True" or "TRUE" => true,
                    "false" or "False" or "FALSE" => false,
                    var text when int.TryParse(text, out var number) => number,
                    var text => text!,
                };
        }
    }
}
