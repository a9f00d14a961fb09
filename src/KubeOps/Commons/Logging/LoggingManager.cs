/*
 * Keeps one process-wide set of named channels, each with a level and an observer list, and hands
 * every message within its channel's level to that channel's observers as one formatted line. New
 * channels start at Info. The default channel exists from construction, and other channels exist
 * once they are added, observed or given a level.
 */
using KubeOps.Commons.Interface.Logging;

namespace KubeOps.Commons.Logging;

/// <summary>
/// The one ILogging: writes each message whose level is at or below its channel's level to the channel's observers.
/// </summary>
public sealed class LoggingManager : ILogging
{
    public static LoggingManager Instance { get; } = new();

    /// <summary>
    /// Every access to this dictionary happens under a lock on it.
    /// </summary>
    private readonly Dictionary<string, (LoggingLevel Level, List<ILoggingObserver> Observers)> channels = new();

    private LoggingManager()
    {
        AddChannel(ILogging.channelDefault);
    }

    public void AddChannel(string channel)
    {
        lock (channels)
        {
            channels.TryAdd(channel, (LoggingLevel.Info, new List<ILoggingObserver>()));
        }
    }

    public void AddChannelObserver(string channel, ILoggingObserver observer)
    {
        AddChannel(channel);
        lock (channels)
        {
            channels[channel].Observers.Add(observer);
        }
    }

    public void SetLogLevel(string channel, LoggingLevel level)
    {
        AddChannel(channel);
        lock (channels)
        {
            // The entry is a value tuple, so the level is changed by storing a new tuple that
            // keeps the same observer list.
            channels[channel] = (level, channels[channel].Observers);
        }
    }

    public void Error(string channel, string message, bool timestamp = true) => Write(LoggingLevel.Error, channel, message, timestamp);

    public void Warning(string channel, string message, bool timestamp = true) => Write(LoggingLevel.Warning, channel, message, timestamp);

    public void Info(string channel, string message, bool timestamp = true) => Write(LoggingLevel.Info, channel, message, timestamp);

    public void Debug1(string channel, string message, bool timestamp = true) => Write(LoggingLevel.Debug1, channel, message, timestamp);

    public void Debug2(string channel, string message, bool timestamp = true) => Write(LoggingLevel.Debug2, channel, message, timestamp);

    public void Debug3(string channel, string message, bool timestamp = true) => Write(LoggingLevel.Debug3, channel, message, timestamp);

    private void Write(LoggingLevel level, string channel, string message, bool timestamp)
    {
        List<ILoggingObserver> observers;
        lock (channels)
        {
            // Messages sent to a channel that was never added are dropped. Levels compare by enum
            // value, so with Info (2) set, Debug1 (3) is dropped and Warning (1) passes.
            if (!channels.TryGetValue(channel, out var entry) || level > entry.Level)
            {
                return;
            }

            // The observers are copied under the lock and called outside it, so observer.Write
            // never runs while the lock is held.
            observers = entry.Observers.ToList();
        }

        var line = $"[{level}] {message}";
        if (timestamp)
        {
            // With a timestamp a line reads like "2024-01-31 13:05:09 [Info] text"; without one it
            // reads "[Info] text".
            line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}";
        }

        foreach (var observer in observers)
        {
            observer.Write(line);
        }
    }
}
