/*
 * Builds the two sample files, one .udt and one .rdt, from fixed writer settings. It checks that
 * the bytes kept under samples/ equal what the writer makes now, so a change to the writer's
 * layout fails here until the files are written again. Setting WRITE_SAMPLES=1 saves each file
 * before the comparison.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;
using static Evvivo.Nr600Importer.Tests.TestHost;

namespace Evvivo.Nr600Importer.Tests
{
    /// <summary>
    /// The files in samples/, made by the writer: WRITE_SAMPLES=1 writes them anew.
    /// </summary>
    public class SampleFiles
    {
        public static Nr600FileWriter Udt()
        {
            var th08 = Unit(1, 0x81, Ch("Channel1"), new Nr600FileWriter.Channel { Name = "Voltage2", Flag = 1, Line = new[] { 0f, 0f, 1f, 2f }, Unit = "mV" });
            // This is 1234567890 seconds after the 1980 zero, counted in 100-ns file-time ticks.
            th08.TriggerTime = Nr600FileWriter.FileTime1980 + 1234567890L * 10000000L;
            th08.Samples = new Array[] { new[] { 0.5f, 1.25f, 2f, 2.75f }, new[] { 10f, 20f, 30f, 40f } };
            var fv04 = Unit(2, 0x8b, new Nr600FileWriter.Channel { Name = "Voltage1", Range = 3, Coupling = 1 });
            fv04.InputType = 1;
            fv04.Samples = new Array[] { new[] { -1.5f, -0.5f, 0.5f, 1.5f } };
            var file = TestHost.Udt(th08, fv04);
            file.Comment = "sample run";
            return file;
        }

        public static Nr600FileWriter Rdt()
        {
            var th08 = Unit(1, 0x81, Ch("Temp1", 10), Ch("Temp2", 10));
            // Both units declare eight samples but carry five; the end mark and the padding after
            // it cover the rest.
            th08.SamplingCount = 8;
            th08.Samples = new Array[] { new short[] { 400, 420, 440, 460, 480 }, new short[] { -200, -100, 0, 100, 200 } };
            var hv04 = Unit(2, 0x89, new Nr600FileWriter.Channel { Name = "Voltage1", Range = 2, Coupling = 2 });
            hv04.SamplingCount = 8;
            hv04.Samples = new Array[] { new short[] { 5000, 2500, 0, -2500, -5000 } };
            var file = TestHost.Rdt(th08, hv04);
            file.Comment = "sample run";
            file.EndMark = true;
            return file;
        }

        [Fact]
        public void SamplesStayInStepWithTheWriter()
        {
            foreach (var sample in new[] { Udt(), Rdt() })
            {
                // The samples folder sits beside the folder that holds this source file.
                var path = Path.Combine(Path.GetDirectoryName(SourceDirectory()), "samples", sample.Identifier == "NR600R.DAT" ? "sample.rdt" : "sample.udt");
                // With WRITE_SAMPLES=1 the comparison reads back the bytes just written.
                if (Environment.GetEnvironmentVariable("WRITE_SAMPLES") == "1") sample.Save(path);
                Assert.Equal(sample.ToBytes(), File.ReadAllBytes(path));
            }
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path when the call is built.
        /// </summary>
        private static string SourceDirectory([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(path);
        }
    }
}
