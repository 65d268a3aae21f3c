/*
 * Writes application log events to a new file under the logs folder of the shared app data path,
 * through a Serilog file sink that keeps Information level and above. Each instance opens its own
 * file, and the three methods forward their template and values unchanged to that logger.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BlinkEase.App.Core
{
    public class AppLogger : IAppLogger
    {
        private readonly Logger _logger;
        public AppLogger()
        {
            // Ensure the log directory exists
            var logDirectory = Path.Combine(UserPreferences.AppDataPath, "logs");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
            // The name joins the UTC date in yyyyMMdd form with a fresh GUID, so two loggers
            // created on the same day still write to separate files.
            var logFilePath = Path.Combine(logDirectory, $"{DateTimeOffset.UtcNow:yyyyMMdd}.{Guid.NewGuid()}.log").ToString();
            _logger = new LoggerConfiguration()
                         .WriteTo.File(logFilePath, LogEventLevel.Information, fileSizeLimitBytes: 1073741824L) // Maximum file size of 1 GB per file
                         .CreateLogger();
        }

        public void Information(string messageTemplate, params object[] propertyValues)
        {
            _logger.Information(messageTemplate, propertyValues);
        }

        public void Warning(string messageTemplate, params object[] propertyValues)
        {
            _logger.Warning(messageTemplate, propertyValues);
        }

        public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            _logger.Error(exception, messageTemplate, propertyValues);
        }
    }
}
