/*
 * Collects live load readings and static hardware descriptions for display. GetResourceUsage
 * combines a CPU counter supplied by the caller, memory totals from MemoryService, GPU 3D-engine
 * load from performance counters, the hottest GPU temperature from gdi32 D3DKMT adapter queries,
 * and the hottest ACPI thermal zone from WMI. Each reading falls back to 0 when its source fails.
 * The _gpuCounters dictionary and the _thermalUnavailable flag persist between calls, so the same
 * instance should be polled repeatedly. GetSystemInfoAsync runs WMI queries on the thread pool and
 * formats the results as display strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IxtaTia.Services
{
    /// <summary>
    /// Текущая загрузка для датчиков главной страницы. Температура 0 — неизвестна.
    /// </summary>
    public class ResourceUsage
    {
        public int CpuPercent { get; set; }
        public int CpuTemperature { get; set; }
        public int RamPercent { get; set; }
        /// <summary>
        /// These are binary gigabytes, bytes / 2^30, and are not rounded. For example, 8589934592
        /// bytes gives 8.0.
        /// </summary>
        public double RamUsedGb { get; set; }
        public double RamTotalGb { get; set; }
        public int GpuPercent { get; set; }
        public int GpuTemperature { get; set; }
    }

    /// <summary>
    /// Сведения о системе для главной страницы, готовые к показу.
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Each string stays empty when its WMI query returns no row or a null property.
        /// </summary>
        public string CpuModel { get; set; } = string.Empty;
        public string CpuCores { get; set; } = string.Empty;
        public string GpuModel { get; set; } = string.Empty;
        public string TotalMemory { get; set; } = string.Empty;
        public string AvailableMemory { get; set; } = string.Empty;
        public string OsName { get; set; } = string.Empty;
        public string OsArchitecture { get; set; } = string.Empty;
        public string OsBuild { get; set; } = string.Empty;
    }

    /// <summary>
    /// Мониторинг загрузки (CPU, RAM, GPU, температура) и сведения о железе через WMI.
    /// </summary>
    public class SystemInfoService
    {
        /// <summary>
        /// 1073741824 bytes. This is the divisor for every GB value in this class.
        /// </summary>
        private const double Gb = 1024.0 * 1024 * 1024;
        /// <summary>
        /// Passed as D3DKMT_QUERYADAPTERINFO.Type to request a D3DKMT_ADAPTER_PERFDATA block.
        /// </summary>
        private const int KMTQAITYPE_ADAPTERPERFDATA = 62;

        /// <summary>
        /// These structs must match the native layouts field for field, because Marshal.SizeOf on
        /// them sizes the buffers given to gdi32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_ENUMADAPTERS2
        {
            public uint NumAdapters;
            public IntPtr pAdapters; // Массив D3DKMT_ADAPTERINFO
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_ADAPTERINFO
        {
            /// <summary>
            /// Each handle comes open from D3DKMTEnumAdapters2, and GetGpuTemperature closes it
            /// after querying.
            /// </summary>
            public uint hAdapter;
            public uint AdapterLuidLowPart;
            public int AdapterLuidHighPart;
            public uint NumOfSources;
            public int bPrecisePresentRegionsPreferred;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_QUERYADAPTERINFO
        {
            public uint hAdapter;
            public int Type;
            public IntPtr pPrivateDriverData;
            public uint PrivateDriverDataSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_ADAPTER_PERFDATA
        {
            public uint PhysicalAdapterIndex;
            public ulong MemoryFrequency;
            public ulong MaxMemoryFrequency;
            public ulong MaxMemoryFrequencyOC;
            public ulong MemoryBandwidth;
            public ulong PCIEBandwidth;
            public uint FanRPM;
            public uint Power;
            /// <summary>
            /// The value is divided by 10 and rounded. For example, 653 gives 65.3, which rounds to
            /// 65.
            /// </summary>
            public uint Temperature; // Десятые доли °C
            public byte PowerStateOverride;
        }

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 enumAdapters);

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO queryAdapterInfo);

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTCloseAdapter(ref uint closeAdapter); // D3DKMT_CLOSEADAPTER: только hAdapter

        // Счетчики "GPU Engine" по экземплярам: NextValue считает разницу с прошлым замером, поэтому храним их между вызовами
        private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();
        /// <summary>
        /// Set on the first WMI thermal failure and never cleared, so later polls skip the query
        /// for this instance's lifetime.
        /// </summary>
        private bool _thermalUnavailable;

        /// <summary>
        /// The caller keeps cpuCounter between polls, since each NextValue measures from the
        /// previous sample. A null counter reports 0, and the reading is clamped to 0–100.
        /// </summary>
        public ResourceUsage GetResourceUsage(PerformanceCounter? cpuCounter)
        {
            var (total, available) = MemoryService.Instance.GetMemoryStatus();
            // RamPercent is used/total. For example, with 16 GB total and 4 GB available, used is
            // 12 GB, which gives 75.
            ulong used = total - available;

            return new ResourceUsage
            {
                CpuPercent = cpuCounter == null ? 0 : (int)Math.Clamp(Math.Round(cpuCounter.NextValue()), 0, 100),
                CpuTemperature = GetThermalZoneTemperature(),
                RamPercent = total > 0 ? (int)Math.Round(used * 100.0 / total) : 0,
                RamUsedGb = used / Gb,
                RamTotalGb = total / Gb,
                GpuPercent = GetGpuPercent(),
                GpuTemperature = GetGpuTemperature()
            };
        }

        /// <summary>
        /// Загрузка 3D-движков GPU: сумма "Utilization Percentage" по экземплярам engtype_3D, не больше 100.
        /// </summary>
        private int GetGpuPercent()
        {
            try
            {
                // A HashSet makes the stale-key check below a cheap lookup per key.
                var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                    .Where(n => n.Contains("engtype_3D"))
                    .ToHashSet();

                // Убираем счетчики завершившихся процессов
                foreach (var stale in _gpuCounters.Keys.Where(k => !names.Contains(k)).ToList())
                {
                    // The keys are copied with ToList above, so the dictionary can be changed
                    // while looping over them.
                    _gpuCounters[stale].Dispose();
                    _gpuCounters.Remove(stale);
                }

                // One engine instance exists per process and engine, and their loads add up. For
                // example, 30 + 45 + 40 = 115, which is capped to 100.
                float sum = 0;
                foreach (var name in names)
                {
                    if (_gpuCounters.TryGetValue(name, out var counter))
                    {
                        sum += counter.NextValue();
                    }
                    else
                    {
                        counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
                        _gpuCounters[name] = counter; // Сразу в словарь: если экземпляр исчез, счетчик освободится как устаревший
                        // This primes the new counter, so a newly seen instance adds nothing until
                        // the next poll.
                        counter.NextValue(); // Первый замер всегда 0
                    }
                }

                return (int)Math.Min(100, Math.Round(sum));
            }
            catch
            {
                // The reading for this poll is 0, but the counters already stored are kept for
                // later calls.
                return 0; // Нет категории "GPU Engine" или экземпляр исчез между замерами
            }
        }

        /// <summary>
        /// Температура GPU, как в диспетчере задач: данные производительности адаптера от видеодрайвера
        /// (Windows 10 2004+, драйверы WDDM 2.7). Самая высокая по адаптерам в °C; 0 — ни один адаптер ее не отдает.
        /// </summary>
        private static int GetGpuTemperature()
        {
            // pAdapters starts as IntPtr.Zero, so the finally block's FreeHGlobal does nothing if
            // the method leaves before the allocation.
            var adapters = new D3DKMT_ENUMADAPTERS2();
            IntPtr perfData = IntPtr.Zero;
            try
            {
                // Первый вызов с пустым указателем возвращает число адаптеров, второй — сами адаптеры с открытыми дескрипторами
                if (D3DKMTEnumAdapters2(ref adapters) != 0 || adapters.NumAdapters == 0) return 0;
                int infoSize = Marshal.SizeOf<D3DKMT_ADAPTERINFO>();
                // The buffer holds NumAdapters D3DKMT_ADAPTERINFO entries, which the second call
                // fills in.
                adapters.pAdapters = Marshal.AllocHGlobal(infoSize * (int)adapters.NumAdapters);
                if (D3DKMTEnumAdapters2(ref adapters) != 0) return 0;

                int perfSize = Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>();
                // A single perf buffer is reused for every adapter.
                perfData = Marshal.AllocHGlobal(perfSize);
                int maxCelsius = 0;
                for (int i = 0; i < adapters.NumAdapters; i++)
                {
                    // The i-th entry is at the base pointer plus i times the struct size.
                    var info = Marshal.PtrToStructure<D3DKMT_ADAPTERINFO>(adapters.pAdapters + i * infoSize);
                    // Zeroing the buffer before each query keeps the previous adapter's
                    // Temperature from being read for an adapter whose query writes nothing.
                    Marshal.StructureToPtr(new D3DKMT_ADAPTER_PERFDATA(), perfData, false); // PhysicalAdapterIndex = 0
                    var query = new D3DKMT_QUERYADAPTERINFO
                    {
                        hAdapter = info.hAdapter,
                        Type = KMTQAITYPE_ADAPTERPERFDATA,
                        pPrivateDriverData = perfData,
                        PrivateDriverDataSize = (uint)perfSize
                    };

                    // Ненулевой статус или температура 0 — адаптер ее не отдает
                    if (D3DKMTQueryAdapterInfo(ref query) == 0)
                        maxCelsius = Math.Max(maxCelsius, (int)Math.Round(Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(perfData).Temperature / 10.0));
                    // The handle is closed whether or not the query succeeded.
                    D3DKMTCloseAdapter(ref info.hAdapter);
                }
                // This is the maximum over adapters. For example, one adapter that reports nothing
                // and one that reports 653 give 65.
                return maxCelsius;
            }
            catch
            {
                // Any exception, including a missing gdi32 entry point, gives 0.
                return 0; // В gdi32 нет D3DKMTEnumAdapters2 (Windows до 10)
            }
            finally
            {
                // Both allocations are released on every exit path.
                Marshal.FreeHGlobal(adapters.pAdapters);
                Marshal.FreeHGlobal(perfData);
            }
        }

        /// <summary>
        /// Температура ACPI-зоны (MSAcpi_ThermalZoneTemperature, десятые доли Кельвина) в °C; 0 — Windows ее не отдает.
        /// </summary>
        private int GetThermalZoneTemperature()
        {
            // Returns at once after an earlier failure, with no WMI call.
            if (_thermalUnavailable) return 0;
            try
            {
                // Reads from the root\WMI namespace, not the default root\cimv2.
                using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
                double maxCelsius = 0;
                using var results = searcher.Get();
                foreach (ManagementObject obj in results)
                {
                    // Each returned object is disposed after its temperature is read.
                    using (obj)
                    {
                        // Tenths of kelvin become °C. For example, 3232 gives 323.2 − 273.15 =
                        // 50.05, which rounds to 50.
                        double celsius = Convert.ToDouble(obj["CurrentTemperature"]) / 10.0 - 273.15;
                        maxCelsius = Math.Max(maxCelsius, celsius);
                    }
                }
                // maxCelsius starts at 0, so zero rows or all-negative zones give 0.
                return (int)Math.Round(maxCelsius);
            }
            catch
            {
                // Класс не поддерживается или нужны права администратора — больше не спрашиваем
                _thermalUnavailable = true;
                // Returns 0 for this call, the same as when nothing is reported.
                return 0;
            }
        }

        /// <summary>
        /// The WMI queries run inside Task.Run, so awaiting this does not block the calling thread.
        /// </summary>
        public Task<SystemInfo> GetSystemInfoAsync()
        {
            return Task.Run(() =>
            {
                var info = new SystemInfo();

                // Only the first Win32_Processor row is used, so on a multi-socket machine only
                // one socket is described.
                foreach (var cpu in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor").Take(1))
                {
                    info.CpuModel = cpu["Name"]?.ToString()?.Trim() ?? string.Empty;
                    // The raw WMI values are inserted unchanged. If a value is null, that spot is
                    // left blank.
                    info.CpuCores = $"{cpu["NumberOfCores"]} ядер / {cpu["NumberOfLogicalProcessors"]} потоков";
                }

                // All video controllers are listed, joined with ", ", and blank names are dropped.
                // With no names, the result is an empty string.
                info.GpuModel = string.Join(", ", Query("SELECT Name FROM Win32_VideoController")
                    .Select(gpu => gpu["Name"]?.ToString()?.Trim())
                    .Where(name => !string.IsNullOrEmpty(name)));

                foreach (var os in Query("SELECT Caption, OSArchitecture, BuildNumber FROM Win32_OperatingSystem").Take(1))
                {
                    info.OsName = os["Caption"]?.ToString()?.Trim() ?? string.Empty;
                    info.OsArchitecture = os["OSArchitecture"]?.ToString() ?? string.Empty;
                    info.OsBuild = os["BuildNumber"]?.ToString() ?? string.Empty;
                }

                // Uses the same MemoryService source as GetResourceUsage. The F1 format uses the
                // current culture. For example, 17079205888 bytes / 2^30 = 15.906, which is shown
                // as "15.9 ГБ".
                var (total, available) = MemoryService.Instance.GetMemoryStatus();
                info.TotalMemory = $"{total / Gb:F1} ГБ";
                info.AvailableMemory = $"{available / Gb:F1} ГБ";

                return info;
            });
        }

        /// <summary>
        /// Results are copied into a list before the searcher and collection are disposed. The
        /// returned objects themselves are not disposed here.
        /// </summary>
        private static List<ManagementBaseObject> Query(string wql)
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>().ToList();
        }
    }
}
