/*
 * Lists the apps found by the bloatware service, filters them by category tab and search text, and
 * uninstalls the chosen ones behind confirmation dialogs and a progress overlay. LoadAppsAsync
 * fills _allApps and subscribes to each entry's PropertyChanged so that toggling a selection
 * refreshes the counters. ApplyFilterAndRefreshUI builds the visible list from _allApps,
 * _activeCategory and the search box. The single-app and batch delete paths both confirm first and
 * then call ExecuteUninstallAppsAsync, which streams progress into the overlay log and the log
 * service and keeps the overlay open until the user closes it, which triggers a rescan. The wheel
 * handlers halve the scroll step and stop the page from scrolling while the overlay is shown.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using IxtaTia.Models;
using IxtaTia.Services;

namespace IxtaTia.Views.Pages;

/// <summary>
/// Панель удаления системных приложений и магазинного мусора Windows 11
/// </summary>
public partial class AppsPage : Page
{
    /// <summary>
    /// Each page instance builds its own service objects; _logService receives the start line,
    /// every overlay log line and the final summary of each uninstall run.
    /// </summary>
    private readonly IBloatwareService _bloatwareService = new BloatwareService();
    private readonly ILogService _logService = new LogService();

    /// <summary>
    /// Set before the first await in LoadAppsAsync, so a second call that arrives while a scan is
    /// pending, such as a Refresh click, returns at once instead of scanning twice.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Holds the full scan result; filtering never changes it and only derives a view, and each
    /// load replaces it with a new list.
    /// </summary>
    private List<BloatwareAppInfo> _allApps = new();
    /// <summary>
    /// Holds the Tag string of the active filter button; "All", or any value that
    /// ApplyFilterAndRefreshUI does not test, applies no category filter.
    /// </summary>
    private string _activeCategory = "All";
    /// <summary>
    /// Accumulates the overlay log across progress callbacks and is cleared at the start of each
    /// uninstall run.
    /// </summary>
    private readonly StringBuilder _overlayLogBuilder = new();

    public AppsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loaded can fire again when the user navigates back; a non-empty list is kept as is, while an
    /// empty scan result leads to a rescan on every load.
    /// </summary>
    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        if (_allApps.Count == 0)
        {
            await LoadAppsAsync();
        }
    }

    /// <summary>
    /// The finally block hides the ring and clears the flag even when the scan throws; the
    /// exception still reaches the async void caller.
    /// </summary>
    private async Task LoadAppsAsync()
    {
        if (_isLoading)
        {
            return;
        }

        _isLoading = true;

        try
        {
            LoadingRing.Visibility = Visibility.Visible;

            // Сканируем систему
            _allApps = await _bloatwareService.GetInstalledBloatwareAppsAsync();

            // Подключаем обработчики обновлений свойств
            foreach (var app in _allApps)
            {
                // A per-entry subscription lets a checkbox bound to IsSelected update the counters
                // without rebuilding the list.
                app.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(BloatwareAppInfo.IsSelected))
                    {
                        UpdateStats();
                    }
                };
            }

            // The button captions are recomputed from the new list before the filtered view is
            // built.
            UpdateCategoryButtonStyles();
            ApplyFilterAndRefreshUI();
        }
        finally
        {
            LoadingRing.Visibility = Visibility.Collapsed;
            _isLoading = false;
        }
    }

    private void ApplyFilterAndRefreshUI()
    {
        // The null-conditionals let this run when no search box exists yet, and treat that case as
        // empty text.
        var query = SearchBox?.Text?.Trim() ?? string.Empty;

        var filtered = _allApps.AsEnumerable();

        // The "Standard" tab covers both the Standard and the System categories, which matches the
        // count shown on its button.
        if (_activeCategory == "Bloatware")
        {
            filtered = filtered.Where(x => x.Category == BloatwareCategory.Bloatware);
        }
        else if (_activeCategory == "Xbox")
        {
            filtered = filtered.Where(x => x.Category == BloatwareCategory.Xbox);
        }
        else if (_activeCategory == "Standard")
        {
            filtered = filtered.Where(x => x.Category == BloatwareCategory.Standard || x.Category == BloatwareCategory.System);
        }

        // A query matches on name, description or package pattern, ignoring case; a
        // whitespace-only query has already been trimmed to empty and applies no filter.
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(x =>
                x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.PackageNamePattern.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // The result is materialized once, so the empty-state check and ItemsSource use the same
        // snapshot.
        var resultList = filtered.ToList();

        // Сброс ItemsSource для полного обновления отображения списка
        AppsItemsControl.ItemsSource = null;
        AppsItemsControl.ItemsSource = resultList;

        // The empty state also appears when the scan found nothing at all.
        EmptyStateBorder.Visibility = resultList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateStats();
    }

    private void UpdateStats()
    {
        // The counters cover every entry regardless of the current filter, and they count
        // installed entries only.
        int installedTotal = _allApps.Count(x => x.IsInstalled);
        int bloatTotal = _allApps.Count(x => x.IsInstalled && x.Category == BloatwareCategory.Bloatware);
        
        var selectedApps = _allApps.Where(x => x.IsInstalled && x.IsSelected).ToList();
        int selectedCount = selectedApps.Count;
        // Example: three selected installed apps of 12.4, 30 and 5.3 MB sum to 47.7, which the
        // caption shows as "~48 МБ".
        double sizeMb = selectedApps.Sum(x => x.EstimatedSizeMb);

        TxtStatsInstalled.Text = $"Найдено на ПК: {installedTotal}";
        TxtStatsBloat.Text = $"Мусорных: {bloatTotal}";
        TxtStatsSelected.Text = $"Выбрано: {selectedCount} (~{Math.Round(sizeMb):0} МБ)";
        
        TxtUninstallButtonText.Text = $"Удалить выбранные ({selectedCount})";
        // With zero selected the button is disabled, which matches the early return in
        // OnUninstallSelectedClick.
        BtnUninstallSelected.IsEnabled = selectedCount > 0;
    }

    private void OnFilterCategoryClick(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag becomes the category key; a sender without a string Tag is
        // ignored.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
        {
            _activeCategory = tag;
            UpdateCategoryButtonStyles();
            ApplyFilterAndRefreshUI();
        }
    }

    private void UpdateCategoryButtonStyles()
    {
        int totalInstalled = _allApps.Count(x => x.IsInstalled);
        int bloatCount = _allApps.Count(x => x.IsInstalled && x.Category == BloatwareCategory.Bloatware);
        int xboxCount = _allApps.Count(x => x.IsInstalled && x.Category == BloatwareCategory.Xbox);
        int standardCount = _allApps.Count(x => x.IsInstalled && (x.Category == BloatwareCategory.Standard || x.Category == BloatwareCategory.System));

        if (BtnFilterAll != null) BtnFilterAll.Content = $"Все ({totalInstalled})";
        if (BtnFilterBloatware != null) BtnFilterBloatware.Content = $"Мусор ({bloatCount})";
        if (BtnFilterXbox != null) BtnFilterXbox.Content = $"Xbox ({xboxCount})";
        if (BtnFilterStandard != null) BtnFilterStandard.Content = $"Стандартные ({standardCount})";

        // The null checks let this run before the named buttons exist. The highlight is chosen by
        // comparing each Tag with _activeCategory, so the Tags must equal the strings tested in
        // ApplyFilterAndRefreshUI. FindResource throws if a brush key is missing.
        foreach (var btn in new[] { BtnFilterAll, BtnFilterBloatware, BtnFilterXbox, BtnFilterStandard })
        {
            if (btn != null)
            {
                var tag = btn.Tag as string;
                if (tag == _activeCategory)
                {
                    btn.Foreground = (System.Windows.Media.Brush)FindResource("Cyber.Brush.Accent.Bright");
                    btn.BorderBrush = (System.Windows.Media.Brush)FindResource("Cyber.Brush.Border.Accent");
                    btn.Background = (System.Windows.Media.Brush)FindResource("Cyber.Brush.Accent.Fill.Subtle");
                }
                else
                {
                    btn.Foreground = (System.Windows.Media.Brush)FindResource("Cyber.Brush.Text.Secondary");
                    btn.BorderBrush = (System.Windows.Media.Brush)FindResource("Cyber.Brush.Border.Default");
                    btn.Background = System.Windows.Media.Brushes.Transparent;
                }
            }
        }
    }

    private void OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilterAndRefreshUI();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadAppsAsync();
    }

    private void OnSelectAllBloatClick(object sender, RoutedEventArgs e)
    {
        foreach (var app in _allApps)
        {
            // Edge is left out of the bulk selection, so it is removed only when picked
            // explicitly; entries already selected in other categories stay selected.
            if (app.IsInstalled && app.Category == BloatwareCategory.Bloatware && app.Id != "MicrosoftEdge")
            {
                app.IsSelected = true;
            }
        }
        UpdateStats();
    }

    private void OnDeselectAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var app in _allApps)
        {
            // Clears every entry, including entries that are not installed.
            app.IsSelected = false;
        }
        UpdateStats();
    }

    private void OnItemSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Recomputes the counters from _allApps, so it does not matter which item raised the
        // event.
        UpdateStats();
    }

    private async void OnSingleAppDeleteClick(object sender, RoutedEventArgs e)
    {
        // The Tag carries the bound entry. The Edge check runs before the IsProtected check, so an
        // Edge entry gets the browser warning whatever its protection flag is.
        if (sender is FrameworkElement fe && fe.Tag is BloatwareAppInfo app)
        {
            if (!app.IsInstalled)
            {
                return;
            }

            // Особая обработка Microsoft Edge
            if (app.Id == "MicrosoftEdge")
            {
                var edgeWarningBox = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Удаление Microsoft Edge",
                    Content = "Вы действительно хотите удалить Microsoft Edge?\n\n" +
                              "Перед удалением убедитесь, что в системе установлен запасной браузер (Chrome, Firefox, Яндекс и др.) для выхода в интернет.",
                    PrimaryButtonText = "Удалить Edge",
                    CloseButtonText = "Отмена"
                };

                // Any result other than the primary button, including closing the dialog, cancels
                // the removal.
                if (await edgeWarningBox.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    return;
                }
            }
            else if (app.IsProtected)
            {
                var warningBox = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Внимание: Защищенный системный компонент",
                    Content = $"Приложение «{app.Name}» является системным магазином Windows Store.\nЕго удаление может нарушить загрузку обновлений и работу других UWP приложений.\n\n" +
                              "Вы точно уверены, что хотите удалить его?",
                    PrimaryButtonText = "Всё равно удалить",
                    CloseButtonText = "Отмена"
                };

                if (await warningBox.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    return;
                }
            }
            else
            {
                var confirmBox = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Удаление приложения",
                    Content = $"Вы действительно хотите удалить «{app.Name}»?",
                    PrimaryButtonText = "Удалить",
                    CloseButtonText = "Отмена"
                };

                if (await confirmBox.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    return;
                }
            }

            await ExecuteUninstallAppsAsync(new List<BloatwareAppInfo> { app });
        }
    }

    private async void OnUninstallSelectedClick(object sender, RoutedEventArgs e)
    {
        // Only installed entries are taken, so a stale selection on an app that is not installed
        // is ignored.
        var selectedApps = _allApps.Where(x => x.IsInstalled && x.IsSelected).ToList();

        if (selectedApps.Count == 0)
        {
            return;
        }

        // Предупреждения о защищённых приложениях
        var protectedApps = selectedApps.Where(x => x.IsProtected).ToList();
        bool hasEdge = selectedApps.Any(x => x.Id == "MicrosoftEdge");

        // The protected warning takes precedence: when the selection holds both protected apps and
        // Edge, only this dialog appears, and it names only the first protected app.
        if (protectedApps.Count > 0)
        {
            var warningBox = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Предупреждение",
                Content = $"Среди выбранных приложений присутствует «{protectedApps[0].Name}».\nУдаление этого компонента может нарушить работу магазина Windows.\n\n" +
                          "Продолжить удаление остальных приложений?",
                PrimaryButtonText = "Продолжить",
                CloseButtonText = "Отмена"
            };

            // Confirming passes the whole selectedApps list on, protected entries included.
            if (await warningBox.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }
        }
        else if (hasEdge)
        {
            var edgeBox = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Внимание: Удаление Microsoft Edge",
                Content = $"Будет удалено компонентов: {selectedApps.Count}, включая веб-браузер Microsoft Edge.\n\n" +
                          "Перед удалением убедитесь, что в системе установлен запасной браузер (Chrome, Firefox, Яндекс). Продолжить деинсталляцию?",
                PrimaryButtonText = "Удалить выбранные",
                CloseButtonText = "Отмена"
            };

            if (await edgeBox.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }
        }
        else
        {
            var confirmBox = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Подтверждение удаления",
                Content = $"Будет удалено компонентов: {selectedApps.Count}.\nВы уверены, что хотите выполнить деинсталляцию?",
                PrimaryButtonText = "Удалить выбранные",
                CloseButtonText = "Отмена"
            };

            if (await confirmBox.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }
        }

        await ExecuteUninstallAppsAsync(selectedApps);
    }

    private async Task ExecuteUninstallAppsAsync(List<BloatwareAppInfo> appsToUninstall)
    {
        // The log is reset and the close button hidden before the overlay appears, so no text from
        // a previous run shows and the overlay cannot be dismissed mid-run.
        if (appsToUninstall == null || appsToUninstall.Count == 0)
        {
            return;
        }

        // Сброс журнала в оверлее и скрытие кнопки закрытия
        _overlayLogBuilder.Clear();
        TxtOverlayLog.Text = string.Empty;
        BtnCloseOverlay.Visibility = Visibility.Collapsed;

        // Прокрутка страницы вверх к самому началу
        MainScrollViewer?.ScrollToHome();

        // Показ оверлея
        ProgressOverlay.Visibility = Visibility.Visible;
        OverlayProgressBar.Value = 0;
        // The bar counts whole apps: with three apps, CurrentIndex 2 fills two thirds of it.
        OverlayProgressBar.Maximum = appsToUninstall.Count;

        _logService.LogInfo($"[Bloatware] Запуск деинсталляции компонентов: {string.Join(", ", appsToUninstall.Select(a => a.Name))}");

        // Подписка на отчеты о прогрессе
        var progress = new Progress<BloatwareProgressUpdate>(update =>
        {
            OverlayProgressBar.Value = update.CurrentIndex;
            
            if (!string.IsNullOrEmpty(update.StatusMessage))
            {
                TxtOverlayStatus.Text = $"{update.StatusMessage} ({update.CurrentIndex} из {update.TotalCount})";
            }

            // DetailLog is preferred over StatusMessage for the log line; an update with neither
            // still moves the bar but adds no log entry.
            var logMessage = !string.IsNullOrWhiteSpace(update.DetailLog) ? update.DetailLog : update.StatusMessage;
            if (!string.IsNullOrWhiteSpace(logMessage))
            {
                var time = DateTime.Now.ToString("HH:mm:ss");
                var entry = $"[{time}] {logMessage}\n";
                _overlayLogBuilder.Append(entry);

                TxtOverlayLog.Text = _overlayLogBuilder.ToString();
                OverlayLogScrollViewer.ScrollToEnd();

                // Log level is chosen as follows: IsError gives an error, a message containing
                // "успешно" or "УСПЕХ" in any case gives a success, and anything else gives info.
                if (update.IsError)
                {
                    _logService.LogError($"[Bloatware] {logMessage}");
                }
                else if (logMessage.Contains("успешно", StringComparison.OrdinalIgnoreCase) || logMessage.Contains("УСПЕХ", StringComparison.OrdinalIgnoreCase))
                {
                    _logService.LogSuccess($"[Bloatware] {logMessage}");
                }
                else
                {
                    _logService.LogInfo($"[Bloatware] {logMessage}");
                }
            }
        });

        // Read before the await; an unchecked or indeterminate (null) box counts as false.
        bool removeProvisioned = ChkRemoveProvisioned.IsChecked == true;

        var result = await _bloatwareService.UninstallAppsAsync(appsToUninstall, removeProvisioned, progress);

        // Подведение итогов
        var finalMessage = $"Завершено! Успешно: {result.SuccessCount}, ошибок: {result.FailCount}";
        TxtOverlayStatus.Text = finalMessage;
        _overlayLogBuilder.AppendLine($"\n=== ИТОГ: Удалено {result.SuccessCount} из {result.TotalProcessed} компонентов. ===");
        TxtOverlayLog.Text = _overlayLogBuilder.ToString();
        OverlayLogScrollViewer.ScrollToEnd();

        _logService.LogInfo($"[Bloatware] Итог: успешно удалено {result.SuccessCount} из {result.TotalProcessed}.");

        // The close button appears only after the summary is written.
        BtnCloseOverlay.Visibility = Visibility.Visible;

        // Обновление списка в основном окне
        ApplyFilterAndRefreshUI();
    }

    private async void OnCloseOverlayClick(object sender, RoutedEventArgs e)
    {
        ProgressOverlay.Visibility = Visibility.Collapsed;
        // The rescan replaces _allApps with new entries and resubscribes their handlers.
        await LoadAppsAsync();
    }

    private void ProgressOverlay_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (OverlayLogScrollViewer != null && OverlayLogScrollViewer.IsMouseOver)
        {
            // Only scrolls the log while the pointer is over it; the step is halved, so a standard
            // 120-unit notch moves the offset by 60.
            OverlayLogScrollViewer.ScrollToVerticalOffset(OverlayLogScrollViewer.VerticalOffset - (e.Delta / 2.0));
        }
        // Marking the event handled on every path keeps the page behind the overlay still.
        e.Handled = true; // Блокируем скролл колесиком на основном окне при открытом оверлее
    }

    private void Page_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Because this is a tunneling Preview event, marking it handled here keeps inner controls
        // from scrolling while the overlay is visible.
        if (ProgressOverlay.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            return;
        }

        if (MainScrollViewer != null)
        {
            // Applies the same half step to the main viewer and consumes the event so nested lists
            // do not scroll as well.
            MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - (e.Delta / 2.0));
            e.Handled = true;
        }
    }

    private void PageScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (ProgressOverlay.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            return;
        }

        // Scrolls whichever ScrollViewer raised the event, with the same half step and the same
        // overlay block as the page handler.
        if (sender is ScrollViewer sv)
        {
            sv.ScrollToVerticalOffset(sv.VerticalOffset - (e.Delta / 2.0));
            e.Handled = true;
        }
    }
}
