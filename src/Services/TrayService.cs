/*
 * Shows a notification-area icon whose menu and double-click restore the main window or exit the
 * app. Initialize must run first: until then, and again after Dispose, ShowBalloonTip does
 * nothing. Dispose hides the icon and releases it.
 */
using System;

namespace IxtaTia.Services
{
    /// <summary>
    /// Иконка в системном трее: меню "Открыть"/"Выход", двойной щелчок разворачивает окно.
    /// </summary>
    public sealed class TrayService : IDisposable
    {
        private System.Windows.Forms.NotifyIcon? _notifyIcon;

        public void Initialize(MainWindow window)
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Открыть", null, (_, _) => window.RestoreFromTray());
            menu.Items.Add("Выход", null, (_, _) => window.ExitApplication());

            // The icon is taken from the running executable. Visible = true shows it at once.
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                Text = "GARTALIN Optimizer",
                ContextMenuStrip = menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (_, _) => window.RestoreFromTray();
        }

        public void ShowBalloonTip(string title, string text)
        {
            // The 3000 ms value is the timeout for the informational balloon.
            _notifyIcon?.ShowBalloonTip(3000, title, text, System.Windows.Forms.ToolTipIcon.Info);
        }

        public void Dispose()
        {
            if (_notifyIcon == null) return;
            // The icon is hidden before it is disposed. Setting the field to null makes repeated
            // Dispose calls and later balloon calls do nothing.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
    }
}
