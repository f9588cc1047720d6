/*
 * Code-behind for a disk-cleaning page: a scan asks CleanerService for per-category sizes, and a
 * clean deletes the selected categories that still hold data. Both operations share one
 * CancellationTokenSource and the _isWorking flag, and SetWorkingState locks the buttons while
 * either runs. Scan results are kept in _scannedCategories and reused by the clean, by the
 * checkbox handler and by UpdateTotalSize. Log entries from the shared LogService are posted to
 * the UI thread and shown as coloured lines in the log box.
 */
using IxtaTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace IxtaTia.Views.Pages
{
    /// <summary>
    /// Страница очистки диска.
    /// </summary>
    public partial class CleanerPage : Page
    {
        /// <summary>
        /// The same instance is passed to CleanerService in the constructor, so the service's log
        /// entries reach the handler attached in SubscribeLog.
        /// </summary>
        private readonly LogService _logService = new LogService();
        private readonly CleanerService _cleanerService;
        private CancellationTokenSource? _cts;
        private bool _isWorking;
        private bool _isInitialized;
        /// <summary>
        /// Starts empty, so UpdateTotalSize and OnCleanClick treat the page as not yet scanned
        /// until the first scan succeeds.
        /// </summary>
        private List<CleanerCategoryItem> _scannedCategories = [];
        private Action<LogEntry>? _logHandler; // Анонимный обработчик для отписки

        /// <summary>
        /// A new dictionary is built on every read of this property, so each lookup inside a loop
        /// creates its own map of category to checkbox.
        /// </summary>
        private Dictionary<CleanerCategoryType, CheckBox> CheckboxMap => new()
        {
            { CleanerCategoryType.UserTemp, ChkUserTemp },
            { CleanerCategoryType.SystemTemp, ChkSystemTemp },
            { CleanerCategoryType.WindowsUpdateCache, ChkWindowsUpdate },
            { CleanerCategoryType.RecycleBin, ChkRecycleBin },
            { CleanerCategoryType.CrashDumpsAndLogs, ChkCrashDumps },
            { CleanerCategoryType.DirectXShaderCache, ChkDirectXShaderCache },
            { CleanerCategoryType.ThumbnailCache, ChkThumbnailCache },
            { CleanerCategoryType.GameLaunchersCache, ChkGameLaunchersCache },
        };

        /// <summary>
        /// Maps each category to the label that shows its size; a category with no entry here
        /// simply gets no label update.
        /// </summary>
        private Dictionary<CleanerCategoryType, TextBlock> SizeLabelMap => new()
        {
            { CleanerCategoryType.UserTemp, TxtUserTempSize },
            { CleanerCategoryType.SystemTemp, TxtSystemTempSize },
            { CleanerCategoryType.WindowsUpdateCache, TxtUpdateCacheSize },
            { CleanerCategoryType.RecycleBin, TxtRecycleBinSize },
            { CleanerCategoryType.CrashDumpsAndLogs, TxtCrashDumpsSize },
            { CleanerCategoryType.DirectXShaderCache, TxtDirectXShaderCacheSize },
            { CleanerCategoryType.ThumbnailCache, TxtThumbnailCacheSize },
            { CleanerCategoryType.GameLaunchersCache, TxtGameLaunchersCacheSize },
        };

        public CleanerPage()
        {
            // Created before InitializeComponent so the service exists before any XAML event can
            // run.
            _cleanerService = new CleanerService(_logService);
            InitializeComponent();
            // Set only after the markup has loaded, so checkbox events raised during
            // InitializeComponent return early in OnCategoryCheckChanged.
            _isInitialized = true;

            // Отписываемся от лога при выгрузке страницы
            Unloaded += (_, _) => UnsubscribeLog();
        }

        private void SubscribeLog()
        {
            // Detaching first keeps only one handler attached, so repeated scans do not print each
            // entry several times.
            UnsubscribeLog();
            _logHandler = entry =>
            {
                // The entry is queued on the dispatcher so AppendLogLine touches the document on
                // the UI thread, whatever thread raised the event.
                _ = Dispatcher.BeginInvoke(() => AppendLogLine(entry));
            };
            _logService.OnLog += _logHandler;
        }

        private void UnsubscribeLog()
        {
            if (_logHandler != null)
            {
                _logService.OnLog -= _logHandler;
                _logHandler = null;
            }
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // При открытии страницы — показать 0 Б, НЕ запускать сканирование
            UpdateTotalSize();
        }

        private static string FormatBytes(long bytes) => CleanerHelper.FormatBytes(bytes);

        // ── Сканирование ─────────────────────────────────────────────────────

        private async void OnScanClick(object sender, RoutedEventArgs e)
        {
            // A second click while a scan or clean is running is ignored.
            if (_isWorking) return;

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;

            SetWorkingState(true, "Анализ дисков...");
            CleanerLogBox.Document.Blocks.Clear();
            // The handler stays attached after the scan ends; it is only removed by the next
            // SubscribeLog, by the end of a clean, or when the page unloads.
            SubscribeLog();

            // Сбросить размеры в UI
            foreach (TextBlock label in SizeLabelMap.Values)
                label.Text = "...";

            // Progress updates are queued on the dispatcher so labels change on the UI thread; a
            // scan reports only the name of the current category.
            Progress<CleanerProgress> progress = new(p =>
            {
                _ = Dispatcher.BeginInvoke(() =>
                {
                    TxtProgressLabel.Visibility = Visibility.Visible;
                    TxtProgressLabel.Text = p.CurrentCategory;
                    TxtFileCount.Text = $"Сканируется: {p.CurrentCategory}";
                });
            });

            try
            {
                // The returned list replaces the previous results entirely, so sizes from an
                // earlier clean are discarded.
                _scannedCategories = await _cleanerService.ScanAsync(progress, token);

                // Отображаем размеры в UI
                foreach (CleanerCategoryItem cat in _scannedCategories)
                {
                    if (SizeLabelMap.TryGetValue(cat.CategoryType, out TextBlock? label))
                    {
                        // Categories with no bytes show a fixed zero label instead of the
                        // formatted size.
                        label.Text = cat.TotalBytes > 0 ? cat.FormattedSize : "0 Б";
                    }
                }

                // Устанавливаем только активные состояния чекбоксов, чтобы не терять ручное выделение
                foreach (CleanerCategoryItem cat in _scannedCategories)
                {
                    if (CheckboxMap.TryGetValue(cat.CategoryType, out CheckBox? chk))
                    {
                        // The new items carry their own IsSelected, so each one is overwritten
                        // with its checkbox state to keep the user's manual choices.
                        cat.IsSelected = chk.IsChecked ?? false;
                    }
                }

                UpdateTotalSize();

                long totalFound = _scannedCategories.Sum(c => c.TotalBytes);
                TxtFileCount.Text = $"Всего файлов: {_scannedCategories.Sum(c => c.FileCount)} шт.";
                TxtActionStatus.Text = $"Анализ завершён. Доступно к очистке: {FormatBytes(totalFound)}";

                _logService.LogSuccess(
                    $"[Очистка диска] Анализ завершён. Доступно к очистке: {FormatBytes(totalFound)} ({_scannedCategories.Sum(c => c.FileCount)} шт.).");

                // Cleaning is allowed only if some checked category actually holds bytes; for
                // example, only an empty recycle bin checked leaves the button disabled.
                BtnClean.IsEnabled = totalFound > 0 && _scannedCategories.Any(c => c.IsSelected && c.TotalBytes > 0);
            }
            catch (OperationCanceledException)
            {
                TxtActionStatus.Text = "Анализ отменён.";
            }
            catch (Exception ex)
            {
                TxtActionStatus.Text = $"Ошибка анализа: {ex.Message}";
                _logService.Log("[Ошибка анализа] " + ex.Message, LogLevel.Error);
            }
            finally
            {
                // Runs on success, cancellation and error alike, so the buttons and progress rings
                // are always restored.
                SetWorkingState(false, string.Empty);
            }
        }

        // ── Очистка ──────────────────────────────────────────────────────────

        private async void OnCleanClick(object sender, RoutedEventArgs e)
        {
            if (_isWorking) return;
            // Without a completed scan there is nothing to clean.
            if (!_scannedCategories.Any()) return;

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;

            // Синхронизируем выбранные чекбоксы из интерфейса
            foreach (CleanerCategoryItem category in _scannedCategories)
            {
                // Checkbox state is copied again right before cleaning, in case it changed after
                // the last UpdateTotalSize.
                if (CheckboxMap.TryGetValue(category.CategoryType, out CheckBox? checkBox))
                    category.IsSelected = checkBox.IsChecked ?? false;
            }

            // Selected categories with zero bytes are skipped, so the service only gets categories
            // that still hold data.
            List<CleanerCategoryItem> toClean = _scannedCategories.Where(c => c.IsSelected && c.TotalBytes > 0).ToList();

            if (!toClean.Any())
            {
                TxtActionStatus.Text = "Нет выбранных категорий с данными для очистки.";
                return;
            }

            SetWorkingState(true, "Идёт очистка...");
            CleanerLogBox.Document.Blocks.Clear();
            SubscribeLog();

            Progress<CleanerProgress> progress = new(p =>
            {
                _ = Dispatcher.BeginInvoke(() =>
                {
                    // Updates queued before the clean finished can run after
                    // SetWorkingState(false); this check drops them so they do not overwrite the
                    // final texts.
                    if (!_isWorking)
                        return;

                    TxtProgressLabel.Visibility = Visibility.Visible;
                    TxtProgressLabel.Text = $"{p.Percent}%";
                    long cleanedBytes = p.ScannedOrCleanedBytes;
                    TxtTotalSize.Text = $"Освобождено: {FormatBytes(cleanedBytes)}";
                    // Shows the file being deleted when the service reports one, otherwise the
                    // category name.
                    TxtFileCount.Text = string.IsNullOrWhiteSpace(p.CurrentFile)
                        ? $"Очистка: {p.CurrentCategory}"
                        : $"Удаление: {p.CurrentFile}";
                    TxtActionStatus.Text = $"Идёт очистка... {p.Percent}%";
                });
            });

            // Records success so the finally block can set the completion message after
            // SetWorkingState has run.
            bool completedNormally = false;
            try
            {
                long freedBytes = await _cleanerService.CleanAsync(toClean, progress, token);
                completedNormally = true;

                // The file count is the scan's count for the cleaned categories, not a count
                // returned by CleanAsync.
                _logService.LogSuccess($"[Очистка диска] Очистка успешно завершена. Освобождено: {FormatBytes(freedBytes)} ({toClean.Sum(c => c.FileCount)} файлов).");

                TxtTotalSize.Text = $"Освобождено: {FormatBytes(freedBytes)}";
                TxtFileCount.Text = $"Всего удалено: {toClean.Sum(c => c.FileCount)} файлов";

                // Обновляем выбранные категории как очищенные (0 байт)
                foreach (CleanerCategoryItem cat in toClean)
                {
                    // The cleaned items are zeroed locally rather than rescanned, so their labels
                    // and the selected total show zero until the next scan.
                    cat.TotalBytes = 0;
                    cat.FileCount = 0;
                    if (SizeLabelMap.TryGetValue(cat.CategoryType, out TextBlock? label))
                        label.Text = "0 Б";
                }

                // Every cleaned category now holds zero bytes, so nothing is left to clean until
                // another scan.
                BtnClean.IsEnabled = false;
            }
            catch (OperationCanceledException)
            {
                TxtActionStatus.Text = "Очистка отменена.";
            }
            catch (Exception ex)
            {
                TxtActionStatus.Text = $"Ошибка очистки: {ex.Message}";
                _logService.Log("[Ошибка очистки] " + ex.Message, LogLevel.Error);
            }
            finally
            {
                SetWorkingState(false, string.Empty);
                UnsubscribeLog();
                // On cancellation or error the status keeps the message set in the matching catch
                // block.
                if (completedNormally)
                {
                    TxtActionStatus.Text = "Очистка завершена!";
                }
            }
        }

        // ── Чекбоксы категорий ───────────────────────────────────────────────

        private void OnCategoryCheckChanged(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized || _scannedCategories == null)
                return;

            foreach (CleanerCategoryItem category in _scannedCategories)
            {
                // Only categories present in the last scan are updated; checkbox changes made
                // before any scan only affect the next scan's result.
                if (CheckboxMap.TryGetValue(category.CategoryType, out CheckBox? checkBox) && checkBox != null)
                    category.IsSelected = checkBox.IsChecked ?? false;
            }

            UpdateTotalSize();
        }

        private void UpdateTotalSize()
        {
            if (!_isInitialized || _scannedCategories == null)
                return;

            // Named elements can still be null if this runs while the markup is loading.
            if (TxtTotalSize == null || BtnClean == null)
                return;

            if (_scannedCategories.Count == 0)
            {
                TxtTotalSize.Text = "Готово к очистке: 0 Б";
                BtnClean.IsEnabled = false;
                return;
            }

            // Sums only checked categories; for example, checked categories of 300 and 0 bytes
            // give 300 and enable the button.
            long selected = _scannedCategories.Where(c => c.IsSelected).Sum(c => c.TotalBytes);
            TxtTotalSize.Text = "Готово к очистке: " + FormatBytes(selected);
            BtnClean.IsEnabled = selected > 0 && _scannedCategories.Any(c => c.IsSelected && c.TotalBytes > 0);
        }

        // ── Вспомогательные ───────────────────────────────────────────────────

        private void SetWorkingState(bool working, string label)
        {
            _isWorking = working;
            BtnScan.IsEnabled = !working;
            if (!working)
            {
                // After work ends, the clean button follows the same rule as UpdateTotalSize: at
                // least one checked category with data.
                BtnClean.IsEnabled = _scannedCategories.Any(c => c.IsSelected && c.TotalBytes > 0);
            }
            else
            {
                BtnClean.IsEnabled = false;
            }

            ActionProgressRing.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
            ScanProgressRing.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
            TxtProgressLabel.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
            if (!working)
            {
                TxtProgressLabel.Text = string.Empty;
            }
            else if (!string.IsNullOrEmpty(label))
            {
                TxtActionStatus.Text = label;
            }
        }

        private void AppendLogLine(LogEntry entry)
        {
            // Success, error and warning entries each get their own colour; other entries are
            // highlighted only if the message contains one of the scan or clean tags.
            System.Windows.Media.Color color = entry.Level switch
            {
                LogLevel.Success => System.Windows.Media.Color.FromRgb(78, 201, 176),
                LogLevel.Error => System.Windows.Media.Color.FromRgb(244, 71, 71),
                LogLevel.Warning => System.Windows.Media.Color.FromRgb(255, 215, 0),
                _ => entry.Message.Contains("[Анализ]") || entry.Message.Contains("[Очистка]") || entry.Message.Contains("[АНАЛИЗ]") || entry.Message.Contains("[ОЧИСТКА]")
                    ? System.Windows.Media.Color.FromRgb(156, 220, 254)
                    : System.Windows.Media.Color.FromRgb(200, 200, 200)
            };

            Paragraph paragraph = new(new Run(entry.Message))
            {
                Foreground = new System.Windows.Media.SolidColorBrush(color),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(0, 1, 0, 1),
                LineHeight = 16
            };

            // Success and error lines are also drawn in a heavier weight so the results stand out
            // in the log.
            if (entry.Level is LogLevel.Success or LogLevel.Error)
                paragraph.FontWeight = FontWeights.SemiBold;

            CleanerLogBox.Document.Blocks.Add(paragraph);
            // Keeps the newest line in view after each entry is added.
            LogScrollViewer.ScrollToEnd();
        }

        // ── Плавный скролл ────────────────────────────────────────────────────

        private void Page_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The log area scrolls on its own while the pointer is over it; otherwise the whole
            // page scrolls.
            if (LogScrollViewer != null && LogScrollViewer.IsMouseOver)
            {
                // Halving the delta shortens each step; a standard wheel notch of 120 moves the
                // view by 60, upward when the delta is positive.
                LogScrollViewer.ScrollToVerticalOffset(LogScrollViewer.VerticalOffset - e.Delta / 2.0);
                // Marking the event handled stops the inner ScrollViewer from also scrolling by
                // its own default step.
                e.Handled = true;
            }
            else if (MainScrollViewer != null)
            {
                MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - e.Delta / 2.0);
                e.Handled = true;
            }
        }

        private void PageScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // Same halved step as the page handler, applied to whichever ScrollViewer raised
                // the event.
                sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 2.0);
                e.Handled = true;
            }
        }
    }
}
