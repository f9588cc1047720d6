/*
 * Models one autostart entry, tagged with which of the five Run-key or Startup-folder locations it
 * belongs to. The string, icon and FileExists setters raise PropertyChanged on every assignment,
 * even when the value is unchanged. IsEnabled raises only on a real change and also refreshes
 * StatusText. LocationType raises nothing.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace IxtaTia.Models
{
    /// <summary>
    /// The three registry values differ by hive and by 64-bit versus 32-bit view; the two folder
    /// values differ by per-user versus all-users scope.
    /// </summary>
    public enum StartupLocationType
    {
        CurrentUserRegistry,      // HKCU\Software\Microsoft\Windows\CurrentVersion\Run
        LocalMachineRegistry,     // HKLM\Software\Microsoft\Windows\CurrentVersion\Run (64bit)
        LocalMachineRegistry32,   // HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run (32bit)
        UserStartupFolder,        // %APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup
        CommonStartupFolder       // %PROGRAMDATA%\Microsoft\Windows\Start Menu\Programs\StartUp
    }

    public class StartupEntry : INotifyPropertyChanged
    {
        private bool _isEnabled = true;
        private string _name = string.Empty;
        private string _command = string.Empty;
        private string _executablePath = string.Empty;
        /// <summary>
        /// Shown until a publisher is assigned.
        /// </summary>
        private string _publisher = "Неизвестно";
        private string _locationDescription = string.Empty;
        private string _keyOrFileName = string.Empty;
        private ImageSource? _icon;
        /// <summary>
        /// Starts true, so an entry counts as pointing at an existing file until this is set to
        /// false.
        /// </summary>
        private bool _fileExists = true;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string Command
        {
            get => _command;
            set { _command = value; OnPropertyChanged(nameof(Command)); }
        }

        public string ExecutablePath
        {
            get => _executablePath;
            set { _executablePath = value; OnPropertyChanged(nameof(ExecutablePath)); }
        }

        public string Publisher
        {
            get => _publisher;
            set { _publisher = value; OnPropertyChanged(nameof(Publisher)); }
        }

        /// <summary>
        /// Plain auto-property, so changing it after binding raises no notification.
        /// </summary>
        public StartupLocationType LocationType { get; set; }

        public string LocationDescription
        {
            get => _locationDescription;
            set { _locationDescription = value; OnPropertyChanged(nameof(LocationDescription)); }
        }

        public string KeyOrFileName
        {
            get => _keyOrFileName;
            set { _keyOrFileName = value; OnPropertyChanged(nameof(KeyOrFileName)); }
        }

        public ImageSource? Icon
        {
            get => _icon;
            set { _icon = value; OnPropertyChanged(nameof(Icon)); }
        }

        public bool FileExists
        {
            get => _fileExists;
            set { _fileExists = value; OnPropertyChanged(nameof(FileExists)); }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                    // StatusText is computed from IsEnabled, so its binding needs this second
                    // notification.
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public string StatusText => IsEnabled ? "Включено" : "Отключено";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
