/*
 * Starts the application: it reads command-line switches into two static flags, may raise the
 * system timer resolution to 0.5 ms, applies the dark accent theme, starts the RAM auto-cleaner,
 * and then opens the main window by one of two routes. With a tray switch the main window is
 * created at once and an update check runs in the background. Otherwise a modal update dialog
 * decides whether the main window opens or the app shuts down. The flags must be set before
 * MainWindow is constructed, because its constructor and Loaded handler read them, and on exit
 * both services are disposed.
 */
using System;
using System.IO;
using System.Windows;
using IxtaTia.Services;
using IxtaTia.Views.Dialogs;
using Wpf.Ui.Appearance;

namespace IxtaTia
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only in OnStartup; MainWindow reads it to start hidden with a tray balloon instead
        /// of maximized.
        /// </summary>
        public static bool StartMinimizedToTray { get; private set; }
        public static bool AutoSetTimer05 { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Обработка консольного теста для изолированной проверки логики Profile Code
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // GetCommandLineArgs also returns the executable path as its first entry, which is
                // not a switch. Environment.Exit ends the process at once, so nothing below runs
                // in test mode.
                if (arg.Equals("--test", StringComparison.OrdinalIgnoreCase))
                {
                    Services.ProfileCodeServiceTests.RunAllTests();
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_result.txt"), "OK: ALL PROFILE CODE TESTS PASSED");
                    Environment.Exit(0);
                }
            }

            if (e.Args != null)
            {
                foreach (var arg in e.Args)
                {
                    // Any of four spellings, compared case-insensitively, turns on tray start;
                    // other arguments are ignored.
                    if (arg.Equals("--tray", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("-tray", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("-minimized", StringComparison.OrdinalIgnoreCase))
                    {
                        StartMinimizedToTray = true;
                    }

                    if (arg.Equals("--timer05", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("-timer05", StringComparison.OrdinalIgnoreCase))
                    {
                        AutoSetTimer05 = true;
                    }

                    // Поддержка консольного теста ProfileCodeService
                    if (arg.Equals("--test", StringComparison.OrdinalIgnoreCase))
                    {
                        Services.ProfileCodeServiceTests.RunAllTests();
                        File.WriteAllText("test_result.txt", "OK: ALL PROFILE CODE TESTS PASSED");
                        Environment.Exit(0);
                    }
                }
            }

            // Авто-запуск 0.5 мс при запуске если активен или если запущен с флагом
            if (AutoSetTimer05 || TimerResolutionService.IsAutoTimerEnabled())
            {
                // A failure here is only logged, so startup goes on without the raised resolution.
                try
                {
                    TimerResolutionService.Instance.SetResolution(0.5, makePermanent: true);
                }
                catch (Exception ex)
                {
                    LogService.LogError(ex);
                }
            }

            // Задаем акцентный цвет для WPF-UI (красный GARTALIN)
            ApplicationAccentColorManager.Apply(
                System.Windows.Media.Color.FromRgb(225, 29, 72), 
                Wpf.Ui.Appearance.ApplicationTheme.Dark, 
                false 
            );

            // Запуск сервиса очистки ОЗУ
            try
            {
                // Logged and skipped, so a failing cleaner does not stop the window from opening.
                RamAutoCleanerService.Instance.Initialize();
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }

            // Настройка управления жизненным циклом как OnExplicitShutdown, 
            // чтобы закрытие диалога обновления не завершало приложение.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Each branch switches ShutdownMode to OnMainWindowClose only after MainWindow is
            // assigned, so from then on closing the main window ends the app.
            if (StartMinimizedToTray)
            {
                var mainWindow = new MainWindow();
                MainWindow = mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();

                // Фоновая проверка наличия обновлений для всплывающего диалога поверх трея
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // This runs on a thread-pool thread, so the dialog is built through
                        // Dispatcher.InvokeAsync on the UI thread. It is shown modeless so the
                        // tray start is not blocked, and any error is only logged.
                        var updateService = new UpdateService();
                        var result = await updateService.CheckForUpdatesAsync();
                        if (result.Status == UpdateCheckStatus.UpdateAvailable)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                var dialog = new UpdateDialog(isStartupCheck: false);
                                dialog.Show();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError(ex);
                    }
                });
            }
            else
            {
                var dialog = new UpdateDialog(isStartupCheck: true);
                dialog.ShowDialog(); // Модальное ожидание ответа

                if (dialog.ProceedToApp)
                {
                    // Создаем и открываем главное окно
                    var mainWindow = new MainWindow();
                    MainWindow = mainWindow;
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                }
                else
                {
                    // Needed because under OnExplicitShutdown closing the dialog alone does not
                    // end the process.
                    Shutdown();
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Each service is disposed in its own try block, so a failure in the first still
                // lets the second be disposed and base.OnExit run.
                TimerResolutionService.Instance.Dispose();
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }

            try
            {
                RamAutoCleanerService.Instance.Dispose();
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }

            base.OnExit(e);
        }
    }
}
