/*
 * Code-behind for a WPF page that lists active network adapters, shows and switches the DNS
 * configuration of the chosen one, benchmarks DNS presets, and toggles system and per-adapter
 * network tweaks. Loading the page or pressing refresh runs LoadNetworkDataAsync, which rebuilds
 * the adapter list, creates the preset list once, marks which presets match the adapter's current
 * DNS, and then reads the tweak states into the toggle switches. DNS changes, stack resets and
 * tweak changes go through NetworkService and TweaksService, and the page reloads its data after
 * changing DNS or resetting the stack. The _isLoadingTweaks flag and the _tweaksLoadDepth counter
 * are shared by the loaders and the toggle handler, so that switches set by code are not applied
 * back to the system as user changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using IxtaTia.Models;
using IxtaTia.Services;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace IxtaTia.Views.Pages;

public partial class NetworkPage : Page
{
    /// <summary>
    /// Taken from the shared NetworkService instance, while the tweak and log services are created
    /// new for each page.
    /// </summary>
    private readonly NetworkService _networkService = NetworkService.Instance;
    private readonly TweaksService _tweaksService = new TweaksService();
    private readonly ILogService _logService = new LogService();
    /// <summary>
    /// Replaced by a fresh list on every reload, so selection is kept by adapter Id and not by
    /// object reference.
    /// </summary>
    private List<NetworkAdapterItem> _adapters = new List<NetworkAdapterItem>();
    /// <summary>
    /// Filled only once, on the first load, and kept afterwards so benchmark results and highlight
    /// flags survive adapter refreshes.
    /// </summary>
    private List<DnsPresetItem> _presets = new List<DnsPresetItem>();
    private NetworkAdapterItem _selectedAdapter;
    /// <summary>
    /// Stops a second benchmark from starting while one is already running.
    /// </summary>
    private bool _isTestingPing;
    /// <summary>
    /// While true, OnNetworkTweakToggleChanged ignores toggle events, because the switch is being
    /// set from a loaded state or reverted by code.
    /// </summary>
    private bool _isLoadingTweaks = false;
    private int _tweaksLoadDepth; // Сколько загрузок состояния твиков еще идет: пока хоть одна идет, флаг не снимается

    public NetworkPage()
    {
        InitializeComponent();
    }

    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        await LoadNetworkDataAsync();
    }

    private async Task LoadNetworkDataAsync()
    {
        // Captured before the reload because _adapters is about to be replaced by new objects.
        string selectedId = _selectedAdapter?.Id;

        // Load active adapters asynchronously
        _adapters = await Task.Run(() => _networkService.GetActiveAdapters());
        
        // Clearing the source first makes the combo box drop its old items and rebuild, even if
        // the same list instance came back.
        CmbAdapters.ItemsSource = null;
        CmbAdapters.ItemsSource = _adapters;

        // Select the previously selected adapter or default
        if (_adapters.Count > 0)
        {
            // Restores the earlier adapter by Id; if it is gone or none was chosen, the first
            // Ethernet adapter is used, otherwise the first in the list.
            var item = !string.IsNullOrEmpty(selectedId)
                ? _adapters.FirstOrDefault(a => a.Id == selectedId)
                : null;

            if (item == null)
            {
                item = _adapters.FirstOrDefault(a => a.TypeString == "Ethernet") ?? _adapters[0];
            }

            _selectedAdapter = item;
            // Setting the selection can raise OnAdapterSelectionChanged, which starts its own
            // Nagle state load while this method continues; the load-depth counter covers that
            // overlap.
            CmbAdapters.SelectedItem = _selectedAdapter;
        }
        else
        {
            _selectedAdapter = null;
            TxtCurrentDnsStatus.Text = "Активные сетевые адаптеры не найдены.";
        }

        // Initialize presets list if not initialized
        if (_presets.Count == 0)
        {
            // Only runs when the list is empty, so later refreshes keep the ping results already
            // measured.
            _presets = _networkService.GetDefaultPresets();

            // Load cached benchmark results on startup
            var cache = _networkService.LoadBenchmarkCache(_presets);
            if (cache != null)
            {
                // A timestamp equal to default(DateTime) is taken to mean no benchmark has ever
                // been recorded.
                if (cache.LastTestedAt > default(DateTime))
                    TxtLastDnsBenchmark.Text = $"Последний замер: {cache.LastTestedAt:dd.MM.yyyy в HH:mm}";
                else
                    TxtLastDnsBenchmark.Text = "Последний замер: не проводился";
            }
            else
            {
                TxtLastDnsBenchmark.Text = "Последний замер: не проводился";
            }

            DnsItemsControl.ItemsSource = _presets;
        }

        UpdateCurrentAdapterStatus();
        
        // Load network performance tweaks
        await LoadNetworkTweaksStateAsync();
    }

    /// <summary>
    /// Reads the new choice straight from the combo box, so it is null while the list is cleared
    /// during a reload.
    /// </summary>
    private async void OnAdapterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedAdapter = CmbAdapters.SelectedItem as NetworkAdapterItem;
        UpdateCurrentAdapterStatus();
        await LoadAdapterSpecificTweaksStateAsync();
    }

    private void UpdateCurrentAdapterStatus()
    {
        if (_selectedAdapter == null)
        {
            TxtCurrentDnsStatus.Text = "Адаптер не выбран.";
            UpdateActiveDnsPresets();
            return;
        }

        string dnsText = _selectedAdapter.CurrentDnsText;
        // Any DNS address starting with 127.0.2. is shown as Cloudflare WARP in place of the raw
        // address list.
        if (_selectedAdapter.DnsAddresses.Any(a => a.StartsWith("127.0.2.")))
        {
            dnsText = "Cloudflare WARP (127.0.2.2)";
        }

        TxtCurrentDnsStatus.Text = $"Текущий DNS ({_selectedAdapter.Name}): {dnsText}";
        UpdateActiveDnsPresets();
    }

    /// <summary>
    /// Sets IsActive on every preset to match the selected adapter and then updates the
    /// apply-fastest button; with no adapter, every preset is cleared and the button is left as it
    /// was.
    /// </summary>
    private void UpdateActiveDnsPresets()
    {
        if (_presets == null || _presets.Count == 0) return;

        if (_selectedAdapter == null)
        {
            foreach (var p in _presets) p.IsActive = false;
            return;
        }

        // Check each preset against the selected adapter's current DNS settings
        foreach (var preset in _presets)
        {
            // A DHCP preset is active exactly when the adapter uses DHCP; a static preset can be
            // active only when the adapter does not use DHCP.
            if (preset.IsDhcp)
            {
                preset.IsActive = _selectedAdapter.IsDhcp;
            }
            else if (!_selectedAdapter.IsDhcp)
            {
                // Only the preset's primary server is compared, ignoring case; for example, an
                // adapter listing its secondary address alone will not mark that preset active.
                bool isMatch = _selectedAdapter.DnsAddresses.Any(a => 
                    string.Equals(a, preset.PrimaryDns, StringComparison.OrdinalIgnoreCase));

                // The Cloudflare preset is also treated as active when a 127.0.2.x address is
                // configured, the same address range the status line shows as WARP.
                if (!isMatch && preset.Id == "Cloudflare")
                {
                    isMatch = _selectedAdapter.DnsAddresses.Any(a => a.StartsWith("127.0.2."));
                }

                preset.IsActive = isMatch;
            }
            else
            {
                preset.IsActive = false;
            }
        }

        // Update the smart apply button enablement
        var fastest = _presets.FirstOrDefault(p => p.IsFastest);
        // A PingMs of zero or less counts as no usable result, so the button stays disabled until
        // a benchmark gives the fastest preset a positive ping.
        if (fastest != null && fastest.PingMs > 0)
        {
            // Disabled when the fastest preset is already active, so re-applying the current DNS
            // is not offered.
            BtnApplyFastest.IsEnabled = !fastest.IsActive;
            BtnApplyFastest.Content = fastest.IsActive 
                ? $"Быстрый уже активен ({fastest.Name})" 
                : $"Применить быстрый ({fastest.Name})";
        }
        else
        {
            BtnApplyFastest.IsEnabled = false;
            BtnApplyFastest.Content = "Применить быстрый";
        }
    }

    private async void OnRefreshAdaptersClick(object sender, RoutedEventArgs e)
    {
        await LoadNetworkDataAsync();
    }

    private async void OnTestPingClick(object sender, RoutedEventArgs e)
    {
        if (_isTestingPing) return;
        _isTestingPing = true;
        
        BtnTestPing.IsEnabled = false;
        BtnTestPing.Content = "Замер...";
        // Disabled for the run; afterwards it is re-enabled only if a fastest preset with a
        // positive ping is found, otherwise it stays disabled.
        BtnApplyFastest.IsEnabled = false;

        try
        {
            await _networkService.TestAllPresetsAsync(_presets, null);
            // Saved before the label is updated, so the on-screen time is this run's local time
            // and not a value read back from the cache.
            _networkService.SaveBenchmarkCache(_presets);
            TxtLastDnsBenchmark.Text = $"Последний замер: {DateTime.Now:dd.MM.yyyy в HH:mm}";
            
            // Reapply highlights and enable button based on active selection
            var fastest = _presets.FirstOrDefault(p => p.IsFastest);
            if (fastest != null && fastest.PingMs > 0)
            {
                BtnApplyFastest.IsEnabled = !fastest.IsActive;
                BtnApplyFastest.Content = fastest.IsActive 
                    ? $"Быстрый уже активен ({fastest.Name})" 
                    : $"Применить быстрый ({fastest.Name})";
            }
        }
        finally
        {
            // Runs even when the benchmark throws, so the test button never stays stuck in its
            // busy state.
            _isTestingPing = false;
            BtnTestPing.IsEnabled = true;
            BtnTestPing.Content = "Замер пинга";
        }
    }

    private async void OnApplyFastestClick(object sender, RoutedEventArgs e)
    {
        var fastest = _presets.FirstOrDefault(p => p.IsFastest);
        // Returns silently when no benchmark has marked a fastest preset yet.
        if (fastest == null) return;

        await ApplyDnsPresetAsync(fastest);
    }

    private async void OnResetDhcpClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when the preset list holds no DHCP entry.
        var dhcp = _presets.FirstOrDefault(p => p.IsDhcp);
        if (dhcp != null)
        {
            await ApplyDnsPresetAsync(dhcp);
        }
    }

    private async void OnApplyDnsClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the preset it belongs to; clicks from elements without a preset
        // tag are ignored.
        if (sender is FrameworkElement fe && fe.Tag is DnsPresetItem preset)
        {
            await ApplyDnsPresetAsync(preset);
        }
    }

    private async Task ApplyDnsPresetAsync(DnsPresetItem preset)
    {
        // A warning dialog replaces the change when no adapter is selected, since the DNS is
        // applied by adapter name.
        if (_selectedAdapter == null)
        {
            var warn = new MessageBox
            {
                Title = "Предупреждение",
                Content = "Выберите активный сетевой адаптер перед применением DNS."
            };
            warn.CloseButtonText = "OK";
            await warn.ShowDialogAsync();
            return;
        }

        var confirm = new MessageBox
        {
            Title = "Применение DNS",
            Content = $"Применить конфигурацию «{preset.Name}» для сетевого адаптера «{_selectedAdapter.Name}»?\n\n" +
                      $"Серверы: {preset.DnsServersText}"
        };
        confirm.PrimaryButtonText = "Применить";
        confirm.CloseButtonText = "Отмена";

        var dialogResult = await confirm.ShowDialogAsync();

        // Any result other than the primary button, including closing the dialog, cancels without
        // changes.
        if (dialogResult != Wpf.Ui.Controls.MessageBoxResult.Primary) return;

        var result = await _networkService.ApplyDnsAsync(_selectedAdapter.Name, preset);
        
        // The half-second pause comes before the reload, so the re-read adapters and preset
        // highlights show the state after the change.
        await Task.Delay(500);
        // The reload runs before the result dialog, so the status line is already refreshed when
        // the message appears.
        await LoadNetworkDataAsync();

        var resultMessage = new MessageBox
        {
            Title = result.Success ? "DNS обновлен" : "Ошибка настройки DNS",
            Content = result.Message
        };
        resultMessage.CloseButtonText = "OK";
        await resultMessage.ShowDialogAsync();
    }

    private async void OnFullResetClick(object sender, RoutedEventArgs e)
    {
        var confirm = new MessageBox
        {
            Title = "Сброс сетевого стека",
            Content = "Будет выполнен полный сброс сокетов Winsock, очистка таблицы ARP, кэша NetBIOS и сброс DNS.\n\nПродолжить?"
        };
        confirm.PrimaryButtonText = "Выполнить сброс";
        confirm.CloseButtonText = "Отмена";

        var dialogResult = await confirm.ShowDialogAsync();

        if (dialogResult != Wpf.Ui.Controls.MessageBoxResult.Primary) return;

        // The result's Success flag only chooses the dialog title; the reload runs on success and
        // on failure alike.
        var result = await _tweaksService.ResetNetworkStackAsync();
        await LoadNetworkDataAsync();

        var resultMessage = new MessageBox
        {
            Title = result.Success ? "Сетевой стек сброшен" : "Ошибка",
            Content = result.Message
        };
        resultMessage.CloseButtonText = "OK";
        await resultMessage.ShowDialogAsync();
    }

    private async void OnFlushDnsClick(object sender, RoutedEventArgs e)
    {
        // Unlike the reset and the DNS change, a flush does not reload the adapter data.
        var result = await _tweaksService.FlushDnsAsync();

        var resultMessage = new MessageBox
        {
            Title = result.Success ? "Кэш DNS очищен" : "Ошибка",
            Content = result.Message
        };
        resultMessage.CloseButtonText = "OK";
        await resultMessage.ShowDialogAsync();
    }

    // ==========================================
    // Smooth Mouse Wheel Scrolling Handlers
    // ==========================================
    private void Page_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (PageScrollViewer != null)
        {
            // Half the wheel delta is scrolled; for example, a Delta of 120 moves the content up
            // by 60 units, and a negative delta scrolls down.
            double scrollAmount = e.Delta / 2.0;
            PageScrollViewer.ScrollToVerticalOffset(PageScrollViewer.VerticalOffset - scrollAmount);
            // Marking the event handled keeps the scroll viewer's own wheel scrolling from moving
            // the content a second time.
            e.Handled = true;
        }
    }

    private void PageScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            double scrollAmount = e.Delta / 2.0;
            sv.ScrollToVerticalOffset(sv.VerticalOffset - scrollAmount);
            e.Handled = true;
        }
    }

    // ==========================================
    // Network Tweaks State Loading
    // ==========================================
    private async Task LoadNetworkTweaksStateAsync()
    {
        // Raising the depth before setting the flag lets overlapping loads, such as the nested
        // adapter load below, keep the flag on until the last one ends.
        _tweaksLoadDepth++;
        _isLoadingTweaks = true;
        try
        {
            // Each state is read on a thread-pool thread, one after another, and the switches are
            // assigned only after returning to the UI thread.
            bool throttling = await Task.Run(() => _tweaksService.GetNetworkThrottlingState());
            bool responsiveness = await Task.Run(() => _tweaksService.GetSystemResponsivenessState());
            bool ecn = await Task.Run(() => _tweaksService.GetEcnCapabilityState());
            bool rsc = await Task.Run(() => _tweaksService.GetRscState());
            bool netbios = await Task.Run(() => _tweaksService.GetNetbiosState());

            // These assignments happen while _isLoadingTweaks is true, so the toggle handler skips
            // them and nothing is written back.
            ToggleNetworkThrottling.IsChecked = throttling;
            ToggleSystemResponsiveness.IsChecked = responsiveness;
            ToggleEcn.IsChecked = ecn;
            ToggleRsc.IsChecked = rsc;
            ToggleNetbios.IsChecked = netbios;

            // Load adapter-specific state (Nagle)
            await LoadAdapterSpecificTweaksStateAsync();
        }
        finally
        {
            // Decrements the depth and clears the flag only when no other load remains; for
            // example, a depth of 2 drops to 1 and the flag stays true.
            _isLoadingTweaks = --_tweaksLoadDepth > 0;
        }
    }

    private async Task LoadAdapterSpecificTweaksStateAsync()
    {
        _tweaksLoadDepth++;
        _isLoadingTweaks = true;
        try
        {
            // Load Nagle status for the selected adapter
            if (_selectedAdapter != null && !string.IsNullOrWhiteSpace(_selectedAdapter.Id))
            {
                // The Nagle state is read per adapter, using the adapter Id.
                bool nagle = await Task.Run(() => _tweaksService.GetNagleAlgorithmState(_selectedAdapter.Id));
                ToggleNagle.IsChecked = nagle;
                ToggleNagle.IsEnabled = true;
            }
            else
            {
                // With no adapter or an empty Id, the switch is shown off and locked, because the
                // Nagle tweak cannot be applied without an adapter.
                ToggleNagle.IsChecked = false;
                ToggleNagle.IsEnabled = false;
            }
        }
        finally
        {
            _isLoadingTweaks = --_tweaksLoadDepth > 0;
        }
    }

    private async void OnNetworkTweakToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isLoadingTweaks)
            return;

        var ts = sender as ToggleSwitch;
        if (ts == null)
            return;

        // The switch has already changed, so isChecked is the state the user wants: on applies the
        // tweak, off reverts it.
        bool isChecked = ts.IsChecked == true;

        TweakResult res = null;
        try
        {
            // The tweak is chosen by comparing the sender with each named switch; an unmatched
            // sender leaves res null and nothing happens.
            if (ts == ToggleNetworkThrottling)
            {
                res = isChecked
                    ? await _tweaksService.ApplyNetworkThrottlingTweakAsync()
                    : await _tweaksService.RevertNetworkThrottlingTweakAsync();
            }
            else if (ts == ToggleSystemResponsiveness)
            {
                res = isChecked
                    ? await _tweaksService.ApplySystemResponsivenessTweakAsync()
                    : await _tweaksService.RevertSystemResponsivenessTweakAsync();
            }
            else if (ts == ToggleNagle)
            {
                if (_selectedAdapter == null || string.IsNullOrWhiteSpace(_selectedAdapter.Id))
                {
                    // The switch is flipped back under the flag so the change does not come back
                    // into this handler, and then a warning is shown.
                    _isLoadingTweaks = true;
                    ts.IsChecked = !isChecked;
                    _isLoadingTweaks = false;

                    var warn = new MessageBox
                    {
                        Title = "Предупреждение",
                        Content = "Выберите активный сетевой адаптер в списке перед настройкой алгоритма Нагла."
                    };
                    warn.CloseButtonText = "OK";
                    await warn.ShowDialogAsync();
                    return;
                }

                res = isChecked
                    ? await _tweaksService.ApplyNagleAlgorithmTweakAsync(_selectedAdapter.Id)
                    : await _tweaksService.RevertNagleAlgorithmTweakAsync(_selectedAdapter.Id);
            }
            else if (ts == ToggleEcn)
            {
                res = isChecked
                    ? await _tweaksService.ApplyEcnCapabilityTweakAsync()
                    : await _tweaksService.RevertEcnCapabilityTweakAsync();
            }
            else if (ts == ToggleRsc)
            {
                res = isChecked
                    ? await _tweaksService.ApplyRscTweakAsync()
                    : await _tweaksService.RevertRscTweakAsync();
            }
            else if (ts == ToggleNetbios)
            {
                res = isChecked
                    ? await _tweaksService.ApplyNetbiosTweakAsync()
                    : await _tweaksService.RevertNetbiosTweakAsync();
            }

            // A null result (no matching switch) is not treated as a failure; only a result with
            // Success false undoes the switch.
            if (res != null && !res.Success)
            {
                _isLoadingTweaks = true;
                ts.IsChecked = !isChecked; // revert UI
                // Restored from the depth counter instead of being cleared, so a tweak load still
                // running keeps its protection.
                _isLoadingTweaks = _tweaksLoadDepth > 0;

                var msg = new MessageBox
                {
                    Title = "Ошибка применения твика",
                    Content = res.Message
                };
                msg.CloseButtonText = "OK";
                await msg.ShowDialogAsync();
            }
        }
        catch (Exception ex)
        {
            // Thrown errors are logged and handled like a failed result: the switch is flipped
            // back under the flag and the message is shown.
            _logService.LogError($"[Сеть] Ошибка применения сетевого параметра: {ex.Message}");
            _isLoadingTweaks = true;
            ts.IsChecked = !isChecked; // revert UI
            _isLoadingTweaks = _tweaksLoadDepth > 0;

            var errorMsg = new MessageBox
            {
                Title = "Ошибка",
                Content = ex.Message
            };
            errorMsg.CloseButtonText = "OK";
            await errorMsg.ShowDialogAsync();
        }
    }
}
