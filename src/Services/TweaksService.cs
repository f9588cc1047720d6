using System;
using System.Diagnostics;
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
        private async Task<(int ExitCode, string Output)> RunCommandAsync(string fileName, string arguments)
        {
            _log.LogInfo($"[КОМАНДА] {fileName} {arguments}");
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var process = Process.Start(psi);
                if (process == null) return (-1, "Процесс не запущен");

                var stdOut = process.StandardOutput.ReadToEndAsync();
                var stdErr = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                string output = ((await stdOut) + (await stdErr)).Trim();

                if (process.ExitCode != 0)
                    _log.LogWarning($"[КОМАНДА] {fileName} завершилась с кодом {process.ExitCode}: {output}");
                return (process.ExitCode, output);
            }
            catch (Exception ex)
            {
                _log.LogError($"[КОМАНДА] Ошибка запуска {fileName}: {ex.Message}");
                return (-1, ex.Message);
            }
        }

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
