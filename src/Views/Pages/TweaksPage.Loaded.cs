/*
 * Drives the tweak page at runtime. On load it reads each tweak's current system state into its
 * toggle and keeps that as a baseline, and each toggle edit is compared with the baseline to count
 * pending changes. Pending changes move from the selection view to a confirmation summary grouped
 * by category, and then to an execution view. There they are applied one by one off the UI thread
 * while log entries stream into a console document; succeeded changes become the new baseline and
 * failed ones stay pending. The same class also polls the timer resolution state, manages the
 * startup entry, routes mouse-wheel scrolling, and exports or imports the toggle set as a profile
 * code that feeds straight into the apply path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using IxtaTia.Services;
using Wpf.Ui.Controls;
using WpfMessageBox = Wpf.Ui.Controls.MessageBox;

namespace IxtaTia.Views.Pages
{
    public partial class TweaksPage
    {
        // —  Обработка загрузки страницы

        private async void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a page that is navigated away from and back to,
            // so removing the handler first keeps exactly one subscription instead of stacking a
            // duplicate on every load.
            _timerService.StateChanged -= OnTimerServiceStateChanged;
            _timerService.StateChanged += OnTimerServiceStateChanged;
            
            // Both panels are refreshed on every load, not only the first, because the timer and
            // startup state can change while the page is not shown.
            UpdateTimerResolutionUI();
            UpdateAutorunUI();
            StartTimerResolutionPolling();

            // The baseline dictionary is filled only once per page instance, so returning to the
            // page keeps any unsaved toggle edits instead of overwriting them with freshly queried
            // system state.
            if (_initialStates.Count == 0)
            {
                await LoadCurrentStatesAsync();
            }
        }

        /// <summary>
        /// Builds the tweak definitions and then queries each one in turn; every result becomes
        /// both the toggle's checked state and its baseline entry, so right after loading the
        /// changed count is zero.
        /// </summary>
        private async Task LoadCurrentStatesAsync()
        {
            InitializeTweakDefinitions();
            // Setting IsChecked below raises the toggle-changed handler; this flag makes that
            // handler return early so the count is not recomputed once per tweak while the
            // baseline is only partly filled.
            _isLoadingStates = true;
            try
            {
                foreach (var def in _tweakDefinitions)
                {
                    // The state query runs on the thread pool so a slow registry or service probe
                    // does not freeze the UI; the await resumes on the UI thread, which the
                    // following toggle assignment needs.
                    var isCurrentStateApplied = await Task.Run(def.QueryState);
                    def.Toggle.IsChecked = isCurrentStateApplied;
                    // Keyed by the toggle control itself, not by name; GetChangedTweaks and the
                    // post-apply update both look entries up through def.Toggle.
                    _initialStates[def.Toggle] = isCurrentStateApplied;
                }
                
                // Runs inside the try so the flag is still set, but the count is computed from the
                // now-complete baseline and will normally show no changes.
                UpdateChangedCount();
            }
            finally
            {
                // The finally resets the flag even if a query throws, otherwise later user edits
                // would never update the count.
                _isLoadingStates = false;
            }
        }

        /// <summary>
        /// Shared handler for every tweak toggle; it ignores changes made programmatically during
        /// loading or profile import and otherwise refreshes the pending-change count.
        /// </summary>
        private void OnTweakToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoadingStates) return;
            UpdateChangedCount();
        }

        /// <summary>
        /// Compares each toggle with its baseline and returns one pending entry per mismatch.
        /// Toggles without a baseline entry, which is the case before the first load finishes, are
        /// never reported.
        /// </summary>
        private List<PendingTweakChange> GetChangedTweaks()
        {
            var changedTweaks = new List<PendingTweakChange>();

            foreach (var def in _tweakDefinitions)
            {
                // IsChecked is a nullable bool; comparing with true treats an indeterminate (null)
                // toggle as off.
                var currentToggled = def.Toggle.IsChecked == true;
                if (_initialStates.TryGetValue(def.Toggle, out var initialToggled) && currentToggled != initialToggled)
                {
                    // ToggleKey is set to the display name, and ApplyBatchChangesAsync later finds
                    // the definition again by matching this key against def.Name. IsEnabled
                    // records the desired target state, which decides between the apply and revert
                    // action.
                    changedTweaks.Add(new PendingTweakChange
                    {
                        Name = def.Name,
                        Category = def.Category,
                        CategoryIcon = def.CategoryIcon,
                        IsEnabled = currentToggled,
                        ToggleKey = def.Name,
                        ApplyAction = def.ApplyAction,
                        RevertAction = def.RevertAction
                    });
                }
            }

            return changedTweaks;
        }

        /// <summary>
        /// Keeps the status text and the apply button in step: with 0 changes the button is
        /// disabled, with 3 changes the text shows 3 and the button is enabled.
        /// </summary>
        private void UpdateChangedCount()
        {
            var changed = GetChangedTweaks();
            if (changed.Count > 0)
            {
                ChangedCountText.Text = $"Изменено параметров: {changed.Count}";
                ApplyChangesButton.IsEnabled = true;
            }
            else
            {
                ChangedCountText.Text = "Нет несохраненных изменений";
                ApplyChangesButton.IsEnabled = false;
            }
        }

        // —  Обработка скролла

        private static DependencyObject? GetParentSafe(DependencyObject child)
        {
            if (child == null) return null;
            // VisualTreeHelper.GetParent throws for objects that are not Visual or Visual3D, so
            // visuals use the visual parent and content elements such as a Run inside a TextBlock
            // use their logical Parent instead. Any other kind returns null, which ends the upward
            // walk.
            if (child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                return System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            if (child is System.Windows.FrameworkContentElement fce)
            {
                return fce.Parent;
            }
            return null;
        }

        /// <summary>
        /// Walks up from the element itself, so a match on the starting element is returned at
        /// once; null is returned when the walk reaches a node without a parent before finding a T.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T parent) return parent;
                child = GetParentSafe(child);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search: each child is tested and then fully searched before its next
        /// sibling, so the first match in document order wins, not the shallowest one.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                
                // Recursing before moving on means a deeply nested match under the first child
                // beats a direct match on a later child.
                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// Picks the scroll target in priority order: the nearest scroll viewer above the element
        /// under the mouse, then the summary view's log or confirmation viewer, then the selected
        /// tab's content, and finally any scroll viewer found inside the tab control.
        /// </summary>
        internal ScrollViewer? GetActiveScrollViewer(DependencyObject? hitElement = null)
        {
            if (hitElement != null)
            {
                // When the pointer is over a control inside its own scroll viewer, such as the
                // import diff list, that inner viewer is scrolled rather than the page-level one.
                var anchoredViewer = FindVisualParent<ScrollViewer>(hitElement);
                if (anchoredViewer != null) return anchoredViewer;
            }

            // In the summary view, the execution container being visible means the run has
            // started, so the audit log scrolls; before that the confirmation list scrolls.
            if (OptimizationSummaryView.Visibility == Visibility.Visible)
            {
                return (ExecutionContainer.Visibility == Visibility.Visible)
                    ? AuditLogScrollViewer
                    : ConfirmScrollViewer;
            }

            // Fast path for tabs whose content is itself a ScrollViewer, which avoids the tree
            // search below.
            if (TweaksTabControl.SelectedItem is TabItem activeTab && activeTab.Content is ScrollViewer sv)
            {
                return sv;
            }

            // Fallback for tabs whose content wraps the viewer in other elements; may return null,
            // in which case the wheel event is left unhandled.
            return FindVisualChild<ScrollViewer>(TweaksTabControl);
        }

        /// <summary>
        /// Preview (tunnelling) handler, so it runs before inner controls can consume the wheel;
        /// marking the event handled stops their own default scrolling, so the chosen viewer moves
        /// exactly once per notch.
        /// </summary>
        private void Page_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (GetActiveScrollViewer(e.OriginalSource as DependencyObject) is { } activeViewer)
            {
                // Halving the delta gives a fixed step: one notch up (Delta 120) lowers the offset
                // by 60 units, and one notch down raises it by 60.
                activeViewer.ScrollToVerticalOffset(activeViewer.VerticalOffset - (e.Delta / 2.0));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same scroll step as the page handler, applied to whichever viewer raised the event with
        /// no target search.
        /// </summary>
        private void PageScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                sv.ScrollToVerticalOffset(sv.VerticalOffset - (e.Delta / 2.0));
                e.Handled = true;
            }
        }

        // —  Переход к сводке подтверждения

        private async void OnApplyChangesClick(object sender, RoutedEventArgs e)
        {
            // The snapshot is stored in a field because OnStartOptimizationClick applies this
            // exact list later, even if the toggles change in between.
            _currentPendingChanges = GetChangedTweaks();
            if (_currentPendingChanges.Count == 0) return;

            SummaryTitle.Text = "Подтверждение оптимизации";
            SummarySubtitle.Text = $"Параметров к применению: {_currentPendingChanges.Count}";
            
            // Resets the summary to confirmation mode, since a previous run may have left the
            // execution panels visible.
            BtnBackToTweaks.Visibility = Visibility.Visible;
            ConfirmScrollViewer.Visibility = Visibility.Visible;
            BtnStartOptimization.Visibility = Visibility.Visible;
            ExecutionContainer.Visibility = Visibility.Collapsed;
            BtnReturnToTweaks.Visibility = Visibility.Collapsed;
            
            // The summary is rebuilt from scratch on each visit, so expanders from an earlier
            // confirmation do not pile up.
            SummaryExpandersPanel.Children.Clear();

            // Grouping uses an anonymous type, which compares by value, so tweaks with the same
            // category and icon share one expander; the same category with a different icon would
            // form a separate group.
            var grouped = _currentPendingChanges.GroupBy(t => new { t.Category, t.CategoryIcon });
            // Only the first group's expander starts open, keeping a long summary compact.
            var isFirst = true;

            foreach (var group in grouped)
            {
                var categoryPanel = new StackPanel { Margin = new Thickness(4, 8, 4, 8) };
                categoryPanel.Background = System.Windows.Media.Brushes.Transparent; // чтобы внутри категории можно было прокручивать список колесиком

                foreach (var item in group)
                {
                    var itemRow = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Both the icon and the state word take their symbol and brush from the
                    // desired target state, not the current one.
                    var icon = new SymbolIcon
                    {
                        Symbol = item.IsEnabled ? SymbolRegular.CheckmarkCircle24 : SymbolRegular.DismissCircle24,
                        FontSize = 16,
                        Margin = new Thickness(0, 0, 10, 0),
                        Foreground = item.IsEnabled 
                            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 210, 106)) 
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 68, 68)),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(icon, 0);

                    var textBlock = new System.Windows.Controls.TextBlock
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    };
                    // The row text has two runs so the tweak name and the enabled or disabled word
                    // can carry different weight and colour.
                    textBlock.Inlines.Add(new Run("• " + item.Name + ": ") { FontWeight = FontWeights.Normal, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 245)) });
                    textBlock.Inlines.Add(new Run(item.IsEnabled ? "Включено" : "Отключено") 
                    { 
                        FontWeight = FontWeights.SemiBold,
                        Foreground = item.IsEnabled 
                            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 210, 106)) 
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 68, 68))
                    });
                    Grid.SetColumn(textBlock, 1);

                    itemRow.Children.Add(icon);
                    itemRow.Children.Add(textBlock);
                    categoryPanel.Children.Add(itemRow);
                }

                // Заголовок раскрывающейся панели сводки с иконкой категории
                var headerGrid = new Grid();
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // FindResource on the application throws if the key is missing, so this brush key
                // must exist in the application resources.
                var headerIcon = new SymbolIcon
                {
                    Symbol = group.Key.CategoryIcon,
                    FontSize = 18,
                    Margin = new Thickness(0, 0, 10, 0),
                    Foreground = (System.Windows.Media.Brush?)System.Windows.Application.Current.FindResource("AccentTextFillColorPrimaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(headerIcon, 0);

                var stackText = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                stackText.Children.Add(new System.Windows.Controls.TextBlock { Text = group.Key.Category, FontWeight = FontWeights.SemiBold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)), VerticalAlignment = VerticalAlignment.Center });
                // group.Count() enumerates the group again; the header shows the number of rows
                // built above, for example " (3)".
                stackText.Children.Add(new System.Windows.Controls.TextBlock { Text = $" ({group.Count()})", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(208, 208, 208)), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(stackText, 1);

                headerGrid.Children.Add(headerIcon);
                headerGrid.Children.Add(stackText);

                var expander = new CardExpander
                {
                    Header = headerGrid,
                    IsExpanded = isFirst,
                    Margin = new Thickness(0, 0, 0, 10),
                    Content = categoryPanel
                };

                SummaryExpandersPanel.Children.Add(expander);
                isFirst = false;
            }

            // The view switch happens only after the summary is fully built, so the transition
            // never shows a half-filled list.
            await SwitchViewAsync(TweaksSelectionView, OptimizationSummaryView);
        }

        /// <summary>
        /// Leaves the pending changes untouched; the next apply click rebuilds them from the
        /// toggles anyway.
        /// </summary>
        private async void OnBackToTweaksClick(object sender, RoutedEventArgs e)
        {
            await SwitchViewAsync(OptimizationSummaryView, TweaksSelectionView);
        }

        /// <summary>
        /// Switches the summary into execution mode, streams log output into the console while the
        /// batch runs, and then shows a success or warning result from the returned counts.
        /// </summary>
        private async void OnStartOptimizationClick(object sender, RoutedEventArgs e)
        {
            BtnBackToTweaks.Visibility = Visibility.Collapsed;
            ConfirmScrollViewer.Visibility = Visibility.Collapsed;
            BtnStartOptimization.Visibility = Visibility.Collapsed;
            ExecutionContainer.Visibility = Visibility.Visible;
            RunningStatusPanel.Visibility = Visibility.Visible;
            CompletedStatusPanel.Visibility = Visibility.Collapsed;
            BtnReturnToTweaks.Visibility = Visibility.Collapsed;
            
            // Both the visible document and the text buffer used for copying are cleared, so they
            // hold only this run's output.
            AuditLogBox.Document.Blocks.Clear();
            lock (_logBuilder) _logBuilder.Clear();
            // Log entries can arrive from the thread-pool work in ApplyBatchChangesAsync, so the
            // shared buffer is written under a lock and the paragraph is added through the
            // dispatcher, which owns the document.
            void ConsoleLogHandler(LogEntry entry)
            {
                lock (_logBuilder) _logBuilder.AppendLine(entry.Message);
                Dispatcher.BeginInvoke(new Action(() => AppendConsoleLine(entry)));
            }
            // The handler stays subscribed after the run finishes and is removed only in
            // OnReturnToTweaksClick.
            SubscribeLogHandler(ConsoleLogHandler);

            // Resuming on the UI thread is required because the code that follows sets control
            // visibility and text.
            var (successCount, failCount) = await ApplyBatchChangesAsync(_currentPendingChanges).ConfigureAwait(true);

            RunningStatusPanel.Visibility = Visibility.Collapsed;
            CompletedStatusPanel.Visibility = Visibility.Visible;
            BtnReturnToTweaks.Visibility = Visibility.Visible;

            // Any single failure gives the warning result; for example 4 succeeded and 1 failed
            // shows both numbers.
            if (failCount == 0)
            {
                CompletedStatusIcon.Symbol = SymbolRegular.CheckmarkCircle24;
                CompletedStatusIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(78, 201, 176));
                CompletedStatusText.Text = $"Оптимизация завершена! Применено параметров: {successCount}";
            }
            else
            {
                CompletedStatusIcon.Symbol = SymbolRegular.ErrorCircle24;
                CompletedStatusIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 71, 71));
                CompletedStatusText.Text = $"Оптимизация завершена с предупреждениями (Успешно: {successCount}, Ошибок: {failCount})";
            }
        }

        /// <summary>
        /// Renders one log entry as a monospaced paragraph; it must run on the UI thread, which the
        /// dispatcher call in the console handler provides.
        /// </summary>
        private void AppendConsoleLine(LogEntry entry)
        {
            // Success, error and warning entries get fixed colours; other entries that carry a
            // registry, command or service tag get a highlight colour, and the rest stay muted.
            var color = entry.Level switch
            {
                LogLevel.Success => System.Windows.Media.Color.FromRgb(0, 210, 106),
                LogLevel.Error => System.Windows.Media.Color.FromRgb(255, 68, 68),
                LogLevel.Warning => System.Windows.Media.Color.FromRgb(255, 184, 0),
                _ => entry.Message.Contains("[РЕЕСТР]") || entry.Message.Contains("[КОМАНДА]") || entry.Message.Contains("[СЛУЖБА]")
                    ? System.Windows.Media.Color.FromRgb(255, 42, 95)
                    : System.Windows.Media.Color.FromRgb(138, 141, 158)
            };

            var paragraph = new Paragraph(new Run(entry.Message))
            {
                Foreground = new System.Windows.Media.SolidColorBrush(color),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(0, 1, 0, 1),
                LineHeight = 16
            };

            // Only success and error lines are bold, so outcomes stand out from step-by-step
            // output.
            if (entry.Level is LogLevel.Success or LogLevel.Error)
            {
                paragraph.FontWeight = FontWeights.SemiBold;
            }

            AuditLogBox.Document.Blocks.Add(paragraph);
            // Keeps the newest line in view as entries stream in.
            AuditLogScrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// Copies the plain-text buffer, which mirrors the console without formatting, and shows a
        /// short confirmation on the button.
        /// </summary>
        private async void OnCopyLogClick(object sender, RoutedEventArgs e)
        {
            string fullText;
            // The lock matches the writer in the console handler, so a copy taken during a run
            // sees no half-appended line.
            lock (_logBuilder) fullText = _logBuilder.ToString();

            if (!string.IsNullOrWhiteSpace(fullText))
            {
                try
                {
                    // If the clipboard call throws, the catch below logs a warning and the button
                    // label is never changed.
                    Clipboard.SetText(fullText);
                    CopyLogText.Text = "Скопировано!";
                    CopyLogIcon.Symbol = SymbolRegular.Checkmark24;
                    // After 1.5 seconds the label and icon return to their normal state; repeated
                    // clicks start their own delays, and the first to finish restores the label.
                    await Task.Delay(1500);
                    CopyLogText.Text = "Копировать лог";
                    CopyLogIcon.Symbol = SymbolRegular.Copy24;
                }
                catch (Exception ex)
                {
                    _logService.LogWarning($"[Буфер обмена] Ошибка копирования журнала: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Stops the console handler and recomputes the count before leaving, so tweaks that failed
        /// are still shown as pending.
        /// </summary>
        private async void OnReturnToTweaksClick(object sender, RoutedEventArgs e)
        {
            UnsubscribeLogHandler();
            UpdateChangedCount();
            
            await SwitchViewAsync(OptimizationSummaryView, TweaksSelectionView);
        }

        /// <summary>
        /// Applies each pending change in order and returns how many succeeded and failed;
        /// afterwards it moves the baseline of succeeded tweaks to their toggle state.
        /// </summary>
        private async Task<(int successCount, int failCount)> ApplyBatchChangesAsync(List<PendingTweakChange> changedTweaks)
        {
            int successCount = 0;
            int failCount = 0;
            var succeededKeys = new List<string>();

            // Task.Run with an async lambda returns a task that completes only when the whole loop
            // finishes, so the await waits for every tweak; the captured counters are written by
            // this one sequential loop.
            await Task.Run(async () =>
            {
                foreach (var tweak in changedTweaks)
                {
                    try
                    {
                        TweakResult result;
                        // A tweak toggled on runs its apply action; one toggled off runs its
                        // revert action.
                        if (tweak.IsEnabled)
                            result = await tweak.ApplyAction();
                        else
                            result = await tweak.RevertAction();

                        // A failure result and a thrown exception are both counted and logged, and
                        // the loop carries on with the next tweak instead of aborting the batch.
                        if (result.Success)
                        {
                            successCount++;
                            succeededKeys.Add(tweak.ToggleKey);
                        }
                        else
                        {
                            failCount++;
                            _logService.LogError($"[Применение твика] Ошибка {tweak.Name}: {result.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        _logService.LogError($"[Применение твика] Исключение {tweak.Name}: {ex.Message}");
                    }
                }
            });

            // An empty list writes no summary line; otherwise the summary is a warning if anything
            // failed.
            if (successCount > 0 || failCount > 0)
            {
                _logService.Log($"[Оптимизация] Пакетное применение завершено: успешно {successCount}, ошибок {failCount}.", failCount > 0 ? LogLevel.Warning : LogLevel.Success);
            }

            // Only succeeded tweaks take the toggle's state as their new baseline. For example,
            // with 3 changes of which 1 fails, the recount below reports 1 pending change.
            foreach (var key in succeededKeys)
            {
                var def = _tweakDefinitions.FirstOrDefault(d => d.Name == key);
                if (def != null)
                {
                    _initialStates[def.Toggle] = def.Toggle.IsChecked == true;
                }
            }
            
            // Runs back on the calling UI thread, since the await above has no
            // ConfigureAwait(false).
            UpdateChangedCount();
            
            return (successCount, failCount);
        }

        // Таймер остаётся резервом (подхват изменений вне UI)

        private void StartTimerResolutionPolling()
        {
            // The null check means repeated loads reuse one running timer; the stop method clears
            // the field, so a later start creates a fresh one.
            if (_timerPollTimer == null)
            {
                _timerPollTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                // A DispatcherTimer ticks on the UI thread, so the refresh can touch controls
                // directly once per second.
                _timerPollTimer.Tick += (_, _) => UpdateTimerResolutionUI();
                _timerPollTimer.Start();
            }
        }

        /// <summary>
        /// Detaches the service event as well as stopping the poll, so after this call the page
        /// gets no timer updates until the next load subscribes again.
        /// </summary>
        private void StopTimerResolutionPolling()
        {
            _timerService.StateChanged -= OnTimerServiceStateChanged;
            if (_timerPollTimer != null)
            {
                _timerPollTimer.Stop();
                _timerPollTimer = null;
            }
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the refresh is queued on the dispatcher;
        /// the passed flag is ignored and the state is re-queried instead.
        /// </summary>
        private void OnTimerServiceStateChanged(bool active)
        {
            Dispatcher.InvokeAsync(UpdateTimerResolutionUI);
        }

        /// <summary>
        /// Reads the timer state once and redraws the value fields, frequency and status badge. Any
        /// exception, including a missing resource key, is logged and leaves the previous display
        /// in place.
        /// </summary>
        private void UpdateTimerResolutionUI()
        {
            try
            {
                var info = _timerService.Query();
                
                TxtCurrentResolutionDisplay.Text = $"{info.CurrentMs:F4} ms";
                TxtTimerMinMs.Text = $"{info.MinMs:F4} ms";
                TxtTimerMaxMs.Text = $"{info.MaxMs:F4} ms";

                // Приблизительный расчет частоты таймера (1000 / ms = Hz)
                double freq = info.CurrentMs > 0 ? 1000.0 / info.CurrentMs : 64.0;
                // With the frequency computed above, 0.5 ms gives 1000 / 0.5 = 2000 Hz and 15.625
                // ms gives 64 Hz; a zero or negative reading falls back to 64 before rounding.
                TxtTimerFrequency.Text = $"{Math.Round(freq):N0} Hz";

                // The active look is shown when the service reports itself active or the measured
                // resolution is at most 0.6 ms, so 0.5 ms set from outside the program also
                // counts, while 1.0 ms does not unless the service is active.
                if (_timerService.IsActive || info.CurrentMs <= 0.6)
                {
                    // Оверридный статус (0.5 ms)
                    TxtTimerStatusBadge.Text = "АКТИВЕН • 0.5 ms";
                    TxtTimerStatusBadge.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success");
                    
                    DotTimerStatus.Fill = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success");
                    BadgeTimerStatus.BorderBrush = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success");
                    BadgeTimerStatus.Background = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success.Glow");
                    
                    TxtCurrentResolutionDisplay.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success");
                    
                    // The set and reset buttons are always in opposite states, so only the action
                    // that changes the current state can be clicked.
                    BtnSetTimer05.IsEnabled = false;
                    BtnResetTimer.IsEnabled = true;
                }
                else
                {
                    // Штатный статус (15.6 ms)
                    TxtTimerStatusBadge.Text = "ПО УМОЛЧАНИЮ";
                    TxtTimerStatusBadge.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Secondary");
                    
                    DotTimerStatus.Fill = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Secondary");
                    BadgeTimerStatus.BorderBrush = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Border.Default");
                    BadgeTimerStatus.Background = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Accent.Fill.Subtle");
                    
                    TxtCurrentResolutionDisplay.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Accent.Bright");
                    
                    BtnSetTimer05.IsEnabled = true;
                    BtnResetTimer.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }
        }

        private async void OnSetTimer05Click(object sender, RoutedEventArgs e)
        {
            // The display is refreshed straight away rather than waiting for the next one-second
            // poll or the state event.
            _timerService.SetResolution(0.5, true);
            UpdateTimerResolutionUI();

            // The startup offer appears only when the program is not already registered; declining
            // changes nothing, and the offer appears again on the next click.
            if (!AutorunHelper.IsInStartup())
            {
                var msgBox = new WpfMessageBox
                {
                    Title = "Автозагрузка GARTALIN Optimizer",
                    Content = "Таймер 0.5 ms зафиксирован!\n\n" +
                              "Windows сбрасывает таймер при перезагрузке системы. Чтобы высокое разрешение 0.5 ms сохранялось всегда, " +
                              "программа должна запускаться вместе с Windows.\n\n" +
                              "Добавить GARTALIN Optimizer в автозагрузку (с автоматическим запуском в трей при старте ПК)?",
                    PrimaryButtonText = "Добавить в автозагрузку",
                    CloseButtonText = "Не сейчас"
                };

                // Only the primary button adds the startup entry; closing the dialog any other way
                // counts as declining.
                var result = await msgBox.ShowDialogAsync();
                if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    AutorunHelper.AddToStartup(true, true);
                    UpdateAutorunUI();
                }
            }
        }

        /// <summary>
        /// Resets through the service and redraws at once, without waiting for the poll.
        /// </summary>
        private void OnResetTimerClick(object sender, RoutedEventArgs e)
        {
            _timerService.ResetResolution(true);
            UpdateTimerResolutionUI();
        }

        /// <summary>
        /// Reads the startup registration and sets the badge and the add and remove buttons so that
        /// only the opposite action is enabled; errors are logged and the display is left as it
        /// was.
        /// </summary>
        private void UpdateAutorunUI()
        {
            try
            {
                if (AutorunHelper.IsInStartup())
                {
                    TxtAutorunStatus.Text = "ВКЛЮЧЕН";
                    TxtAutorunStatus.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success");
                    BadgeAutorunStatus.Background = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success.Glow");
                    BadgeAutorunStatus.BorderBrush = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Status.Success");
                    
                    BtnAddToStartup.IsEnabled = false;
                    BtnRemoveFromStartup.IsEnabled = true;
                }
                else
                {
                    TxtAutorunStatus.Text = "ВЫКЛЮЧЕН";
                    TxtAutorunStatus.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Secondary");
                    BadgeAutorunStatus.Background = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Accent.Fill.Subtle");
                    BadgeAutorunStatus.BorderBrush = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Border.Default");
                    
                    BtnAddToStartup.IsEnabled = true;
                    BtnRemoveFromStartup.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }
        }

        /// <summary>
        /// Uses the same arguments as the startup offer after setting the timer, so both paths
        /// register the program the same way.
        /// </summary>
        private void OnAddToStartupClick(object sender, RoutedEventArgs e)
        {
            AutorunHelper.AddToStartup(true, true);
            UpdateAutorunUI();
        }

        private void OnRemoveFromStartupClick(object sender, RoutedEventArgs e)
        {
            AutorunHelper.RemoveFromStartup();
            UpdateAutorunUI();
        }

        // —  Код профиля: экспорт / импорт

        private async void OnExportCodeClick(object sender, RoutedEventArgs e)
        {
            // Exports the toggles' current checked state, including unsaved edits, keyed by tweak
            // Id rather than display name.
            var tweakStates = new Dictionary<string, bool>();
            foreach (var def in _tweakDefinitions)
                tweakStates[def.Id] = def.Toggle.IsChecked == true;

            var code = ProfileCodeService.Encode(tweakStates, ProfileCodeService.CurrentSchemaVersion);
            _logService.LogSuccess($"[Профиль] Конфигурация твиков экспортирована в код {code}.");
            bool copied = true;
            // A clipboard failure is logged and does not stop the export; the dialog then shows
            // the code so it can be copied by hand.
            try { Clipboard.SetText(code); } catch (Exception ex) { copied = false; LogService.LogError(ex); }

            var dialog = new WpfMessageBox
            {
                Title = "Экспорт конфигурации",
                Content = copied ? $"Код {code} скопирован в буфер обмена." : $"Не удалось скопировать код в буфер обмена. Запишите его: {code}",
                CloseButtonText = "OK"
            };
            await dialog.ShowDialogAsync();
        }

        /// <summary>
        /// Builds an import dialog in code, validates the typed or pasted profile code on every
        /// edit with a preview of the differences, and on confirm sets the toggles and runs the
        /// apply path straight away.
        /// </summary>
        private async void OnImportCodeClick(object sender, RoutedEventArgs e)
        {
            // The dialog is hosted in the page's own presenter, and its primary button starts
            // disabled until a code decodes successfully.
            var dialog = new Wpf.Ui.Controls.ContentDialog(TweaksContentDialogPresenter)
            {
                Title = "Импорт конфигурации твиков",
                PrimaryButtonText = "Применить",
                CloseButtonText = "Отмена",
                DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = false
            };

            var panel = new StackPanel { Width = 460 };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "Код конфигурации (формат GARTALIN-XXXX-XXXX-XXXX):",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Secondary")
            };
            panel.Children.Add(label);

            var txtCode = new Wpf.Ui.Controls.TextBox
            {
                PlaceholderText = "GARTALIN-XXXX-XXXX-XXXX",
                FontFamily = new System.Windows.Media.FontFamily("Cascadia Code, Consolas"),
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 10),
                CharacterCasing = CharacterCasing.Upper
            };
            panel.Children.Add(txtCode);

            var txtStatus = new System.Windows.Controls.TextBlock
            {
                Text = "Введите или вставьте код из буфера обмена.",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Secondary")
            };
            panel.Children.Add(txtStatus);

            var txtDiffHeader = new System.Windows.Controls.TextBlock
            {
                Text = "Параметры к изменению:",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6),
                Visibility = Visibility.Collapsed,
                Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Primary")
            };
            panel.Children.Add(txtDiffHeader);

            // The diff list is capped in height and scrolls inside its own viewer; the page's
            // wheel routing finds that viewer first when the pointer is over it.
            var borderDiff = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Bg.Card"),
                BorderBrush = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Border.Default"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                MaxHeight = 200,
                Visibility = Visibility.Collapsed
            };
            var diffScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var pnlDiffItems = new StackPanel();
            diffScroll.Content = pnlDiffItems;
            borderDiff.Child = diffScroll;
            panel.Children.Add(borderDiff);

            dialog.Content = panel;

            // Holds the last successful decode; it is read after the dialog closes, so only a code
            // that validated can be applied.
            ProfileDecodeResult? currentDecodeResult = null;

            // Re-validates the input from scratch each time: the old preview and decode result are
            // cleared first, so a code that becomes invalid after editing can never be applied
            // with a stale result.
            void UpdateDiff(string input)
            {
                pnlDiffItems.Children.Clear();
                currentDecodeResult = null;

                // Blank input resets to the prompt state with the diff area hidden and apply
                // disabled.
                if (string.IsNullOrWhiteSpace(input))
                {
                    txtStatus.Text = "Введите или вставьте код из буфера обмена.";
                    txtStatus.Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Secondary");
                    txtDiffHeader.Visibility = Visibility.Collapsed;
                    borderDiff.Visibility = Visibility.Collapsed;
                    dialog.IsPrimaryButtonEnabled = false;
                    return;
                }

                // On a decode failure the service's error message is shown and apply stays
                // disabled.
                var decodeRes = ProfileCodeService.Decode(input);
                if (!decodeRes.Success)
                {
                    txtStatus.Text = $"Ошибка: {decodeRes.ErrorMessage}";
                    txtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 85, 85));
                    txtDiffHeader.Visibility = Visibility.Collapsed;
                    borderDiff.Visibility = Visibility.Collapsed;
                    dialog.IsPrimaryButtonEnabled = false;
                    return;
                }

                currentDecodeResult = decodeRes;
                int diffCount = 0;

                // Only tweaks whose Id appears in the code are compared; Ids in the code with no
                // matching definition are ignored, and tweaks missing from the code are left
                // alone.
                foreach (var def in _tweakDefinitions)
                {
                    if (decodeRes.Tweaks.TryGetValue(def.Id, out var enabled))
                    {
                        var current = def.Toggle.IsChecked == true;
                        if (current != enabled)
                        {
                            diffCount++;

                            var itemGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 3, 0, 3) };
                            itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                            itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

                            var txtName = new System.Windows.Controls.TextBlock
                            {
                                Text = def.Name,
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Foreground = (System.Windows.Media.Brush?)FindResource("Cyber.Brush.Text.Primary")
                            };
                            System.Windows.Controls.Grid.SetColumn(txtName, 0);

                            var txtState = new System.Windows.Controls.TextBlock
                            {
                                FontSize = 11,
                                FontWeight = FontWeights.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(10, 0, 0, 0)
                            };
                            // The arrow shows the change from the current toggle state to the
                            // state in the code.
                            if (enabled)
                            {
                                txtState.Text = "Выкл -> Вкл";
                                txtState.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 210, 106));
                            }
                            else
                            {
                                txtState.Text = "Вкл -> Выкл";
                                txtState.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 136, 0));
                            }
                            System.Windows.Controls.Grid.SetColumn(txtState, 1);

                            itemGrid.Children.Add(txtName);
                            itemGrid.Children.Add(txtState);
                            pnlDiffItems.Children.Add(itemGrid);
                        }
                    }
                }

                // With 2 differing tweaks the status reads "changes: 2" and the list shows two
                // rows.
                if (diffCount > 0)
                {
                    txtStatus.Text = $"Код корректен (схема v{decodeRes.SchemaVersion}). Изменений: {diffCount}";
                    txtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 210, 106));
                    txtDiffHeader.Text = $"Параметры к изменению ({diffCount}):";
                    txtDiffHeader.Visibility = Visibility.Visible;
                    borderDiff.Visibility = Visibility.Visible;
                    dialog.IsPrimaryButtonEnabled = true;
                }
                else
                {
                    txtStatus.Text = "Все параметры в коде уже соответствуют текущему состоянию системы.";
                    txtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 210, 106));
                    txtDiffHeader.Text = "Все параметры в коде уже применены.";
                    txtDiffHeader.Visibility = Visibility.Visible;
                    borderDiff.Visibility = Visibility.Collapsed;
                    // Apply stays enabled even when nothing differs, so a code that matches the
                    // toggles can still be confirmed and sent to the apply path.
                    dialog.IsPrimaryButtonEnabled = true; 
                }
            }

            // Every edit, including the clipboard pre-fill below, re-runs validation.
            txtCode.TextChanged += (s, ev) => UpdateDiff(txtCode.Text);

            // The clipboard can throw when another process holds it, so reading is wrapped and any
            // error is only logged.
            if (Clipboard.ContainsText())
            {
                try
                {
                    var clipText = Clipboard.GetText().Trim();
                    // Only clipboard text that begins with the code prefix is pasted in, so
                    // unrelated clipboard text does not fill the box.
                    if (clipText.StartsWith("GARTALIN-", StringComparison.OrdinalIgnoreCase) || clipText.StartsWith("GARTALIN", StringComparison.OrdinalIgnoreCase))
                    {
                        txtCode.Text = clipText;
                    }
                }
                catch (Exception ex)
                {
                    LogService.LogError(ex);
                }
            }

            // Covers the case where nothing was pasted, so the dialog opens in the prompt state.
            UpdateDiff(txtCode.Text);

            var result = await dialog.ShowAsync();
            // Requires both the primary button and a stored decode result; pressing the primary
            // button on a valid code always has one.
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary && currentDecodeResult != null)
            {
                // The flag suppresses the per-toggle recount while the toggles are set in bulk,
                // and the count is refreshed once afterwards.
                _isLoadingStates = true;
                try
                {
                    foreach (var def in _tweakDefinitions)
                    {
                        if (currentDecodeResult.Tweaks.TryGetValue(def.Id, out var enabled))
                        {
                            def.Toggle.IsChecked = enabled;
                        }
                    }
                }
                finally
                {
                    _isLoadingStates = false;
                }

                UpdateChangedCount();
                _logService.LogSuccess($"[Профиль] Код {txtCode.Text.Trim()} успешно применен к {currentDecodeResult.Tweaks.Count} твикам.");

                // Pending changes are measured against the baseline, not against the toggles as
                // they were before the import, so unsaved edits made earlier are applied together
                // with the imported ones.
                _currentPendingChanges = GetChangedTweaks();
                await SwitchViewAsync(TweaksSelectionView, OptimizationSummaryView);
                // Starts execution directly, without waiting for the confirmation button; the
                // handler reads the pending list stored just above.
                OnStartOptimizationClick(this, new RoutedEventArgs());
            }
        }
    }
}
