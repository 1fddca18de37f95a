using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvivo.Nr600Importer.Tests
{
    /// <summary>
    /// Lays out a .udt or .rdt file in the order that Nr600Importer reads it. Block sizes are in
    /// 4-byte words; the display condition and first extended blocks are left empty.
    /// </summary>
    public class Nr600FileWriter
    {
        /// <summary>
        /// File time of 1980-01-01, the zero of FamosDataEx.TriggerTime.
        /// </summary>
        public const long FileTime1980 = 119600064000000000L;

        public string Identifier = "NR600P.DAT";
        public int Version = 0x1030002;
        public byte ShiftFlag;
        public string Comment = "test";
        public int UnitIdentifier = 0xc2;
        public int FixedUnitCount = 8;
        public int StandardUnit = 1;
        public int? MeasUnitCount;
        public List<Unit> Units = new List<Unit>();
        public bool EndMark;

        public class Unit
        {
            public int Id = 1;
            public int Type = 0x81;
            /// <summary>
            /// In milliseconds (unit code 3).
            /// </summary>
            public ushort SamplingTime = 1;
            /// <summary>
            /// Read first in the CA04 and FV04 blocks.
            /// </summary>
            public int InputType;
            /// <summary>
            /// HA08: current input, single-ended.
            /// </summary>
            public bool Current;
            /// <summary>
            /// C512: the message names; null marks a disabled message.
            /// </summary>
            public string[] Messages = new string[0];
            public List<Channel> Channels = new List<Channel>();
            public long StartTime = FileTime1980;
            public long TriggerTime;
            public int OffsetX;
            /// <summary>
            /// The .udt file format word or the .rdt data type.
            /// </summary>
            public int Format;
            public int? SamplingCount;
            /// <summary>
            /// One array per channel in the data block: float, int or uint for .udt, short for
            /// .rdt. Null leaves the unit out of the data block.
            /// </summary>
            public Array[] Samples;
        }

        public class Channel
        {
            public string Name = "ch";
            /// <summary>
            /// C512: 0 turns the measurement flag off.
            /// </summary>
            public short Range = 1;
            public byte Coupling;
            public byte Option;
            /// <summary>
            /// C512: the display flag, the message index and the variable type.
            /// </summary>
            public bool Display = true;
            public byte Message;
            public byte VariableType;
            /// <summary>
            /// The convert flag; for C512 the stored byte, to which the reader adds 2.
            /// </summary>
            public int Flag;
            /// <summary>
            /// Flag 1: x0, y0, x1, y1. C512: slope and float offset.
            /// </summary>
            public float[] Line = new float[4];
            public string Unit = string.Empty;
            public int Offset;
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, this.ToBytes());
        }

        public byte[] ToBytes()
        {
            var basicInfo = Block(w =>
            {
                w.Write(new byte[64 + 32]);
                w.Write(Fixed(this.Comment, 256));
            });
            var collect = Block(w =>
            {
                w.Write(this.UnitIdentifier);
                w.Write(new byte[8]);
                w.Write(this.FixedUnitCount);
                w.Write(new byte[4 * 8]);
                w.Write(this.StandardUnit);
                w.Write(new byte[4 * 6]);
                w.Write(this.Units.Count);
                foreach (var unit in this.Units)
                {
                    w.Write(unit.Id);
                    w.Write(unit.Type);
                    var section = Block(s => WriteSection(s, unit));
                    w.Write(section.Length / 4);
                    w.Write(section);
                }
            });
            var data = Block(this.WriteData);
            return Block(w =>
            {
                w.Write(Fixed(this.Identifier, 16));
                w.Write(this.Version);
                w.Write(this.ShiftFlag);
                w.Write(new byte[7]);
                foreach (var size in new[] { 64, basicInfo.Length, collect.Length, 0, 0, data.Length, 0, 0, 0 })
                {
                    w.Write(size / 4);
                }
                w.Write(basicInfo);
                w.Write(collect);
                w.Write(data);
            });
        }

        private static void WriteSection(BinaryWriter w, Unit unit)
        {
            w.Write(new byte[8]);
            w.Write(unit.SamplingTime);
            w.Write((ushort)3);
            w.Write(new byte[20]);
            switch (unit.Type)
            {
                case 0x82:
                    w.Write(0);
                    w.Write(new[] { (byte)0, (byte)(unit.Current ? 1 : 0), (byte)0, (byte)0 });
                    break;
                case 0x83:
                    w.Write(0);
                    break;
                case 0x86:
                    w.Write(0);
                    w.Write(unit.Messages.Length);
                    foreach (var message in unit.Messages)
                    {
                        w.Write(0);
                        w.Write(message == null ? 0 : 1);
                        w.Write(Fixed(message ?? string.Empty, 16));
                    }
                    w.Write(new byte[24 * (128 - unit.Messages.Length) + 300]);
                    break;
                case 0x88:
                    // Four channel records follow, each with sensor unit 0.
                    w.Write(unit.InputType);
                    w.Write(new byte[20 + 4 * 32]);
                    break;
                case 0x89:
                    w.Write(new byte[128]);
                    break;
                case 0x8b:
                    w.Write(unit.InputType);
                    w.Write(new byte[12]);
                    break;
                default:
                    w.Write(new byte[8]);
                    break;
            }
            w.Write(unit.Channels.Count);
            foreach (var ch in unit.Channels)
            {
                if (unit.Type == 0x86)
                {
                    w.Write((short)0);
                    w.Write(new[] { (byte)(ch.Range != 0 ? 1 : 0), (byte)(ch.Display ? 1 : 0), ch.Message, (byte)0, (byte)0, (byte)0, ch.VariableType, (byte)0, (byte)0, (byte)0 });
                    continue;
                }
                w.Write(ch.Range);
                w.Write(new byte[16]);
                w.Write(ch.Coupling);
                w.Write(ch.Option);
            }
            foreach (var ch in unit.Channels)
            {
                if (unit.Type == 0x86)
                {
                    w.Write(Fixed(ch.Name, 16));
                    w.Write((byte)ch.Flag);
                    w.Write((byte)0);
                    w.Write((short)ch.Offset);
                    w.Write(ch.Line[0]);
                    w.Write(ch.Line[1]);
                    w.Write(new byte[8]);
                    w.Write(Fixed(ch.Unit, 8));
                    continue;
                }
                w.Write(0);
                w.Write(Fixed(ch.Name, 16));
                w.Write(0);
                w.Write(ch.Flag);
                foreach (var value in ch.Line)
                {
                    w.Write(value);
                }
                w.Write(Fixed(ch.Unit, 8));
                w.Write(new byte[8]);
                w.Write(ch.Offset);
                w.Write(0);
            }
        }

        private void WriteData(BinaryWriter w)
        {
            var measured = this.Units.Where(unit => unit.Samples != null).ToList();
            w.Write(new byte[8]);
            w.Write(this.MeasUnitCount ?? measured.Count);
            measured.ForEach(unit => w.Write(unit.Id));
            var isRdt = this.Identifier == "NR600R.DAT";
            foreach (var unit in measured)
            {
                w.Write(0);
                w.Write(0);
                w.Write(unit.StartTime);
                w.Write(unit.TriggerTime);
                w.Write(unit.OffsetX);
                w.Write(new byte[8]);
                w.Write(unit.Format);
                w.Write(0);
                w.Write(unit.SamplingCount ?? unit.Samples[0].Length);
                w.Write(unit.Samples.Length);
                w.Write(0);
                for (var ch = 0; ch < unit.Samples.Length; ch++)
                {
                    w.Write(ch);
                }
                for (var i = 0; !isRdt && i < unit.Samples[0].Length; i++)
                {
                    foreach (var samples in unit.Samples)
                    {
                        WriteValue(w, samples.GetValue(i));
                    }
                }
            }
            if (!isRdt)
            {
                return;
            }
            if (this.ShiftFlag != 0)
            {
                w.Write((short)0);
            }
            // A record is tagged with its unit's 1-based position. Each step writes the last unit's
            // record first, as the reader stops once the first enabled unit is full.
            var steps = measured.Max(unit => unit.Samples[0].Length);
            for (var i = 0; i < steps; i++)
            {
                for (var position = this.Units.Count; position > 0; position--)
                {
                    var unit = this.Units[position - 1];
                    if (unit.Samples == null || i >= unit.Samples[0].Length) continue;
                    w.Write((byte)position);
                    foreach (var samples in unit.Samples)
                    {
                        WriteValue(w, samples.GetValue(i));
                    }
                }
            }
            if (this.EndMark)
            {
                // The end mark, then the room that was laid out for the declared counts.
                w.Write((byte)0xff);
                w.Write(new byte[measured.Sum(unit => 2 * unit.Samples.Length * Math.Max(0, (unit.SamplingCount ?? 0) - unit.Samples[0].Length))]);
            }
        }

        private static void WriteValue(BinaryWriter w, object value)
        {
            switch (value)
            {
                case short s: w.Write(s); break;
                case int i: w.Write(i); break;
                case uint u: w.Write(u); break;
                default: w.Write((float)value); break;
            }
        }

        private static byte[] Fixed(string text, int length)
        {
            var bytes = Encoding.GetEncoding("shift_jis").GetBytes(text);
            Array.Resize(ref bytes, length);
            return bytes;
        }

        /// <summary>
        /// Writes a block and pads it to whole words.
        /// </summary>
        private static byte[] Block(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                write(w);
                w.Write(new byte[(4 - ms.Length % 4) % 4]);
                return ms.ToArray();
            }
        }
    }
}
