using KubeOps.Commons.Interface.Fio;

namespace KubeOps.Commons.Interface.Plugin.V1;

/// <summary>
/// A plug-in that runs the tasks of a package named after it.
/// </summary>
public interface IPlugin
{
    string GetName();

    string GetVersion();

    void Lint(ISandbox sandbox, ITree parameter);

    void Run(ISandbox sandbox, ITree parameter);
}
