/*
 * Represents one DNS choice in a list. It holds fixed provider and server addresses plus the ping
 * result and the active, fastest and testing flags, which change at run time and notify bindings.
 * A blank PrimaryDns marks the automatic (DHCP) entry. The active flag drives the apply button's
 * text and enabled state, and the ping value picks the badge color.
 */
using System.ComponentModel;
using Wpf.Ui.Controls;

namespace IxtaTia.Models
{
    public class DnsPresetItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string PrimaryDns { get; set; } = string.Empty;
        public string SecondaryDns { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public SymbolRegular IconSymbol { get; set; } = SymbolRegular.Globe24;

        private bool _isActive;
        private bool _isFastest;
        private bool _isTesting;
        /// <summary>
        /// -1 means not measured yet; PingBadgeColor returns its first color for any negative
        /// value.
        /// </summary>
        private long _pingMs = -1;
        private string _pingText = "Не проверен";

        /// <summary>
        /// Whitespace counts as blank, so a preset whose PrimaryDns is " " is treated as DHCP.
        /// </summary>
        public bool IsDhcp => string.IsNullOrWhiteSpace(PrimaryDns);

        public string DnsServersText
        {
            get
            {
                if (IsDhcp) return "Автоматический режим (DHCP)";
                return $"{PrimaryDns} / {SecondaryDns}";
            }
        }

        public long PingMs
        {
            get => _pingMs;
            set
            {
                if (_pingMs != value)
                {
                    _pingMs = value;
                    // PingBadgeColor is computed from the stored ping, so it is announced together
                    // with it.
                    OnPropertyChanged(nameof(PingMs));
                    OnPropertyChanged(nameof(PingBadgeColor));
                }
            }
        }

        /// <summary>
        /// Independent of PingMs: setting one leaves the other unchanged.
        /// </summary>
        public string PingText
        {
            get => _pingText;
            set
            {
                if (_pingText != value)
                {
                    _pingText = value;
                    OnPropertyChanged(nameof(PingText));
                }
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    // ApplyButtonText and CanApply both derive from IsActive, so one change
                    // refreshes all three bindings.
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(ApplyButtonText));
                    OnPropertyChanged(nameof(CanApply));
                }
            }
        }

        public string ApplyButtonText => IsActive ? "Применено" : "Применить";
        public bool CanApply => !IsActive;

        public bool IsFastest
        {
            get => _isFastest;
            set
            {
                if (_isFastest != value)
                {
                    _isFastest = value;
                    OnPropertyChanged(nameof(IsFastest));
                }
            }
        }

        public bool IsTesting
        {
            get => _isTesting;
            set
            {
                if (_isTesting != value)
                {
                    _isTesting = value;
                    OnPropertyChanged(nameof(IsTesting));
                }
            }
        }

        public string PingBadgeColor
        {
            get
            {
                if (_pingMs < 0) return "#404555";
                // Both bounds are inclusive: 25 ms gives green, 26 to 60 ms gives yellow, and 61
                // ms or more gives red.
                if (_pingMs <= 25) return "#00D26A"; // Зеленый
                if (_pingMs <= 60) return "#FFAA00"; // Желтый
                return "#FF4444"; // Красный
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
        {
            // Raised on whichever thread runs the setter, with no dispatcher hop.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
