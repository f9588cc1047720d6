/*
 * Defines a log record and a logging contract. The implementation appends each record, with a
 * timestamp and its level, to a log file in the app data folder and then raises an event for
 * subscribers. Static helpers send exception messages through the shared Default instance. All
 * instances use one lock for file writes, but each instance has its own event subscribers.
 */
using System;
using System.IO;
using IxtaTia.Helpers;

namespace IxtaTia.Services
{
    /// <summary>
    /// Запись журнала: текст сообщения и его уровень.
    /// </summary>
    public class LogEntry
    {
        public string Message { get; set; } = string.Empty;
        public LogLevel Level { get; set; }
    }

    public interface ILogService
    {
        void Log(string message, LogLevel level);
        void LogInfo(string message);
        void LogSuccess(string message);
        void LogWarning(string message);
        void LogError(string message);
    }

    /// <summary>
    /// Журнал приложения: передает записи подписчикам страницы (OnLog)
    /// и дописывает их в файл %LocalAppData%\IxtaTia\ixtatia.log.
    /// </summary>
    public class LogService : ILogService
    {
        private static readonly object _fileLock = new();

        public static LogService Default { get; } = new LogService();

        public event Action<LogEntry>? OnLog;

        public void Log(string message, LogLevel level)
        {
            var entry = new LogEntry { Message = message, Level = level };
            // The file is written before OnLog is raised, so the record is saved even if a
            // subscriber throws.
            WriteToFile(entry);
            OnLog?.Invoke(entry);
        }

        public void LogInfo(string message) => Log(message, LogLevel.Info);
        public void LogSuccess(string message) => Log(message, LogLevel.Success);
        public void LogWarning(string message) => Log(message, LogLevel.Warning);
        public void LogError(string message) => Log(message, LogLevel.Error);

        /// <summary>
        /// Only the exception type name and message are logged, without the stack trace or inner
        /// exceptions.
        /// </summary>
        public static void LogError(Exception ex) => Default.LogError($"[Исключение] {ex.GetType().Name}: {ex.Message}");

        public static void LogError(string message, Exception ex) => Default.LogError($"{message}: {ex.Message}");

        private static void WriteToFile(LogEntry entry)
        {
            try
            {
                // The lock is static, so writes from separate instances in this process cannot
                // interleave on the same file.
                lock (_fileLock)
                {
                    File.AppendAllText(AppDataHelper.GetFilePath("ixtatia.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{entry.Level}] {entry.Message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Журнал не должен прерывать работу приложения
            }
        }
    }
}
