/*
 * Holds two plain data shapes for tweaks. PendingTweakChange describes a queued toggle change with
 * optional apply and revert callbacks. TweakItemDefinition ties a ToggleSwitch to a name,
 * category, icon, a state query and an apply/revert pair, each returning a Task<TweakResult>.
 */
using IxtaTia.Services;
using Microsoft.Win32;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;

namespace IxtaTia.Views.Pages
{
    public class PendingTweakChange
    {
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public SymbolRegular CategoryIcon { get; set; }
        public string ToggleKey { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public Func<Task<TweakResult>>? ApplyAction { get; set; }
        public Func<Task<TweakResult>>? RevertAction { get; set; }
    }

    internal class TweakItemDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public ToggleSwitch Toggle { get; set; } = null!;
        public SymbolRegular CategoryIcon { get; set; }
        /// <summary>
        /// Derives the id from the toggle's name by dropping a leading "Toggle". For example,
        /// ToggleMouseAcceleration gives MouseAcceleration. With no toggle, or a name without that
        /// prefix, it falls back to Name.
        /// </summary>
        public string Id => Toggle?.Name.StartsWith("Toggle") == true ? Toggle.Name.Substring("Toggle".Length) : Name;
        public Func<bool> QueryState { get; set; } = null!;
        public Func<Task<TweakResult>> ApplyAction { get; set; } = null!;
        public Func<Task<TweakResult>> RevertAction { get; set; } = null!;
    }
}
