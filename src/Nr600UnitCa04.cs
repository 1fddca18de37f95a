/*
 * Converts raw samples of a four-channel unit that works with either InputType 0 or InputType 1.
 * LoadMeasUnitSpecific reads and checks InputType and each channel's unit index. GetCouplingValue,
 * ConvertUnitYString and SamplingDataToMeasData all branch on InputType, so LoadMeasUnitSpecific
 * must run before them. Type 0 data scales by a speed or displacement table chosen by OptionValue,
 * and type 1 data by the voltage table, each indexed by input range.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvivo.Nr600Importer
{
    public class Nr600UnitCa04 : Nr600Unit
    {
        /// <summary>
        /// Four entries, one per channel, filled by LoadMeasUnitSpecific; null until then.
        /// </summary>
        private IList<ChannelConfig> unitChannels;

        /// <summary>
        /// Scale per input range for option values 0 and 1, stepping 2, 1, 0.5, 0.2 down each
        /// decade, with zero offsets, e.g. range 3 turns raw 400 into 200.
        /// </summary>
        private readonly Dictionary<int, ConversionParams> conversionSpeedTable = new Dictionary<int, ConversionParams>
        {
               { 1, new ConversionParams{UnitValue = 2.0E+00f, OffsetValue = 0.000E-00f} },
               { 2, new ConversionParams{UnitValue = 1.0E+00f, OffsetValue = 0.000E-00f} },
               { 3, new ConversionParams{UnitValue = 5.0E-1f, OffsetValue = 0.000E-00f} },
               { 4, new ConversionParams{UnitValue = 2.0E-1f, OffsetValue = 0.000E-00f} },
               { 5, new ConversionParams{UnitValue = 1.0E-1f, OffsetValue = 0.000E-00f} },
               { 6, new ConversionParams{UnitValue = 5.0E-2f, OffsetValue = 0.000E-00f} },
               { 7, new ConversionParams{UnitValue = 2.0E-2f, OffsetValue = 0.000E-00f} },
               { 8, new ConversionParams{UnitValue = 1.0E-2f, OffsetValue = 0.000E-00f} },
               { 9, new ConversionParams{UnitValue = 5.0E-3f, OffsetValue = 0.000E-00f} },
              {10, new ConversionParams{UnitValue = 2.0E-3f, OffsetValue = 0.000E-00f} },
              {11, new ConversionParams{UnitValue = 1.0E-3f, OffsetValue = 0.000E-00f} },
              {12, new ConversionParams{UnitValue = 5.0E-4f, OffsetValue = 0.000E-00f} },
              {13, new ConversionParams{UnitValue = 2.0E-4f, OffsetValue = 0.000E-00f} },
              {14, new ConversionParams{UnitValue = 1.0E-4f, OffsetValue = 0.000E-00f} },
              {15, new ConversionParams{UnitValue = 5.0E-5f, OffsetValue = 0.000E-00f} }
        };

        /// <summary>
        /// Scale per input range for option 2. After range 2 the steps drop three decades, e.g.
        /// range 3 turns raw 400 into 2.
        /// </summary>
        private readonly Dictionary<int, ConversionParams> conversionDisplacementTable = new Dictionary<int, ConversionParams>
        {
              { 1, new ConversionParams{UnitValue = 2.0E+00f, OffsetValue = 0.000E-00f} },
              { 2, new ConversionParams{UnitValue = 1.0E+00f, OffsetValue = 0.000E-00f} },
              { 3, new ConversionParams{UnitValue = 5.0E-3f, OffsetValue = 0.000E-00f} },
              { 4, new ConversionParams{UnitValue = 2.0E-3f, OffsetValue = 0.000E-00f} },
              { 5, new ConversionParams{UnitValue = 1.0E-3f, OffsetValue = 0.000E-00f} },
              { 6, new ConversionParams{UnitValue = 5.0E-4f, OffsetValue = 0.000E-00f} },
              { 7, new ConversionParams{UnitValue = 2.0E-4f, OffsetValue = 0.000E-00f} },
              { 8, new ConversionParams{UnitValue = 1.0E-4f, OffsetValue = 0.000E-00f} },
              { 9, new ConversionParams{UnitValue = 5.0E-5f, OffsetValue = 0.000E-00f} },
             {10, new ConversionParams{UnitValue = 2.0E-5f, OffsetValue = 0.000E-00f} },
             {11, new ConversionParams{UnitValue = 1.0E-5f, OffsetValue = 0.000E-00f} },
             {12, new ConversionParams{UnitValue = 5.0E-6f, OffsetValue = 0.000E-00f} },
             {13, new ConversionParams{UnitValue = 2.0E-6f, OffsetValue = 0.000E-00f} },
             {14, new ConversionParams{UnitValue = 1.0E-6f, OffsetValue = 0.000E-00f} },
             {15, new ConversionParams{UnitValue = 5.0E-7f, OffsetValue = 0.000E-00f} }
        };

        /// <summary>
        /// Voltage scale per range, 0 for range 0. Ranges 5 to 8 restart the steps, shown in mV by
        /// unitVoltage, e.g. range 5 turns raw 1000 into 2 mV.
        /// </summary>
        private readonly Dictionary<int, ConversionParams> conversionVoltageTable = new Dictionary<int, ConversionParams>
        {
              { 0, new ConversionParams{UnitValue = 0.000E-00f, OffsetValue = 0.000E-00f} },
              { 1, new ConversionParams{UnitValue = 5.0E-4f, OffsetValue = 0.000E-00f} },
              { 2, new ConversionParams{UnitValue = 2.0E-4f, OffsetValue = 0.000E-00f} },
              { 3, new ConversionParams{UnitValue = 1.0E-4f, OffsetValue = 0.000E-00f} },
              { 4, new ConversionParams{UnitValue = 5.0E-5f, OffsetValue = 0.000E-00f} },
              { 5, new ConversionParams{UnitValue = 2.0E-3f, OffsetValue = 0.000E-00f} },
              { 6, new ConversionParams{UnitValue = 1.0E-3f, OffsetValue = 0.000E-00f} },
              { 7, new ConversionParams{UnitValue = 5.0E-4f, OffsetValue = 0.000E-00f} },
              { 8, new ConversionParams{UnitValue = 2.0E-4f, OffsetValue = 0.000E-00f} }
        };

        /// <summary>
        /// Rows are selected by OptionValue and columns by the channel's UnitBasic, 0 to 5.
        /// </summary>
        private readonly List<string[]> unitSensor = new List<string[]>
        {
            new [] { "m/s^2", "N", "Pa", "bar", "pC", "EU" },
            new [] { "mm/s", "mN・s", "mPa・s", "mbar・s", "fC・s", "mEU・s" },
            new [] { "mm", "mN・s^2", "mPa・s^2", "mbar・s^2", "fC・s^2", "mEU・s^2" }
        };

        private readonly string[] unitVoltage =
        {
            string.Empty, "V", "V", "V", "V", "mV",
            "mV", "mV", "mV"
        };

        /// <summary>
        /// Rows are selected by InputType and columns by the coupling byte, 0 to 3.
        /// </summary>
        private readonly List<string[]> couplingStrings = new List<string[]>
        {
            new [] { "V", "C", "V-RMS", "C-RMS" },
            new [] { "DC", "AC", "DC-RMS", "AC-RMS" }
        };
        public Nr600UnitCa04(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }

        private int InputType { get; set; }
        /// <summary>
        /// Option values 0 and 1 share the speed table. An input range with no key in the chosen
        /// table throws KeyNotFoundException when ToArray runs the lookups.
        /// </summary>
        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            IDictionary<int, ConversionParams> converter;
            var existedData = GetExistedSamplingDatas(ch);
            if (InputType == 0)
            {
                switch (OptionValue)
                {
                    case 0:
                    case 1:
                        converter = conversionSpeedTable;
                        break;
                    case 2:
                        converter = conversionDisplacementTable;
                        break;
                    default:
                        throw new InvalidDataException("Invalid Option Value.");
                }
            }
            else if (InputType == 1)
            {
                converter = conversionVoltageTable;    
            }
            else
            {
                throw new InvalidDataException("Invalid Input type.");
            }

            return existedData.Select(data => data * converter[inputRange].UnitValue + converter[inputRange].OffsetValue)
                .ToArray();
        }

        public override void LoadMeasUnitSpecific()
        {
            // Only 0 and 1 pass; any other value stops parsing with InvalidDataException.
            InputType = br.ReadInt32();
            if(!InputType.IsRange(0, 1))
            {
                throw new InvalidDataException("InputType is Out of range.");
            }

            fs.SkipInt32(3);
            fs.SkipBytes(4);
            fs.SkipInt32(1);

            unitChannels = new List<ChannelConfig>();
            // Four channel records of 32 bytes each: three skipped bytes, the unit index byte, a
            // skipped int, an 8-byte unit string trimmed by TrimBlank and 16 skipped bytes.
            for (int i = 1; i <= 4; i++)
            {
                fs.SkipBytes(3);
                var unitBasic = br.ReadByte();
                fs.SkipInt32(1);
                string unitString = br.ReadBytes(8).GetEncodedString().TrimBlank();
                fs.SkipBytes(16);
                unitChannels.Add(new ChannelConfig
                {
                    UnitBasic = unitBasic,
                    UnitString = unitString
                });
            }
        }

        /// <summary>
        /// Wraps the unit in brackets. Type 0 picks by option and channel, e.g. option 1 with unit
        /// index 0 gives "[mm/s]". Type 1 picks by range, e.g. range 5 gives "[mV]" and range 0
        /// gives "[]".
        /// </summary>
        public override string ConvertUnitYString(int inputRange, int ch)
        {
            string unitString = string.Empty;
            switch (InputType)
            {
                case 0:
                {
                    int unitValue = unitChannels[ch].UnitBasic;
                    if (OptionValue.IsRange(0,2))
                    {
                        unitString = unitSensor[OptionValue][unitValue];
                    }
                    else
                    {
                        throw new InvalidDataException("Invalid option value.");
                    }
                    break;
                }
                case 1:
                {
                    if (inputRange.IsRange(0,8))
                    {
                        unitString = unitVoltage[inputRange];
                    }
                    else
                    {
                        throw new InvalidDataException("Invalid input range value.");
                    }
                    break;
                }
            }

            return $"[{unitString}]";
        }

        public struct ChannelConfig
        {
            public int UnitBasic;
            public string UnitString;
        }

        /// <summary>
        /// Needs InputType from LoadMeasUnitSpecific; before that it is 0 and the first row is
        /// used. E.g. type 1 with coupling 3 gives "AC-RMS".
        /// </summary>
        public override string GetCouplingValue(int couplingValue)
        {
            if(InputType.IsOutOfRange(0, 1))
            {
                throw new InvalidDataException("Invalid input type value.");
            }

            if(couplingValue.IsOutOfRange(0, 3))
            {
                throw new InvalidDataException("Invalid coupling value.");
            }

            return  couplingStrings[InputType][couplingValue];
        }

        private struct ConversionParams
        {
            public float UnitValue;
            public float OffsetValue;
        }
    }
}
