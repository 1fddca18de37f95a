using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The importer is one shared instance, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvivo.Nr600Importer.Tests
{
    /// <summary>
    /// Does the host's part: writes a file, loads it through Nr600Importer.Instance() and closes
    /// any message box that the load shows (under Xvfb), keeping its text.
    /// </summary>
    public static class TestHost
    {
        public static Nr600Importer Importer => Nr600Importer.Instance();

        public static Nr600FileWriter Udt(params Nr600FileWriter.Unit[] units)
        {
            return new Nr600FileWriter { Units = units.ToList() };
        }

        public static Nr600FileWriter Rdt(params Nr600FileWriter.Unit[] units)
        {
            return new Nr600FileWriter { Identifier = "NR600R.DAT", Version = 0x1030101, Units = units.ToList() };
        }

        public static Nr600FileWriter.Unit Unit(int id, int type, params Nr600FileWriter.Channel[] channels)
        {
            return new Nr600FileWriter.Unit { Id = id, Type = type, Channels = channels.ToList() };
        }

        public static Nr600FileWriter.Channel Ch(string name, short range = 1)
        {
            return new Nr600FileWriter.Channel { Name = name, Range = range };
        }

        /// <summary>
        /// Loads the file as "f.udt" or "f.rdt" by its identifier and returns the message boxes
        /// shown, as "caption: text".
        /// </summary>
        public static List<string> Load(Nr600FileWriter file, out bool loaded)
        {
            var path = Path.Combine(Path.GetTempPath(), file.Identifier == "NR600R.DAT" ? "f.rdt" : "f.udt");
            file.Save(path);
            return WatchMessageBoxes(() => Importer.LoadData(path), out loaded);
        }

        /// <summary>
        /// Loads a file that must load, with no message box.
        /// </summary>
        public static FamosDataEx[] LoadGood(Nr600FileWriter file)
        {
            Assert.Empty(Load(file, out var loaded));
            Assert.True(loaded);
            return Importer.GetEnabledFamosData();
        }

        /// <summary>
        /// Loads a file that must fail, and returns the one message box's text.
        /// </summary>
        public static string LoadBad(Nr600FileWriter file)
        {
            var shown = Load(file, out var loaded);
            Assert.False(loaded);
            return Assert.Single(shown);
        }

        private static List<string> WatchMessageBoxes(Func<bool> action, out bool result)
        {
            var shown = new List<string>();
            var done = false;
            var watcher = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(20);
                    var box = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                    if (box == null || !box.IsHandleCreated || !box.Visible) continue;
                    var text = box.GetType().GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    shown.Add(box.Text + ": " + text);
                    box.Invoke((Action)box.Close);
                    while (Application.OpenForms.Count > 0) Thread.Sleep(5);
                }
            });
            watcher.Start();
            try
            {
                result = action();
            }
            finally
            {
                Volatile.Write(ref done, true);
                watcher.Join();
            }
            return shown;
        }
    }
}
