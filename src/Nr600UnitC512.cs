/*
 * Parses a unit whose channels carry values from named messages instead of scaled input ranges.
 * LoadMeasUnitSpecific collects the names of enabled messages from a 128-slot table. Each
 * channel's LoadChMeasurementSettingData queues that channel's message index and records its value
 * type, and LoadChDisplaySetting dequeues the index to build the channel name. The queue pairs
 * indexes with channels in call order, so each channel's measurement block must be loaded before
 * its display block.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvivo.Nr600Importer
{
    public class Nr600UnitC512 : Nr600Unit
    {
        /// <summary>
        /// Gets an entry only for enabled channels, so its indexes count enabled channels alone.
        /// </summary>
        private readonly List<int> variableType;
        /// <summary>
        /// Holds names of enabled messages only, in file order; a message index read per channel
        /// selects from this list.
        /// </summary>
        private readonly List<string> messageName;
        private readonly Queue<int> messageIndex;

        public Nr600UnitC512(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
            variableType = new List<int>();
            messageName = new List<string>();
            messageIndex = new Queue<int>();
        }

        public bool ChannelEnableFlag { get; private set; }
        private int MeasureMessageCount { get; set; }

        public override void LoadMeasUnitSpecific()
        {
            fs.SkipBytes(4);
            MeasureMessageCount = br.ReadByte();
            fs.SkipBytes(3);

            // Each message slot is 24 bytes: a skipped int, an enabled byte, three skipped bytes
            // and a 16-byte name.
            for (int i = 0; i < MeasureMessageCount; i++)
            {
                fs.SkipInt32(1);

                bool messageEnabled = BitConverter.ToBoolean(br.ReadBytes(1), 0);
                fs.SkipBytes(3);
                if (messageEnabled)
                {
                    messageName.Add(br.ReadBytes(16).GetEncodedString().TrimEnd('\0'));
                }
                else
                {
                    fs.SkipBytes(16);
                }
            }

            // Skips the remaining slots of the 128-slot table, 24 bytes each, e.g. 5 messages
            // leave 123 slots to skip.
            fs.SkipInt32(128 - MeasureMessageCount);
            fs.SkipBytes(20 * (128 - MeasureMessageCount));

            fs.SkipBytes(4);
            fs.SkipBytes(16);
            fs.SkipBytes(48);
            fs.SkipInt32(24);
            fs.SkipBytes(8);
            fs.SkipBytes(16);
            fs.SkipBytes(48);
            fs.SkipInt32(16);
        }

        public override string ConvertUnitYString(int inputRange, int ch)
        {
            return string.Empty;
        }

        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            throw new NotSupportedException();
        }

        public override void LoadChMeasurementSettingData()
        {
            fs.SkipBytes(2);
            bool measEnabled = Convert.ToBoolean(br.ReadByte());
           bool displayEnabled = Convert.ToBoolean(br.ReadByte());
            // A channel counts only when both flags are set. InputRange becomes 1 or 0 so the base
            // IsEnableData reports the same result.
            if (measEnabled & displayEnabled)
            {
                ChannelEnableFlag = true;
                InputRange = 1;
            }
            else
            {
                ChannelEnableFlag = false;
                InputRange = 0;
            }

            // The index is queued for every channel, enabled or not, because
            // GenerateChannelDisplayName dequeues one per channel.
            messageIndex.Enqueue(br.ReadByte());
            fs.SkipBytes(3);

            if (ChannelEnableFlag)
            {
                variableType.Add(br.ReadByte());
            }
            else
            {
                fs.SkipBytes(1);
            }
            fs.SkipBytes(3);

            CouplingValue = string.Empty;
        }

        public override void LoadChDisplaySetting()
        {
            ChannelName = GenerateChannelDisplayName();
            // Adds 2 to the stored byte, so byte 1 becomes flag 3, the only value for which a
            // float offset replaces the 16-bit one.
            ConvertFlagValue = br.ReadByte() + 2;
            fs.SkipBytes(1);

            OffsetY = br.ReadInt16();
            SlopeY = br.ReadSingle();

            if (ConvertFlagValue == 3)
            {
                OffsetY = br.ReadSingle();
            }
            else
            {
                fs.SkipBytes(4);
            }
            fs.SkipBytes(8);
            UnitBytes = br.ReadBytes(8);
        }

        /// <summary>
        /// Reads the four bytes as a signed int, an unsigned int or a float, by the channel's
        /// variable type. Integers above 2^24 lose precision in the float result.
        /// </summary>
        public override float ConvertPcSamplingData(byte[] data, int ch)
        {
            switch (variableType[ch])
            {
                case 0:
                    return BitConverter.ToInt32(data, 0);
                case 1:
                    return BitConverter.ToUInt32(data, 0);
                default:
                    return BitConverter.ToSingle(data, 0);
            }
        }

        public override string GenerateChannelDisplayName()
        {
            string label = br.ReadBytes(16).GetEncodedString().TrimEnd('\0');
            label = label.Replace("Channel", "ch").Replace("Voltage", "V").Replace("Current", "I");
            string unitNum = $"{UnitNumber}";
            string measUnitName = MeasUnitNames[UnitType].Replace("NR-", string.Empty);
            // Each call dequeues one index, so a second call for the same channel would pair every
            // later channel with the following message index.
            string channelName = $"{measUnitName}({unitNum})_{messageName[messageIndex.Dequeue()]}_{label}";
            return (Path.GetFileNameWithoutExtension(FilePath).CutLeftString(16) + "_" + channelName).CutByteString(256);
        }

        public override void SetInterpolatedDataEnabled(double standardSamplingRate)
        {
            // Message data is never interpolated, whatever the rates.
            InterpolatedDataEnabled = false;
        }
    }
}
