/*
 * Checks ProfileCodeService: its built-in self-checks, refusal of a code with one changed bit
 * through the checksum, and the message for a blank code.
 */
using IxtaTia.Services;
using Xunit;

namespace IxtaTia.Tests
{
    public class ProfileCodeTests
    {
        // Ключ запуска --test: встроенные проверки кода профиля проходят целиком
        [Fact]
        public void BuiltInProfileCodeChecksPass()
        {
            ProfileCodeServiceTests.RunAllTests();
        }

        [Fact]
        public void TypoInLastCharacterBitsOfLastTweaksIsRefused()
        {
            // The alphabet has 32 characters, so each carries 5 bits; XOR with 0x04 flips one bit
            // and keeps the index in 0..31, giving another valid character.
            const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            string code = ProfileCodeService.Encode(new Dictionary<string, bool> { ["NetbiosOptions"] = true });
            // Младшие 4 бита последнего символа — состояния последних твиков; меняем бит NetbiosOptions
            char typo = alphabet[alphabet.IndexOf(code[^1]) ^ 0x04];

            var result = ProfileCodeService.Decode(code[..^1] + typo);

            // The unchanged code decodes with NetbiosOptions true, so the failure comes from the
            // flipped bit alone.
            Assert.True(ProfileCodeService.Decode(code).Tweaks["NetbiosOptions"]);
            Assert.False(result.Success);
            Assert.Contains("контрольная сумма", result.ErrorMessage);
        }

        [Fact]
        public void EmptyCodeIsRefusedWithMessage()
        {
            // Whitespace-only input counts as empty.
            var result = ProfileCodeService.Decode("  ");

            Assert.False(result.Success);
            Assert.Equal("Код конфигурации пуст.", result.ErrorMessage);
        }
    }
}
