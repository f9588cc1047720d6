/*
 * Runs a single background loop that, while enabled, wakes every minute and counts down the
 * configured interval. When the count reaches zero it asks MemoryService to purge the standby list
 * if free memory is below the threshold. Settings and the last run's outcome live in one
 * RamAutoCleanerSettings object, read from and written to the JSON file named by GetConfigPath;
 * most state changes rewrite that file and raise SettingsChanged, StatusUpdated or both.
 * Initialize loads the file; without it the defaults stay in memory and are written out by the
 * first Start or Stop.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxtaTia.Helpers;

namespace IxtaTia.Services
{
    /// <summary>
    /// Holds both the user's choices and the last cleanup's outcome, so the status text is kept
    /// across restarts.
    /// </summary>
    public class RamAutoCleanerSettings
    {
        public bool IsEnabled { get; set; } = false;
        public int IntervalMinutes { get; set; } = 15; // Интервал проверки в минутах
        public double ThresholdGb { get; set; } = 2.0;  // Чистка только если свободно меньше 2 ГБ
        public DateTime? LastCleanedAt { get; set; } = null; // Время последней автоочистки
        public double LastFreedMb { get; set; } = 0.0;       // Сколько освобождено при последней авточистке
        public string LastStatus { get; set; } = "Автоочистка выключена"; // Понятный текст статуса
    }

    /// <summary>
    /// Фоновый сервис автоочистки памяти.
    /// Проверяет доступную память по интервалу и выполняет очистку
    /// Standby-списка только при нехватке памяти.
    /// </summary>
    public sealed class RamAutoCleanerService : IDisposable
    {
        /// <summary>
        /// The single instance is built on first access to Instance; the private constructor keeps
        /// other code from creating more.
        /// </summary>
        private static readonly Lazy<RamAutoCleanerService> _instance = new(() => new RamAutoCleanerService());
        public static RamAutoCleanerService Instance => _instance.Value;

        /// <summary>
        /// LoadSettings replaces this object, so handlers should use the instance passed to
        /// SettingsChanged rather than keep an older reference.
        /// </summary>
        public RamAutoCleanerSettings Settings { get; private set; } = new();
        private readonly ILogService _log = new LogService();

        private CancellationTokenSource? _cts;
        private Task? _timerTask;
        /// <summary>
        /// Minutes left before the next check; Start sets it and the loop lowers it once per
        /// minute.
        /// </summary>
        private int _minutesUntilNextCheck = 0;

        public event Action<RamAutoCleanerSettings>? SettingsChanged;
        public event Action<string>? StatusUpdated;

        private RamAutoCleanerService() { }

        private static string GetConfigPath()
        {
            return AppDataHelper.GetFilePath("ram_cleaner.json");
        }

        /// <summary>
        /// Инициализирует сервис, загружает настройки и запускает таймер, если включен.
        /// </summary>
        public void Initialize()
        {
            LoadSettings();
            if (Settings.IsEnabled)
            {
                Start();
            }
            else
            {
                Settings.LastStatus = "Автоочистка выключена";
            }
        }

        /// <summary>
        /// Запускает фоновый цикл проверки памяти.
        /// </summary>
        public void Start()
        {
            // Cancels any running loop before a new one begins; Stop also saves, logs and raises
            // events for the disabled state, which the lines below then replace.
            Stop();
            Settings.IsEnabled = true;
            // The first check happens a full interval after Start, not immediately.
            _minutesUntilNextCheck = Settings.IntervalMinutes;
            _cts = new CancellationTokenSource();
            Settings.LastStatus = $"Активен: проверка каждые {Settings.IntervalMinutes} мин.";
            SaveSettings();
            SettingsChanged?.Invoke(Settings);
            StatusUpdated?.Invoke(Settings.LastStatus);

            var token = _cts.Token; // Цикл получает токен своего запуска, а не поле, которое успеют заменить
            // The loop runs on the thread pool, so the events it raises do not come from the
            // thread that called Start.
            _timerTask = Task.Run(() => RunTimerLoopAsync(token));
            _log.LogSuccess($"[RamAutoCleaner] Умная автоочистка запущена (Интервал: {Settings.IntervalMinutes} мин, Порог: < {Settings.ThresholdGb} ГБ).");
        }

        /// <summary>
        /// Останавливает фоновую автоочистку.
        /// </summary>
        public void Stop()
        {
            if (_cts != null)
            {
                // Cancelling ends the pending Task.Delay with OperationCanceledException, which
                // the loop swallows; the task is not awaited here.
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            Settings.IsEnabled = false;
            Settings.LastStatus = "Автоочистка выключена";
            SaveSettings();
            SettingsChanged?.Invoke(Settings);
            StatusUpdated?.Invoke(Settings.LastStatus);
            _log.LogInfo("[RamAutoCleaner] Автоочистка остановлена.");
        }

        /// <summary>
        /// Обновляет параметры автоочистки (интервал, порог) из UI-страницы.
        /// </summary>
        public void UpdateSettings(bool isEnabled, int intervalMinutes, double thresholdGb)
        {
            // Interval is held to 1 to 1440 minutes, so 0 becomes 1 and 2000 becomes 1440; the
            // threshold is stored as given, and Start or Stop then saves both.
            Settings.IntervalMinutes = Math.Clamp(intervalMinutes, 1, 1440);
            Settings.ThresholdGb = thresholdGb;

            if (isEnabled)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }

        private async Task RunTimerLoopAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Ждем 1 минуту
                    await Task.Delay(TimeSpan.FromMinutes(1), ct);

                    _minutesUntilNextCheck--;

                    // With interval 15 the counter starts at 15, ticks report 14 down to 1, and
                    // the 15th tick runs the check and resets to whatever interval is set at that
                    // moment.
                    if (_minutesUntilNextCheck <= 0)
                    {
                        _minutesUntilNextCheck = Settings.IntervalMinutes;
                        // Awaited, so a slow purge delays the next tick instead of overlapping it.
                        await CheckAndCleanAsync();
                    }
                    else
                    {
                        string status = $"Следующая проверка через {_minutesUntilNextCheck} мин.";
                        StatusUpdated?.Invoke(status);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.LogError("[RamAutoCleaner] Ошибка цикла таймера: " + ex.Message);
            }
        }

        /// <summary>
        /// Проверяет размер свободной памяти и выполняет чистку, если свободной памяти меньше порога.
        /// </summary>
        public async Task<MemoryCleanResult?> CheckAndCleanAsync()
        {
            try
            {
                // Bytes to GB, rounded to two places: 1,610,612,736 bytes gives 1.5, below the
                // default 2.0 so a purge follows, while exactly 2.0 is skipped.
                double availableGb = Math.Round(MemoryService.Instance.GetAvailableBytes() / (1024.0 * 1024 * 1024), 2);

                // Если ThresholdGb = 0 - чистим всегда. Иначе чистим только если свободно меньше порога.
                if (Settings.ThresholdGb > 0 && availableGb >= Settings.ThresholdGb)
                {
                    // A threshold of zero or below never reaches this branch. Skipping saves the
                    // status and raises StatusUpdated but not SettingsChanged.
                    Settings.LastStatus = $"Пропуск: свободно {availableGb:F1} ГБ (порог < {Settings.ThresholdGb:0} ГБ)";
                    SaveSettings();
                    StatusUpdated?.Invoke(Settings.LastStatus);
                    return null;
                }

                var result = await MemoryService.Instance.PurgeStandbyListOnlyAsync();

                Settings.LastCleanedAt = DateTime.Now;
                Settings.LastFreedMb = result.FreedMb;
                if (result.FreedMb > 0)
                {
                    Settings.LastStatus = $"Очищено {result.FreedMb:0} МБ кэша в {Settings.LastCleanedAt:HH:mm} (свободно: {result.AfterAvailableGb:F1} ГБ)";
                }
                else
                {
                    Settings.LastStatus = $"Кэш сброшен в {Settings.LastCleanedAt:HH:mm} (свободно: {result.AfterAvailableGb:F1} ГБ)";
                }

                SaveSettings();
                SettingsChanged?.Invoke(Settings);
                StatusUpdated?.Invoke(Settings.LastStatus);

                return result;
            }
            catch (Exception ex)
            {
                _log.LogError("[RamAutoCleaner] Ошибка автоочистки памяти: " + ex.Message);
                // Null is also returned on a skip; after an error LastStatus keeps its previous
                // text.
                return null;
            }
        }

        private void LoadSettings()
        {
            try
            {
                string path = GetConfigPath();
                // A missing file, invalid JSON or a JSON null all leave the current Settings in
                // place; errors are logged as warnings, not thrown.
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var loaded = JsonSerializer.Deserialize<RamAutoCleanerSettings>(json);
                    if (loaded != null)
                    {
                        Settings = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("[RamAutoCleaner] Не удалось загрузить настройки: " + ex.Message);
            }
        }

        private void SaveSettings()
        {
            try
            {
                string path = GetConfigPath();
                string json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
                // Rewrites the whole file each time; failures only log a warning, so the timer and
                // callers keep running.
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                _log.LogWarning("[RamAutoCleaner] Не удалось сохранить настройки: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Только завершаем цикл: IsEnabled остается в настройках до следующего запуска
            _cts?.Cancel();
            // Unlike Stop, raises no events and writes nothing.
            _cts?.Dispose();
            _cts = null;
        }
    }
}
