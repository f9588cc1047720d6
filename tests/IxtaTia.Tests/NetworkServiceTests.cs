/*
 * Runs the DNS benchmark and its result cache through the shared NetworkService.Instance. A new
 * TempHome is made for each test instance and disposed afterwards, so the cache file is written to
 * a temporary folder.
 */
using IxtaTia.Models;
using IxtaTia.Services;
using Xunit;

namespace IxtaTia.Tests
{
    // Замер DNS пингует только 127.0.0.1; кэш пишется во временный HOME
    [Collection("Env")]
    public class NetworkServiceTests : IDisposable
    {
        private readonly TempHome _home = new();

        public void Dispose() => _home.Dispose();

        /// <summary>
        /// Builds a new list on each call; DHCP has no server addresses, and Local sends both pings
        /// to 127.0.0.1.
        /// </summary>
        private static List<DnsPresetItem> MakePresets() => new()
        {
            new DnsPresetItem { Id = "DHCP", Name = "DHCP" },
            new DnsPresetItem { Id = "Local", Name = "Локальный", PrimaryDns = "127.0.0.1", SecondaryDns = "127.0.0.1" }
        };

        [Fact]
        public async Task Benchmark_MarksFastest_SkipsDhcp_AndCacheRestoresResults()
        {
            var service = NetworkService.Instance;
            // With a fresh temporary home no cache exists yet, so loading returns null.
            Assert.Null(service.LoadBenchmarkCache(MakePresets())); // замер еще не проводился

            var presets = MakePresets();
            await service.TestAllPresetsAsync(presets, null);

            var dhcp = presets[0];
            var local = presets[1];
            Assert.True(local.PingMs >= 0);
            Assert.Equal($"{local.PingMs} мс", local.PingText);
            Assert.True(local.IsFastest);
            Assert.False(local.IsTesting);
            // DHCP is skipped: PingMs stays -1, its text reads "Не проверен", and it is never
            // marked fastest.
            Assert.Equal(-1, dhcp.PingMs);
            Assert.Equal("Не проверен", dhcp.PingText);
            Assert.False(dhcp.IsFastest);

            service.SaveBenchmarkCache(presets);
            var fresh = MakePresets();
            // Loading into a new list must copy ping, text and the fastest flag back onto the
            // matching presets.
            var cache = service.LoadBenchmarkCache(fresh);

            Assert.NotNull(cache);
            Assert.InRange(cache!.LastTestedAt, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(local.PingMs, fresh[1].PingMs);
            Assert.Equal(local.PingText, fresh[1].PingText);
            Assert.True(fresh[1].IsFastest);
            Assert.Equal(-1, fresh[0].PingMs);
            Assert.False(fresh[0].IsFastest);
        }
    }
}
