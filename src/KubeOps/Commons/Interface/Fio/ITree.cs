namespace KubeOps.Commons.Interface.Fio;

/// <summary>
/// Nested key/value data, as read from a YAML file or filled in code.
/// </summary>
public interface ITree
{
    /// <summary>
    /// Underlying map of the top level.
    /// </summary>
    IDictionary<string, object> Map { get; }

    /// <summary>
    /// Follows a dotted path ("spec.hub") and returns its value; throws KeyNotFoundException when a key is absent.
    /// </summary>
    dynamic GetElement(string path);

    /// <summary>
    /// Returns the list at the dotted path; throws when a key is absent or the value is no list.
    /// </summary>
    IList<object> GetList(string path);

    /// <summary>
    /// Top-level keys in insertion order.
    /// </summary>
    IEnumerable<string> GetAllKeys();
}
