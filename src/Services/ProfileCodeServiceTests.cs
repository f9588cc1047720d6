/*
 * Runs self-checking tests for ProfileCodeService without a test framework. RunAllTests calls each
 * case in turn, and any failing case throws a plain Exception describing the problem, so the first
 * failure stops the run. The cases round-trip whole profiles through Encode and Decode and corrupt
 * a code to trip the checksum. Others feed forbidden and look-alike characters and decode a
 * reformatted code.
 */
using System;
using System.Collections.Generic;

namespace IxtaTia.Services
{
    public static class ProfileCodeServiceTests
    {
        public static void RunAllTests()
        {
            TestEncodeDecodeRoundtrip_AllTrue();
            TestEncodeDecodeRoundtrip_AllFalse();
            TestEncodeDecodeRoundtrip_MixedStates();
            TestCrc8CorruptionDetection();
            TestInvalidCharactersRejected();
            TestSimilarCharAutoCorrection();
            TestPrefixAndFormattingTolerance();
        }

        private static void TestEncodeDecodeRoundtrip_AllTrue()
        {
            // Every id is set, including the two packed into ext4, so this also exercises the 12th
            // character and the mixing into the checksum byte.
            var states = new Dictionary<string, bool>();
            foreach (var id in ProfileCodeService.TweakIds)
            {
                states[id] = true;
            }

            string code = ProfileCodeService.Encode(states);
            var decoded = ProfileCodeService.Decode(code);

            if (!decoded.Success) throw new Exception("TestEncodeDecodeRoundtrip_AllTrue failed: " + decoded.ErrorMessage);
            foreach (var id in ProfileCodeService.TweakIds)
            {
                // A missing key fails the same way as a false value, so Decode must return an
                // entry for every id.
                if (!decoded.Tweaks.TryGetValue(id, out bool val) || !val)
                    throw new Exception($"TestEncodeDecodeRoundtrip_AllTrue failed: tweak '{id}' expected true, got false.");
            }
        }

        private static void TestEncodeDecodeRoundtrip_AllFalse()
        {
            var states = new Dictionary<string, bool>();
            foreach (var id in ProfileCodeService.TweakIds)
            {
                states[id] = false;
            }

            string code = ProfileCodeService.Encode(states);
            var decoded = ProfileCodeService.Decode(code);

            if (!decoded.Success) throw new Exception("TestEncodeDecodeRoundtrip_AllFalse failed: " + decoded.ErrorMessage);
            foreach (var id in ProfileCodeService.TweakIds)
            {
                if (!decoded.Tweaks.TryGetValue(id, out bool val) || val)
                    throw new Exception($"TestEncodeDecodeRoundtrip_AllFalse failed: tweak '{id}' expected false, got true.");
            }
        }

        private static void TestEncodeDecodeRoundtrip_MixedStates()
        {
            var states = new Dictionary<string, bool>();
            for (int i = 0; i < ProfileCodeService.TweakIds.Count; i++)
            {
                // Even indexes on, odd off: alternating bits reveal a shift of one position
                // between Encode and Decode that uniform values would hide. Index 44 is on and 45
                // off, covering both ext4 bits differently.
                states[ProfileCodeService.TweakIds[i]] = (i % 2 == 0);
            }

            string code = ProfileCodeService.Encode(states);
            var decoded = ProfileCodeService.Decode(code);

            if (!decoded.Success) throw new Exception("TestEncodeDecodeRoundtrip_MixedStates failed: " + decoded.ErrorMessage);
            for (int i = 0; i < ProfileCodeService.TweakIds.Count; i++)
            {
                string id = ProfileCodeService.TweakIds[i];
                bool expected = (i % 2 == 0);
                if (!decoded.Tweaks.TryGetValue(id, out bool val) || val != expected)
                    throw new Exception($"TestEncodeDecodeRoundtrip_MixedStates failed for '{id}': expected {expected}, got {val}.");
            }
        }

        private static void TestCrc8CorruptionDetection()
        {
            // All three tweaks are header bits (indexes 0, 6 and 24), so ext4 is 0 and the last
            // character is '2' or 'J', never 'Z'; the replacement below therefore always changes
            // it.
            var states = new Dictionary<string, bool>
            {
                ["MouseAcceleration"] = true,
                ["GameBar"] = true,
                ["ClassicContextMenu"] = true
            };

            string code = ProfileCodeService.Encode(states);

            // Проверяем изменение одного символа
            char originalLast = code[code.Length - 1];
            // 'Z' sets all four ext4 bits, so the recomputed checksum gains 0xF0 while the
            // received high nibble stays as encoded.
            char corruptedLast = originalLast == 'Z' ? 'Y' : 'Z';
            string corruptedCode = code.Substring(0, code.Length - 1) + corruptedLast;

            var decoded = ProfileCodeService.Decode(corruptedCode);
            if (decoded.Success)
                throw new Exception("TestCrc8CorruptionDetection failed: corrupted code was accepted without error.");
            // The checksum is checked before the version, so any other error text means decoding
            // stopped for a different reason.
            if (!decoded.ErrorMessage.Contains("контрольная сумма"))
                throw new Exception("TestCrc8CorruptionDetection failed: expected CRC8 error message, got: " + decoded.ErrorMessage);
        }

        private static void TestInvalidCharactersRejected()
        {
            // The body is 12 characters after normalization, so the length check passes and
            // rejection comes from the fourth character, '0', in the Base32 step.
            string code = "GARTALIN-2340-ABCD-EFGH"; // '0' is invalid character

            var decoded = ProfileCodeService.Decode(code);
            if (decoded.Success)
                throw new Exception("TestInvalidCharactersRejected failed: '0' was accepted.");
        }

        private static void TestSimilarCharAutoCorrection()
        {
            var states = new Dictionary<string, bool>
            {
                ["UltimatePowerPlan"] = true,
                ["CompactMode"] = true
            };
            string code = ProfileCodeService.Encode(states);

            // Если код содержит 'L', заменим 'L' на '1' и 'I', проверим что Decode корректно их распознает.
            // Замена только после префикса: в самом GARTALIN- буква 'L' есть всегда
            string prefix = ProfileCodeService.CodePrefix;
            string body = code.Substring(prefix.Length);
            // If Encode produces no 'L' in the body, the checks are skipped and the test passes;
            // when run, it asserts only Success, not the decoded states.
            if (body.Contains('L'))
            {
                string replacedWith1 = prefix + body.Replace('L', '1');
                var decoded1 = ProfileCodeService.Decode(replacedWith1);
                if (!decoded1.Success) throw new Exception("TestSimilarCharAutoCorrection failed for '1' -> 'L': " + decoded1.ErrorMessage);

                string replacedWithI = prefix + body.Replace('L', 'I');
                var decodedI = ProfileCodeService.Decode(replacedWithI);
                if (!decodedI.Success) throw new Exception("TestSimilarCharAutoCorrection failed for 'I' -> 'L': " + decodedI.ErrorMessage);
            }
        }

        private static void TestPrefixAndFormattingTolerance()
        {
            var states = new Dictionary<string, bool> { ["Uac"] = true };
            string code = ProfileCodeService.Encode(states);

            // В lower case, без дефисов
            string raw = code.ToLowerInvariant().Replace("-", "");
            // Works because Decode upper-cases, removes dashes and then strips the prefix without
            // its dash.
            var decoded = ProfileCodeService.Decode(raw);
            if (!decoded.Success)
                throw new Exception("TestPrefixAndFormattingTolerance failed: " + decoded.ErrorMessage);
        }
    }
}
