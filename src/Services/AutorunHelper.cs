using System;
using Microsoft.Win32;
using IxtaTia.Services;

namespace IxtaTia.Services
{
    public static class AutorunHelper
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "IxtaTia";

        /// <summary>
        /// Проверяет, зарегистрировано ли приложение в автозагрузке реестра.
        /// </summary>
        public static bool IsInStartup()
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(RunKeyPath, false);
                if (key == null) return false;

                var val = key.GetValue(AppName) as string;
                return !string.IsNullOrEmpty(val);
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Добавляет приложение в автозагрузку Windows с указанными аргументами запуска.
        /// </summary>
        /// <param name="withTray">Запускать сразу в трей.</param>
        /// <param name="autoTimer05">Автоматически стартовать таймер 0.5 мс.</param>
        public static bool AddToStartup(bool withTray = true, bool autoTimer05 = true)
        {
            try
            {
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath)) return false;

                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(RunKeyPath, true);
                if (key == null) return false;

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

                string runCommand = $"\"{exePath}\"{args}";
                key.SetValue(AppName, runCommand, RegistryValueKind.String);
                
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
        /// Удаляет приложение из автозагрузки Windows.
        /// </summary>
        public static bool RemoveFromStartup()
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(RunKeyPath, true);
                if (key == null) return false;

                key.DeleteValue(AppName, false);
                LogService.Default.LogSuccess("[Автозапуск] Приложение удалено из автозагрузки Windows.");
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError("[Автозапуск] Ошибка удаления из автозагрузки", ex);
                return false;
            }
        }
    }
}
