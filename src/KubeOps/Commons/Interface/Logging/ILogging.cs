/*
 * Messages are written to named channels at six levels, and each channel has its own level and
 * observers. channelDefault is the channel that LoggingManager creates when it is constructed.
 */
namespace KubeOps.Commons.Interface.Logging;

public interface ILogging
{
    const string channelDefault = "default";

    void Error(string channel, string message, bool timestamp = true);

    void Warning(string channel, string message, bool timestamp = true);

    void Info(string channel, string message, bool timestamp = true);

    void Debug1(string channel, string message, bool timestamp = true);

    void Debug2(string channel, string message, bool timestamp = true);

    void Debug3(string channel, string message, bool timestamp = true);

    void AddChannel(string channel);

    void AddChannelObserver(string channel, ILoggingObserver observer);

    void SetLogLevel(string channel, LoggingLevel level);
}
