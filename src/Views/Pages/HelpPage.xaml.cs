/*
 * Code-behind for a help page that offers two actions and slower wheel scrolling. One button asks
 * the tweaks service to create a system restore point and shows the outcome in a dialog. Another
 * button opens the chat invitation address through the shell and logs any failure. Both wheel
 * handlers scroll half the usual distance and mark the event handled.
 */
using IxtaTia.Services;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace IxtaTia.Views.Pages
{
    public partial class HelpPage : Page
    {
        private readonly TweaksService _tweaksService = new();

        public HelpPage()
        {
            InitializeComponent();
        }

        private async void OnCreateRestorePointClick(object sender, RoutedEventArgs e)
        {
            // The sender stays disabled for the whole operation so a second click cannot start
            // another restore point while the first is running; the finally block re-enables it
            // even when the service or dialog throws.
            if (sender is FrameworkElement button)
                button.IsEnabled = false;

            try
            {
                var result = await _tweaksService.CreateRestorePointAsync();
                var dialog = new global::Wpf.Ui.Controls.MessageBox
                {
                    Title = result.Success ? "Точка восстановления" : "Ошибка",
                    Content = result.Message,
                    CloseButtonText = "OK"
                };
                await dialog.ShowDialogAsync();
            }
            finally
            {
                if (sender is FrameworkElement button2)
                    button2.IsEnabled = true;
            }
        }

        private void OpenTelegramChat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo("https://t.me/+ExampleChatInvite")
                {
                    UseShellExecute = true
                };
                // UseShellExecute passes the address to the shell's default handler. The returned
                // Process, which can be null with shell execution, is disposed at once because the
                // page does not track it.
                using (Process.Start(psi))
                {
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }
        }

        // Обработчик прокрутки колесиком мыши для решения проблемы "тормозов"
        private void Page_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (PageScrollViewer != null)
            {
                // Delta is 120 per wheel notch, so one notch moves the view 60 units. A positive
                // delta (wheel turned away from the user) lowers the offset and scrolls up.
                PageScrollViewer.ScrollToVerticalOffset(PageScrollViewer.VerticalOffset - (e.Delta / 2.0));
                e.Handled = true;
            }
        }

        private void PageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 2.0));
                e.Handled = true;
            }
        }
    }
}
