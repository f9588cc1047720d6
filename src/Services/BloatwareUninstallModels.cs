/*
 * Data shapes for an uninstall run: a progress step (position, total, current app name, status,
 * optional detail, error flag) and a final summary of processed, succeeded and failed counts with
 * collected log lines. All string properties except DetailLog start empty rather than null.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace IxtaTia.Services
{
    public class BloatwareProgressUpdate
    {
        public int CurrentIndex { get; set; }
        public int TotalCount { get; set; }
        public string CurrentAppName { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
        public string? DetailLog { get; set; }
        public bool IsError { get; set; }
    }

    public class BloatwareUninstallResult
    {
        public int TotalProcessed { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public List<string> LogEntries { get; set; } = new();
    }
}
