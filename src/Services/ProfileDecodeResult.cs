/*
 * Outcome of decoding a configuration code: a success flag or error text, the schema version byte,
 * and on/off flags keyed by tweak name.
 */
using System.Collections.Generic;

namespace IxtaTia.Services
{
    /// <summary>
    /// Результат декодирования кода конфигурации GARTALIN-XXXX-XXXX-XXXX.
    /// </summary>
    public class ProfileDecodeResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public byte SchemaVersion { get; set; }
        public Dictionary<string, bool> Tweaks { get; set; } = new();
    }
}
