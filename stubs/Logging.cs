// Stand-in for the SDK's logging: each line goes to standard error, tagged with the log id.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>
    /// A plug-in's log.
    /// </summary>
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        void Debug(string message);
        void Debug(Exception exception, string source);
        void Verbose(string message);
        void Info(string message);
    }

    /// <summary>
    /// Writes each line, tagged with the log id and its level, to standard error.
    /// </summary>
    public class DtpLog(string logId) : IDtpLog
    {
        private readonly string _logId = logId;

        public IDtpLog Error(string message)
        {
            Write("Error", message);
            return this;
        }

        public void Debug(string message) => Write("Debug", message);

        public void Debug(Exception exception, string source) => Write("Debug", $"{source}: {exception}");

        public void Verbose(string message) => Write("Verbose", message);

        public void Info(string message) => Write("Info", message);

        private void Write(string level, string message) => Console.Error.WriteLine($"[{_logId}] {level}: {message}");
    }
}
