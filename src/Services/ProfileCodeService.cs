/*
 * Packs the on/off states of the tweaks in TweakIds into a short text code and unpacks them again,
 * tolerating common typos. Encode puts a 4-bit schema version and the first 44 states into a
 * 6-byte header and takes a CRC-8 of it. It mixes the remaining states into that checksum byte and
 * writes the seven bytes plus those states as 12 characters of a custom Base32 alphabet. Decode
 * normalizes the input, reverses the Base32 step, recomputes the checksum, checks the version and
 * rebuilds the states in TweakIds order. Both directions depend on that order and on the shared
 * bit layout, so changing either makes existing codes decode differently.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxtaTia.Services
{
    public static class ProfileCodeService
    {
        // Префикс кода
        public const string CodePrefix = "GARTALIN-";
        
        // Текущая версия схемы кода
        public const byte CurrentSchemaVersion = 1;

        // Base32 алфавит: 23456789ABCDEFGHJKLMNPQRSTUVWXYZ (32 символа)
        private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        // Список твиков GARTALIN-Optimizer в точном порядке для упаковки в битовую маску (48 бит)
        public static readonly IReadOnlyList<string> TweakIds = new[]
        {
            "MouseAcceleration", "DriverUpdate", "Notifications", "WindowsCopilot", "WindowsAI", "StoreAutoUpdate",
            "GameBar", "DeliveryOptimization", "EdgeBackground", "OneDrive", "Win32PrioritySeparation", "SvcHostSplitThreshold",
            "NtfsLastAccess", "SecurityCenterNotifications", "Uac", "BitLockerEncryption", "MenuShowDelay", "BingSearch",
            "StartAds", "Widgets", "StickyKeys", "PhotoViewer", "ExplorerRecommendations", "TakeOwnership",
            "ClassicContextMenu", "FileExtensions", "HiddenFiles", "LaunchToThisPc", "CompactMode", "UltimatePowerPlan",
            "Hibernation", "PowerThrottling", "UsbSelectiveSuspend", "TelemetryPrivacy", "DiagTrackPrivacy", "AdvertisingIdPrivacy",
            "TailoredExperiences", "InputTelemetryPrivacy", "FeedbackPrivacy", "ScheduledTasksTelemetry", "CloudSearch",
            "WindowsErrorReporting", "MaintenanceWakeUp", "RemoteAssistance", "WindowedGamesOptimization", "NetbiosOptions"
        };

        // Словарь для быстрого декодирования (0..31)
        private static readonly Dictionary<char, int> CharMap = new Dictionary<char, int>(Base32Alphabet.Length + 4);

        /// <summary>
        /// Maps each alphabet character to its position, 0 to 31, so decoding is a dictionary
        /// lookup; the 5-bit value is the position, not the character code.
        /// </summary>
        static ProfileCodeService()
        {
            for (int i = 0; i < Base32Alphabet.Length; i++)
            {
                CharMap[Base32Alphabet[i]] = i;
            }
            // Авто-коррекция похожих символов
            CharMap['1'] = CharMap['L'];
            // '1' and 'I' both take L's index, 18, so they decode exactly as 'L' would; Encode
            // never emits them because the alphabet lacks them.
            CharMap['I'] = CharMap['L'];
        }

        /// <summary>
        /// Кодирует состояния твиков в код конфигурации GARTALIN-XXXX-XXXX-XXXX (12 символов).
        /// </summary>
        public static string Encode(IReadOnlyDictionary<string, bool> tweakStates, byte schemaVersion = CurrentSchemaVersion)
        {
            // 6 байт: 4 бита версии + 44 бита состояний
            byte[] header = new byte[6];
            // Only the low 4 bits of schemaVersion are kept, in the top nibble of byte 0: version
            // 1 gives 0x10, and version 17 would also be stored as 1.
            header[0] = (byte)((schemaVersion & 0x0F) << 4);

            // Заполняем биты 4..47 твиками (первые 44 твика)
            int headerTweakCount = Math.Min(TweakIds.Count, 44);
            // Missing keys count as false, and keys not in TweakIds are ignored. Bits are filled
            // MSB-first: i = 4 gives bitPos 8, byte 1, mask 0x80; i = 43 gives bitPos 47, byte 5,
            // mask 0x01.
            for (int i = 0; i < headerTweakCount; i++)
            {
                string id = TweakIds[i];
                bool isEnabled = tweakStates.TryGetValue(id, out bool val) && val;
                
                if (isEnabled)
                {
                    // i = 0 соответствует биту 4 (0x08)
                    int bitPos = 4 + i;
                    int byteIdx = bitPos / 8;
                    int shift = 7 - (bitPos % 8);
                    header[byteIdx] |= (byte)(1 << shift);
                }
            }

            // Computed over the header alone, before ext4 exists; Decode recomputes it the same
            // way from the header bytes it rebuilds.
            byte crc = ComputeCrc8(header);

            // Биты ext4 (4 оставшихся состояния для твиков 44..47)
            byte ext4 = 0;
            // Indexes 44 to 47 fill the low nibble of ext4, from 0x08 down to 0x01. TweakIds has
            // 46 entries, so only 0x08 and 0x04 can be set.
            for (int i = 44; i < Math.Min(TweakIds.Count, 48); i++)
            {
                string id = TweakIds[i];
                bool isEnabled = tweakStates.TryGetValue(id, out bool val) && val;
                if (isEnabled)
                {
                    int shift = 3 - (i - 44);
                    ext4 |= (byte)(1 << shift);
                }
            }

            // Полный пакет из 7 байт для Base32-кодирования
            byte[] packet = new byte[7];
            Array.Copy(header, 0, packet, 0, 6);
            // Биты ext4 подмешиваются в старшие биты CRC: опечатка в последнем символе тоже видна, а коды без этих твиков не меняются
            packet[6] = (byte)(crc ^ (ext4 << 4));

            // 56 bits fill 11 characters with one bit left over, so ext4 is passed separately to
            // complete the 12th character; it therefore appears both raw there and XORed into byte
            // 6.
            string encodedStr = Base32Encode60(packet, ext4);

            return CodePrefix + encodedStr.Substring(0, 4) + "-" + encodedStr.Substring(4, 4) + "-" + encodedStr.Substring(8, 4);
        }

        /// <summary>
        /// Декодирует код конфигурации GARTALIN-XXXX-XXXX-XXXX и возвращает словарь состояний твиков.
        /// </summary>
        public static ProfileDecodeResult Decode(string code)
        {
            var result = new ProfileDecodeResult();

            if (string.IsNullOrWhiteSpace(code))
            {
                result.ErrorMessage = "Код конфигурации пуст.";
                return result;
            }

            // Очистка, нормализация и коррекция регистра
            string normalized = code.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");

            // Удаляем префикс GARTALIN, если он есть
            if (normalized.StartsWith("GARTALIN"))
            {
                normalized = normalized.Substring("GARTALIN".Length);
            }

            // Длина данных без префикса - ровно 12 символов
            if (normalized.Length != 12)
            {
                result.ErrorMessage = "Неверная длина кода конфигурации. Ожидается 12 символов.";
                return result;
            }

            // Декодируем Base32
            byte[] packet;
            byte ext4;
            try
            {
                var decoded = Base32Decode60(normalized);
                packet = decoded.packet;
                ext4 = decoded.ext4;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Недопустимый символ в коде: " + ex.Message;
                return result;
            }

            byte[] header = new byte[6];
            Array.Copy(packet, 0, header, 0, 6);
            byte receivedCrc = packet[6];

            // Проверяем CRC-8 (вместе с битами ext4)
            byte calculatedCrc = (byte)(ComputeCrc8(header) ^ (ext4 << 4));
            // Byte 6 ends with the top bit of the 12th character, and ext4 is that character's low
            // nibble. Any change to the last character alters either the expected high nibble or
            // the received low bit, so it always fails here.
            if (calculatedCrc != receivedCrc)
            {
                result.ErrorMessage = "Неверный или поврежденный код конфигурации (контрольная сумма не совпадает).";
                return result;
            }

            // Проверяем версию схемы
            byte version = (byte)((header[0] >> 4) & 0x0F);
            // Runs after the checksum test, so a damaged code reports a checksum error rather than
            // a version error.
            if (version != CurrentSchemaVersion)
            {
                result.ErrorMessage = $"Неподдерживаемая версия схемы: v{version} (поддерживается v{CurrentSchemaVersion}).";
                return result;
            }

            result.SchemaVersion = version;

            // Декодируем 44 состояния твиков из 48 бит header
            int headerTweakCount = Math.Min(TweakIds.Count, 44);
            // Writes an entry for every tweak, so disabled tweaks appear as false rather than
            // being absent.
            for (int i = 0; i < headerTweakCount; i++)
            {
                int bitPos = 4 + i;
                int byteIdx = bitPos / 8;
                int shift = 7 - (bitPos % 8);
                bool isEnabled = ((header[byteIdx] >> shift) & 1) == 1;
                result.Tweaks[TweakIds[i]] = isEnabled;
            }

            // Декодируем 4 состояния твиков из ext4
            for (int i = 44; i < Math.Min(TweakIds.Count, 48); i++)
            {
                // Bit 3 maps to tweak 44 and bit 2 to tweak 45; bits 1 and 0 are not read because
                // TweakIds ends at index 45.
                int shift = 3 - (i - 44);
                bool isEnabled = ((ext4 >> shift) & 1) == 1;
                result.Tweaks[TweakIds[i]] = isEnabled;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Логика контрольной суммы CRC-8/ATM: Polynomial 0x07, Init 0x00, RefIn false, RefOut false, XorOut 0x00.
        /// </summary>
        public static byte ComputeCrc8(ReadOnlySpan<byte> data)
        {
            // Each byte is XORed into the register, then eight left shifts apply the polynomial
            // whenever the bit shifted out was set; empty input returns 0.
            byte crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x80) != 0)
                    {
                        crc = (byte)((crc << 1) ^ 0x07);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// Кодирует 7 байт (56 бит) + 4 бита (ext4) в 12 символов.
        /// </summary>
        private static string Base32Encode60(byte[] data7, byte ext4Bits)
        {
            // buffer receives all 56 bits but only its low bits are read: bitsBuffer peaks at 12
            // right after a byte is added.
            StringBuilder sb = new StringBuilder(12);
            int buffer = 0;
            int bitsBuffer = 0;

            // Накапливаем все 7 байт (56 бит) в буфере
            foreach (byte b in data7)
            {
                buffer = (buffer << 8) | b;
                bitsBuffer += 8;

                // One character per complete 5-bit group, oldest bits first; after seven bytes
                // there are 11 characters and bitsBuffer is 1.
                while (bitsBuffer >= 5)
                {
                    bitsBuffer -= 5;
                    int v = (buffer >> bitsBuffer) & 0x1F;
                    sb.Append(Base32Alphabet[v]);
                }
            }

            // Смешиваем остаток и 4 ext4 бита для финального 12-го символа
            int finalIdx = ((buffer & 0x01) << 4) | (ext4Bits & 0x0F);
            // The leftover bit, the lowest of byte 6, becomes the top bit of the index; leftover 1
            // with ext4 0b1000 gives 16 + 8 = 24.
            sb.Append(Base32Alphabet[finalIdx & 0x1F]);

            return sb.ToString();
        }

        /// <summary>
        /// Декодирует 12 символов Base32 в 7 байт и 4 бита ext4.
        /// </summary>
        private static (byte[] packet, byte ext4) Base32Decode60(string str)
        {
            byte[] result7 = new byte[7];
            int buffer = 0;
            int bitsBuffer = 0;
            int byteIndex = 0;

            // With 12 characters, bytes are cut after characters 2, 4, 5, 7, 8, 10 and 12, leaving
            // 4 pending bits, which are the 12th character's low nibble and become ext4.
            foreach (char orig in str)
            {
                if (orig == '0' || orig == 'O')
                {
                    throw new FormatException("Символы '0' и 'O' исключены из алфавита конфигураций во избежание опечаток.");
                }

                // Lookup is case-sensitive; Decode upper-cases the string first.
                if (!CharMap.TryGetValue(orig, out int val))
                {
                    throw new FormatException($"Символ '{orig}' не входит в допустимый алфавит Base32.");
                }

                buffer = (buffer << 5) | val;
                bitsBuffer += 5;

                // At most 12 bits are pending after a character, so one byte per character
                // suffices; byteIndex < 7 keeps extra bits from writing past the array.
                if (bitsBuffer >= 8 && byteIndex < 7)
                {
                    bitsBuffer -= 8;
                    result7[byteIndex++] = (byte)((buffer >> bitsBuffer) & 0xFF);
                }
            }

            if (byteIndex < 7)
            {
                throw new FormatException("Недостаточно данных в коде конфигурации.");
            }

            byte ext4 = (byte)(buffer & 0x0F);
            return (result7, ext4);
        }
    }
}
