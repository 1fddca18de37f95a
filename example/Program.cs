// Stands in for the host program that loads the importer: it makes the same calls a host makes
// and prints what it gets back.
using System;

namespace Evvivo.Nr600Importer.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var importer = Nr600Importer.Instance();
            Console.WriteLine($"{importer.FormatName} [{importer.DefinedExtension}] {importer.FormatComment}, {importer.FormatCount} format");
            foreach (var path in args)
            {
                var loaded = importer.LoadData(path);
                Console.WriteLine($"{path}: {(loaded ? "loaded" : "load failed")}");
                if (!loaded) continue;
                Console.WriteLine($"{importer.EnabledFamosDataCount()} enabled channels");
                foreach (var ch in importer.GetEnabledFamosData())
                {
                    Console.WriteLine($"  {ch.ChannelID} {ch.ChannelName} UnitX={ch.UnitX} UnitY={ch.UnitY} DeltaX={ch.DeltaX} SlopeY={ch.SlopeY} OffsetY={ch.OffsetY} OffsetX={ch.OffsetX} TriggerTime={ch.TriggerTime} SamplingCount={ch.SamplingCount} Comment={ch.Comment}");
                    Console.WriteLine("    " + string.Join(" ", importer.GetSamplingData(ch.ChannelID)));
                }
            }
        }
    }
}
