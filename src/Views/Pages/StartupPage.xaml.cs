/*
 * Shows the Windows startup entries returned by IStartupService as a searchable list and lets the
 * user enable, disable, open or delete each one. Each load puts the full list into _allEntries,
 * and every search keystroke, delete or reload runs ApplyFilterAndRefreshUI. That method derives
 * the visible subset and recounts the stats from the full list. The toggle, open and delete
 * handlers find their entry through the sender's Tag and pass it to the service, changing the list
 * or stats only when the service reports success. _isLoading keeps loads from overlapping and
 * blocks toggle writes while a load runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using IxtaTia.Models;
using IxtaTia.Services;

namespace IxtaTia.Views.Pages
{
    public partial class StartupPage : Page
    {
        private readonly IStartupService _startupService;
        /// <summary>
        /// Unfiltered master list. The visible list is always derived from it, and the stats count
        /// it rather than the filtered view.
        /// </summary>
        private List<StartupEntry> _allEntries = new();
        /// <summary>
        /// Guards against overlapping loads, and also makes OnToggleSwitchChanged ignore switch
        /// events while a load is running.
        /// </summary>
        private bool _isLoading;

        public StartupPage()
        {
            _startupService = new StartupService();
            InitializeComponent();
        }

        private async void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // Awaited inside an async void handler, so an exception from the load surfaces on the
            // dispatcher instead of being lost.
            await LoadStartupEntriesAsync();
        }

        private async Task LoadStartupEntriesAsync()
        {
            // A second request during a load, such as Refresh clicked while the page is still
            // loading, returns at once instead of starting a parallel fetch.
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                LoadingRing.Visibility = Visibility.Visible;
                // Replaces the whole list. In WPF the await resumes on the UI thread's
                // synchronization context, so the control updates that follow run on the
                // dispatcher.
                _allEntries = await _startupService.GetStartupEntriesAsync();
                ApplyFilterAndRefreshUI();
            }
            finally
            {
                // Runs even if the service throws, so the ring is hidden and later loads are not
                // blocked. The exception itself still propagates.
                LoadingRing.Visibility = Visibility.Collapsed;
                _isLoading = false;
            }
        }

        private void ApplyFilterAndRefreshUI()
        {
            // SearchBox?. tolerates SearchBox being null, and an empty box yields an empty query
            // that shows everything.
            string query = SearchBox?.Text?.Trim() ?? string.Empty;
            // A blank query reuses the _allEntries instance itself. Otherwise a new list holds the
            // entries whose name, command, publisher or location contains the query, ignoring
            // case. For example, "team" matches a Name of "Microsoft Teams".
            var filtered = string.IsNullOrWhiteSpace(query)
                ? _allEntries
                : _allEntries.Where(x =>
                    x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.Command.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.Publisher.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.LocationDescription.Contains(query, StringComparison.OrdinalIgnoreCase))
                  .ToList();

            // A List<T> raises no change notifications, and assigning the same instance again is
            // not a property change. Clearing first makes the ItemsControl re-read the list, for
            // example after a delete shrinks _allEntries.
            StartupItemsControl.ItemsSource = null; // Force clean re-render
            StartupItemsControl.ItemsSource = filtered;

            // Handle empty state
            EmptyStateBorder.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            UpdateStats();
        }

        private void UpdateStats()
        {
            // Counts the full list, so the totals ignore the search. For example, 10 entries with
            // 7 enabled show 10 / 7 / 3.
            TxtStatsTotal.Text = $"Всего: {_allEntries.Count}";
            TxtStatsEnabled.Text = $"Включено: {_allEntries.Count(x => x.IsEnabled)}";
            TxtStatsDisabled.Text = $"Отключено: {_allEntries.Count(x => !x.IsEnabled)}";
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilterAndRefreshUI();
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            await LoadStartupEntriesAsync();
        }

        private async void OnToggleSwitchChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            if (sender is ToggleSwitch toggleSwitch && toggleSwitch.Tag is StartupEntry entry)
            {
                // A null IsChecked counts as off.
                bool targetState = toggleSwitch.IsChecked.GetValueOrDefault();
                // No write happens when the entry already has the requested state. This also ends
                // the second event raised when the failure branch below resets the switch.
                if (entry.IsEnabled == targetState) return;

                bool success = await _startupService.ToggleEntryAsync(entry, targetState);
                if (!success)
                {
                    // Revert switch UI state if write failed
                    toggleSwitch.IsChecked = !targetState;
                }
                else
                {
                    UpdateStats();
                }
            }
        }

        private void OnOpenFileLocationClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is StartupEntry entry)
            {
                _startupService.OpenFileLocation(entry);
            }
        }

        private async void OnDeleteEntryClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is StartupEntry entry)
            {
                var msgBox = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Удаление из автозагрузки",
                    Content = $"Вы действительно хотите удалить программу «{entry.Name}» из автозагрузки Windows?",
                    PrimaryButtonText = "Удалить",
                    CloseButtonText = "Отмена"
                };

                var result = await msgBox.ShowDialogAsync();
                // Only the primary "delete" button proceeds. Closing or cancelling the dialog
                // leaves the entry untouched.
                if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    if (await _startupService.DeleteEntryAsync(entry))
                    {
                        // Removes the entry by reference. The refresh keeps the current search
                        // text applied.
                        _allEntries.Remove(entry);
                        ApplyFilterAndRefreshUI();
                    }
                }
            }
        }

        private void Page_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MainScrollViewer != null)
            {
                // Delta is positive for wheel-up, so subtracting it scrolls up. Halving it gives
                // 60 px for the common 120-unit notch. Marking the event handled stops nested
                // controls from scrolling as well.
                MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - e.Delta / 2.0);
                e.Handled = true;
            }
        }

        private void PageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Same half-delta scrolling, applied to whichever ScrollViewer raised the preview
                // event.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 2.0);
                e.Handled = true;
            }
        }
    }
}
