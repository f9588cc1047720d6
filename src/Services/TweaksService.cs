using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using IxtaTia.Helpers;

namespace IxtaTia.Services
{
    /// <summary>
    /// Результат применения или отката твика.
    /// </summary>
    public class TweakResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Системные и сетевые твики Windows: реестр, службы, планировщик, powercfg, netsh.
    /// Каждая запись в реестр, команда и изменение службы попадают в журнал с тегами [РЕЕСТР], [КОМАНДА], [СЛУЖБА].
    /// </summary>
    public partial class TweaksService
    {
        private readonly ILogService _log;

        public TweaksService(ILogService logService)
        {
            _log = logService;
        }

        public TweaksService() : this(new LogService()) { }

        private static TweakResult Ok(string message) => new() { Success = true, Message = message };
        private static TweakResult Fail(string message) => new() { Success = false, Message = message };

        /// <summary>
        /// Записывает REG_DWORD через RegistryHelper и журналирует результат.
        /// </summary>
        private bool WriteDword(RegistryHive hive, string subKey, string name, int value)
        {
            bool ok = RegistryHelper.SetDword(hive, subKey, name, value);
            _log.Log($"[РЕЕСТР] {hive}\\{subKey}\\{name} = {value}" + (ok ? "" : " — отказано в доступе"), ok ? LogLevel.Info : LogLevel.Error);
            return ok;
        }

        /// <summary>
        /// Записывает REG_SZ через RegistryHelper и журналирует результат.
        /// </summary>
        private bool WriteString(RegistryHive hive, string subKey, string name, string value)
        {
            bool ok = RegistryHelper.SetString(hive, subKey, name, value);
            _log.Log($"[РЕЕСТР] {hive}\\{subKey}\\{name} = \"{value}\"" + (ok ? "" : " — отказано в доступе"), ok ? LogLevel.Info : LogLevel.Error);
            return ok;
        }

        /// <summary>
        /// Удаляет значение (возврат к умолчанию Windows). Отсутствующее значение — не ошибка.
        /// </summary>
        private bool RemoveValue(RegistryHive hive, string subKey, string name)
        {
            bool ok = !RegistryHelper.ValueExists(hive, subKey, name) || RegistryHelper.DeleteValue(hive, subKey, name);
            _log.Log($"[РЕЕСТР] Удаление {hive}\\{subKey}\\{name}" + (ok ? "" : " — отказано в доступе"), ok ? LogLevel.Info : LogLevel.Error);
            return ok;
        }

        /// <summary>
        /// Запускает консольную команду скрыто и возвращает код выхода и вывод.
        /// </summary>
        private Task<(int ExitCode, string Output)> RunCommandAsync(string fileName, string arguments) =>
            CommandHelper.RunAsync(fileName, arguments, _log);

        /// <summary>
        /// Меняет тип запуска службы через sc config и журналирует результат с тегом [СЛУЖБА].
        /// </summary>
        private async Task<(int ExitCode, string Output)> ConfigureServiceAsync(string service, string startMode)
        {
            var result = await RunCommandAsync("sc.exe", $"config {service} start= {startMode}");
            _log.Log($"[СЛУЖБА] {service}: тип запуска {startMode}" + (result.ExitCode == 0 ? "" : $" — ошибка {result.ExitCode}: {result.Output}"),
                result.ExitCode == 0 ? LogLevel.Info : LogLevel.Error);
            return result;
        }

        private static string CommandReason(int exitCode, string output) => $"код {exitCode}: {output}";

        /// <summary>
        /// Итог твика по результатам записей: журналирует и возвращает TweakResult.
        /// </summary>
        private TweakResult Finish(string name, bool ok, string? failReason = null)
        {
            if (ok)
            {
                _log.LogSuccess($"[Твик] {name}: выполнено.");
                return Ok($"{name}: выполнено.");
            }

            string message = $"{name}: не удалось применить ({failReason ?? "отказано в доступе, запустите от имени администратора"}).";
            _log.LogError($"[Твик] {message}");
            return Fail(message);
        }
    }
}
