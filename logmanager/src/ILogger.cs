/*
 * A shared contract that lets callers log a level and message without knowing which log file
 * receives it.
 */
namespace logmanager
{
    public interface ILogger
    {
        void Log(string level, string message);
    }
}
