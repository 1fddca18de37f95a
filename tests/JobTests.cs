/*
 * Runs each host job against the shared importer. TestHost writes a file with Nr600FileWriter and
 * loads it, and each test checks the enabled channels that come back and the samples read back by
 * channel ID. Expected values are traced from the writer's raw fields, so a change in the
 * importer's scaling, naming or timing makes these tests fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Evvivo.Nr600Importer.Tests.TestHost;

namespace Evvivo.Nr600Importer.Tests
{
    /// <summary>
    /// One test a job, each as the host calls the importer.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void DescribesTheFormat()
        {
            Assert.EndsWith(" NR600", Importer.FormatName);
            Assert.Equal("rdt;udt", Importer.DefinedExtension);
            Assert.Equal(Importer.FormatName + " Log", Importer.FormatComment);
            Assert.Equal(1, Importer.FormatCount);
        }

        [Fact]
        public void LoadsUdt()
        {
            var th08 = Unit(1, 0x81, Ch("Channel1"), new Nr600FileWriter.Channel { Name = "Voltage2", Flag = 1, Line = new[] { 0f, 1f, 2f, 5f }, Unit = "mV" });
            // File time counts 100-ns ticks, so this is 10 s after the 1980 zero and is expected
            // as TriggerTime 10.
            th08.TriggerTime = Nr600FileWriter.FileTime1980 + 10 * 10000000L;
            th08.OffsetX = 5;
            th08.Samples = new Array[] { new[] { 1.5f, 2.5f }, new[] { 3f, 0f } };
            var fv04 = Unit(2, 0x8b, new Nr600FileWriter.Channel { Name = "c", Range = 3, Coupling = 1 });
            fv04.InputType = 1;
            fv04.Samples = new Array[] { new[] { 0.25f, 0.5f } };

            var channels = LoadGood(Udt(th08, fv04));

            Assert.Equal(new[] { "f_TH08(1)_ch1", "f_TH08(1)_V2", "f_FV04(2)_c" }, channels.Select(c => c.ChannelName));
            Assert.Equal(new[] { "[V]", "mV", "V" }, channels.Select(c => c.UnitY));
            Assert.All(channels, c => Assert.Equal("[sec]", c.UnitX));
            // Sampling time 1 at unit code 3 is 0.001 s for both units.
            Assert.All(channels, c => Assert.Equal(0.001, c.DeltaX));
            Assert.Equal(new[] { 10d, 10d, 0d }, channels.Select(c => c.TriggerTime));
            Assert.Equal(5d, channels[0].OffsetX);
            Assert.Equal(new[] { "test", "test", "test,AC" }, channels.Select(c => c.Comment));
            Assert.Equal(new[] { 2d, 1d }, new[] { channels[1].SlopeY, channels[1].OffsetY });
            Assert.Equal(new[] { 1.5f, 2.5f }, Importer.GetSamplingData(1));
            // Voltage2's line (0,1)-(2,5) gives slope 2 and offset 1, so raw 3 and 0 read as 7 and
            // 1.
            Assert.Equal(new[] { 7f, 1f }, Importer.GetSamplingData(2));
            Assert.Equal(new[] { 0.25f, 0.5f }, Importer.GetSamplingData(3));
        }

        [Fact]
        public void LoadsRdt()
        {
            var th08 = Unit(1, 0x81, Ch("a", 10));
            th08.SamplingCount = 6;
            // The expected TH08 values at range 10 fit 0.05·x + 100: 2000 gives 200, -2000 gives 0
            // and 100 gives 105.
            th08.Samples = new Array[] { new short[] { 2000, 0, -2000, 100 } };
            var st04 = Unit(2, 0x83, Ch("b", 7));
            st04.SamplingCount = 6;
            st04.Samples = new Array[] { new short[] { 400, -10, 0, 1 } };
            var file = Rdt(th08, st04);
            // Shift flag 1 puts two bytes before the first record, and the end mark follows the
            // fourth record, so four of the six declared samples are expected.
            file.ShiftFlag = 1;
            file.EndMark = true;

            var channels = LoadGood(file);

            Assert.Equal(new[] { 4, 4 }, channels.Select(c => c.SamplingCount));
            Assert.Equal(new[] { "[ﾟC]", "[μST]" }, channels.Select(c => c.UnitY));
            Assert.Equal(new[] { 200f, 100f, 0f, 105f }, Importer.GetSamplingData(1));
            Assert.Equal(new[] { 40f, -1f, 0f, 0.1f }, Importer.GetSamplingData(2));

            // Records that fill the count end the data with no end mark after them.
            th08.SamplingCount = null;
            Assert.Equal(4, LoadGood(Rdt(th08)).Single().SamplingCount);
            Assert.Equal(new[] { 200f, 100f, 0f, 105f }, Importer.GetSamplingData(1));
        }

        [Fact]
        public void ListsEnabledChannels()
        {
            // Single-ended current input: channels 4 to 7 are off, as is a channel at range 0.
            var ha08 = Unit(1, 0x82, Ch("a"), Ch("b", 0), Ch("c"), Ch("d"), Ch("e"));
            ha08.Current = true;
            ha08.Samples = new Array[] { new[] { 1f }, new[] { 2f }, new[] { 3f } };

            var channels = LoadGood(Udt(ha08));

            Assert.Equal(3, Importer.EnabledFamosDataCount());
            // IDs keep each channel's place in the unit. With b off, a, c and d keep 1, 3 and 4,
            // and d's samples, the third array, come back under ID 4.
            Assert.Equal(new[] { 1, 3, 4 }, channels.Select(c => c.ChannelID));
            Assert.Equal(new[] { 3f }, Importer.GetSamplingData(4));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InterpolatesUnitsSlowerThanTheStandard(bool rdt)
        {
            Func<Func<int, int>, Array> samples = value => rdt
                ? (Array)Enumerable.Range(0, 30).Select(i => (short)value(i)).ToArray()
                : Enumerable.Range(0, 30).Select(i => (float)value(i)).ToArray();
            var standard = Unit(1, 0x81, Ch("a"));
            standard.Samples = new[] { samples(i => i) };
            var slow = Unit(2, 0x81, Ch("b"), Ch("c"));
            slow.SamplingTime = 10;
            // Channel b holds each value for ten samples, while c changes at every sample.
            slow.Samples = new[] { samples(i => i / 10), samples(i => i) };
            var file = rdt ? Rdt(standard, slow) : Udt(standard, slow);

            var channels = LoadGood(file);

            // Only b is expected at the standard unit's 0.001 s step, with a 9points interpolated
            // note that matches the ten-to-one rate; c keeps its own 0.01 s.
            Assert.Equal(new[] { 0.001, 0.001, 0.01 }, channels.Select(c => c.DeltaX));
            Assert.Equal("test", channels[0].Comment);
            Assert.Equal("test,9points interpolated", channels[1].Comment);
        }

        [Fact]
        public void ConvertsSamplingTimeToSeconds()
        {
            // Codes 0 to 6 scale the time value by these factors, so 10 at code 3 gives 0.01 s;
            // code 7 has no entry.
            Assert.Equal(new[] { 1, 1.0E-9, 1.0E-6, 0.001, 1, 60, 3600 }, Enumerable.Range(0, 7).Select(code => Importer.GetDeltaTimeSec(1, code)));
            Assert.Equal(0.01, Importer.GetDeltaTimeSec(10, 3));
            Assert.Throws<KeyNotFoundException>(() => Importer.GetDeltaTimeSec(1, 7));
        }

        [Fact]
        public void RefusesABadFile()
        {
            var file = Udt(Unit(1, 0x81, Ch("a")));
            file.Identifier = "NR500P.DAT";

            // The caption is the importer's full type name, which TestHost joins to the text as
            // caption: text.
            Assert.Equal("Evvivo.Nr600Importer.Nr600Importer: File type identifier is wrong.[NR500P.DAT]", LoadBad(file));
        }
    }
}
