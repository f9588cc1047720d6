using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using IxtaTia.Helpers;
using IxtaTia.Services;

namespace IxtaTia.Services
{
    /// <summary>
    /// Автозагрузка через задачу планировщика "IxtaTia" при входе пользователя: программе нужны права администратора,
    /// а такую программу Windows не запускает из ключа Run или папки автозагрузки.
    /// </summary>
    public static class AutorunHelper
    {
        private const string AppName = "IxtaTia";

        /// <summary>
        /// Проверяет, есть ли задача автозагрузки в планировщике.
        /// </summary>
        public static bool IsInStartup()
        {
            try
            {
                // Exit code 0 means the task exists. Any other code, or a failure to run schtasks
                // at all, is reported as not in startup.
                return RunSchtasks($"/Query /TN \"{AppName}\"").ExitCode == 0;
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Создает (или заменяет) задачу планировщика: запуск при входе текущего пользователя с наивысшими правами,
        /// в том числе от батареи и без ограничения времени работы, с указанными аргументами запуска.
        /// </summary>
        /// <param name="withTray">Запускать сразу в трей.</param>
        /// <param name="autoTimer05">Автоматически стартовать таймер 0.5 мс.</param>
        public static bool AddToStartup(bool withTray = true, bool autoTimer05 = true)
        {
            try
            {
                string? exePath = Environment.ProcessPath;
                // ProcessPath can be null. Without a path there is nothing for the task to launch,
                // so this counts as a failure.
                if (string.IsNullOrEmpty(exePath)) return false;

                // Собираем аргументы командной строки
                string args = "";
                if (withTray)
                {
                    args += " --tray";
                }
                if (autoTimer05)
                {
                    args += " --timer05";
                }

                // Used only in the success log. The task itself stores the executable and the
                // arguments in separate Command and Arguments elements.
                string runCommand = $"\"{exePath}\"{args}";
                string user = $"{Environment.UserDomainName}\\{Environment.UserName}";
                XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                // HighestAvailable gives the elevated token to an administrator; InteractiveToken
                // runs the task in the user's own session. PT0S disables the run-time limit.
                var task = new XElement(ns + "Task", new XAttribute("version", "1.2"),
                    new XElement(ns + "Triggers", new XElement(ns + "LogonTrigger", new XElement(ns + "UserId", user))),
                    new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"),
                        new XElement(ns + "UserId", user),
                        new XElement(ns + "LogonType", "InteractiveToken"),
                        new XElement(ns + "RunLevel", "HighestAvailable"))),
                    new XElement(ns + "Settings",
                        new XElement(ns + "DisallowStartIfOnBatteries", false),
                        new XElement(ns + "StopIfGoingOnBatteries", false),
                        new XElement(ns + "ExecutionTimeLimit", "PT0S")),
                    new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                        new XElement(ns + "Exec", new XElement(ns + "Command", $"\"{exePath}\""), new XElement(ns + "Arguments", args.Trim()))));

                // schtasks читает описание задачи только из файла
                string xmlPath = Path.Combine(Path.GetTempPath(), $"{AppName}_task.xml");
                // Save writes the file in the encoding named by the declaration, so the bytes
                // match the declared UTF-16.
                new XDocument(new XDeclaration("1.0", "UTF-16", null), task).Save(xmlPath);
                try
                {
                    // /F replaces an existing task of the same name, so calling this again updates
                    // the arguments instead of failing.
                    var (code, output) = RunSchtasks($"/Create /TN \"{AppName}\" /XML \"{xmlPath}\" /F");
                    if (code != 0)
                    {
                        LogService.Default.LogError($"[Автозапуск] Ошибка добавления в автозагрузку: {output}");
                        return false;
                    }
                }
                finally
                {
                    // Runs on success and on failure, so the temporary file never outlives the
                    // call.
                    File.Delete(xmlPath);
                }

                LogService.Default.LogSuccess($"[Автозапуск] Приложение добавлено в автозагрузку Windows ({runCommand}).");
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError("[Автозапуск] Ошибка добавления в автозагрузку", ex);
                return false;
            }
        }

        /// <summary>
        /// Удаляет задачу автозагрузки из планировщика.
        /// </summary>
        public static bool RemoveFromStartup()
        {
            try
            {
                // /F skips the confirmation prompt, which would otherwise wait for console input.
                // Deleting a task that does not exist returns non-zero and is reported as a
                // failure.
                var (code, output) = RunSchtasks($"/Delete /TN \"{AppName}\" /F");
                if (code != 0)
                {
                    LogService.Default.LogError($"[Автозапуск] Ошибка удаления из автозагрузки: {output}");
                    return false;
                }
                LogService.Default.LogSuccess("[Автозапуск] Приложение удалено из автозагрузки Windows.");
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError("[Автозапуск] Ошибка удаления из автозагрузки", ex);
                return false;
            }
        }

        // Методы вызываются из UI-потока: ждем команду в пуле потоков, иначе await в RunAsync вернулся бы в занятый UI-поток
        private static (int ExitCode, string Output) RunSchtasks(string arguments) =>
            Task.Run(() => CommandHelper.RunAsync("schtasks.exe", arguments, LogService.Default)).GetAwaiter().GetResult();
    }
}
