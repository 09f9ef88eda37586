/*
 * Severity that LoggingHelper writes in brackets into each log line.
 */
namespace MIRIVO.Cross.Logging
{
    public enum LoggingLevel
    {
        Verbose,
        Info,
        Error,
        Critical,
        Exception
    }
}
