/*
 * Checks the latest release of a GitHub repository for a newer version, downloads a release asset,
 * and replaces the running program with it through a generated batch script. CheckForUpdatesAsync
 * reads the release JSON, picks an asset and compares the tag with CurrentVersion. It reports
 * failures as a status in UpdateCheckResult instead of throwing, except when the caller cancels.
 * DownloadUpdateAsync streams a URL, such as the result's DownloadUrl, to a file and reports
 * progress. ApplyUpdateAndRestart starts a script that copies or unzips that file over the program
 * and relaunches it, then exits the process. All requests share one static HttpClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxtaTia.Services
{
    /// <summary>
    /// Every string property defaults to empty, so a result returned early after a failure holds
    /// empty strings rather than nulls.
    /// </summary>
    public class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; set; }
        public Version CurrentVersion { get; set; } = UpdateService.CurrentVersion;
        public string LatestVersionTag { get; set; } = string.Empty;
        public string Changelog { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleasePageUrl { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public long AssetSize { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public class UpdateService
    {
        public static readonly Version CurrentVersion = NormalizeVersion(
            typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 3, 0));

        /// <summary>
        /// Нормализует версию, гарантируя, чтобы Build не был -1.
        /// </summary>
        public static Version NormalizeVersion(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        // Репозиторий релизов
        private const string RepoOwner = "example-owner";
        private const string RepoName = "GARTALIN-Optimizer-Releases";
        /// <summary>
        /// The latest-release endpoint of the GitHub REST API. It answers 404 when the repository
        /// has no published release.
        /// </summary>
        private const string ApiUrl = $"https://api.github.com/repos/{RepoOwner}/{RepoName}/releases/latest";

        /// <summary>
        /// Shared by every instance and call. Its default headers are set once in the static
        /// constructor, and no other code in this class changes them.
        /// </summary>
        private static readonly HttpClient _httpClient;

        static UpdateService()
        {
            _httpClient = new HttpClient();
            // GitHub's API rejects requests that carry no User-Agent header. The Accept header
            // asks for the v3 JSON media type.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "GARTALIN-Optimizer-Updater");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/vnd.github.v3+json");
        }

        /// <summary>
        /// Checks for software updates on GitHub Releases asynchronously without blocking the UI thread.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
        {
            var result = new UpdateCheckResult
            {
                CurrentVersion = CurrentVersion
            };

            try
            {
                // Ставим таймаут 10 секунд для предотвращения вечного зацикливания при обрыве связи
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked token fires on either the caller's cancellation or the time limit,
                // but only GetAsync uses it; the body read further down waits on ct alone.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

                HttpResponseMessage response;
                try
                {
                    // The order of the handlers matters. A cancellation the caller asked for is
                    // rethrown first, so only a cancellation caused by the time limit reaches the
                    // later OperationCanceledException handler and is reported as NoConnection.
                    response = await _httpClient.GetAsync(ApiUrl, timeoutCts.Token);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (HttpRequestException)
                {
                    // HttpRequestException covers name-resolution failures, refused connections
                    // and similar network errors.
                    result.Status = UpdateCheckStatus.NoConnection;
                    result.ErrorMessage = "Отсутствует подключение к интернету или сервер временно недоступен.";
                    return result;
                }
                catch (OperationCanceledException)
                {
                    result.Status = UpdateCheckStatus.NoConnection;
                    result.ErrorMessage = "Превышено время ожидания ответа от сервера обновлений.";
                    return result;
                }
                catch (Exception ex)
                {
                    LogService.LogError(ex);
                    result.Status = UpdateCheckStatus.NoConnection;
                    result.ErrorMessage = ex.Message;
                    return result;
                }

                // Ties disposal of the response to this scope, now that it is known to be
                // assigned.
                using var responseScope = response;
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // 404 — репозиторий или релизы не найдены, формально считаем, что обновлений нет
                    result.Status = UpdateCheckStatus.UpToDate;
                    // For example, 1.3.0 gives "v1.3.0", so anything that shows LatestVersionTag
                    // sees the running version.
                    result.LatestVersionTag = $"v{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";
                    return result;
                }

                // Any other non-success status, such as 403, becomes NoConnection with the numeric
                // code in the message.
                if (!response.IsSuccessStatusCode)
                {
                    result.Status = UpdateCheckStatus.NoConnection;
                    result.ErrorMessage = $"Сервер вернул статус: {(int)response.StatusCode}";
                    return result;
                }

                var json = await response.Content.ReadAsStringAsync(ct);
                // Malformed JSON throws here; the outer handler catches it and reports
                // NoConnection.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // 1. Получаем тег версии (например, "v1.2.0")
                var tagName = root.TryGetProperty("tag_name", out var tagEl) ? (tagEl.GetString() ?? "") : "";
                // Missing properties and JSON nulls both become empty strings. A property of a
                // non-string type makes GetString throw into the outer catch.
                var body = root.TryGetProperty("body", out var bodyEl) ? (bodyEl.GetString() ?? "") : "";
                var htmlUrl = root.TryGetProperty("html_url", out var htmlEl) ? (htmlEl.GetString() ?? "") : "";

                // 2. Разбираем релизные ассеты (приоритет .exe, иначе первый .zip или другой файл)
                string downloadUrl = htmlUrl;
                // downloadUrl starts as the release page, so a release with no assets still yields
                // a link, while assetName stays empty.
                string assetName = "";
                long assetSize = 0;

                // Picks an asset in one pass. The first .exe wins and stops the loop; otherwise
                // the first .zip wins; before any .zip is seen, the first asset with a URL is
                // held. For example, [notes.txt, a.zip, b.zip] picks a.zip, and adding c.exe
                // anywhere in the list picks c.exe.
                if (root.TryGetProperty("assets", out var assetsEl) && assetsEl.GetArrayLength() > 0)
                {
                    foreach (var asset in assetsEl.EnumerateArray())
                    {
                        var name = asset.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "") : "";
                        var url = asset.TryGetProperty("browser_download_url", out var dEl) ? (dEl.GetString() ?? "") : "";
                        // GetInt64 throws if size isn't a number, and the outer catch handles it.
                        var size = asset.TryGetProperty("size", out var sEl) ? sEl.GetInt64() : 0;

                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            downloadUrl = url; assetName = name; assetSize = size;
                            break;
                        }

                        // The second condition keeps the first .zip: once assetName ends in .zip,
                        // later archives neither match here nor reach the else branch.
                        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !assetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            downloadUrl = url; assetName = name; assetSize = size;
                        }
                        else if (string.IsNullOrEmpty(assetName) && !string.IsNullOrEmpty(url))
                        {
                            // Fallback for other file types, taken only while nothing has been
                            // chosen yet, so a later .zip or .exe can still replace it.
                            downloadUrl = url; assetName = name; assetSize = size;
                        }
                    }
                }

                // Filled in before the version check, so the asset details are present whether the
                // status ends up UpdateAvailable or UpToDate.
                result.LatestVersionTag = tagName;
                result.Changelog = body;
                result.DownloadUrl = downloadUrl;
                result.ReleasePageUrl = htmlUrl;
                result.AssetName = assetName;
                result.AssetSize = assetSize;

                // Очищаем префикс 'v' под разбор формата
                var versionClean = tagName.TrimStart('v', 'V').Trim();
                // For example, "v1.4.0" parses to 1.4.0, which is greater than 1.3.0 and gives
                // UpdateAvailable. "v1.3" normalizes to 1.3.0 and is UpToDate when 1.3.0 is
                // running.
                if (Version.TryParse(versionClean, out var latestVersion))
                {
                    latestVersion = NormalizeVersion(latestVersion);
                    if (latestVersion > CurrentVersion)
                    {
                        result.Status = UpdateCheckStatus.UpdateAvailable;
                    }
                    else
                    {
                        result.Status = UpdateCheckStatus.UpToDate;
                    }
                }
                else
                {
                    // Сравнение строково, если формат версии нестандартен
                    if (!string.IsNullOrEmpty(versionClean) &&
                        !versionClean.Equals(CurrentVersion.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        !versionClean.Equals($"{CurrentVersion.Major}.{CurrentVersion.Minor}", StringComparison.OrdinalIgnoreCase) &&
                        !versionClean.Equals($"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-empty tag that doesn't parse and doesn't spell the current version
                        // in any of the listed forms counts as an update, for example "1.4-beta"
                        // when 1.3.0 is running. An empty tag gives UpToDate.
                        result.Status = UpdateCheckStatus.UpdateAvailable;
                    }
                    else
                    {
                        result.Status = UpdateCheckStatus.UpToDate;
                    }
                }

                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Catches JSON and parsing errors from the steps after the request and reports
                // them like a connection failure, with the exception text as the message.
                LogService.LogError(ex);
                result.Status = UpdateCheckStatus.NoConnection;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Downloads a release asset using HttpClient with streaming progress reporting (IProgress<T>).
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(string downloadUrl, string destinationPath, IProgress<(long BytesRead, long TotalBytes, int Percentage)>? progress = null, CancellationToken ct = default)
        {
            try
            {
                // Гарантируем существование директории назначения
                var dir = Path.GetDirectoryName(destinationPath);
                // A bare file name has no directory part, so nothing is created and the file lands
                // in the current directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks below instead of being buffered whole in memory. A
                // non-success status returns false without logging.
                using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode) return false;

                // ContentLength is absent for chunked responses; the resulting -1 selects the
                // branch that reports no total.
                long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                long totalDownloaded = 0;

                await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                // FileMode.Create overwrites any existing file at the path, and the last argument
                // enables asynchronous I/O. If the download fails or is cancelled partway, the
                // partly written file stays on disk.
                await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                byte[] buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                    totalDownloaded += bytesRead;

                    if (totalBytes > 0)
                    {
                        // For example, 40,960 of 163,840 bytes gives 25 percent. Clamp keeps the
                        // value between 0 and 100 if more bytes arrive than the header announced.
                        int percent = (int)Math.Clamp((double)totalDownloaded / totalBytes * 100.0, 0.0, 100.0);
                        progress?.Report((totalDownloaded, totalBytes, percent));
                    }
                    else
                    {
                        // Without a known total, TotalBytes is reported as -1 and the percentage
                        // stays 0.
                        progress?.Report((totalDownloaded, -1, 0));
                    }
                }

                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation, including an HttpClient timeout that surfaces as
                // TaskCanceledException, is rethrown by the handler above; every other error is
                // logged and returns false.
                LogService.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Doubles percent signs so cmd doesn't expand text such as %TEMP% inside a path written
        /// into the batch file. For example, C:\50%\a.exe becomes C:\50%%\a.exe.
        /// </summary>
        private static string EscapeBatch(string value) => value.Replace("%", "%%");

        /// <summary>
        /// Doubles single quotes for PowerShell's single-quoted literals, so it's becomes it''s,
        /// then applies the batch escape because the PowerShell command itself sits inside the
        /// batch file.
        /// </summary>
        private static string EscapePowerShellLiteral(string value) => EscapeBatch(value.Replace("'", "''"));

        /// <summary>
        /// Создаёт bat-скрипт, который после закрытия приложения заменяет текущий EXE файл
        /// скачанным обновлением и перезапускает приложение (после 30 неудачных попыток замены — прежнюю версию).
        /// </summary>
        public static void ApplyUpdateAndRestart(string downloadedFilePath)
        {
            try
            {
                // Returns without exiting when the download is missing, so the application keeps
                // running.
                if (!File.Exists(downloadedFilePath)) return;

                // Определяем путь к текущему работающему EXE файлу
                string? currentExe = Environment.ProcessPath;
                // ProcessPath can be null in some hosts; the main module's file name is the second
                // source.
                if (string.IsNullOrEmpty(currentExe))
                {
                    using var p = Process.GetCurrentProcess();
                    currentExe = p.MainModule?.FileName;
                }

                // With no path to overwrite, the downloaded file is handed to the shell to open
                // and the process exits.
                if (string.IsNullOrEmpty(currentExe))
                {
                    // Нет возможности перезаписать — запускаем скачанное обновление вручную
                    var fallback = new ProcessStartInfo(downloadedFilePath) { UseShellExecute = true };
                    using var fallbackProcess = Process.Start(fallback);
                    Environment.Exit(0);
                    return;
                }

                // Used both as the unzip destination and as the script's working directory.
                string targetDir = Path.GetDirectoryName(currentExe) ?? AppDomain.CurrentDomain.BaseDirectory;
                // The script is written next to the download, or in the temp folder when that path
                // has no directory part. An earlier script of the same name is overwritten.
                string updaterScriptPath = Path.Combine(Path.GetDirectoryName(downloadedFilePath) ?? Path.GetTempPath(), "mz_updater.bat");

                // Each path is escaped for where it is pasted: as PowerShell literals for the
                // unzip command, and with the plain batch escape for copy, del and start.
                string psSource = EscapePowerShellLiteral(downloadedFilePath);
                string psTarget = EscapePowerShellLiteral(targetDir);
                string batSource = EscapeBatch(downloadedFilePath);
                string batExe = EscapeBatch(currentExe);

                string batContent;
                // Only the extension of the download decides between unzip and copy; anything not
                // ending in .zip is copied straight over the running exe's path. Both scripts
                // follow the same steps. They wait a second, then retry the unzip or copy once a
                // second while it fails (the first try plus up to 30 retries), then delete the
                // download, start the exe at its usual path and delete the script itself. If every
                // attempt failed, that start relaunches the unchanged program.
                if (downloadedFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // ZIP → распаковываем в папку программы
                    batContent = $@"@echo off
chcp 65001 >nul
timeout /t 1 /nobreak >nul
set tries=0
:retry
powershell -NoProfile -Command ""Expand-Archive -LiteralPath '{psSource}' -DestinationPath '{psTarget}' -Force"" >nul 2>&1
if errorlevel 1 if %tries% lss 30 (
    set /a tries+=1
    timeout /t 1 /nobreak >nul
    goto retry
)
del /f /q ""{batSource}"" >nul 2>&1
start """" ""{batExe}""
(goto) 2>nul & del ""%~f0""
";
                }
                else
                {
                    // Прямая замена EXE
                    batContent = $@"@echo off
chcp 65001 >nul
timeout /t 1 /nobreak >nul
set tries=0
:retry
copy /y ""{batSource}"" ""{batExe}"" >nul 2>&1
if errorlevel 1 if %tries% lss 30 (
    set /a tries+=1
    timeout /t 1 /nobreak >nul
    goto retry
)
del /f /q ""{batSource}"" >nul 2>&1
start """" ""{batExe}""
(goto) 2>nul & del ""%~f0""
";
                }

                // Written as UTF-8 without a byte-order mark, which matches the chcp 65001 at the
                // top of the script. A BOM would put extra bytes in front of @echo off, and cmd
                // would not recognize that line.
                File.WriteAllText(updaterScriptPath, batContent, new UTF8Encoding(false));

                // cmd /c runs the script with no console window. The working directory is the
                // program folder, not the script's folder.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{updaterScriptPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = targetDir
                };

                // Process.Start can return null, which the using tolerates. The script keeps
                // running after this process ends, and its retry loop covers the time the process
                // needs to release its exe.
                using var updaterProcess = Process.Start(psi);
                Environment.Exit(0); // Корректно закрываем приложение, чтобы освободить EXE-файл
            }
            catch (Exception ex)
            {
                // Any failure while locating paths, writing the script or starting it lands here.
                LogService.LogError(ex);
                // Попытка запустить хотя бы скачанный файл/архив оболочкой ОС в случае провала скрипта
                try
                {
                    if (File.Exists(downloadedFilePath))
                    {
                        var fallback = new ProcessStartInfo(downloadedFilePath) { UseShellExecute = true };
                        using (Process.Start(fallback))
                        {
                        }
                    }
                }
                catch (Exception fallbackEx)
                {
                    LogService.LogError(fallbackEx);
                }

                // В любом случае закрываемся, чтобы освободить файл для перезаписи
                Environment.Exit(0);
            }
        }
    }
}
