/*
 * Wraps Microsoft.Win32 registry access in static calls addressed by hive, subkey path and view,
 * with the 64-bit view as the default. OpenBaseKey returns the raw base key. Each other method
 * opens a base key for one read, write, delete or existence check and disposes it again, except
 * that a successful OpenSubKey hands the opened key to the caller. In every method except
 * OpenBaseKey, exceptions are caught and logged through LogService.LogError with the hive and
 * path, then turned into a fallback: null, the caller's default, or false. GetInt and GetString
 * sit on top of GetValue, and SetDword and SetString on top of SetValue.
 */
using System;
using Microsoft.Win32;
using IxtaTia.Services;

namespace IxtaTia.Helpers
{
    /// <summary>
    /// Высокоуровневые обертки для работы с системным реестром Windows.
    /// Исключает падения приложения при попытках доступа к несуществующим ключам
    /// и подавляет UnauthorizedAccessException при работе с ACL защищенными разделами.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Открывает базовый ключ реестра с поддержкой необходимого представления (Registry64 / Registry32).
        /// </summary>
        public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view = RegistryView.Registry64)
        {
            // Has no try/catch of its own; every method in this class calls it inside its own try
            // block.
            return RegistryKey.OpenBaseKey(hive, view);
        }

        /// <summary>
        /// Безопасно открывает подраздел реестра. Возвращает null, если раздел не существует или необходимы права Admin.
        /// </summary>
        public static RegistryKey? OpenSubKey(RegistryHive hive, string subKey, bool writable = false, RegistryView view = RegistryView.Registry64)
        {
            // Declared outside the try so the catch can dispose the base key when OpenSubKey
            // throws after the base key was opened.
            RegistryKey? baseKey = null;
            try
            {
                baseKey = OpenBaseKey(hive, view);
                // Returns null when the path doesn't exist; permission problems surface as
                // exceptions and go to the catch.
                var key = baseKey.OpenSubKey(subKey, writable);
                if (key == null)
                {
                    // With no subkey to return, nothing else would close the base key.
                    baseKey.Dispose();
                    return null;
                }
                // The caller owns the returned key and has to dispose it.
                return key;
            }
            catch (Exception ex)
            {
                baseKey?.Dispose();
                LogService.LogError($"[RegistryHelper] Ошибка открытия ключа {hive}\\{subKey}", ex);
                // Null covers both a missing path and a failure, so a caller can't tell them apart
                // without the log.
                return null;
            }
        }

        /// <summary>
        /// Безопасно получает значение реестра. Возвращает defaultValue при любой ошибке.
        /// </summary>
        public static object? GetValue(RegistryHive hive, string subKey, string valueName, object? defaultValue = null, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                // The using declarations dispose both keys when the method returns, after the
                // value has already been read.
                using var baseKey = OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subKey, false);
                // A missing subkey (key is null) and a missing value name (GetValue returns null)
                // both fall through to defaultValue. For example, reading an absent name with
                // defaultValue 5 returns 5.
                return key?.GetValue(valueName) ?? defaultValue;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[RegistryHelper] Ошибка чтения {hive}\\{subKey}\\{valueName}", ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Безопасно читает целочисленное (REG_DWORD) значение из реестра.
        /// </summary>
        public static int GetInt(RegistryHive hive, string subKey, string valueName, int defaultValue = 0, RegistryView view = RegistryView.Registry64)
        {
            // The default is passed down, so an absent value comes back as the boxed default and
            // still matches the int pattern below.
            var value = GetValue(hive, subKey, valueName, defaultValue, view);
            // REG_DWORD values are read back as int.
            if (value is int intVal) return intVal;
            // A REG_SZ holding "42" parses to 42. Any other type, such as a REG_QWORD read back as
            // long, and any text that doesn't parse both fall to defaultValue.
            if (value is string str && int.TryParse(str, out int parsed)) return parsed;
            return defaultValue;
        }

        /// <summary>
        /// Безопасно читает строковое значение из реестра.
        /// </summary>
        public static string? GetString(RegistryHive hive, string subKey, string valueName, string? defaultValue = null, RegistryView view = RegistryView.Registry64)
        {
            var value = GetValue(hive, subKey, valueName, defaultValue, view);
            // Any non-null value is converted with ToString, so a DWORD of 1 comes back as "1".
            return value?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// Безопасно устанавливает значение в реестр. Создает подразделы при необходимости.
        /// </summary>
        public static bool SetValue(RegistryHive hive, string subKey, string valueName, object value, RegistryValueKind valueKind, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive, view);
                // CreateSubKey opens the path writable and creates every missing level on the way.
                // For example, writing under A\B\C when only A exists creates B and C.
                using var key = baseKey.CreateSubKey(subKey, true);
                if (key == null) return false;
                // A value that doesn't fit the requested kind makes SetValue throw, and the catch
                // turns that into false.
                key.SetValue(valueName, value, valueKind);
                return true;
            }
            catch (Exception ex)
            {
                // Access denied on protected keys, such as writing under HKLM without elevation,
                // ends here and returns false.
                LogService.LogError($"[RegistryHelper] Ошибка записи {hive}\\{subKey}\\{valueName}", ex);
                return false;
            }
        }

        /// <summary>
        /// Безопасно устанавливает REG_DWORD значение.
        /// </summary>
        public static bool SetDword(RegistryHive hive, string subKey, string valueName, int value, RegistryView view = RegistryView.Registry64)
        {
            // Delegates to SetValue, so it also creates the subkey path when it is missing.
            return SetValue(hive, subKey, valueName, value, RegistryValueKind.DWord, view);
        }

        /// <summary>
        /// Безопасно устанавливает REG_SZ значение.
        /// </summary>
        public static bool SetString(RegistryHive hive, string subKey, string valueName, string value, RegistryView view = RegistryView.Registry64)
        {
            return SetValue(hive, subKey, valueName, value, RegistryValueKind.String, view);
        }

        /// <summary>
        /// Безопасно удаляет значение реестра.
        /// </summary>
        public static bool DeleteValue(RegistryHive hive, string subKey, string valueName, bool throwOnMissingValue = false, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive, view);
                // Opened writable because deleting a value needs write access to the key. A
                // missing key returns false without touching anything.
                using var key = baseKey.OpenSubKey(subKey, true);
                if (key == null) return false;
                // With throwOnMissingValue false, an absent value is ignored and the method still
                // returns true. With true, the exception goes to the catch and the result is
                // false.
                key.DeleteValue(valueName, throwOnMissingValue);
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[RegistryHelper] Ошибка удаления значения {hive}\\{subKey}\\{valueName}", ex);
                return false;
            }
        }

        /// <summary>
        /// Безопасно удаляет подраздел реестра без удаления дочерних.
        /// </summary>
        public static bool DeleteSubKey(RegistryHive hive, string subKey, bool throwOnMissingSubKey = false, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive, view);
                // DeleteSubKey throws InvalidOperationException when the key still has child keys,
                // so a non-empty branch is logged and returns false; DeleteSubKeyTree below
                // removes such branches. A missing key returns true unless throwOnMissingSubKey is
                // set.
                baseKey.DeleteSubKey(subKey, throwOnMissingSubKey);
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[RegistryHelper] Ошибка удаления подраздела {hive}\\{subKey}", ex);
                return false;
            }
        }

        /// <summary>
        /// Безопасно удаляет ветку реестра вместе со всеми её дочерними элементами.
        /// </summary>
        public static bool DeleteSubKeyTree(RegistryHive hive, string subKey, bool throwOnMissingSubKey = false, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive, view);
                // Removes the key and everything beneath it. As with DeleteSubKey, a missing
                // branch counts as success when throwOnMissingSubKey is false.
                baseKey.DeleteSubKeyTree(subKey, throwOnMissingSubKey);
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[RegistryHelper] Ошибка удаления ветки {hive}\\{subKey}", ex);
                return false;
            }
        }

        /// <summary>
        /// Проверяет наличие ключа реестра.
        /// </summary>
        public static bool KeyExists(RegistryHive hive, string subKey, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subKey, false);
                // Only existence is tested. A key that exists but can't be opened for reading
                // throws, and the catch reports it as absent (false).
                return key != null;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[RegistryHelper] Ошибка проверки существования ключа {hive}\\{subKey}", ex);
                return false;
            }
        }

        /// <summary>
        /// Проверяет наличие значения в ключе реестра.
        /// </summary>
        public static bool ValueExists(RegistryHive hive, string subKey, string valueName, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subKey, false);
                // GetValue returns null for a missing name, so a missing key and a missing value
                // both give false.
                return key?.GetValue(valueName) != null;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[RegistryHelper] Ошибка проверки значения {hive}\\{subKey}\\{valueName}", ex);
                return false;
            }
        }
    }
}
