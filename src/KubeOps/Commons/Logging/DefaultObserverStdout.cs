using KubeOps.Commons.Interface.Logging;

namespace KubeOps.Commons.Logging;

/// <summary>
/// Writes log lines to standard output.
/// </summary>
public class DefaultObserverStdout : ILoggingObserver
{
    public void Write(string line)
    {
        Console.WriteLine(line);
    }
}
