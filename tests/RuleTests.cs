/*
 * Checks the rules that the load jobs rest on. These cover how raw samples scale by unit type,
 * range, coupling and option, and which channels the display and message settings drop. They also
 * cover which spoiled values are refused and with what reason, and the two string helpers. Each
 * test builds a file with TestHost and the writer, loads it into the shared importer and reads
 * channels back by ID.
 */
using System;
using System.Linq;
using Xunit;
using static Evvivo.Nr600Importer.Tests.TestHost;
using Channel = Evvivo.Nr600Importer.Tests.Nr600FileWriter.Channel;

namespace Evvivo.Nr600Importer.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: conversions by unit type, display settings, refusals and
    /// the text helpers.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ConvertsRdtSamplesByUnitTypeAndRange()
        {
            // At range 5 HA08 scales by 0.1, so 120 reads as 12 mV, with no coupling text.
            var ha08 = Unit(1, 0x82, Ch("a", 5));
            ha08.Samples = new Array[] { new short[] { 120 } };
            // CA04 sensor input with option 2: displacement scale and unit row, coupling "C".
            var ca04 = Unit(2, 0x88, new Channel { Name = "b", Range = 3, Coupling = 1, Option = 2 });
            ca04.Samples = new Array[] { new short[] { 1000 } };
            // HV04: channels 0 to 3 need option 0 and channel 4 option 1.
            var hv04 = Unit(3, 0x89, new Channel { Name = "c", Coupling = 2 }, new Channel { Name = "x", Option = 1 }, Ch("y", 0), Ch("z", 0), new Channel { Name = "d", Range = 4, Option = 1 });
            hv04.Samples = new Array[] { new short[] { 2000 }, new short[] { 2000 } };
            var ca04Voltage = Unit(4, 0x88, Ch("e", 7));
            ca04Voltage.InputType = 1;
            ca04Voltage.Samples = new Array[] { new short[] { 1000 } };

            var channels = LoadGood(Rdt(ha08, ca04, hv04, ca04Voltage));

            Assert.Equal(new[] { "f_HA08(1)_a", "f_CA04(2)_b", "f_HV04(3)_c", "f_HV04(3)_d", "f_CA04(4)_e" }, channels.Select(c => c.ChannelName));
            Assert.Equal(new[] { "mV", "[mm]", "V", "V", "[mV]" }, channels.Select(c => c.UnitY));
            Assert.Equal(new[] { "test", "test,C", "test,DC-RMS", "test,DC", "test,DC" }, channels.Select(c => c.Comment));
            // The expected scales are CA04 displacement 1000 to 5, HV04 c 2000 to 100, HV04 d 2000
            // to 10, and CA04 voltage at range 7 1000 to 0.5.
            Assert.Equal(new[] { 12f, 5f, 100f, 10f, 0.5f }, channels.Select(c => Importer.GetSamplingData(c.ChannelID)[0]));
        }

        [Fact]
        public void DecodesFv04PulseCountAndVoltage()
        {
            var pulse = Unit(1, 0x8b, new Channel { Name = "p", Coupling = 3 }, Ch("n", 2));
            pulse.Samples = new Array[] { new short[] { -32500, -30000, -16016, -32768 }, new short[] { 1000, -32500, 0, 0 } };
            var voltage = Unit(2, 0x8b, Ch("v", 3), Ch("w", 1));
            voltage.InputType = 1;
            voltage.Samples = new Array[] { new short[] { 1000, -1000, 0, 0 }, new short[] { 1000, 0, 0, 0 } };

            var channels = LoadGood(Rdt(pulse, voltage));

            Assert.Equal(new[] { "Hz", "count", "V", "V" }, channels.Select(c => c.UnitY));
            Assert.Equal("test,AC-Fall", channels[0].Comment);
            Assert.Equal(new[] { 0f, 25f, 10f, 16116f }, Importer.GetSamplingData(1));
            // The count channel reads raw + 32500: 1000 gives 33500, -32500 gives 0 and 0 gives
            // 32500.
            Assert.Equal(new[] { 33500f, 0f, 32500f, 32500f }, Importer.GetSamplingData(2));
            // Voltage input scales by 0.001 at range 3 and by 0.005 at range 1, so w's 1000 reads
            // as 5.
            Assert.Equal(new[] { 1f, -1f, 0f, 0f }, Importer.GetSamplingData(3));
            Assert.Equal(5f, Importer.GetSamplingData(4)[0]);
        }

        [Fact]
        public void ReadsC512IntUintAndFloatWithMessageNamesOnUdt()
        {
            var c512 = Unit(1, 0x86,
                new Channel { Name = "i", Message = 0, VariableType = 0 },
                new Channel { Name = "u", Message = 1, VariableType = 1 },
                new Channel { Name = "f", Message = 1, VariableType = 2, Flag = 1, Line = new[] { 2f, 0.5f }, Unit = "rpm" },
                new Channel { Name = "off", Display = false });
            // The null message is disabled and skipped, so message index 1 on u and f names msgB
            // rather than the null entry.
            c512.Messages = new[] { "msgA", null, "msgB" };
            c512.SamplingTime = 10;
            c512.Samples = new Array[] { new[] { -5 }, new[] { 4000000000u }, new[] { 1.5f } };
            var file = Udt(Unit(2, 0x81), c512);
            file.StandardUnit = 2;

            var channels = LoadGood(file);

            // Channel off has Display false and is not listed; each listed name puts the message
            // name between the unit and the channel.
            Assert.Equal(new[] { "f_C512(1)_msgA_i", "f_C512(1)_msgB_u", "f_C512(1)_msgB_f" }, channels.Select(c => c.ChannelName));
            Assert.Equal(new[] { "", "", "rpm" }, channels.Select(c => c.UnitY));
            Assert.Equal(0.01, channels[0].DeltaX);
            Assert.Equal(new[] { -5f }, Importer.GetSamplingData(1));
            Assert.Equal(new[] { 4000000000f }, Importer.GetSamplingData(2));
            // Flag 1 with slope 2 and offset 0.5 turns 1.5 into 1.5·2 + 0.5 = 3.5; the writer
            // stores the flag as the byte that the reader raises by 2.
            Assert.Equal(new[] { 3.5f }, Importer.GetSamplingData(3));
        }

        [Fact]
        public void AppliesDisplaySettings()
        {
            var th08 = Unit(1, 0x81,
                new Channel { Name = "zero", Flag = 0, Offset = 3, Unit = "kPa" },
                new Channel { Name = "two", Flag = 2, Offset = -1, Unit = "kPa" },
                new Channel { Name = "flat", Flag = 1, Line = new[] { 1f, 0f, 1f, 9f }, Unit = "kPa" });
            th08.Samples = new Array[] { new[] { 1f }, new[] { 1f }, new[] { 1f } };

            var channels = LoadGood(Udt(th08));

            // Flag 0 keeps the [V] unit, while flags 1 and 2 take the channel's own unit.
            Assert.Equal(new[] { "[V]", "kPa", "kPa" }, channels.Select(c => c.UnitY));
            // Flag 0 adds offset 3 to give 4, flag 2 adds -1 to give 0, and flag 1 with x0 equal
            // to x1 keeps the raw 1.
            Assert.Equal(new[] { 4f, 0f, 1f }, channels.Select(c => Importer.GetSamplingData(c.ChannelID)[0]));
        }

        [Fact]
        public void RefusesEachBadValueWithItsReason()
        {
            var cases = new (Func<Nr600FileWriter> file, Action<Nr600FileWriter> spoil, string reason)[]
            {
                (Good, f => f.Version = 0x1030003, "Loaded file version: 0x01030003\nSupported version: 0x01030002 or less"),
                (GoodRdt, f => f.Version = 0x1030102, "Loaded file version: 0x01030102\nSupported version: 0x01030101 or less"),
                (Good, f => f.UnitIdentifier = 0xc3, "Unit identifier is wrong."),
                (Good, f => f.FixedUnitCount = 7, "Fixed unit count is wrong."),
                (Good, f => f.Units[0].Type = 0x8a, "Unit type 0x8a is not supported."),
                (Good, f => f.MeasUnitCount = 2, "Number of valid units do not match."),
                (Good, f => f.Units[0].Format = 1, "The data type identifier is WORD"),
                (GoodRdt, f => f.Units[0].OffsetX = -1, "Offset value is negative"),
                (Good, f => f.Units[0].SamplingCount = 3, "Sampling data count is wrong."),
                (Good, f => f.Units[0] = Unit(1, 0x83, Ch("a", 11)), "Invalid input range value."),
                (Good, f => f.Units[0] = Unit(1, 0x8b, new Channel { Name = "a", Coupling = 4 }), "Invalid coupling value."),
                (GoodRdt, f => { f.Units[0].Type = 0x86; f.Units[0].Messages = new[] { "m" }; }, "Reading of unit NR-C512 is not supported with file identifier [NR600R.DAT]"),
            };
            foreach (var (file, spoil, reason) in cases)
            {
                // A fresh file for each case keeps one spoiled value from carrying into the next
                // case.
                var bad = file();
                spoil(bad);
                // EndsWith skips the caption and any text that comes before the reason.
                Assert.EndsWith(reason, LoadBad(bad));
            }
        }

        /// <summary>
        /// The character あ takes two Shift-JIS bytes, so a three-byte cut of abあ would split it,
        /// and ab is expected.
        /// </summary>
        [Fact]
        public void CutsTextAtADoubleByteBoundaryAndJoinsIt()
        {
            // Mono's Shift-JIS decoder turns a lone lead byte into "・\0", so a cut inside a
            // double-byte character is left out here; see the README.
            Assert.Equal("ab", "abあ".CutByteString(3));
            Assert.Equal("abc", "abc".CutByteString(4));
            // The comma goes in only when both parts are non-empty.
            Assert.Equal("a,b", "a".JoinString("b"));
            Assert.Equal("a", "a".JoinString(""));
            Assert.Equal("b", "".JoinString("b"));
        }

        /// <summary>
        /// Builds a one-channel TH08 .udt file with two float samples, which loads with no message.
        /// </summary>
        private static Nr600FileWriter Good()
        {
            var th08 = Unit(1, 0x81, Ch("a"));
            th08.Samples = new Array[] { new[] { 1f, 2f } };
            return Udt(th08);
        }

        private static Nr600FileWriter GoodRdt()
        {
            var th08 = Unit(1, 0x81, Ch("a"));
            th08.Samples = new Array[] { new short[] { 1, 2 } };
            return Rdt(th08);
        }
    }
}
