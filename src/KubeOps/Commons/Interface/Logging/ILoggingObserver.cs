namespace KubeOps.Commons.Interface.Logging;

/// <summary>
/// Receives the finished lines of a logging channel.
/// </summary>
public interface ILoggingObserver
{
    void Write(string line);
}
