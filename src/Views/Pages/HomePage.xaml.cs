/*
 * Code-behind for a dashboard page that shows hardware and OS details, live CPU, RAM and GPU load,
 * a manual RAM clean button and settings for an automatic RAM cleaner. Loading subscribes to the
 * cleaner singleton's events, prepares a CPU performance counter off the UI thread, fills in the
 * details and starts a two-second timer that refreshes the gauges; unloading reverses each of
 * these steps. The auto-cleaner controls and the service stay in sync in both directions.
 * _isInitializingRamTimerUi stops the change handlers from reacting while code, rather than the
 * user, sets the controls.
 */
using IxtaTia.Services;
using System;
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxtaTia.Views.Pages
{
    public partial class HomePage : Page
    {
        private readonly SystemInfoService _systemInfoService = new();
        private readonly TweaksService _tweaksService = new();
        /// <summary>
        /// Created on load and set back to null on unload, so each load gets a fresh timer.
        /// </summary>
        private DispatcherTimer? _monitoringTimer;
        /// <summary>
        /// Shared with the background task that creates it and with every GetResourceUsage call. It
        /// is null when creation failed or after unload.
        /// </summary>
        private PerformanceCounter? _cpuCounter;
        /// <summary>
        /// True while code writes the RAM timer controls. The toggle and selection handlers return
        /// early so those writes are not sent back to the service as user edits.
        /// </summary>
        private bool _isInitializingRamTimerUi;
        /// <summary>
        /// Stops UpdateMonitoringAsync runs from overlapping when the timer and the clean button
        /// call it.
        /// </summary>
        private bool _isUpdatingMonitoring;

        public HomePage()
        {
            InitializeComponent();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Синхронизация настроек таймера ОЗУ
            SyncRamAutoCleanerUi();
            // Both subscriptions are removed in OnUnloaded; otherwise the singleton would keep a
            // reference to the page and keep updating it after it leaves the screen.
            RamAutoCleanerService.Instance.StatusUpdated += OnRamAutoCleanerStatusUpdated;
            RamAutoCleanerService.Instance.SettingsChanged += OnRamAutoCleanerSettingsChanged;

            // Инициализация счетчика CPU в фоне, чтобы окно не подвисало
            if (_cpuCounter == null)
            {
                // Creating the counter can be slow, so it runs on a thread-pool thread. On failure
                // the field is left null, and later updates pass that null on.
                await System.Threading.Tasks.Task.Run(() => 
                {
                    try
                    {
                        _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                        // The first NextValue of a rate counter returns 0, so this priming call
                        // makes the next reading meaningful.
                        _cpuCounter.NextValue(); // Первый вызов инит
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError(ex);
                        _cpuCounter = null;
                    }
                });
            }

            await LoadSystemInfoAsync();
            await UpdateMonitoringAsync();
            if (!IsLoaded) { OnUnloaded(sender, e); return; } // Страницу закрыли во время инициализации: счетчик освобождаем, таймер не запускаем

            if (_monitoringTimer == null)
            {
                _monitoringTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                // The tick handler is attached once for each timer instance. Because OnUnloaded
                // drops the instance, a reload attaches it only to the new timer.
                _monitoringTimer.Tick += async (_, _) => await UpdateMonitoringAsync();
            }

            _monitoringTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            RamAutoCleanerService.Instance.StatusUpdated -= OnRamAutoCleanerStatusUpdated;
            RamAutoCleanerService.Instance.SettingsChanged -= OnRamAutoCleanerSettingsChanged;

            if (_monitoringTimer != null)
            {
                _monitoringTimer.Stop();
                _monitoringTimer = null;
            }

            // Cleared so that an update still awaiting from before the unload cannot make the next
            // load skip its first refresh.
            _isUpdatingMonitoring = false;

            try
            {
                // Disposal errors are only logged and the field is nulled anyway, so unloading
                // always completes.
                _cpuCounter?.Dispose();
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }

            _cpuCounter = null;
        }

        private async System.Threading.Tasks.Task UpdateMonitoringAsync()
        {
            // An overlapping call returns at once instead of queuing, so only one reading runs at
            // a time. The finally block releases the guard even on error.
            if (_isUpdatingMonitoring) return;
            _isUpdatingMonitoring = true;

            try
            {
                // The reading runs on a thread-pool thread. If the page unloaded in the meantime,
                // the result is dropped and the controls are not touched.
                var usage = await System.Threading.Tasks.Task.Run(() => _systemInfoService.GetResourceUsage(_cpuCounter));
                if (!IsLoaded) return;

                // Обновляем CPU
                GaugeCpu.Value = usage.CpuPercent;
                // A temperature of zero or below counts as unavailable, and then only the load is
                // shown. With a temperature, the warning appears when load exceeds 80 or
                // temperature reaches 80. For example, 45% at 82°C shows the temperature followed
                // by the warning, while 45% at 60°C shows the temperature followed by the load.
                if (usage.CpuTemperature > 0)
                {
                    string loadStatus = usage.CpuPercent > 80 || usage.CpuTemperature >= 80 ? "⚠ Высокая нагрузка" : $"Загрузка {usage.CpuPercent}%";
                    TxtCpuLoadDetail.Text = $"{usage.CpuTemperature}°C • {loadStatus}";
                }
                else
                {
                    TxtCpuLoadDetail.Text = usage.CpuPercent > 80 ? $"⚠ Высокая нагрузка ({usage.CpuPercent}%)" : $"Загрузка: {usage.CpuPercent}%";
                }

                // Обновляем ОЗУ
                GaugeRam.Value = usage.RamPercent;
                // F1 rounds to one decimal, so 7.96 of 15.84 GB is shown as 8.0 / 15.8.
                TxtRamLoadDetail.Text = $"{usage.RamUsedGb:F1} / {usage.RamTotalGb:F1} ГБ  ({usage.RamPercent}%)";

                // Обновляем GPU
                GaugeGpu.Value = usage.GpuPercent;
                // Same scheme as the CPU line, with the limit raised to 85 for both load and
                // temperature.
                if (usage.GpuTemperature > 0)
                {
                    string loadStatus = usage.GpuPercent > 85 || usage.GpuTemperature >= 85 ? "⚠ Высокая нагрузка" : $"Загрузка {usage.GpuPercent}%";
                    TxtGpuLoadDetail.Text = $"{usage.GpuTemperature}°C • {loadStatus}";
                }
                else
                {
                    TxtGpuLoadDetail.Text = usage.GpuPercent > 85 ? $"⚠ Высокая нагрузка ({usage.GpuPercent}%)" : $"Загрузка: {usage.GpuPercent}%";
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }
            finally
            {
                _isUpdatingMonitoring = false;
            }
        }

        private async System.Threading.Tasks.Task LoadSystemInfoAsync()
        {
            try
            {
                var info = await _systemInfoService.GetSystemInfoAsync();
                TxtCpuModel.Text = info.CpuModel;
                TxtCpuCores.Text = info.CpuCores;
                TxtGpuModel.Text = info.GpuModel;

                TxtRamTotal.Text = info.TotalMemory;
                TxtRamAvailable.Text = info.AvailableMemory;

                TxtOsName.Text = $"{info.OsName} ({info.OsArchitecture})";
                TxtOsBuild.Text = $"Сборка ОС: {info.OsBuild}";
            }
            catch (Exception ex)
            {
                // On failure the CPU model field gets an error label and the GPU model field shows
                // the exception message. The other fields keep their previous text.
                LogService.LogError(ex);
                TxtCpuModel.Text = "Ошибка считывания";
                TxtGpuModel.Text = ex.Message;
            }
        }

        // ====== ОПЕРАТИВНАЯ ПАМЯТЬ (RAM CLEANER) ======

        private async void OnCleanRamClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled and relabelled during cleaning so it cannot be pressed again.
            // The finally block restores it even when cleaning throws.
            if (BtnCleanRam != null)
            {
                BtnCleanRam.IsEnabled = false;
                BtnCleanRam.Content = "Очистка...";
            }

            try
            {
                var result = await IxtaTia.Services.MemoryService.Instance.OptimizeMemoryAsync();
                
                // Обновляем мониторинг сразу после очистки
                await UpdateMonitoringAsync();

                var dialog = new global::Wpf.Ui.Controls.MessageBox
                {
                    Title = result.Success ? "Очистка оперативной памяти" : "Очистка памяти",
                    Content = $"{result.Message}\n\nСвободно сейчас: {result.AfterAvailableGb:F1} ГБ",
                    CloseButtonText = "OK"
                };
                await dialog.ShowDialogAsync();
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so a failed clean shows no dialog.
                LogService.LogError("[Очистка RAM] Ошибка выполнения ручной очистки", ex);
            }
            finally
            {
                if (BtnCleanRam != null)
                {
                    BtnCleanRam.IsEnabled = true;
                    BtnCleanRam.Content = "Очистить";
                }
            }
        }

        private void SyncRamAutoCleanerUi()
        {
            // Set before the controls are written, because setting IsChecked and SelectedIndex
            // raises the toggle and selection handlers. The finally block clears it even if a
            // write throws.
            _isInitializingRamTimerUi = true;
            try
            {
                var settings = RamAutoCleanerService.Instance.Settings;

                if (ToggleRamTimer != null)
                {
                    ToggleRamTimer.IsChecked = settings.IsEnabled;
                }

                if (BadgeRamTimerActive != null)
                {
                    BadgeRamTimerActive.Visibility = settings.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                }

                if (TxtRamTimerStatus != null)
                {
                    TxtRamTimerStatus.Text = settings.LastStatus;
                }

                // Выбор интервала в ComboBox
                if (CmbRamTimerInterval != null)
                {
                    for (int i = 0; i < CmbRamTimerInterval.Items.Count; i++)
                    {
                        // Selects the first item whose Tag parses to the saved interval; items
                        // without a parsable Tag are skipped. If nothing matches and the list has
                        // fewer than three items, the selection is left as it was.
                        if (CmbRamTimerInterval.Items[i] is ComboBoxItem item && 
                            int.TryParse(item.Tag?.ToString(), out int val) && val == settings.IntervalMinutes)
                        {
                            CmbRamTimerInterval.SelectedIndex = i;
                            break;
                        }
                    }
                    // Если ничего не выбрано - выбираем третий пункт
                    if (CmbRamTimerInterval.SelectedIndex < 0 && CmbRamTimerInterval.Items.Count > 2)
                    {
                        CmbRamTimerInterval.SelectedIndex = 2;
                    }
                }

                // Выбор порога в ComboBox
                if (CmbRamTimerThreshold != null)
                {
                    for (int i = 0; i < CmbRamTimerThreshold.Items.Count; i++)
                    {
                        // Thresholds are doubles, so a match allows a difference under 0.1. For
                        // example, a saved 2.05 still selects an item tagged 2.
                        if (CmbRamTimerThreshold.Items[i] is ComboBoxItem item && 
                            double.TryParse(item.Tag?.ToString(), out double val) && Math.Abs(val - settings.ThresholdGb) < 0.1)
                        {
                            CmbRamTimerThreshold.SelectedIndex = i;
                            break;
                        }
                    }
                    if (CmbRamTimerThreshold.SelectedIndex < 0 && CmbRamTimerThreshold.Items.Count > 2)
                    {
                        CmbRamTimerThreshold.SelectedIndex = 2;
                    }
                }
            }
            finally
            {
                _isInitializingRamTimerUi = false;
            }
        }

        private void OnRamAutoCleanerStatusUpdated(string status)
        {
            // The update goes through the dispatcher, so the text is set on the UI thread
            // whichever thread raises the event.
            Dispatcher.InvokeAsync(() =>
            {
                if (TxtRamTimerStatus != null)
                {
                    TxtRamTimerStatus.Text = status;
                }
            });
        }

        private void OnRamAutoCleanerSettingsChanged(RamAutoCleanerSettings settings)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The toggle is written only when it differs, and with the guard flag set, so this
                // echo from the service does not call UpdateSettings again.
                if (ToggleRamTimer != null && ToggleRamTimer.IsChecked != settings.IsEnabled)
                {
                    _isInitializingRamTimerUi = true;
                    ToggleRamTimer.IsChecked = settings.IsEnabled;
                    _isInitializingRamTimerUi = false;
                }
                if (BadgeRamTimerActive != null)
                {
                    BadgeRamTimerActive.Visibility = settings.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                }
                if (TxtRamTimerStatus != null)
                {
                    TxtRamTimerStatus.Text = settings.LastStatus;
                }
            });
        }

        private void OnToggleRamTimerChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializingRamTimerUi) return;

            // All three current values are sent together because UpdateSettings takes the full
            // set. An unchecked or indeterminate toggle counts as disabled.
            bool isEnabled = ToggleRamTimer?.IsChecked == true;
            int interval = GetSelectedRamInterval();
            double threshold = GetSelectedRamThreshold();

            RamAutoCleanerService.Instance.UpdateSettings(isEnabled, interval, threshold);

            if (BadgeRamTimerActive != null)
            {
                // The badge follows the toggle state at once, from the value just sent.
                BadgeRamTimerActive.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnRamTimerSettingsChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard and same full update as the toggle handler, for a change in the interval
            // or threshold selection.
            if (_isInitializingRamTimerUi) return;

            bool isEnabled = ToggleRamTimer?.IsChecked == true;
            int interval = GetSelectedRamInterval();
            double threshold = GetSelectedRamThreshold();

            RamAutoCleanerService.Instance.UpdateSettings(isEnabled, interval, threshold);
        }

        private int GetSelectedRamInterval()
        {
            if (CmbRamTimerInterval?.SelectedItem is ComboBoxItem item)
            {
                if (int.TryParse(item.Tag?.ToString(), out int val))
                {
                    return val;
                }
            }
            // Fallback of 15 when nothing is selected or the selected Tag does not parse as an
            // integer.
            return 15;
        }

        private double GetSelectedRamThreshold()
        {
            if (CmbRamTimerThreshold?.SelectedItem is ComboBoxItem item)
            {
                if (double.TryParse(item.Tag?.ToString(), out double val))
                {
                    return val;
                }
            }
            // Fallback of 2.0 under the same conditions as the interval getter.
            return 2.0;
        }

        private async void OnCreateRestorePointClick(object sender, RoutedEventArgs e)
        {
            var dialog = new global::Wpf.Ui.Controls.MessageBox
            {
                Title = "Точка восстановления",
                Content = "Создать системную контрольную точку восстановления 'IxtaTia_RestorePoint'?",
                PrimaryButtonText = "Создать",
                CloseButtonText = "Отмена"
            };

            var result = await dialog.ShowDialogAsync();
            // The restore point is created only when the user confirms with the primary button.
            // Closing the dialog any other way does nothing.
            if (result == global::Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                var res = await _tweaksService.CreateRestorePointAsync();
                var resultDialog = new global::Wpf.Ui.Controls.MessageBox
                {
                    Title = res.Success ? "Точка восстановления" : "Ошибка",
                    Content = res.Message,
                    CloseButtonText = "OK"
                };
                await resultDialog.ShowDialogAsync();
            }
        }

        // Обработчик прокрутки колесиком мыши для решения проблемы "тормозов"
        private void Page_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Moves by half the wheel delta, so one 120 notch scrolls 60 units. Marking the event
            // handled keeps the default scrolling from also running.
            PageScrollViewer.ScrollToVerticalOffset(PageScrollViewer.VerticalOffset - (e.Delta / 2.0));
            e.Handled = true;
        }

        private void PageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Same halved scrolling when the event is raised on the scroll viewer itself.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 2.0));
                e.Handled = true;
            }
        }
    }
}
