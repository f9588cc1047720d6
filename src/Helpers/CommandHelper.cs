/*
 * Runs a console program without a window and captures its standard output and error, decoded with
 * the system OEM code page. It returns the exit code together with the combined text. Each call is
 * logged before the program starts, and a nonzero exit is logged as a warning. If the process
 * cannot start or any exception occurs, it returns exit code -1 with a message instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using IxtaTia.Services;

namespace IxtaTia.Helpers
{
    /// <summary>
    /// Запуск консольных команд (powercfg, sc, schtasks, netsh, ipconfig…) скрыто, с журналом [КОМАНДА].
    /// </summary>
    public static class CommandHelper
    {
        // Консольные утилиты Windows пишут в OEM-кодировке (cp866 на русской системе)
        private static readonly Encoding OemEncoding = GetOemEncoding();

        [DllImport("kernel32.dll")]
        private static extern uint GetOEMCP();

        /// <summary>
        /// GetEncoding can only return legacy OEM code pages after the code-pages provider is
        /// registered. Without that registration the lookup throws on .NET Core and later.
        /// </summary>
        private static Encoding GetOemEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding((int)GetOEMCP());
        }

        /// <summary>
        /// Запускает консольную команду скрыто и возвращает код выхода и вывод.
        /// </summary>
        public static async Task<(int ExitCode, string Output)> RunAsync(string fileName, string arguments, ILogService log)
        {
            log.LogInfo($"[КОМАНДА] {fileName} {arguments}");
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = OemEncoding,
                    StandardErrorEncoding = OemEncoding,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var process = Process.Start(psi);
                if (process == null) return (-1, "Процесс не запущен");

                // Both streams are read at the same time, and only then does the code wait for
                // exit. Waiting first could hang if the child fills a pipe buffer that nobody is
                // reading.
                var stdOut = process.StandardOutput.ReadToEndAsync();
                var stdErr = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                // Output and error are joined in that order, not interleaved as they were written,
                // and then trimmed.
                string output = ((await stdOut) + (await stdErr)).Trim();

                if (process.ExitCode != 0)
                    log.LogWarning($"[КОМАНДА] {fileName} завершилась с кодом {process.ExitCode}: {output}");
                return (process.ExitCode, output);
            }
            catch (Exception ex)
            {
                log.LogError($"[КОМАНДА] Ошибка запуска {fileName}: {ex.Message}");
                return (-1, ex.Message);
            }
        }
    }
}
