/*
 * Holds one network adapter's identity and DNS settings as plain properties with no change
 * notifications, plus two text properties built for display.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace IxtaTia.Models
{
    public class NetworkAdapterItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string TypeString { get; set; } = "Ethernet";
        public List<string> DnsAddresses { get; set; } = new();
        public bool IsDhcp { get; set; } = true;

        public string DisplayName => string.IsNullOrWhiteSpace(Description) ? Name : $"{Name} ({Description})";
        public string CurrentDnsText
        {
            get
            {
                if (IsDhcp)
                {
                    return DnsAddresses.Count > 0 ? $"DHCP ({string.Join(", ", DnsAddresses)})" : "DHCP (Автоматически)";
                }
                return DnsAddresses.Count > 0 ? string.Join(", ", DnsAddresses) : "Не задан";
            }
        }
    }
}
