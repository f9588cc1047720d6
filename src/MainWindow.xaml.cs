/*
 * Hosts the navigation shell and keeps the app running in the system tray. The constructor and
 * Loaded handler read App.StartMinimizedToTray to start either hidden or maximized. Minimizing
 * hides the window to the tray, and closing is turned into minimizing while the timer resolution
 * service is active, unless ExitApplication has set _isExplicitExit first. A tunnelling
 * mouse-wheel handler scrolls the ScrollViewer under the pointer inside the navigation content
 * area, using the parent and child tree walks at the end of the file.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Wpf.Ui.Controls;
using IxtaTia.Views.Pages;
using IxtaTia.Services;

namespace IxtaTia
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Created with the window; Initialize is called in OnLoaded, and Dispose on explicit exit
        /// or on a real close.
        /// </summary>
        private readonly TrayService _trayService = new TrayService();
        /// <summary>
        /// Set only by ExitApplication, so OnClosing can tell a tray-menu exit from the close
        /// button.
        /// </summary>
        private bool _isExplicitExit = false;

        public MainWindow()
        {
            InitializeComponent();

            if (App.StartMinimizedToTray)
            {
                // App calls Show() right after construction, which makes the window visible again,
                // so OnLoaded hides it a second time.
                this.WindowState = WindowState.Minimized;
                this.Visibility = Visibility.Hidden;
                this.ShowInTaskbar = false;
            }
            else
            {
                // Subscribed before OnLoaded, so this handler runs first and the window is
                // maximized before the home page is navigated to.
                this.Loaded += (s, e) =>
                {
                    this.WindowState = WindowState.Maximized;
                };
            }
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Устанавливаем страницу по умолчанию (Главная)
            RootNavigation.Navigate(typeof(HomePage));
            
            // Инициализируем иконку в системном трее
            _trayService.Initialize(this);

            if (App.StartMinimizedToTray)
            {
                this.Hide();
                this.ShowInTaskbar = false;
                _trayService.ShowBalloonTip("GARTALIN Optimizer", "Приложение запущено в трее. Таймер 0.5 ms активен.");
            }
        }

        public void RestoreFromTray()
        {
            // Reverses the Hide and ShowInTaskbar=false done on minimize or on a cancelled close.
            this.Show();
            this.ShowInTaskbar = true;
            this.WindowState = WindowState.Maximized;
            
            // Вывод окна поверх всех окон (обход фокуса)
            this.Activate();
            // Turning Topmost on and off lifts the window above the others without leaving it
            // pinned on top.
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }

        public void ExitApplication()
        {
            // Set before Shutdown so that OnClosing, if raised for this window during shutdown,
            // takes the disposing branch instead of cancelling.
            _isExplicitExit = true;
            _trayService.Dispose();
            Application.Current.Shutdown();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Minimizing by any route, including OnClosing setting Minimized, hides the window so
            // only the tray icon remains.
            if (this.WindowState == WindowState.Minimized)
            {
                this.Hide();
                this.ShowInTaskbar = false;
                _trayService.ShowBalloonTip("GARTALIN Optimizer", "Приложение свёрнуто в системный трей и продолжает работать в фоне.");
            }
            else if (this.WindowState == WindowState.Normal || this.WindowState == WindowState.Maximized)
            {
                this.ShowInTaskbar = true;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The close is cancelled only while TimerResolutionService reports IsActive. Otherwise
            // the tray icon is disposed and, under ShutdownMode OnMainWindowClose, the close ends
            // the app.
            if (!_isExplicitExit && TimerResolutionService.Instance.IsActive)
            {
                // Отменяем фактическое закрытие окна
                e.Cancel = true;
                
                // Сворачиваем в трей вместо закрытия
                this.WindowState = WindowState.Minimized;
                this.Hide();
                this.ShowInTaskbar = false;

                _trayService.ShowBalloonTip("GARTALIN Optimizer", "Приложение свёрнуто в трей для поддержания таймера 0.5 ms. Для полного выхода используйте меню в трее.");
            }
            else
            {
                _trayService.Dispose();
                base.OnClosing(e);
            }
        }

        private void MainWindow_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Runs in the tunnelling phase, before the control under the pointer handles the
            // wheel. Sources that are not DependencyObjects are left to default handling.
            var originalSource = e.OriginalSource as System.Windows.DependencyObject;
            if (originalSource == null) return;

            // Ограничиваем перехват прокрутки новой логикой только для контент-области окна
            if (!IsDescendantOf(originalSource, typeof(Wpf.Ui.Controls.NavigationViewContentPresenter)))
                return;

            // If the source is not inside a Page, this falls back to the first Page found
            // depth-first under RootNavigation.
            var currentPage = FindVisualParent<System.Windows.Controls.Page>(originalSource) ?? FindVisualChild<System.Windows.Controls.Page>(RootNavigation);

            // 1. Обработка открытого OverlayPanel на AppsPage
            if (currentPage is AppsPage appsPage && appsPage.ProgressOverlay?.Visibility == System.Windows.Visibility.Visible)
            {
                var parentScrollViewer = FindVisualParent<System.Windows.Controls.ScrollViewer>(originalSource);
                if (parentScrollViewer != null && parentScrollViewer == appsPage.OverlayLogScrollViewer)
                {
                    // Скролл попал внутрь лога — прокручиваем только его
                    parentScrollViewer.ScrollToVerticalOffset(parentScrollViewer.VerticalOffset - (e.Delta / 2.0));
                }
                // The event is marked handled even outside the log, so the page behind the open
                // overlay does not scroll.
                e.Handled = true;
                return;
            }

            // 2. Поиск родительского ScrollViewer для обычных страниц (Apps, Home, Settings и т.д.)
            var scrollViewer = FindVisualParent<System.Windows.Controls.ScrollViewer>(originalSource);
            
            if (scrollViewer == null)
            {
                // 3. Для TweaksPage вызываем специальный метод внутри страницы
                if (currentPage is TweaksPage tweaksPage)
                {
                    // The page decides which of its ScrollViewers should take the wheel for this
                    // source.
                    scrollViewer = tweaksPage.GetActiveScrollViewer(originalSource);
                }
                else if (currentPage != null)
                {
                    // Для остальных страниц ищем любой ScrollViewer внутри страницы
                    scrollViewer = FindVisualChild<System.Windows.Controls.ScrollViewer>(currentPage);
                }
            }

            // The offset moves by half the delta: a delta of 120 moves it by 60, and a positive
            // delta lowers the offset, which scrolls up. If no ScrollViewer is found, the event
            // stays unhandled.
            if (scrollViewer != null)
            {
                // Плавный скролл (половина дельты колеса)
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 2.0));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves one step up the tree. VisualTreeHelper.GetParent accepts only Visual or Visual3D,
        /// so content elements such as Run use their logical Parent instead; any other type returns
        /// null and ends the callers' loops.
        /// </summary>
        private static System.Windows.DependencyObject? GetParentSafe(System.Windows.DependencyObject? child)
        {
            if (child == null) return null;

            if (child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                return System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            else if (child is System.Windows.FrameworkContentElement frameworkContentElement)
            {
                return frameworkContentElement.Parent;
            }

            return null;
        }

        /// <summary>
        /// Tests the element itself first, then each ancestor, and returns true at the first
        /// instance of parentType.
        /// </summary>
        private static bool IsDescendantOf(System.Windows.DependencyObject? element, Type parentType)
        {
            while (element != null)
            {
                if (parentType.IsInstanceOfType(element))
                {
                    return true;
                }
                element = GetParentSafe(element);
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest match, starting with child itself, or null once the walk passes the
        /// top of the tree.
        /// </summary>
        private static T? FindVisualParent<T>(System.Windows.DependencyObject? child) where T : System.Windows.DependencyObject
        {
            while (child != null)
            {
                if (child is T parent)
                {
                    return parent;
                }
                child = GetParentSafe(child);
            }
            return null;
        }

        /// <summary>
        /// Searches the visual tree depth-first in pre-order and returns the first match. Parent
        /// itself is not tested, and a null parent gives null.
        /// </summary>
        private static T? FindVisualChild<T>(System.Windows.DependencyObject? parent) where T : System.Windows.DependencyObject
        {
            if (parent == null) return null;
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }
                var found = FindVisualChild<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
