/*
 * Collects autostart entries from three Run registry keys and two Startup folders, and enables,
 * disables or deletes them. Whether an entry is enabled comes from a binary value of the same name
 * under a matching StartupApproved subkey, not from the entry's own location. Toggling writes that
 * value and deleting removes it. GetRunKey and GetApprovedKey each map a location type to its key,
 * so both switches must be updated together when a type is added. Reads and writes run on
 * thread-pool tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using IxtaTia.Helpers;
using IxtaTia.Models;

namespace IxtaTia.Services
{
    /// <summary>
    /// Автозагрузка Windows: ключи Run в реестре и папки «Автозагрузка».
    /// Включение и отключение — через Explorer\StartupApproved, так же как в Диспетчере задач.
    /// </summary>
    public class StartupService : IStartupService
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The trailing backslash lets an approval subkey name be appended directly, as in
        /// ApprovedKey + "Run32".
        /// </summary>
        private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        private readonly ILogService _log = new LogService();

        public Task<List<StartupEntry>> GetStartupEntriesAsync()
        {
            return Task.Run(() =>
            {
                var entries = new List<StartupEntry>();
                // The reading order sets the list order: HKCU, HKLM, the HKLM 32-bit key, then the
                // user folder and the common folder. If one location fails, the error is logged
                // and the remaining locations are still read.
                ReadRegistry(entries, StartupLocationType.CurrentUserRegistry, @"Реестр: HKCU\Run");
                ReadRegistry(entries, StartupLocationType.LocalMachineRegistry, @"Реестр: HKLM\Run");
                ReadRegistry(entries, StartupLocationType.LocalMachineRegistry32, @"Реестр: HKLM\WOW6432Node\Run");
                ReadFolder(entries, StartupLocationType.UserStartupFolder,
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Папка автозагрузки пользователя");
                ReadFolder(entries, StartupLocationType.CommonStartupFolder,
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Общая папка автозагрузки");

                _log.LogInfo($"[Автозагрузка] Найдено записей: {entries.Count}");
                return entries;
            });
        }

        public async Task<bool> ToggleEntryAsync(StartupEntry entry, bool enable)
        {
            // Only the approval value is written. The Run value or shortcut file itself is not
            // touched.
            var (hive, subKey) = GetApprovedKey(entry.LocationType);

            // Формат Диспетчера задач: 12 байт, DWORD 2 (включено) или 3 (отключено), затем FILETIME отключения
            var data = new byte[12];
            // Enabling writes 02 followed by eleven zero bytes. Disabling writes 03 and stores the
            // current UTC time as a FILETIME in bytes 4 to 11.
            data[0] = enable ? (byte)0x02 : (byte)0x03;
            if (!enable)
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);

            // The 12 bytes replace any earlier value. On failure IsEnabled stays unchanged, so the
            // model still matches the registry.
            bool ok = await Task.Run(() => RegistryHelper.SetValue(hive, subKey, entry.KeyOrFileName, data, RegistryValueKind.Binary));
            if (ok)
            {
                entry.IsEnabled = enable;
                _log.LogSuccess($"[Автозагрузка] «{entry.Name}» {(enable ? "включена" : "отключена")}");
            }
            else
            {
                _log.LogError($"[Автозагрузка] Не удалось изменить состояние «{entry.Name}» ({hive}\\{subKey}): нет доступа");
            }
            return ok;
        }

        public Task<bool> DeleteEntryAsync(StartupEntry entry)
        {
            return Task.Run(() =>
            {
                bool ok;
                // A folder entry is deleted as a file using ExecutablePath, which for folder
                // entries is the full path of the file in the folder. A registry entry loses its
                // Run value by name.
                if (IsFolder(entry.LocationType))
                {
                    try
                    {
                        File.Delete(entry.ExecutablePath);
                        ok = true;
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError($"[Автозагрузка] Ошибка удаления ярлыка {entry.ExecutablePath}", ex);
                        ok = false;
                    }
                }
                else
                {
                    var (hive, subKey) = GetRunKey(entry.LocationType);
                    ok = RegistryHelper.DeleteValue(hive, subKey, entry.KeyOrFileName);
                }

                // The approval value is removed only after a successful delete, and the result of
                // that removal is not checked.
                if (ok)
                {
                    // Отметка вкл/выкл больше не нужна
                    var (approvedHive, approvedKey) = GetApprovedKey(entry.LocationType);
                    RegistryHelper.DeleteValue(approvedHive, approvedKey, entry.KeyOrFileName);
                    _log.LogSuccess($"[Автозагрузка] «{entry.Name}» удалена из автозагрузки");
                }
                else
                {
                    _log.LogError($"[Автозагрузка] Не удалось удалить «{entry.Name}» из автозагрузки");
                }
                return ok;
            });
        }

        public void OpenFileLocation(StartupEntry entry)
        {
            try
            {
                // /select opens Explorer on the containing folder with the file highlighted. The
                // path is quoted so spaces in it survive.
                Process.Start("explorer.exe", $"/select,\"{entry.ExecutablePath}\"");
            }
            catch (Exception ex)
            {
                LogService.LogError($"[Автозагрузка] Не удалось открыть расположение {entry.ExecutablePath}", ex);
            }
        }

        private void ReadRegistry(List<StartupEntry> entries, StartupLocationType type, string description)
        {
            var (hive, subKey) = GetRunKey(type);
            try
            {
                using var key = RegistryHelper.OpenSubKey(hive, subKey);
                if (key == null) return;

                // Each value name becomes both the display name and the key used for deletion and
                // approval lookups.
                foreach (string name in key.GetValueNames())
                {
                    string command = key.GetValue(name)?.ToString() ?? string.Empty;
                    entries.Add(CreateEntry(name, command, ParseExecutablePath(command), type, description, name));
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"[Автозагрузка] Ошибка чтения {hive}\\{subKey}", ex);
            }
        }

        private void ReadFolder(List<StartupEntry> entries, StartupLocationType type, string folder, string description)
        {
            try
            {
                if (!Directory.Exists(folder)) return;

                foreach (string file in Directory.GetFiles(folder))
                {
                    string fileName = Path.GetFileName(file);
                    if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue; // служебный файл папки

                    // The display name drops the extension, while the approval key keeps the full
                    // file name. For example, "Tool.lnk" is shown as "Tool".
                    entries.Add(CreateEntry(Path.GetFileNameWithoutExtension(file), file, file, type, description, fileName));
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"[Автозагрузка] Ошибка чтения папки {folder}", ex);
            }
        }

        private static StartupEntry CreateEntry(string name, string command, string executablePath,
            StartupLocationType type, string description, string keyOrFileName)
        {
            // For folder entries this path is the file in the folder, not the program it points
            // to. The icon and publisher are read only when the file exists.
            bool exists = File.Exists(executablePath);
            var entry = new StartupEntry
            {
                Name = name,
                Command = command,
                ExecutablePath = executablePath,
                LocationType = type,
                LocationDescription = description,
                KeyOrFileName = keyOrFileName,
                FileExists = exists,
                Icon = exists ? IconHelper.GetFileIcon(executablePath) : null,
                IsEnabled = IsApproved(type, keyOrFileName)
            };

            if (exists)
            {
                string? company = FileVersionInfo.GetVersionInfo(executablePath).CompanyName;
                if (!string.IsNullOrWhiteSpace(company))
                    entry.Publisher = company;
            }
            return entry;
        }

        /// <summary>
        /// Путь к исполняемому файлу из командной строки: путь в кавычках или префикс до первого ".exe" (как его находит Windows).
        /// </summary>
        private static string ParseExecutablePath(string command)
        {
            // Environment variables are expanded before any parsing, so a command starting with
            // %ProgramFiles% is parsed as its real path.
            string expanded = Environment.ExpandEnvironmentVariables(command).Trim();
            // A leading quote returns the text up to the next quote. For example, "\"C:\Program
            // Files\App\app.exe\" /min" gives C:\Program Files\App\app.exe. With no closing quote,
            // only the quotes are trimmed.
            if (expanded.StartsWith('"'))
            {
                int end = expanded.IndexOf('"', 1);
                return end > 0 ? expanded.Substring(1, end - 1) : expanded.Trim('"');
            }

            // Unquoted commands are cut just after the first ".exe", so "C:\Tools\app.exe -silent"
            // gives "C:\Tools\app.exe". Without ".exe" the whole string, arguments included, is
            // returned.
            int exe = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe >= 0 ? expanded.Substring(0, exe + 4) : expanded;
        }

        /// <summary>
        /// Отметка StartupApproved: нет значения или четный первый байт — включено, нечетный (03) — отключено.
        /// </summary>
        private static bool IsApproved(StartupLocationType type, string valueName)
        {
            var (hive, subKey) = GetApprovedKey(type);
            // Any value that is not a byte array, including a missing value, counts as enabled, as
            // does an empty array. Otherwise the parity of the first byte decides, so 02 means
            // enabled and 03 means disabled.
            return RegistryHelper.GetValue(hive, subKey, valueName) is not byte[] data
                || data.Length == 0
                || data[0] % 2 == 0;
        }

        private static bool IsFolder(StartupLocationType type) =>
            type == StartupLocationType.UserStartupFolder || type == StartupLocationType.CommonStartupFolder;

        /// <summary>
        /// Any unmatched type, including the folder types, falls through to the 32-bit Run key.
        /// ReadRegistry and DeleteEntryAsync call this only for registry types.
        /// </summary>
        private static (RegistryHive Hive, string SubKey) GetRunKey(StartupLocationType type) => type switch
        {
            StartupLocationType.CurrentUserRegistry => (RegistryHive.CurrentUser, RunKey),
            StartupLocationType.LocalMachineRegistry => (RegistryHive.LocalMachine, RunKey),
            _ => (RegistryHive.LocalMachine, RunKey32)
        };

        /// <summary>
        /// The default arm serves CommonStartupFolder.
        /// </summary>
        private static (RegistryHive Hive, string SubKey) GetApprovedKey(StartupLocationType type) => type switch
        {
            StartupLocationType.CurrentUserRegistry => (RegistryHive.CurrentUser, ApprovedKey + "Run"),
            StartupLocationType.LocalMachineRegistry => (RegistryHive.LocalMachine, ApprovedKey + "Run"),
            StartupLocationType.LocalMachineRegistry32 => (RegistryHive.LocalMachine, ApprovedKey + "Run32"),
            StartupLocationType.UserStartupFolder => (RegistryHive.CurrentUser, ApprovedKey + "StartupFolder"),
            _ => (RegistryHive.LocalMachine, ApprovedKey + "StartupFolder")
        };
    }
}
