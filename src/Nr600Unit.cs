/*
 * Provides the shared parsing and conversion core for one measurement unit read from a binary
 * record stream. CreateInstance picks a subclass from a unit type code. LoadMeasUnitSpecific,
 * LoadChMeasurementSettingData and LoadChDisplaySetting each consume a fixed stretch of the stream
 * through the shared fs and br. Per-channel samples are kept in SamplingDatas, while
 * CurrentDataIndex and SamplingDataCount track how many are filled. SamplingDataToMeasData later
 * scales them, using GetExistedSamplingDatas to drop unfilled slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvivo.Nr600Importer
{
    public abstract class Nr600Unit
    {
        /// <summary>
        /// Methods interleave skips through fs with reads through br, so both must sit over one
        /// stream and share its position.
        /// </summary>
        protected readonly FileStream fs;
        protected readonly BinaryReader br;
        /// <summary>
        /// Holds the same seven type codes as CreateInstance. GenerateChannelDisplayName indexes it
        /// by UnitType, so a code missing here throws KeyNotFoundException there.
        /// </summary>
        protected readonly Dictionary<int, string> MeasUnitNames;

        protected Nr600Unit(FileStream fs, BinaryReader br, int unitType)
        {
            this.fs = fs;
            this.br = br;
            this.UnitType = unitType;
            MeasUnitNames = new Dictionary<int, string>{
                {0x81,"NR-TH08"},
                {0x82,"NR-HA08"},
                {0x83,"NR-ST04"},
                {0x86,"NR-C512"},
                {0x88,"NR-CA04"},
                {0x89,"NR-HV04"},
                {0x8B,"NR-FV04"}
            };
        }

        public bool UnitEnabled { get; private set; }
        public int MeasUnitNumber { get; set; }
        public int SectionSize { get; set; }
        public double TriggerTime { get; set; }
        public int OffsetX { get; set; }
        public int DataType { get; set; }
        public int SamplingDataCount { get; set; }
        public int ChannelCount { get; set; }
        public int CurrentDataIndex { get; private set; }
        public string FilePath { get; set; }
        public int UnitType { get; }
        public int UnitNumber { get; private set; }
        public int OptionValue { get; protected set; }
        public string CouplingValue { get; protected set; }
        public double SamplingRate { get; set; }
        public bool InterpolatedDataEnabled { get; protected set; }
        public short InputRange { get; protected set; }
        public string ChannelName { get; protected set; }
        public List<int> ChannelIndexes { get; set; } = new List<int>();
        public int ConvertFlagValue { get; protected set; }
        public byte[] UnitBytes { get; protected set; }
        public double OffsetY { get; protected set; }
        public double SlopeY { get; protected set; }
        public List<float[]> SamplingDatas { get; set; } = new List<float[]>();

        public abstract void LoadMeasUnitSpecific();
        public abstract string ConvertUnitYString(int inputRange, int ch);
        public abstract float[] SamplingDataToMeasData(short inputRange, int ch);

        /// <summary>
        /// Builds one instance of each of the seven unit classes over the same fs, br and unitType,
        /// and returns the one keyed by unitType; the others are dropped.
        /// </summary>
        public static Nr600Unit CreateInstance(FileStream fs, BinaryReader br, int unitType)
        {
            Dictionary<int, Nr600Unit> factories = new Dictionary<int, Nr600Unit>{
                {0x81,new Nr600UnitTh08(fs,br,unitType)},
                {0x82,new Nr600UnitHa08(fs,br,unitType)},
                {0x83,new Nr600UnitSt04(fs,br,unitType)},
                {0x86,new Nr600UnitC512(fs,br,unitType)},
                {0x88,new Nr600UnitCa04(fs,br,unitType)},
                {0x89,new Nr600UnitHv04(fs,br,unitType)},
                {0x8B,new Nr600UnitFv04(fs,br,unitType)}
            };

            if (!factories.ContainsKey(unitType))
            {
                // Formats the code in lowercase hex, e.g. 132 gives the message "Unit type 0x84 is
                // not supported."
                string unknownType = "0x" + Convert.ToString(unitType, 16);
                throw new Exception($"Unit type {unknownType} is not supported.");
            }

            return factories[unitType];
        }

        /// <summary>
        /// Reads the first four bytes of data as a float in machine byte order. The base ignores
        /// ch, while a subclass may use it to choose the value type.
        /// </summary>
        public virtual float ConvertPcSamplingData(byte[] data, int ch)
        {
            return BitConverter.ToSingle(data, 0);
        }

        public virtual string GetCouplingValue(int couplingValue)
        {
            return string.Empty;
        }

        /// <summary>
        /// A zero input range marks a channel with no data; any other value counts as enabled here.
        /// </summary>
        public virtual bool IsEnableData(int inputRange, int ch)
        {
            return inputRange != 0;
        }

        /// <summary>
        /// Consumes 20 bytes: a 16-bit input range, 16 skipped bytes, one coupling byte decoded by
        /// the virtual GetCouplingValue, and one option byte.
        /// </summary>
        public virtual void LoadChMeasurementSettingData()
        {
            InputRange = br.ReadInt16();
            fs.SkipBytes(16);
            CouplingValue = LoadCoupling();
            LoadOption();
        }

        /// <summary>
        /// Reads a display block: a skipped int, the 16-byte name, a skipped int, the conversion
        /// flag, four value slots, 8 unit bytes, two skipped ints, an offset slot and a final
        /// skipped int.
        /// </summary>
        public virtual void LoadChDisplaySetting()
        {
            fs.SkipInt32(1);
            ChannelName = GenerateChannelDisplayName();
            fs.SkipInt32(1);
            ConvertFlagValue = br.ReadInt32();
            // Flag 1 means the four floats are two points (x0, y0) and (x1, y1) of a linear scale
            // y = SlopeY·x + OffsetY.
            if (ConvertFlagValue == 1)
            {
                float x0 = br.ReadSingle();
                float y0 = br.ReadSingle();
                float x1 = br.ReadSingle();
                float y1 = br.ReadSingle();

                if (!x0.Equals(x1))
                {
                    // Slope and intercept of the line through both points, e.g. (0, 1) and (2, 5)
                    // give SlopeY 2 and OffsetY (1·2 − 5·0)/2 = 1.
                    SlopeY = (y1 - y0) / (x1 - x0);
                    OffsetY = (y0 * x1 - y1 * x0) / (x1 - x0);
                }
                else
                {
                    // Equal x values would divide by zero, so the scale falls back to identity.
                    SlopeY = 1d;
                    OffsetY = 0d;
                }
            }
            else
            {
                // Without the flag the four point slots are skipped and SlopeY is not assigned
                // here.
                fs.SkipInt32(4);
            }

            UnitBytes = br.ReadBytes(8);
            fs.SkipInt32(2);

            // The offset slot is skipped when the two-point offset already applies; otherwise it
            // is read as a whole-number OffsetY.
            if (ConvertFlagValue == 1)
            {
                fs.SkipInt32(1);
            }
            else
            {
                OffsetY = br.ReadInt32();
            }

            fs.SkipInt32(1);
        }

        public void SetUnitNumber(int unitNumber)
        {
            UnitNumber = unitNumber;
        }

        public void LoadOption()
        {
            OptionValue = br.ReadByte();
        }

        /// <summary>
        /// Joins HIDWORD and LODWORD into one 64-bit count, subtracts a fixed base given as high
        /// and low halves, and divides by 10^7. The cast to long makes a count below the base come
        /// out negative. E.g. HIDWORD equal to tickBaseHigh and LODWORD equal to tickBaseLow +
        /// 10000000 give 1.0.
        /// </summary>
        public double FileTimeExToDouble(CFileTimeEx fileTime)
        {
            const uint tickBaseHigh = 27846559u;
            const uint tickBaseLow = 3788865536u;

            return ((long)((fileTime.HIDWORD - tickBaseHigh) * 0x100000000ul + fileTime.LODWORD - tickBaseLow)) / 1.0E+07d;
        }
        public void ResetCurrentDataIndex()
        {
            CurrentDataIndex = 0;
        }

        public void IncrementCurrentDataIndex()
        {
            CurrentDataIndex++;
        }

        /// <summary>
        /// True once the index reaches SamplingDataCount.
        /// </summary>
        public bool IsFullSamplingDatas()
        {
            return CurrentDataIndex >= SamplingDataCount;
        }

        /// <summary>
        /// Shrinks SamplingDataCount to the number of samples actually counted, e.g. 1000 expected
        /// but 640 filled gives 640, which GetExistedSamplingDatas then uses to cut each channel
        /// array.
        /// </summary>
        internal void ResetSamplingCount()
        {
            SamplingDataCount = CurrentDataIndex;
        }

        /// <summary>
        /// The unit is enabled if at least one channel is; an empty list leaves it disabled.
        /// </summary>
        internal void SetUnitEnabled(IList<Nr600Data> chDatas)
        {
            if (chDatas.Any(chData => chData.ChannelEnabled))
            {
                UnitEnabled = true;
                return;
            }

            UnitEnabled = false;
        }

        /// <summary>
        /// Returns the channel array itself when it is exactly full, otherwise a copy of its first
        /// SamplingDataCount values. A count larger than the array makes GetRange throw
        /// ArgumentException.
        /// </summary>
        protected IReadOnlyList<float> GetExistedSamplingDatas(int chIndex)
        {
            if (SamplingDataCount == SamplingDatas[chIndex].Length)
            {
                return SamplingDatas[chIndex];
            }

            return SamplingDatas[chIndex].ToList().GetRange(0, SamplingDataCount);
        }

        /// <summary>
        /// Reads one byte and hands it to the virtual GetCouplingValue, so the text can depend on
        /// subclass state loaded earlier.
        /// </summary>
        public string LoadCoupling()
        {
            var couplingValue = br.ReadByte();
            return GetCouplingValue(couplingValue);
        }

        /// <summary>
        /// Reads the 16-byte label, strips trailing NULs and shortens words, e.g. "Channel1
        /// Voltage" becomes "ch1 V". The result joins the shortened file name, an underscore, the
        /// model without "NR-", the unit number in parentheses and the label, then is cut by
        /// CutByteString(256). FilePath and UnitNumber must be set before this runs.
        /// </summary>
        public virtual string GenerateChannelDisplayName()
        {
            string label = br.ReadBytes(16).GetEncodedString().TrimEnd('\0');
            label = label.Replace("Channel", "ch").Replace("Voltage", "V").Replace("Current", "I");
            string unitNum = $"{UnitNumber}";
            string measUnitName = MeasUnitNames[UnitType].Replace("NR-", string.Empty);
            string channelName = $"{measUnitName}({unitNum})_{label}";
            return (Path.GetFileNameWithoutExtension(FilePath).CutLeftString(16) + "_" + channelName).CutByteString(256);
        }

        public virtual void SetInterpolatedDataEnabled(double standardSamplingRate)
        {
            // Any difference from the standard rate, however small, enables interpolation.
            InterpolatedDataEnabled = Math.Abs(SamplingRate - standardSamplingRate) > 0d;
        }

        /// <summary>
        /// Returns standardSamplingRate when the leading and trailing blocks of ratio samples each
        /// hold one repeated value, and SamplingRate otherwise. ratio is the truncated rate
        /// quotient, e.g. 1000 / 100 gives 10, so samples 1 to 9 must equal sample 0.
        /// </summary>
        public double GetDeltaX(int ch, double standardSamplingRate)
        {
            int ratio = (int)(SamplingRate / standardSamplingRate);
            for (int i = 1; i < ratio; i++)
            {
                if(Math.Abs(SamplingDatas[ch][0] - SamplingDatas[ch][i]) > 0f)
                {
                    return SamplingRate;
                }
            }

            // When the length is not a multiple of ratio, the trailing block is the remainder,
            // e.g. 95 samples with ratio 10 compare samples 91 to 94 against sample 90.
            if (SamplingDatas[ch].Length % ratio != 0)
            {
                ratio = SamplingDatas[ch].Length % ratio;
            }
            for (int i = 1; i < ratio; i++)
            {
                if(Math.Abs(SamplingDatas[ch][SamplingDatas[ch].Length - ratio + i] - SamplingDatas[ch][SamplingDatas[ch].Length - ratio]) > 0f)
                {
                    return SamplingRate;
                }
            }

            return standardSamplingRate;
        }
    }
}
