/*
 * Checks that RamAutoCleanerService.Instance writes its settings to IxtaTia/ram_cleaner.json under
 * a temporary LocalApplicationData, reading the file back with System.Text.Json.
 */
using System.Text.Json;
using IxtaTia.Services;
using Xunit;

namespace IxtaTia.Tests
{
    // Настройки автоочистки ОЗУ в ram_cleaner.json (HOME — временная папка)
    [Collection("Env")]
    public class RamAutoCleanerSettingsTests : IDisposable
    {
        private readonly TempHome _home = new();

        public void Dispose() => _home.Dispose();

        /// <summary>
        /// Reads the file on disk rather than the service's memory, so tests see what persists.
        /// </summary>
        private RamAutoCleanerSettings ReadFile()
        {
            string path = Path.Combine(_home.LocalAppData, "IxtaTia", "ram_cleaner.json");
            return JsonSerializer.Deserialize<RamAutoCleanerSettings>(File.ReadAllText(path))!;
        }

        [Fact]
        public void UpdateSettings_SavesValues_AndExitKeepsItEnabled()
        {
            var service = RamAutoCleanerService.Instance;

            // Arguments are enabled, interval in minutes and threshold in GB, as the asserts below
            // show.
            service.UpdateSettings(true, 5, 3);
            var saved = ReadFile();
            Assert.True(saved.IsEnabled);
            Assert.Equal(5, saved.IntervalMinutes);
            Assert.Equal(3.0, saved.ThresholdGb);

            // Выход из программы (App.OnExit) не должен выключать автоочистку к следующему запуску
            service.Dispose();
            // After Dispose the file must still say enabled.
            Assert.True(ReadFile().IsEnabled);
        }

        [Fact]
        public void UpdateSettings_ZeroInterval_KeptAtOneMinute()
        {
            // An interval of 0 is stored as 1, so one minute is the lower bound.
            RamAutoCleanerService.Instance.UpdateSettings(false, 0, 2);

            Assert.Equal(1, ReadFile().IntervalMinutes);
        }
    }
}
