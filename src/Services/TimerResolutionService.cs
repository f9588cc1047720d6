using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using IxtaTia.Helpers;

namespace IxtaTia.Services
{
    /// <summary>
    /// Разрешение системного таймера, мс. MinMs — самое точное (0.5), MaxMs — самое грубое (15.625).
    /// </summary>
    public class TimerResolutionInfo
    {
        public double CurrentMs { get; set; }
        public double MinMs { get; set; }
        public double MaxMs { get; set; }
    }

    public class TimerResolutionSettings
    {
        public bool AutoSetOnStartup { get; set; } = false; // Ставить 0.5 мс при запуске программы
    }

    /// <summary>
    /// Высокое разрешение системного таймера (NtSetTimerResolution).
    /// Запрос действует, пока процесс жив, поэтому окно уходит в трей вместо закрытия.
    /// </summary>
    public sealed class TimerResolutionService : IDisposable
    {
        private static readonly Lazy<TimerResolutionService> _instance = new(() => new TimerResolutionService());
        public static TimerResolutionService Instance => _instance.Value;

        private readonly ILogService _log = new LogService();
        private uint _requestedUnits; // Запрошенное разрешение в единицах по 100 нс

        public bool IsActive { get; private set; }

        public event Action<bool>? StateChanged;

        private const int ProcessPowerThrottling = 4;
        private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        private const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution, out uint currentResolution);

        [DllImport("ntdll.dll")]
        private static extern int NtSetTimerResolution(uint desiredResolution, [MarshalAs(UnmanagedType.U1)] bool setResolution, out uint currentResolution);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr hProcess, int processInformationClass, ref PROCESS_POWER_THROTTLING_STATE processInformation, int processInformationSize);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        private TimerResolutionService() { }

        private static string GetConfigPath()
        {
            return AppDataHelper.GetFilePath("timer_resolution.json");
        }

        /// <summary>
        /// Текущее, самое точное и самое грубое разрешение таймера в мс.
        /// </summary>
        public TimerResolutionInfo Query()
        {
            // У NtQueryTimerResolution "Minimum" — самое грубое значение (15.625 мс), "Maximum" — самое точное (0.5 мс)
            NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);
            return new TimerResolutionInfo
            {
                CurrentMs = current / 10000.0,
                MinMs = finest / 10000.0,
                MaxMs = coarsest / 10000.0
            };
        }

        /// <summary>
        /// Запрашивает разрешение таймера. makePermanent — ставить его снова при каждом запуске программы.
        /// </summary>
        public void SetResolution(double ms, bool makePermanent)
        {
            // Windows 11 не учитывает запрос таймера от скрытого (свернутого в трей) процесса без этого флага
            var throttling = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION,
                StateMask = 0
            };
            if (!SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref throttling, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>()))
            {
                _log.LogWarning($"[Таймер] Не удалось отключить троттлинг таймера для процесса (код {Marshal.GetLastWin32Error()}).");
            }

            _requestedUnits = (uint)Math.Round(ms * 10000);
            int status = NtSetTimerResolution(_requestedUnits, true, out uint current);
            if (status != 0)
            {
                _log.LogError($"[Таймер] NtSetTimerResolution вернул 0x{status:X8}.");
                return;
            }

            IsActive = true;
            if (makePermanent) SaveSettings(true);
            _log.LogSuccess($"[Таймер] Разрешение таймера установлено: {current / 10000.0:F4} мс (запрошено {ms} мс).");
            StateChanged?.Invoke(true);
        }

        /// <summary>
        /// Снимает запрос разрешения. makePermanent — больше не ставить его при запуске.
        /// </summary>
        public void ResetResolution(bool makePermanent)
        {
            if (IsActive)
            {
                NtSetTimerResolution(_requestedUnits, false, out uint current);
                IsActive = false;
                _log.LogInfo($"[Таймер] Запрос разрешения снят, текущее: {current / 10000.0:F4} мс.");
            }

            if (makePermanent) SaveSettings(false);
            StateChanged?.Invoke(false);
        }

        /// <summary>
        /// Включена ли установка 0.5 мс при запуске программы.
        /// </summary>
        public static bool IsAutoTimerEnabled()
        {
            try
            {
                string path = GetConfigPath();
                if (!File.Exists(path)) return false;
                return JsonSerializer.Deserialize<TimerResolutionSettings>(File.ReadAllText(path))?.AutoSetOnStartup == true;
            }
            catch (Exception ex)
            {
                LogService.Default.LogWarning("[Таймер] Не удалось загрузить настройки: " + ex.Message);
                return false;
            }
        }

        private void SaveSettings(bool autoSetOnStartup)
        {
            try
            {
                var settings = new TimerResolutionSettings { AutoSetOnStartup = autoSetOnStartup };
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetConfigPath(), json);
            }
            catch (Exception ex)
            {
                _log.LogWarning("[Таймер] Не удалось сохранить настройки: " + ex.Message);
            }
        }

        /// <summary>
        /// При выходе снимает запрос, сохраненный выбор не меняет.
        /// </summary>
        public void Dispose()
        {
            ResetResolution(false);
        }
    }
}
