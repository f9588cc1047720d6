/*
 * Checks for an update when the window loads, shows one of three outcomes (update available, up to
 * date, or no connection) and, when the link points at an .exe or .zip file, downloads it into a
 * temp folder with live progress. Window_Loaded drives the flow: start the hourglass, await
 * CheckForUpdatesAsync, switch panels in ApplyResultUI, then StartAutoDownloadAsync. _result,
 * _downloadCts and _downloadedFilePath carry that state to the button handlers. Each handler that
 * closes the dialog sets ProceedToApp to true first, and the ones that can interrupt a download
 * cancel _downloadCts before closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;
using IxtaTia.Services;

namespace IxtaTia.Views.Dialogs;

public partial class UpdateDialog : Window
{
    private readonly UpdateService _updateService;
    /// <summary>
    /// Assigned in Window_Loaded before any result panel or button becomes visible;
    /// OnDownloadUpdateClick still checks it for null.
    /// </summary>
    private UpdateCheckResult _result = null!;
    /// <summary>
    /// Starts as true, and every shown assignment also sets it to true; the caller reads it after
    /// the dialog closes.
    /// </summary>
    public bool ProceedToApp { get; set; } = true;
    public bool IsStartupCheck { get; }

    private Storyboard? _ringSpinStoryboard;
    private Storyboard? _hourglassFlipStoryboard;
    /// <summary>
    /// Created only when an automatic download starts, so the cancel paths use ?. for the case
    /// where no download ever ran.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Set before the download begins, so it can name a file that never arrived; OnRestartNowClick
    /// therefore checks File.Exists again.
    /// </summary>
    private string? _downloadedFilePath;

    public UpdateDialog() : this(false)
    {
    }

    /// <summary>
    /// A startup check always centers on screen. Otherwise the main window becomes the owner only
    /// if it exists and is visible, and the dialog falls back to screen centering when no owner was
    /// found.
    /// </summary>
    public UpdateDialog(bool isStartupCheck)
    {
        IsStartupCheck = isStartupCheck;
        _updateService = new UpdateService();
        InitializeComponent();

        if (isStartupCheck)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            if (Owner == null)
            {
                if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible)
                {
                    Owner = System.Windows.Application.Current.MainWindow;
                }
            }

            if (Owner == null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
    }

    /// <summary>
    /// An async void event handler, so any exception from the check is caught here and turned into
    /// a NoConnection result. ApplyResultUI has no NoConnection case, so that status lands in its
    /// default branch and shows the no-connection view.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Запускаем песочные часы
        StartHourglassAnimation();

        // Проверяем обновления
        try
        {
            _result = await _updateService.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            LogService.LogError(ex);
            _result = new UpdateCheckResult
            {
                Status = UpdateCheckStatus.NoConnection,
                ErrorMessage = ex.Message
            };
        }

        // Автоматически пропускаем UI 'Обновлений нет' при автоматической проверке на старте
        if (IsStartupCheck && _result.Status == UpdateCheckStatus.UpToDate)
        {
            ProceedToApp = true;
            Close();
            return;
        }

        // Отображаем результат
        ApplyResultUI(_result);

        // Автоматически начинаем загрузку, если доступно обновление
        if (_result.Status == UpdateCheckStatus.UpdateAvailable)
        {
            // Runs only after ApplyResultUI has built the update-available view, which this method
            // then hides or keeps depending on the link type.
            await StartAutoDownloadAsync(_result);
        }
    }

    /// <summary>
    /// Element null checks guard against missing named parts. The storyboards are looked up with
    /// TryFindResource, so a missing resource skips the animation instead of throwing. They are
    /// started as controllable, which StopHourglassAnimation needs for Stop(this) to work.
    /// </summary>
    private void StartHourglassAnimation()
    {
        if (IconWifiOff != null)
        {
            IconWifiOff.Visibility = Visibility.Collapsed;
        }

        if (IconStatus != null)
        {
            IconStatus.Visibility = Visibility.Visible;
            IconStatus.Symbol = SymbolRegular.HourglassHalf24;
            IconStatus.Foreground = (Brush)FindResource("Cyber.Brush.Accent.Bright");
        }

        if (RingBorder != null)
        {
            RingBorder.Visibility = Visibility.Visible;
        }

        _ringSpinStoryboard = TryFindResource("RingSpinAnimation") as Storyboard;
        _hourglassFlipStoryboard = TryFindResource("HourglassFlipAnimation") as Storyboard;

        _ringSpinStoryboard?.Begin(this, true);
        _hourglassFlipStoryboard?.Begin(this, true);
    }

    private void StopHourglassAnimation()
    {
        _ringSpinStoryboard?.Stop(this);
        _hourglassFlipStoryboard?.Stop(this);
        
        if (RingBorder != null)
        {
            RingBorder.Visibility = Visibility.Collapsed;
        }
        
        // Resets the flip angle so the icon is not left tilted partway through a flip once the
        // storyboard stops.
        if (HourglassRotateTransform != null)
        {
            HourglassRotateTransform.Angle = 0;
        }
    }

    private void ApplyResultUI(UpdateCheckResult result)
    {
        // Stops the spinner and hides the checking panel before each branch shows its own panel,
        // so the checking and result views never appear together.
        StopHourglassAnimation();
        PanelChecking.Visibility = Visibility.Collapsed;

        switch (result.Status)
        {
            case UpdateCheckStatus.UpdateAvailable:
                IconWifiOff.Visibility = Visibility.Collapsed;
                IconStatus.Visibility = Visibility.Visible;
                IconStatus.Symbol = SymbolRegular.ArrowCircleDown24;
                IconStatus.Foreground = (Brush)FindResource("Cyber.Brush.Accent.Bright");
                
                TxtTitle.Text = "Доступно обновление!";
                TxtSubtitle.Text = "Вышла новая версия GARTALIN Optimizer.";
                TxtNewVersionTag.Text = result.LatestVersionTag;
                TxtChangelog.Text = string.IsNullOrWhiteSpace(result.Changelog) 
                    ? "Улучшена стабильность и оптимизирована производительность." 
                    : result.Changelog;
                
                PanelUpdateAvailable.Visibility = Visibility.Visible;
                ButtonsUpdate.Visibility = Visibility.Visible;
                // The skip label depends on the mode. At startup, skipping still launches the app;
                // from a manual check it only postpones the update.
                BtnSkipUpdate.Content = IsStartupCheck ? "Запустить без обновления" : "Позже";
                break;

            case UpdateCheckStatus.UpToDate:
                IconWifiOff.Visibility = Visibility.Collapsed;
                IconStatus.Visibility = Visibility.Visible;
                IconStatus.Symbol = SymbolRegular.CheckmarkCircle24;
                IconStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xD2, 0x6A));

                TxtTitle.Text = "У вас последняя версия";
                var currentVerStr = $"{UpdateService.CurrentVersion.Major}.{UpdateService.CurrentVersion.Minor}.{UpdateService.CurrentVersion.Build}";
                TxtSubtitle.Text = $"GARTALIN Optimizer {currentVerStr} - установлены все актуальные компоненты.";
                if (TxtUpToDateDesc != null)
                {
                    TxtUpToDateDesc.Text = $"Вы используете актуальную версию GARTALIN Optimizer {currentVerStr}. Все функции и твики в актуальном состоянии.";
                }
                
                PanelUpToDate.Visibility = Visibility.Visible;
                ButtonsCloseOnly.Visibility = Visibility.Visible;
                BtnCloseOnly.Content = IsStartupCheck ? "Запустить GARTALIN Optimizer" : "Отлично";
                break;

            // Handles Error and every other status, including the NoConnection result built in
            // Window_Loaded.
            case UpdateCheckStatus.Error:
            default:
                IconStatus.Visibility = Visibility.Collapsed;
                IconWifiOff.Visibility = Visibility.Visible;

                TxtTitle.Text = "Нет соединения с сервером";
                TxtSubtitle.Text = "Не удалось связаться с сервером обновлений.";
                PanelNoConnection.Visibility = Visibility.Visible;
                ButtonsCloseOnly.Visibility = Visibility.Visible;
                BtnCloseOnly.Content = IsStartupCheck ? "Запустить программу" : "Понятно";
                break;
        }
    }

    /// <summary>
    /// The link counts as a file when DownloadUrl or AssetName ends in .exe or .zip, with any
    /// letter case. Example: DownloadUrl ".../page" with AssetName "Setup.ZIP" downloads
    /// automatically. A blank DownloadUrl rules out the download whatever the asset name is.
    /// </summary>
    private async Task StartAutoDownloadAsync(UpdateCheckResult result)
    {
        // Если это ссылка на exe или zip файл, запускаем автоматическую загрузку
        bool isExeOrZip = !string.IsNullOrWhiteSpace(result.DownloadUrl) && (
            result.DownloadUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            result.DownloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            result.AssetName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            result.AssetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

        // Any other link keeps the manual view, and the skip button is relabeled to launch without
        // updating even when the check was not made at startup.
        if (!isExeOrZip)
        {
            // Для прочих ссылок сразу предлагаем обновиться вручную
            PanelUpdateAvailable.Visibility = Visibility.Visible;
            ButtonsUpdate.Visibility = Visibility.Visible;
            BtnSkipUpdate.Content = "Запустить без обновления";
            return;
        }

        // Прячем Changelog, показываем лоадер
        PanelUpdateAvailable.Visibility = Visibility.Collapsed;
        ButtonsUpdate.Visibility = Visibility.Collapsed;
        ButtonsCloseOnly.Visibility = Visibility.Collapsed;
        
        PanelDownloading.Visibility = Visibility.Visible;
        ButtonsDownloading.Visibility = Visibility.Visible;

        IconWifiOff.Visibility = Visibility.Collapsed;
        IconStatus.Visibility = Visibility.Visible;
        IconStatus.Symbol = SymbolRegular.ArrowCircleDown24;
        IconStatus.Foreground = (Brush)FindResource("Cyber.Brush.Accent.Bright");
        TxtTitle.Text = "Загрузка обновления...";
        TxtSubtitle.Text = "Скачивание GARTALIN Optimizer " + result.LatestVersionTag + "...";
        TxtDownloadStatus.Text = "Загрузка " + (!string.IsNullOrEmpty(result.AssetName) ? result.AssetName : "файлов обновления") + "...";

        // A new token source for each download, so a Cancel from the close, cancel or Escape
        // handlers reaches this transfer.
        _downloadCts = new CancellationTokenSource();
        
        // The target is <temp>/IxtaTia_Update/<AssetName>, or IxtaTia_Update.exe when the asset
        // name is empty.
        string downloadDir = Path.Combine(Path.GetTempPath(), "IxtaTia_Update");
        string fileName = !string.IsNullOrEmpty(result.AssetName) ? result.AssetName : "IxtaTia_Update.exe";
        _downloadedFilePath = Path.Combine(downloadDir, fileName);

        // Progress<T> built on the UI thread posts its callbacks back to that thread, so the
        // handler can set controls directly. Example: bytes 5242880 and total 20971520 show "5.0
        // МБ / 20.0 МБ". When total is zero or negative, only the downloaded amount is shown.
        var progress = new Progress<(long bytes, long total, int percent)>(info =>
        {
            PbDownload.Value = info.percent;
            TxtDownloadPercent.Text = $"{info.percent}%";

            double downloadedMb = (double)info.bytes / (1024 * 1024);
            if (info.total > 0)
            {
                double totalMb = (double)info.total / (1024 * 1024);
                TxtDownloadSize.Text = $"{downloadedMb:F1} МБ / {totalMb:F1} МБ";
            }
            else
            {
                TxtDownloadSize.Text = $"{downloadedMb:F1} МБ";
            }
        });

        bool success = false;
        try
        {
            success = await _updateService.DownloadUpdateAsync(result.DownloadUrl, _downloadedFilePath, progress, _downloadCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from a handler that has already closed the window, so the method
            // returns without touching the UI.
            return;
        }

        // Covers a download that finished or failed without throwing after cancel was requested,
        // so a closed window is not updated.
        if (_downloadCts.IsCancellationRequested) return;

        // Both the reported success and the file on disk are required before the restart view is
        // shown.
        if (success && File.Exists(_downloadedFilePath))
        {
            PanelDownloading.Visibility = Visibility.Collapsed;
            ButtonsDownloading.Visibility = Visibility.Collapsed;
            
            PanelRestartReady.Visibility = Visibility.Visible;
            ButtonsRestartReady.Visibility = Visibility.Visible;

            IconStatus.Symbol = SymbolRegular.CheckmarkCircle24;
            IconStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xD2, 0x6A));
            TxtTitle.Text = "Обновление готово!";
            TxtSubtitle.Text = "Версия " + result.LatestVersionTag + " успешно загружена.";
        }
        else
        {
            // Ошибка
            PanelDownloading.Visibility = Visibility.Collapsed;
            // On failure, the update-available view comes back so the user can still use the
            // manual download button; the skip label set earlier stays as it was.
            ButtonsDownloading.Visibility = Visibility.Collapsed;
            
            PanelUpdateAvailable.Visibility = Visibility.Visible;
            ButtonsUpdate.Visibility = Visibility.Visible;

            TxtTitle.Text = "Доступно обновление";
            TxtSubtitle.Text = "Не удалось автоматически скачать обновление. Вы можете загрузить его вручную.";
        }
    }

    /// <summary>
    /// With the file present, the path goes to ApplyUpdateAndRestart and the window is neither
    /// closed here nor marked. Without the file, the user simply continues into the app.
    /// </summary>
    private void OnRestartNowClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_downloadedFilePath) && File.Exists(_downloadedFilePath))
        {
            UpdateService.ApplyUpdateAndRestart(_downloadedFilePath);
        }
        else
        {
            ProceedToApp = true;
            Close();
        }
    }

    private void OnCancelDownloadClick(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        ProceedToApp = true;
        Close();
    }

    /// <summary>
    /// Hands DownloadUrl to the shell so the system's default handler opens it. The returned
    /// process handle is disposed at once. A launch error is only logged, and the dialog closes
    /// either way.
    /// </summary>
    private void OnDownloadUpdateClick(object sender, RoutedEventArgs e)
    {
        if (_result != null && !string.IsNullOrWhiteSpace(_result.DownloadUrl))
        {
            try
            {
                using (Process.Start(new ProcessStartInfo
                {
                    FileName = _result.DownloadUrl,
                    UseShellExecute = true
                }))
                {
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }
        }
        ProceedToApp = true;
        Close();
    }

    /// <summary>
    /// Closing also cancels a running download, so the transfer does not keep going after the
    /// window is gone.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        ProceedToApp = true;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer down
                // by the time it runs, which the next catch swallows.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // Игнорируем ошибку DragMove, если кнопка мыши уже отпущена
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape behaves like the close button: it cancels any download, lets the app proceed and
        // closes the dialog.
        if (e.Key == Key.Escape)
        {
            _downloadCts?.Cancel();
            ProceedToApp = true;
            Close();
        }
    }
}
