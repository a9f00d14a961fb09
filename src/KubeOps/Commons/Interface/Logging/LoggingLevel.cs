/*
 * Severity order: a lower value is more severe, starting with Error at 0.
 */
namespace KubeOps.Commons.Interface.Logging;

public enum LoggingLevel
{
    Error,
    Warning,
    Info,
    Debug1,
    Debug2,
    Debug3,
}
