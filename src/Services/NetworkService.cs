/*
 * Lists active network adapters with their IPv4 DNS servers, offers built-in DNS presets, measures
 * each preset's primary server by ping, and switches an adapter's DNS using netsh. A test run
 * writes ping fields directly onto the preset objects and marks the fastest one. Those fields can
 * be saved to a JSON file and restored from it, matched by preset Id. Applying a preset runs one
 * or two netsh commands and flushes the DNS cache only if they succeed. Callers use one lazily
 * created shared instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using IxtaTia.Helpers;
using IxtaTia.Models;

namespace IxtaTia.Services
{
    /// <summary>
    /// Сохраненный результат замера одного DNS-пресета.
    /// </summary>
    public class DnsBenchmarkResult
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// -1 means no reply, the same value the ping average returns when every attempt fails.
        /// </summary>
        public long PingMs { get; set; } = -1;
        public string PingText { get; set; } = string.Empty;
        public bool IsFastest { get; set; }
    }

    /// <summary>
    /// Кэш последнего замера DNS (%LocalAppData%\IxtaTia\dns_benchmark.json).
    /// </summary>
    public class DnsBenchmarkCache
    {
        public DateTime LastTestedAt { get; set; }
        public List<DnsBenchmarkResult> Results { get; set; } = new();
    }

    /// <summary>
    /// Сетевые адаптеры и DNS: список активных адаптеров, пресеты публичных DNS,
    /// замер пинга до серверов и смена DNS через netsh.
    /// </summary>
    public sealed class NetworkService
    {
        private static readonly Lazy<NetworkService> _instance = new(() => new NetworkService());
        public static NetworkService Instance => _instance.Value;

        /// <summary>
        /// Per-adapter TCP/IP settings are read from subkeys of this key, named by the adapter Id.
        /// </summary>
        private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        /// <summary>
        /// Each server gets up to 3 sequential pings with a 1000 ms timeout each, so an unreachable
        /// server can take about 3 seconds.
        /// </summary>
        private const int PingAttempts = 3;
        private const int PingTimeoutMs = 1000;

        /// <summary>
        /// Uses its own LogService instance, so these records reach the log file but not
        /// subscribers attached to other instances.
        /// </summary>
        private readonly ILogService _log = new LogService();

        private NetworkService() { }

        /// <summary>
        /// Активные адаптеры (включенные, без loopback и туннелей) с их текущими DNS (IPv4).
        /// </summary>
        public List<NetworkAdapterItem> GetActiveAdapters()
        {
            // If enumeration fails, the error is logged and the adapters collected so far are
            // still returned.
            var adapters = new List<NetworkAdapterItem>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    // Вручную заданные DNS хранятся в NameServer; пусто — адрес выдает DHCP
                    string? nameServer = RegistryHelper.GetString(RegistryHive.LocalMachine, $@"{InterfacesKey}\{ni.Id}", "NameServer");

                    // DnsAddresses lists the IPv4 servers currently in use from either source, so
                    // it is filled even when IsDhcp is true.
                    adapters.Add(new NetworkAdapterItem
                    {
                        Id = ni.Id,
                        Name = ni.Name,
                        Description = ni.Description,
                        TypeString = ni.NetworkInterfaceType switch
                        {
                            NetworkInterfaceType.Ethernet => "Ethernet",
                            NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                            _ => ni.NetworkInterfaceType.ToString()
                        },
                        DnsAddresses = ni.GetIPProperties().DnsAddresses
                            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                            .Select(a => a.ToString())
                            .ToList(),
                        IsDhcp = string.IsNullOrWhiteSpace(nameServer)
                    });
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("[DNS] Ошибка получения списка сетевых адаптеров", ex);
            }
            return adapters;
        }

        /// <summary>
        /// Встроенные пресеты: DHCP и публичные DNS-серверы.
        /// </summary>
        public List<DnsPresetItem> GetDefaultPresets()
        {
            // The first entry sets no server addresses and stands for returning the adapter to
            // automatic DNS. Each Id is the key used to match saved benchmark results, so renaming
            // an Id loses its cached ping.
            return new List<DnsPresetItem>
            {
                new DnsPresetItem
                {
                    Id = "DHCP",
                    Name = "Автоматически (DHCP)",
                    Provider = "Роутер / провайдер",
                    Description = "DNS-серверы, которые выдает роутер или интернет-провайдер. Стандартная настройка Windows.",
                    Tag = "По умолчанию",
                    IconSymbol = SymbolRegular.Server24
                },
                new DnsPresetItem
                {
                    Id = "Cloudflare",
                    Name = "Cloudflare",
                    Provider = "Cloudflare",
                    PrimaryDns = "1.1.1.1",
                    SecondaryDns = "1.0.0.1",
                    Description = "Один из самых быстрых публичных DNS с упором на приватность.",
                    Tag = "Быстрый",
                    IconSymbol = SymbolRegular.Globe24
                },
                new DnsPresetItem
                {
                    Id = "Google",
                    Name = "Google DNS",
                    Provider = "Google",
                    PrimaryDns = "8.8.8.8",
                    SecondaryDns = "8.8.4.4",
                    Description = "Надежный и стабильный публичный DNS от Google с серверами по всему миру.",
                    Tag = "Популярный",
                    IconSymbol = SymbolRegular.Globe24
                },
                new DnsPresetItem
                {
                    Id = "Quad9",
                    Name = "Quad9",
                    Provider = "Quad9 Foundation",
                    PrimaryDns = "9.9.9.9",
                    SecondaryDns = "149.112.112.112",
                    Description = "Блокирует известные вредоносные и фишинговые домены. Некоммерческий сервис.",
                    Tag = "Безопасность",
                    IconSymbol = SymbolRegular.Shield24
                },
                new DnsPresetItem
                {
                    Id = "AdGuard",
                    Name = "AdGuard DNS",
                    Provider = "AdGuard",
                    PrimaryDns = "94.140.14.14",
                    SecondaryDns = "94.140.15.15",
                    Description = "Блокирует рекламу, трекеры и фишинговые сайты на уровне DNS.",
                    Tag = "Без рекламы",
                    IconSymbol = SymbolRegular.PeopleShield24
                },
                new DnsPresetItem
                {
                    Id = "Yandex",
                    Name = "Яндекс DNS",
                    Provider = "Яндекс",
                    PrimaryDns = "77.88.8.8",
                    SecondaryDns = "77.88.8.1",
                    Description = "Базовый DNS Яндекса без фильтрации: быстрый отклик для российских сайтов.",
                    Tag = "Россия",
                    IconSymbol = SymbolRegular.Globe24
                }
            };
        }

        /// <summary>
        /// Пингует основной сервер каждого пресета (кроме DHCP) и отмечает самый быстрый из доступных.
        /// </summary>
        public async Task TestAllPresetsAsync(List<DnsPresetItem> presets, IProgress<DnsPresetItem>? progress)
        {
            // DHCP presets are not pinged, so their ping fields keep whatever values they held
            // before.
            var targets = presets.Where(p => !p.IsDhcp).ToList();

            // All presets are pinged in parallel, so a run takes about as long as the slowest
            // server. Progress reports arrive in completion order, not list order.
            await Task.WhenAll(targets.Select(async preset =>
            {
                preset.IsTesting = true;
                preset.PingMs = await PingAverageAsync(preset.PrimaryDns);
                preset.PingText = preset.PingMs >= 0 ? $"{preset.PingMs} мс" : "Недоступен";
                preset.IsTesting = false;
                _log.LogInfo($"[DNS] {preset.Name} ({preset.PrimaryDns}): {preset.PingText}");
                progress?.Report(preset);
            }));

            // Unreachable presets (-1) are removed before ordering. OrderBy is stable, so on a
            // tie, such as 24 ms and 24 ms, the earlier preset in the list wins.
            var fastest = targets.Where(p => p.PingMs >= 0).OrderBy(p => p.PingMs).FirstOrDefault();
            // IsFastest is reset on every preset, DHCP included, so at most one preset stays
            // marked after a run.
            foreach (var preset in presets)
                preset.IsFastest = preset == fastest;

            if (fastest != null)
                _log.LogSuccess($"[DNS] Самый быстрый DNS: {fastest.Name} ({fastest.PingText})");
            else
                _log.LogWarning("[DNS] Ни один DNS-сервер не ответил на пинг");
        }

        /// <summary>
        /// Средний пинг по успешным ответам или -1, если сервер не ответил ни разу.
        /// </summary>
        private static async Task<long> PingAverageAsync(string address)
        {
            // Only successful replies are averaged. For example, replies of 20 ms and 30 ms plus
            // one timeout average to 25.
            var times = new List<long>();
            using var ping = new Ping();
            for (int i = 0; i < PingAttempts; i++)
            {
                try
                {
                    // One Ping object is reused. Its async sends must not overlap, and the awaited
                    // loop keeps them sequential.
                    var reply = await ping.SendPingAsync(address, PingTimeoutMs);
                    if (reply.Status == IPStatus.Success)
                        times.Add(reply.RoundtripTime);
                }
                catch (PingException)
                {
                    // Нет сети или адрес недоступен — попытка не засчитывается
                }
            }
            // Math.Round uses banker's rounding, so an average of 24.5 becomes 24 and 25.5 becomes
            // 26.
            return times.Count > 0 ? (long)Math.Round(times.Average()) : -1;
        }

        private static string GetCachePath()
        {
            // The cache file sits beside the log file in the app data folder, which GetFilePath
            // creates if it is absent.
            return AppDataHelper.GetFilePath("dns_benchmark.json");
        }

        /// <summary>
        /// Сохраняет результаты замера и время замера.
        /// </summary>
        public void SaveBenchmarkCache(List<DnsPresetItem> presets)
        {
            try
            {
                // Stores every preset, including DHCP, along with the local time of the save as
                // LastTestedAt.
                var cache = new DnsBenchmarkCache
                {
                    LastTestedAt = DateTime.Now,
                    Results = presets.Select(p => new DnsBenchmarkResult
                    {
                        Id = p.Id,
                        PingMs = p.PingMs,
                        PingText = p.PingText,
                        IsFastest = p.IsFastest
                    }).ToList()
                };
                // Writes indented JSON and overwrites any previous cache. Failures are only
                // logged.
                File.WriteAllText(GetCachePath(), JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                LogService.LogError("[DNS] Ошибка сохранения результатов замера", ex);
            }
        }

        /// <summary>
        /// Возвращает сохраненные результаты замера на пресеты (по Id). Null — замер еще не проводился.
        /// </summary>
        public DnsBenchmarkCache? LoadBenchmarkCache(List<DnsPresetItem> presets)
        {
            try
            {
                string path = GetCachePath();
                // A missing file or a null deserialization means no test has been run, and the
                // presets are left untouched.
                if (!File.Exists(path)) return null;

                var cache = JsonSerializer.Deserialize<DnsBenchmarkCache>(File.ReadAllText(path));
                if (cache == null) return null;

                // Copies saved values onto the presets, matching by Id. Presets with no saved
                // result, and saved results with no matching preset, are ignored.
                foreach (var preset in presets)
                {
                    var result = cache.Results.FirstOrDefault(r => r.Id == preset.Id);
                    if (result == null) continue;
                    preset.PingMs = result.PingMs;
                    preset.PingText = result.PingText;
                    preset.IsFastest = result.IsFastest;
                }
                // The cache is returned so callers can read LastTestedAt. A malformed file is
                // logged and treated as no cache.
                return cache;
            }
            catch (Exception ex)
            {
                LogService.LogError("[DNS] Ошибка загрузки результатов замера", ex);
                return null;
            }
        }

        /// <summary>
        /// Назначает адаптеру DNS пресета (или возвращает DHCP) через netsh и очищает кэш DNS.
        /// </summary>
        public async Task<TweakResult> ApplyDnsAsync(string adapterName, DnsPresetItem preset)
        {
            (int ExitCode, string Output) result;
            string message;

            // The DHCP branch runs one netsh command. A static preset first sets the primary
            // server, replacing the configured list, and then adds the secondary at index 2.
            if (preset.IsDhcp)
            {
                result = await CommandHelper.RunAsync("netsh", $"interface ipv4 set dnsservers name=\"{adapterName}\" source=dhcp", _log);
                message = $"Адаптер «{adapterName}» получает DNS автоматически (DHCP).";
            }
            else
            {
                result = await CommandHelper.RunAsync("netsh", $"interface ipv4 set dnsservers name=\"{adapterName}\" static {preset.PrimaryDns} primary validate=no", _log);
                // The secondary is added only if the primary succeeded and a secondary is set, so
                // result reflects the last command that ran.
                if (result.ExitCode == 0 && !string.IsNullOrWhiteSpace(preset.SecondaryDns))
                    result = await CommandHelper.RunAsync("netsh", $"interface ipv4 add dnsservers name=\"{adapterName}\" {preset.SecondaryDns} index=2 validate=no", _log);
                message = $"DNS «{preset.Name}» применен для адаптера «{adapterName}»: {preset.DnsServersText}.";
            }

            // If either netsh command fails, the method stops here with its exit code and output
            // in the message, and the DNS cache is not flushed.
            if (result.ExitCode != 0)
            {
                string error = $"Не удалось применить DNS «{preset.Name}» для адаптера «{adapterName}»: netsh завершилась с кодом {result.ExitCode}. {result.Output}";
                _log.LogError($"[DNS] {error}");
                return new TweakResult { Success = false, Message = error };
            }

            // The result of the flush is not checked. Success is reported as soon as netsh has
            // succeeded.
            await CommandHelper.RunAsync("ipconfig", "/flushdns", _log);
            _log.LogSuccess($"[DNS] {message}");
            return new TweakResult { Success = true, Message = message };
        }
    }
}
