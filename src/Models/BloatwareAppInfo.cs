/*
 * Describes one app package as a bindable list item: its identity and package details, a category
 * with a display label, and the IsInstalled, Icon and IsSelected flags, which raise change
 * notifications. OnPropertyChanged raises the event on the application's dispatcher thread when it
 * is called from another thread, so these setters can be used from background work; the event then
 * arrives asynchronously.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace IxtaTia.Models
{
    /// <summary>
    /// Four grouping values, each mapped to a label by CategoryDisplayName.
    /// </summary>
    public enum BloatwareCategory
    {
        Bloatware, // Мусор / Реклама
        Xbox,      // Службы Xbox
        Standard,  // Стандартное
        System     // Системное
    }

    public class BloatwareAppInfo : INotifyPropertyChanged
    {
        public string Id { get; set; } = string.Empty;              // Например: Solitaire
        public string Name { get; set; } = string.Empty;            // Например: Microsoft Solitaire Collection
        public string PackageNamePattern { get; set; } = string.Empty; // Например: Microsoft.MicrosoftSolitaireCollection
        public string PackageFullName { get; set; } = string.Empty; // Полное имя пакета Appx, если известно (например, Microsoft.MicrosoftSolitaireCollection_4.20.13110.0_x64__8wekyb3d8bbwe)
        public string InstallLocation { get; set; } = string.Empty; // Расположение файлов приложения на диске
        public string Description { get; set; } = string.Empty;
        public BloatwareCategory Category { get; set; }
        public bool IsProtected { get; set; }     // Системные приложения защищены от удаления и регенерации
        public bool IsProvisioned { get; set; }   // Является ли пакет компонентом образа Windows
        public double EstimatedSizeMb { get; set; } = 30.0;  // Расчетный размер директории файлов приложения в МБ

        /// <summary>
        /// Starts true, so a new item counts as installed and StatusText stays empty until the flag
        /// is cleared.
        /// </summary>
        private bool _isInstalled = true;
        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    // StatusText is computed from IsInstalled, so it has to be announced too or
                    // its binding would keep showing the old text.
                    OnPropertyChanged(nameof(IsInstalled));
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        private ImageSource? _icon;
        public ImageSource? Icon
        {
            get => _icon;
            set
            {
                if (_icon != value)
                {
                    _icon = value;
                    OnPropertyChanged(nameof(Icon));
                }
            }
        }

        public SymbolRegular IconSymbol { get; set; } = SymbolRegular.Box24;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public string StatusText => IsInstalled ? string.Empty : "Удалено";

        /// <summary>
        /// Computed from Category, which raises no notification, so changing Category after binding
        /// doesn't refresh this label. Values outside the four named members get the default label.
        /// </summary>
        public string CategoryDisplayName
        {
            get
            {
                switch (Category)
                {
                    case BloatwareCategory.Bloatware: return "Мусор / Реклама";
                    case BloatwareCategory.Xbox: return "Службы Xbox";
                    case BloatwareCategory.Standard: return "Стандартное";
                    case BloatwareCategory.System: return "Системное";
                    default: return "Прочее";
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // Application.Current is null outside a running WPF application; in that case the
            // event is raised directly on the calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // CheckAccess is false on a non-UI thread. BeginInvoke queues the raise instead of
            // blocking, so the setter returns before any listener runs.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }));
                return;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
