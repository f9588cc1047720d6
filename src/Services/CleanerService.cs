/*
 * Measures and deletes disk clutter in eight fixed categories, such as temp folders, the update
 * download cache, the recycle bin, dumps and logs, shader caches, thumbnail databases and app web
 * caches. ScanAsync copies the static category templates, adds up file sizes per category through
 * ScanDirectory (the recycle bin is queried through Shell32 instead) and returns the filled items.
 * CleanAsync takes those items back, deletes files for the selected ones through CleanDirectory
 * and uses the scanned TotalBytes both as the progress denominator and, for the recycle bin, as
 * the reported amount freed, so it expects a scan to have run first. CleanShaderCacheAsync is a
 * standalone pass that scans and then cleans only the shader directories. All work runs on the
 * thread pool, and cancellation is checked per category and per file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace IxtaTia.Services
{
    /// <summary>
    /// One category row shared by scan and clean: the scan fills TotalBytes and FileCount, and
    /// IsSelected decides whether CleanAsync processes the item.
    /// </summary>
    public class CleanerCategoryItem
    {
        public CleanerCategoryType CategoryType { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public SymbolRegular Icon { get; set; }
        public bool IsSelected { get; set; } = true;
        public long TotalBytes { get; set; } = 0;
        public int FileCount { get; set; } = 0;

        public string FormattedSize
        {
            // Recomputed from TotalBytes on every read, so it always matches the current byte
            // count.
            get { return CleanerHelper.FormatBytes(TotalBytes); }
        }
    }

    /// <summary>
    /// One progress snapshot; the sender computes Percent, and during scanning TotalBytes is
    /// reported as 0 until the final report.
    /// </summary>
    public class CleanerProgress
    {
        public string CurrentCategory { get; set; } = string.Empty;
        public string CurrentFile { get; set; } = string.Empty;
        public long ScannedOrCleanedBytes { get; set; } = 0;
        public long TotalBytes { get; set; } = 0;
        public int Percent { get; set; } = 0;
    }

    public static class CleanerHelper
    {
        /// <summary>
        /// Uses binary units with Russian labels and current-culture decimals; zero or negative
        /// input gives "0 Б". For example, 1536 gives 1.5 КБ, and 5,000,000 gives 5,000,000 /
        /// 1,048,576 = 4.77 МБ.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 Б";
            if (bytes < 1024) return $"{bytes} Б";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} КБ";
            // 1024 * 1024 * 1024 is computed as an int but still fits below int.MaxValue, so the
            // comparison with the long value stays correct.
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:F2} МБ";
            return $"{bytes / 1024.0 / 1024.0 / 1024.0:F2} ГБ";
        }
    }

    public class CleanerService : ICleanerService
    {

        /// <summary>
        /// These Shell32 flags are OR-ed together in CleanAsync, so the bin is emptied with no
        /// confirmation dialog, no progress window and no sound.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 0x00000001;
        private const uint SHERB_NOPROGRESSUI = 0x00000002;
        private const uint SHERB_NOSOUND = 0x00000004;
        /// <summary>
        /// Must match the Shell32 layout, and cbSize has to be set to the marshalled size before
        /// SHQueryRecycleBin is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        /// <summary>
        /// A null root path targets the recycle bins of all drives; the return value is an HRESULT.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

        /// <summary>
        /// Returns an HRESULT where 0 means success; with a null root it totals the bins of every
        /// drive into the struct.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        /// <summary>
        /// Receives progress and warning lines for both scanning and cleaning.
        /// </summary>
        private readonly ILogService _log;

        // Обход всех подпапок: закрытые пропускаются, а не обрывают перечисление; скрытые и системные файлы не пропускаем
        private static readonly EnumerationOptions AllDirectoriesOptions = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

        public CleanerService(ILogService logService)
        {
            _log = logService;
        }

        /// <summary>
        /// Builds its own LogService for callers that do not supply one.
        /// </summary>
        public CleanerService() : this(new LogService()) { }

        /// <summary>
        /// Template list of the eight categories, all selected by default. ScanAsync copies each
        /// entry, so scan results never write into this shared static array.
        /// </summary>
        private static readonly CleanerCategoryItem[] DefaultCategories = new CleanerCategoryItem[]
        {
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.UserTemp, Title = "Временные файлы и кэш мессенджеров (%TEMP%, Discord, Telegram)", Description = "Кэш программ, временные файлы %TEMP%, веб-кэш Discord и медиакэш Telegram (не сбрасывает авторизацию).", Icon = Wpf.Ui.Controls.SymbolRegular.Folder24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.SystemTemp, Title = "Системный Temp (C:\\Windows\\Temp)", Description = "Временные файлы служб ОС и установщиков компонентов Windows.", Icon = Wpf.Ui.Controls.SymbolRegular.Server24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.WindowsUpdateCache, Title = "Кэш обновлений Windows (SoftwareDistribution)", Description = "Загруженные, но уже установленные пакеты Windows Update. Безопасны для удаления.", Icon = Wpf.Ui.Controls.SymbolRegular.CloudArrowUp24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.RecycleBin, Title = "Корзина Windows", Description = "Файлы, удалённые во все корзины системы. Восстановление будет невозможно.", Icon = Wpf.Ui.Controls.SymbolRegular.Delete24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.CrashDumpsAndLogs, Title = "Дампы памяти и системные логи (*.dmp, *.log)", Description = "Аварийные дампы памяти и журналы отладки в %LocalAppData%\\CrashDumps и C:\\Windows\\Logs.", Icon = Wpf.Ui.Controls.SymbolRegular.Document24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.DirectXShaderCache, Title = "Очистка Shader Cache (DirectX / GPU)", Description = "Сброс поврежденного кэша шейдеров DirectX/Vulkan/NVIDIA/AMD при графических артефактах и сбоях компиляции.", Icon = Wpf.Ui.Controls.SymbolRegular.Gamepad24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.ThumbnailCache, Title = "Кэш эскизов Проводника (thumbcache_*.db)", Description = "База данных миниатюр файлов Проводника в %LocalAppData%\\Microsoft\\Windows\\Explorer.", Icon = Wpf.Ui.Controls.SymbolRegular.Image24, IsSelected = true },
            new CleanerCategoryItem { CategoryType = CleanerCategoryType.GameLaunchersCache, Title = "Кэш игровых лаунчеров", Description = "Очистка веб-кэша Steam, Epic Games Launcher и Ubisoft Connect (не сбрасывает авторизацию).", Icon = Wpf.Ui.Controls.SymbolRegular.ShareScreenPerson24, IsSelected = true }
        };

        // --- Анализ ---
        public async Task<List<CleanerCategoryItem>> ScanAsync(IProgress<CleanerProgress>? progress = null, CancellationToken ct = default)
        {
            // Runs the file-system walk off the caller's thread; passing ct also lets the task end
            // as cancelled if the token fires before it starts.
            return await Task.Run(() =>
            {
                // Fresh copies with zeroed counters keep separate scans from adding into each
                // other's totals.
                var results = DefaultCategories.Select(c => new CleanerCategoryItem
                {
                    CategoryType = c.CategoryType,
                    Title = c.Title,
                    Description = c.Description,
                    Icon = c.Icon,
                    IsSelected = c.IsSelected,
                    TotalBytes = 0,
                    FileCount = 0
                }).ToList();

                // Counts finished categories and is used only for the percentage.
                int steps = 0;
                foreach (var item in results)
                {
                    // Cancellation is checked between categories here and between files inside
                    // ScanDirectory.
                    ct.ThrowIfCancellationRequested();
                    // Percent reflects the categories already finished: with eight categories, the
                    // third one reports 2 / 8 * 100 = 25.
                    progress?.Report(new CleanerProgress
                    {
                        CurrentCategory = item.Title,
                        CurrentFile = string.Empty,
                        TotalBytes = 0,
                        Percent = (int)(((double)steps / results.Count) * 100)
                    });
                    _log.Log($"[Анализ] {item.Title}", LogLevel.Info);

                    switch (item.CategoryType)
                    {
                        case CleanerCategoryType.UserTemp:
                            // Uses %LocalAppData%\Temp, not the TEMP environment variable.
                            string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
                            ScanDirectory(tempPath, item, ct);

                            // Messenger caches
                            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            // Messenger cache folders are added into the same item, so their sizes
                            // merge with the temp folder totals.
                            string[] cachePathsToScan = new[] {
                                Path.Combine(appData, "discord\\Cache"),
                                Path.Combine(appData, "discord\\Code Cache"),
                                Path.Combine(appData, "discord\\GPUCache"),
                                Path.Combine(appData, "discordcanary\\Cache"),
                                Path.Combine(appData, "discordcanary\\Code Cache"),
                                Path.Combine(appData, "discordcanary\\GPUCache"),
                                Path.Combine(appData, "discordptb\\Cache"),
                                Path.Combine(appData, "discordptb\\Code Cache"),
                                Path.Combine(appData, "discordptb\\GPUCache"),
                                Path.Combine(appData, "Telegram Desktop\\tdata\\user_data\\cache"),
                                Path.Combine(appData, "Telegram Desktop\\tdata\\user_data\\media_cache")
                            };
                            foreach (var path in cachePathsToScan)
                            {
                                if (Directory.Exists(path))
                                    ScanDirectory(path, item, ct);
                            }
                            break;

                        case CleanerCategoryType.SystemTemp:
                            string sysTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                            ScanDirectory(sysTemp, item, ct);
                            break;

                        case CleanerCategoryType.WindowsUpdateCache:
                            string wuCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution\\Download");
                            ScanDirectory(wuCache, item, ct);
                            break;

                        case CleanerCategoryType.RecycleBin:
                            // cbSize has to be set before the call, or Shell32 rejects the struct.
                            SHQUERYRBINFO rbInfo = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                            // Values are copied only when the query succeeds; on failure the item
                            // keeps 0 bytes and 0 files, which later makes CleanAsync skip the
                            // HRESULT check when emptying the bin.
                            if (SHQueryRecycleBin(null, ref rbInfo) == 0)
                            {
                                item.TotalBytes = rbInfo.i64Size;
                                item.FileCount = (int)rbInfo.i64NumItems;
                            }
                            break;

                        case CleanerCategoryType.CrashDumpsAndLogs:
                            // Dumps and logs are two directories with different masks, and both
                            // add into the same item.
                            string dumpsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
                            ScanDirectory(dumpsDir, item, ct, "*.dmp");
                            string logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs");
                            ScanDirectory(logsDir, item, ct, "*.log");
                            break;

                        case CleanerCategoryType.DirectXShaderCache:
                            // Кэши шейдеров DirectX, GPU-кэши NVIDIA/AMD/Intel
                            var shaderCacheDirs = GetShaderCacheDirectories();
                            foreach (var dir in shaderCacheDirs)
                                ScanDirectory(dir, item, ct);
                            break;

                        case CleanerCategoryType.ThumbnailCache:
                            string thumbCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Explorer");
                            ScanDirectory(thumbCache, item, ct, "thumbcache_*.db");
                            break;

                        case CleanerCategoryType.GameLaunchersCache:
                            // Epic Games, Steam и Ubisoft Connect (сканирование WebCache)
                            string launcherAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            // The launcher's web cache folders have changing names, so they are
                            // found by a name prefix rather than listed as fixed paths.
                            string epicSavedDir = Path.Combine(launcherAppData, "EpicGamesLauncher\\Saved");
                            if (Directory.Exists(epicSavedDir))
                            {
                                try
                                {
                                    // Name matching on Windows ignores case, so "webcache*" also
                                    // matches folders that start with "WebCache_".
                                    var webCacheDirs = Directory.GetDirectories(epicSavedDir, "webcache*", SearchOption.TopDirectoryOnly);
                                    foreach (var wcDir in webCacheDirs)
                                    {
                                        ScanDirectory(wcDir, item, ct);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A listing failure here is only logged; the other launcher
                                    // folders are still scanned.
                                    _log.Log("           Ошибка доступа к Epic Games WebCache: " + ex.Message, LogLevel.Warning);
                                }
                            }
                            string steamWebCache = Path.Combine(launcherAppData, "Steam\\htmlcache");
                            if (Directory.Exists(steamWebCache))
                            {
                                ScanDirectory(steamWebCache, item, ct);
                            }
                            string ubisoftWebCache = Path.Combine(launcherAppData, "Ubisoft Game Launcher\\cache");
                            if (Directory.Exists(ubisoftWebCache))
                            {
                                ScanDirectory(ubisoftWebCache, item, ct);
                            }
                            break;
                    }
                    // Logs the category totals, which include every directory merged into it.
                    _log.Log($"           Найдено: {item.FileCount} объектов ({CleanerHelper.FormatBytes(item.TotalBytes)})", LogLevel.Success);
                    steps++;
                }

                // Sum of every category, selected or not, used for the final report and log.
                long total = results.Sum(c => c.TotalBytes);
                // The final report always sets 100 and, unlike the per-category reports, fills
                // both byte fields with the grand total.
                progress?.Report(new CleanerProgress
                {
                    CurrentCategory = "Анализ завершен",
                    CurrentFile = string.Empty,
                    ScannedOrCleanedBytes = total,
                    TotalBytes = total,
                    Percent = 100
                });
                _log.Log("[Анализ] Доступно для очистки: " + CleanerHelper.FormatBytes(total), LogLevel.Success);

                return results;
            }, ct);
        }

        /// <summary>
        /// Adds sizes and counts into cat rather than resetting them, so repeated calls for several
        /// directories accumulate. A missing path does nothing. The pattern is matched against file
        /// names in every subfolder, so "*.log" also counts logs in nested folders.
        /// </summary>
        private static void ScanDirectory(string path, CleanerCategoryItem cat, CancellationToken ct, string pattern = "*")
        {
            if (!Directory.Exists(path)) return;

            try
            {
                // Поддерживаем wildcard-паттерны не только для поиска по расширению файла (*.dmp), но и 
                // для поиска файлов по определенному префиксу имени файла (например thumbcache_*.db)
                var files = Directory.EnumerateFiles(path, pattern, AllDirectoriesOptions);

                foreach (var file in files)
                {
                    // OperationCanceledException is not caught by either handler below, so
                    // cancellation leaves the scan.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // A file deleted between enumeration and this read raises
                        // FileNotFoundException, which is an IOException, so it is skipped.
                        var fi = new FileInfo(file);
                        cat.TotalBytes += fi.Length;
                        cat.FileCount++;
                    }
                    catch (UnauthorizedAccessException) { } // пропускаем закрытые системные файлы
                    catch (IOException) { } // файл занят
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        // --- Очистка ---
        public async Task<long> CleanAsync(IEnumerable<CleanerCategoryItem> selectedCategories, IProgress<CleanerProgress>? progress = null, CancellationToken ct = default)
        {
            // Deletion runs on the thread pool; a cancellation thrown inside ends the returned
            // task as cancelled.
            return await Task.Run(() =>
            {
                // Only items with IsSelected set are processed, and their TotalBytes from the
                // earlier scan act as estimates; items that were never scanned contribute 0.
                var catsToClean = selectedCategories.Where(c => c.IsSelected).ToList();
                long totalFreed = 0;

                int currentStep = 0;
                // When the estimate is 0, Percent falls back to the share of categories done; for
                // example, 1 of 4 gives 25.
                long totalEstimated = catsToClean.Sum(c => c.TotalBytes);
                foreach (var cat in catsToClean)
                {
                    ct.ThrowIfCancellationRequested();
                    // With an estimate of 1200 MB and 300 MB already freed, this reports (300 /
                    // 1200) * 100 = 25.
                    progress?.Report(new CleanerProgress
                    {
                        CurrentCategory = cat.Title,
                        CurrentFile = string.Empty,
                        ScannedOrCleanedBytes = totalFreed,
                        TotalBytes = totalEstimated,
                        Percent = totalEstimated > 0 ? (int)((double)totalFreed / totalEstimated * 100) : (int)((double)currentStep / catsToClean.Count * 100)
                    });
                    _log.Log($"[Очистка] {cat.Title}", LogLevel.Info);
                    // Both counters are reset for each category and summed into totalFreed at the
                    // end of the loop.
                    long freedInCat = 0;
                    int deletedCount = 0;

                    switch (cat.CategoryType)
                    {
                        case CleanerCategoryType.UserTemp:
                            string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
                            // Passing totalFreed as the amount already freed keeps
                            // CleanDirectory's progress cumulative across categories.
                            var (f1, d1) = CleanDirectory(tempPath, progress, totalFreed, totalEstimated, ct);
                            freedInCat = f1;
                            deletedCount = d1;

                            // Messenger caches cleanup
                            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            string[] cachePathsToClean = new[] {
                                Path.Combine(appData, "discord\\Cache"),
                                Path.Combine(appData, "discord\\Code Cache"),
                                Path.Combine(appData, "discord\\GPUCache"),
                                Path.Combine(appData, "discordcanary\\Cache"),
                                Path.Combine(appData, "discordcanary\\Code Cache"),
                                Path.Combine(appData, "discordcanary\\GPUCache"),
                                Path.Combine(appData, "discordptb\\Cache"),
                                Path.Combine(appData, "discordptb\\Code Cache"),
                                Path.Combine(appData, "discordptb\\GPUCache"),
                                Path.Combine(appData, "Telegram Desktop\\tdata\\user_data\\cache"),
                                Path.Combine(appData, "Telegram Desktop\\tdata\\user_data\\media_cache")
                            };
                            foreach (var cPath in cachePathsToClean)
                            {
                                if (Directory.Exists(cPath))
                                {
                                    // totalFreed + freedInCat keeps progress rising across the
                                    // several directories of a single category.
                                    var (fC, dC) = CleanDirectory(cPath, progress, totalFreed + freedInCat, totalEstimated, ct);
                                    freedInCat += fC;
                                    deletedCount += dC;
                                }
                            }
                            break;

                        case CleanerCategoryType.SystemTemp:
                            string sysTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                            var (f2, d2) = CleanDirectory(sysTemp, progress, totalFreed, totalEstimated, ct);
                            freedInCat = f2;
                            deletedCount = d2;
                            break;

                        case CleanerCategoryType.WindowsUpdateCache:
                            string wuCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution\\Download");
                            var (f3, d3) = CleanDirectory(wuCache, progress, totalFreed, totalEstimated, ct);
                            freedInCat = f3;
                            deletedCount = d3;
                            break;

                        case CleanerCategoryType.RecycleBin:
                            try
                            {
                                _log.Log("           Очистка корзины Windows...", LogLevel.Info);
                                // The uint HRESULT is cast to int so that failure codes, which
                                // have the high bit set, become negative and are raised as
                                // exceptions.
                                uint hr = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
                                // Пустая корзина отвечает E_UNEXPECTED — это не сбой
                                if (cat.FileCount > 0) Marshal.ThrowExceptionForHR((int)hr);
                                // The freed amount is taken from the scan, not measured; if the
                                // call failed while the scan had found items, the throw above
                                // skips these lines and the category reports 0.
                                freedInCat = cat.TotalBytes;
                                deletedCount = cat.FileCount;
                                _log.Log("           Корзина очищена (" + CleanerHelper.FormatBytes(freedInCat) + ")", LogLevel.Success);
                            }
                            catch (Exception ex)
                            {
                                _log.Log("           [WARN] Сбой очистки корзины: " + ex.Message, LogLevel.Warning);
                            }
                            break;

                        case CleanerCategoryType.CrashDumpsAndLogs:
                            string dumpsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
                            // Dumps are cleaned first; the logs pass then starts its progress from
                            // totalFreed plus what the dumps freed.
                            var (f4, d4) = CleanDirectory(dumpsDir, progress, totalFreed, totalEstimated, ct, "*.dmp");
                            freedInCat += f4;
                            deletedCount += d4;
                            string defLogsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs");
                            var (f5, d5) = CleanDirectory(defLogsDir, progress, totalFreed + freedInCat, totalEstimated, ct, "*.log");
                            freedInCat += f5;
                            deletedCount += d5;
                            break;

                        case CleanerCategoryType.DirectXShaderCache:
                            // Кэши шейдеров DirectX, GPU-кэши NVIDIA/AMD/Intel
                            var shaderCacheDirs = GetShaderCacheDirectories();
                            foreach (var dir in shaderCacheDirs)
                            {
                                // Each shader directory continues from the running total, so
                                // progress does not jump back between directories.
                                var (fD, dD) = CleanDirectory(dir, progress, totalFreed + freedInCat, totalEstimated, ct);
                                freedInCat += fD;
                                deletedCount += dD;
                            }
                            break;

                        case CleanerCategoryType.ThumbnailCache:
                            string thumbCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Explorer");
                            // Удаляем базы данных эскизов thumbcache_*.db
                            var (f6, d6) = CleanDirectory(thumbCache, progress, totalFreed, totalEstimated, ct, "thumbcache_*.db");
                            freedInCat = f6;
                            deletedCount = d6;
                            break;

                        case CleanerCategoryType.GameLaunchersCache:
                            // Ubisoft Connect, Steam, Epic Games
                            string launcherAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            // Epic Games: очистка динамических папок WebCache_* в EpicGamesLauncher\Saved
                            string epicSavedDir = Path.Combine(launcherAppData, "EpicGamesLauncher\\Saved");
                            if (Directory.Exists(epicSavedDir))
                            {
                                try
                                {
                                    // Listing or cleaning errors for these folders are logged as
                                    // warnings, and the remaining launcher folders are still
                                    // cleaned.
                                    var webCacheDirs = Directory.GetDirectories(epicSavedDir, "webcache*", SearchOption.TopDirectoryOnly);
                                    foreach (var wcDir in webCacheDirs)
                                    {
                                        var (fC, dC) = CleanDirectory(wcDir, progress, totalFreed + freedInCat, totalEstimated, ct);
                                        freedInCat += fC;
                                        deletedCount += dC;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _log.Log("           [WARN] Ошибка очистки Epic Games WebCache: " + ex.Message, LogLevel.Warning);
                                }
                            }
                            // Steam: Steam\htmlcache
                            string steamWebCache = Path.Combine(launcherAppData, "Steam\\htmlcache");
                            if (Directory.Exists(steamWebCache))
                            {
                                var (fS, dS) = CleanDirectory(steamWebCache, progress, totalFreed + freedInCat, totalEstimated, ct);
                                freedInCat += fS;
                                deletedCount += dS;
                            }
                            // Ubisoft: Ubisoft Game Launcher\cache
                            string ubisoftWebCache = Path.Combine(launcherAppData, "Ubisoft Game Launcher\\cache");
                            if (Directory.Exists(ubisoftWebCache))
                            {
                                var (fU, dU) = CleanDirectory(ubisoftWebCache, progress, totalFreed + freedInCat, totalEstimated, ct);
                                freedInCat += fU;
                                deletedCount += dU;
                            }
                            break;
                    }

                    // Added only after the whole category is done, so every progress report inside
                    // the category adds freedInCat itself.
                    totalFreed += freedInCat;
                    // The count is formatted with group separators, while the bytes go through
                    // FormatBytes.
                    _log.Log($"[OK] Категория «{cat.Title}»: удалено {deletedCount:N0} файлов, освобождено {CleanerHelper.FormatBytes(freedInCat)}", LogLevel.Success);
                    currentStep++;
                }

                // The completion report always says 100, even if less was freed than estimated.
                progress?.Report(new CleanerProgress
                {
                    CurrentCategory = "Очистка завершена",
                    CurrentFile = string.Empty,
                    ScannedOrCleanedBytes = totalFreed,
                    TotalBytes = totalEstimated,
                    Percent = 100
                });
                _log.Log("[Очистка] Всего освобождено: " + CleanerHelper.FormatBytes(totalFreed), LogLevel.Success);
                // The sum of file sizes read just before each successful delete, plus the scanned
                // recycle bin size.
                return totalFreed;
            }, ct);
        }

        /// <summary>
        /// Обнаружение директорий кэша шейдеров и GPU
        /// в локальном, роуминг и системном профиле Windows.
        /// </summary>
        public static List<string> GetShaderCacheDirectories()
        {
            // Builds the fixed candidate list from local, roaming and machine-wide application
            // data folders.
            var dirs = new List<string>();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Fixed locations of the OS shader cache and the GPU vendors' caches; the same
            // subfolder name under local and roaming app data counts as two separate paths.
            var candidatePaths = new[]
            {
                // DirectX Shader Cache (Windows 10/11)
                Path.Combine(localAppData, "D3DSCache"),
                Path.Combine(localAppData, "Microsoft\\DirectX Shader Cache"),
                // NVIDIA
                Path.Combine(localAppData, "NVIDIA\\DXCache"),
                Path.Combine(localAppData, "NVIDIA\\GLCache"),
                Path.Combine(roamingAppData, "NVIDIA\\ComputeCache"),
                Path.Combine(commonAppData, "NVIDIA Corporation\\NV_Cache"),
                // AMD Radeon & Adrenalin
                Path.Combine(localAppData, "AMD\\DxCache"),
                Path.Combine(localAppData, "AMD\\GLCache"),
                Path.Combine(localAppData, "AMD\\VkCache"),
                Path.Combine(roamingAppData, "AMD\\DxcCache"),
                Path.Combine(localAppData, "AMD\\DxcCache"),
                // Intel
                Path.Combine(localAppData, "Intel\\ShaderCache"),
                Path.Combine(localAppData, "Intel\\IGFX\\GpuCache"),
                Path.Combine(roamingAppData, "Intel\\ShaderCache")
            };

            // Отфильтровываем только реально существующие директории
            foreach (var path in candidatePaths)
            {
                // Missing folders are dropped here, so callers get only paths that existed when
                // this ran and can clean them without further checks.
                if (Directory.Exists(path))
                {
                    dirs.Add(path);
                }
            }

            return dirs;
        }

        /// <summary>
        /// Быстрая очистка кэша шейдеров и GPU.
        /// </summary>
        public async Task<long> CleanShaderCacheAsync(IProgress<CleanerProgress>? progress = null, CancellationToken ct = default)
        {
            // Unlike CleanAsync, this does not depend on a prior ScanAsync, because it measures
            // the folders itself first.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                _log.Log("[Очистка] Запуск быстрой очистки Shader Cache (DirectX / GPU)...", LogLevel.Info);
                var shaderCacheDirs = GetShaderCacheDirectories();
                long totalFreed = 0;
                int totalDeleted = 0;
                long totalEstimated = 0;

                // Предварительный подсчет размера
                var tempCat = new CleanerCategoryItem();
                // Sizes are summed into a throwaway item so that the deletion pass has a
                // denominator for its percentage.
                foreach (var dir in shaderCacheDirs)
                {
                    ScanDirectory(dir, tempCat, ct);
                }
                totalEstimated = tempCat.TotalBytes;

                // Progress comes only from inside CleanDirectory, so no final 100% report is sent;
                // if nothing is deleted, none is sent at all.
                foreach (var dir in shaderCacheDirs)
                {
                    ct.ThrowIfCancellationRequested();
                    _log.Log("           Очистка кэша: " + dir, LogLevel.Info);
                    // totalFreed carries over, so the percentage keeps growing across directories
                    // instead of restarting at each one.
                    var (freed, del) = CleanDirectory(dir, progress, totalFreed, totalEstimated, ct);
                    totalFreed += freed;
                    totalDeleted += del;
                }

                _log.Log($"[OK] Очистка Shader Cache завершена: удалено {totalDeleted:N0} файлов, освобождено {CleanerHelper.FormatBytes(totalFreed)}", LogLevel.Success);
                return totalFreed;
            }, ct);
        }

        /// <summary>
        /// Рекурсивная отказоустойчивая очистка директории со сбросом атрибутов и обработкой блокировок.
        /// </summary>
        private (long FreedBytes, int Deleted) CleanDirectory(string path, IProgress<CleanerProgress>? progress, long alreadyFreed, long totalBytes, CancellationToken ct, string pattern = "*")
        {
            // A missing directory counts as nothing freed and nothing deleted.
            if (!Directory.Exists(path)) return (0, 0);

            long freed = 0;
            int deleted = 0;
            // failed limits the per-file warnings to three and drives the summary line after the
            // loop.
            int failed = 0;
            // Throttles progress reports so that very fast deletions do not flood the UI thread.
            var timer = Stopwatch.StartNew();

            try
            {
                // Собираем файлы, включая поддиректории
                string[] files;
                try
                {
                    // The listing is taken in full before any deletion, so deleting files does not
                    // disturb the enumeration.
                    files = Directory.GetFiles(path, pattern, AllDirectoriesOptions);
                }
                catch (UnauthorizedAccessException)
                {
                    // If the recursive listing fails, only the top-level files are tried; if that
                    // fails too, the method returns zero without logging.
                    try { files = Directory.GetFiles(path, pattern, SearchOption.TopDirectoryOnly); }
                    catch { return (freed, deleted); }
                }
                catch (IOException)
                {
                    try { files = Directory.GetFiles(path, pattern, SearchOption.TopDirectoryOnly); }
                    catch
                    {
                        return (freed, deleted);
                    }
                }

                // Cancellation is checked outside the per-file try, so OperationCanceledException
                // is not swallowed by the catch-all below.
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        var fi = new FileInfo(file);
                        long sz = 0;
                        // If the size cannot be read, the file is still deleted but counts as 0
                        // bytes; this error goes to the static LogService.LogError, not to _log.
                        try { sz = fi.Length; } catch (Exception ex) { LogService.LogError(ex); }

                        // Сбрасываем ReadOnly / System / Hidden атрибуты перед удалением
                        fi.Attributes = FileAttributes.Normal;
                        // Clearing read-only and other attributes first avoids the
                        // UnauthorizedAccessException that Delete raises on read-only files.
                        fi.Delete();

                        // Bytes and count grow only after Delete returns, so skipped files never
                        // inflate the total.
                        freed += sz;
                        deleted++;

                        // A report is sent after 100 ms or on every 50th deletion; for example,
                        // 200 tiny files deleted within 20 ms trigger reports at 50, 100, 150 and
                        // 200.
                        if (timer.ElapsedMilliseconds >= 100 || deleted % 50 == 0)
                        {
                            if (progress != null)
                            {
                                progress.Report(new CleanerProgress
                                {
                                    CurrentCategory = path,
                                    CurrentFile = Path.GetFileName(file),
                                    ScannedOrCleanedBytes = alreadyFreed + freed,
                                    TotalBytes = totalBytes,
                                    Percent = totalBytes > 0 ? (int)(((double)(alreadyFreed + freed) / totalBytes) * 100) : 50
                                });
                            }
                            // Restarting after each report makes the 100 ms window start from the
                            // last report sent.
                            timer.Restart();
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Only the first three failures are named in the log; the rest are only
                        // counted.
                        failed++;
                        // Типичные системные файлы (nvtweak.cache и т.д.) заняты драйвером видеокарты NVIDIA или системным сервисом
                        if (failed <= 3) _log.Log($"           [WARN] Пропуск: {Path.GetFileName(file)} (доступ запрещен)", LogLevel.Warning);
                    }
                    catch (IOException)
                    {
                        failed++;
                        if (failed <= 3) _log.Log($"           [WARN] Пропуск: {Path.GetFileName(file)} (занят процессом)", LogLevel.Warning);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        if (failed <= 3) _log.Log($"           [WARN] Пропуск: {Path.GetFileName(file)} ({ex.Message})", LogLevel.Warning);
                    }
                }

                // Reports how many failures were left unnamed; for example, 10 failures log three
                // names and then "Ещё 7".
                if (failed > 3)
                {
                    _log.Log($"           [ИНФО] Ещё {failed - 3} файлов пропущено (активно используются системой/видеодрайвером)", LogLevel.Info);
                }

                // Пытаемся удалить поддиректории (только при полной очистке: с маской файлов чужие папки не трогаем)
                if (pattern == "*") try
                {
                    // Subfolders are removed only for a full "*" clean, and the root folder itself
                    // is always kept. After a fallback to the top-level listing, files inside
                    // subfolders are removed here without being added to freed or deleted.
                    var subdirs = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
                    foreach (var sub in subdirs)
                    {
                        // A folder that still holds a locked file fails to delete; that is logged,
                        // and the other folders are still tried.
                        try { Directory.Delete(sub, recursive: true); } catch (Exception ex) { _log.Log($"           [WARN] Пропуск удаления папки {sub}: {ex.Message}", LogLevel.Warning); }
                    }
                }
                catch (Exception ex)
                {
                    _log.Log($"           [WARN] Ошибка удаления подпапок в {path}: {ex.Message}", LogLevel.Warning);
                }
            }
            catch (UnauthorizedAccessException ex) { _log.Log($"           [WARN] Ошибка доступа к каталогу: {path} ({ex.Message})", LogLevel.Warning); }
            catch (IOException ex) { _log.Log($"           [WARN] Ошибка ввода/вывода: {path} ({ex.Message})", LogLevel.Warning); }

            // Also returned after a directory-level access or I/O error, with whatever was deleted
            // up to that point.
            return (freed, deleted);
        }
    }
}
