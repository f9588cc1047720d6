/*
 * Reports total and available physical memory and frees memory in two ways. It trims the working
 * set of every process it can open, and it asks the kernel to purge the standby list after trying
 * to enable the required privilege. Both clean operations run on a thread-pool task and sample
 * available memory before and after. Each passes the purge status to one result builder that
 * computes the gain, picks a message and logs it. A single lazily created instance is shared
 * through Instance.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IxtaTia.Services
{
    /// <summary>
    /// Результат очистки оперативной памяти.
    /// </summary>
    public class MemoryCleanResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public double FreedMb { get; set; }           // Прирост доступной памяти (после − до)
        public double AfterAvailableGb { get; set; }  // Доступно после очистки
    }

    /// <summary>
    /// Сведения о памяти (GlobalMemoryStatusEx) и очистка: сжатие рабочих наборов процессов
    /// и сброс Standby-списка через NtSetSystemInformation.
    /// </summary>
    public sealed class MemoryService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode creates exactly one instance, even when
        /// several threads read Instance for the first time.
        /// </summary>
        private static readonly Lazy<MemoryService> _instance = new(() => new MemoryService());
        public static MemoryService Instance => _instance.Value;

        /// <summary>
        /// Logs through its own LogService instance, so its records reach the log file but not
        /// subscribers attached to other instances.
        /// </summary>
        private readonly ILogService _log = new LogService();

        private const int SystemMemoryListInformation = 80;
        private const int MemoryPurgeStandbyList = 4;
        private const uint STATUS_PRIVILEGE_NOT_HELD = 0xC0000061;
        private const uint STATUS_ACCESS_DENIED = 0xC0000022;

        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;

        private const uint PROCESS_SET_QUOTA = 0x0100;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private const double Mb = 1024.0 * 1024;
        private const double Gb = 1024.0 * 1024 * 1024;

        /// <summary>
        /// Field order and sizes match the native structure. dwLength must hold the marshaled size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        // TOKEN_PRIVILEGES с одной привилегией
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Returns an NTSTATUS value where 0 means success. The result builder treats any other
        /// value as failure.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern uint NtSetSystemInformation(int systemInformationClass, ref int systemInformation, int systemInformationLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string? systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        private MemoryService() { }

        /// <summary>
        /// Всего и доступно физической памяти, в байтах.
        /// </summary>
        public (ulong TotalBytes, ulong AvailableBytes) GetMemoryStatus()
        {
            // dwLength must hold the marshaled size of the struct for the native call to fill it.
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref status);
            return (status.ullTotalPhys, status.ullAvailPhys);
        }

        public ulong GetAvailableBytes() => GetMemoryStatus().AvailableBytes;

        /// <summary>
        /// Сбрасывает только Standby-список (кэш), процессы не трогает. Используется автоочисткой.
        /// </summary>
        public Task<MemoryCleanResult> PurgeStandbyListOnlyAsync()
        {
            // The work consists of blocking native calls, so it runs on the thread pool to keep
            // the caller responsive.
            return Task.Run(() =>
            {
                ulong before = GetAvailableBytes();
                uint status = PurgeStandbyList();
                return BuildResult(before, status, "Сброс Standby-списка");
            });
        }

        /// <summary>
        /// Полная очистка: сжимает рабочие наборы доступных процессов, затем сбрасывает Standby-список.
        /// </summary>
        public Task<MemoryCleanResult> OptimizeMemoryAsync()
        {
            return Task.Run(() =>
            {
                ulong before = GetAvailableBytes();

                int trimmed = 0;
                foreach (var process in Process.GetProcesses())
                {
                    using (process)
                    {
                        // These are the access rights requested for EmptyWorkingSet. A process
                        // that refuses them yields a zero handle and is skipped.
                        IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_QUOTA, false, process.Id);
                        if (handle == IntPtr.Zero) continue; // Нет доступа к процессу — пропускаем

                        // trimmed counts only successful trims, so it can be lower than the number
                        // of processes that were opened.
                        if (EmptyWorkingSet(handle)) trimmed++;
                        CloseHandle(handle);
                    }
                }
                _log.LogInfo($"[Очистка RAM] Рабочие наборы сжаты у {trimmed} процессов.");

                uint status = PurgeStandbyList();
                return BuildResult(before, status, $"Сжаты рабочие наборы {trimmed} процессов. Сброс Standby-списка");
            });
        }

        private uint PurgeStandbyList()
        {
            // The outcome of enabling the privilege is not checked here. A missing privilege shows
            // up as the NTSTATUS returned by the next call.
            EnablePrivilege("SeProfileSingleProcessPrivilege");
            // The command is passed by reference because the native call reads it from a buffer,
            // whose size is given as sizeof(int).
            int command = MemoryPurgeStandbyList;
            return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        }

        private static void EnablePrivilege(string privilege)
        {
            // If the token cannot be opened, the method returns quietly and the purge goes ahead
            // without the privilege.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token)) return;
            try
            {
                if (!LookupPrivilegeValue(null, privilege, out LUID luid)) return;
                // Sets a single privilege entry with SE_PRIVILEGE_ENABLED. A bufferLength of 0 and
                // null previous-state pointers mean the old state is not returned.
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // Без прав администратора привилегия не включится: NtSetSystemInformation вернет STATUS_PRIVILEGE_NOT_HELD
                AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                // Closes the token on every path once it has been opened, including the early
                // return when the lookup fails.
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Builds the result from the purge status and the two available-memory samples taken
        /// around the whole operation.
        /// </summary>
        private MemoryCleanResult BuildResult(ulong before, uint status, string action)
        {
            ulong after = GetAvailableBytes();
            // Converting to double before subtracting keeps a drop in available memory negative
            // instead of wrapping as an unsigned value, and Math.Max then clamps it to zero. For
            // example, 1500 MB before and 2300 MB after gives FreedMb 800, while 2000 MB before
            // and 1900 MB after gives 0.
            var result = new MemoryCleanResult
            {
                Success = status == 0,
                FreedMb = Math.Max(0, ((double)after - before) / Mb),
                AfterAvailableGb = after / Gb
            };

            if (result.Success)
            {
                result.Message = $"{action}: выполнено. Освобождено {result.FreedMb:0} МБ.";
                _log.LogSuccess($"[Очистка RAM] {result.Message}");
            }
            else
            {
                // Known status codes get a specific reason and any other nonzero status gets a
                // generic one. The hex code appears in every failure message.
                string reason = status switch
                {
                    STATUS_PRIVILEGE_NOT_HELD => "нет привилегии SeProfileSingleProcessPrivilege — запустите программу от имени администратора",
                    STATUS_ACCESS_DENIED => "отказано в доступе — нужны права администратора",
                    _ => "ошибка NtSetSystemInformation"
                };
                result.Message = $"{action}: не выполнен — {reason} (0x{status:X8}). Освобождено {result.FreedMb:0} МБ.";
                _log.LogWarning($"[Очистка RAM] {result.Message}");
            }

            return result;
        }
    }
}
