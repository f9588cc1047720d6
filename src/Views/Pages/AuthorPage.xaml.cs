/*
 * Code-behind for an informational page: on construction it shows the running version. Its buttons
 * open two web addresses through the shell and open an update dialog owned by the hosting window.
 * Two wheel handlers scroll the page's scroll viewer by hand at half the wheel delta. Failures in
 * version lookup and link launching are logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Wpf.Ui.Controls;
using IxtaTia.Services;
using IxtaTia.Views.Dialogs;

namespace IxtaTia.Views.Pages
{
    public partial class AuthorPage : System.Windows.Controls.Page
    {
        public AuthorPage()
        {
            InitializeComponent();
            try
            {
                // Вывод текущей версии приложения
                var version = UpdateService.CurrentVersion;
                TxtVersion.Text = $"Версия: {version.Major}.{version.Minor}.{version.Build}";
            }
            catch(Exception ex) { LogService.LogError(ex); }
        }

        private void OnWebsiteClick(object sender, RoutedEventArgs e)
        {
            try 
            { 
                // UseShellExecute hands the address to the operating system's default handler
                // instead of trying to run it as an executable.
                var psi = new ProcessStartInfo("https://optimizer-site.example") { UseShellExecute = true };
                using (Process.Start(psi)) { }
            }
            catch(Exception ex) { LogService.LogError(ex); }
        }

        private void OnTelegramClick(object sender, RoutedEventArgs e)
        {
            try 
            { 
                var psi = new ProcessStartInfo("https://t.me/example_channel") { UseShellExecute = true };
                using (Process.Start(psi)) { }
            }
            catch(Exception ex) { LogService.LogError(ex); }
        }

        private void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
        {
            var dlg = new IxtaTia.Views.Dialogs.UpdateDialog();
            // Owner ties the modal dialog to the window that hosts this page.
            dlg.Owner = Window.GetWindow(this);
            dlg.ShowDialog();
        }

        private void Page_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (PageScrollViewer != null)
            {
                // A notch of +120 (wheel away from the user) gives 120 / 2.0 = 60, moving the
                // offset up by 60 units.
                PageScrollViewer.ScrollToVerticalOffset(PageScrollViewer.VerticalOffset - e.Delta / 2.0);
                // Marking the event handled keeps the built-in scrolling from moving the view a
                // second time.
                e.Handled = true;
            }
        }

        private void PageScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var scrollViewer = sender as System.Windows.Controls.ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 2.0);
                e.Handled = true;
            }
        }
    }
}
