/*
 * Converts samples of a unit that works with either InputType 0 or InputType 1.
 * LoadMeasUnitSpecific reads InputType, which GetCouplingValue, ConvertUnitYString and
 * SamplingDataToMeasData all consult, so it must run first. For type 0, range 1 decodes each
 * sample with MeasPulse and range 2 with MeasCount. Every other case scales linearly by a table
 * indexed by input range.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvivo.Nr600Importer
{
    public class Nr600UnitFv04 : Nr600Unit
    {
        /// <summary>
        /// Rows are selected by InputType and columns by input range; the strings carry no
        /// brackets.
        /// </summary>
        private readonly string[][] unitValues = {
            new [] { string.Empty, "Hz", "count"},
            new [] { string.Empty, "V", "V", "V", "V", "V", "V"}
        };

        /// <summary>
        /// Rows are selected by InputType: four couplings for type 0, two for type 1.
        /// </summary>
        private readonly string[][] couplingValues = {
            new [] { "DC-Rise", "DC-Fall", "AC-Rise", "AC-Fall" },
            new [] { "DC", "AC" }
        };
        public Nr600UnitFv04(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }

        private int InputType { get; set; }

        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            // Scale per input range 0 to 6, with all offsets zero, e.g. range 3 turns raw 2000
            // into 2.
            var converterUnits = new[] {
                new {input = 0, units = 0.000E+000f, offset = 0.000E+000f },
                new {input = 1, units = 5.000E-003f, offset = 0.000E+000f },
                new {input = 2, units = 2.000E-003f, offset = 0.000E+000f },
                new {input = 3, units = 1.000E-003f, offset = 0.000E+000f },
                new {input = 4, units = 5.000E-004f, offset = 0.000E+000f },
                new {input = 5, units = 2.000E-004f, offset = 0.000E+000f },
                new {input = 6, units = 1.000E-004f, offset = 0.000E+000f }
            };

            var existedData = GetExistedSamplingDatas(ch);
            IEnumerable<float> convertedData;
            // For input type 0, ranges 1 and 2 are decoded as pulse and count. Other ranges scale by
            // the table, and a range above 6 throws IndexOutOfRangeException.
            switch (inputRange)
            {
                case 1 when InputType == 0:
                    convertedData = existedData.Select(data => MeasPulse((short)data));
                    break;
                case 2 when InputType == 0:
                    convertedData = existedData.Select(data => (float)MeasCount((short)data));
                    break;
                default:
                    // InputType 1 with range 1 or 2 also lands here and scales by the table.
                    convertedData = existedData.Select(data => data * converterUnits[inputRange].units + converterUnits[inputRange].offset);
                    break;
            }

            return convertedData.ToArray();
        }

        public override void LoadMeasUnitSpecific()
        {
            // Reads InputType and skips 12 bytes. InputType is not checked here, but
            // GetCouplingValue and ConvertUnitYString reject values other than 0 and 1.
            InputType = br.ReadInt32();
            fs.SkipInt32(1);
            fs.SkipInt32(1);
            fs.SkipBytes(4);
        }
        public override string ConvertUnitYString(int inputRange, int ch)
        {
            if (InputType.IsOutOfRange(0, 1))
            {
                throw new InvalidDataException("Invalid input type value.");
            }

            // E.g. type 0 with range 1 gives "Hz" and type 1 with range 3 gives "V".
            if((InputType == 0 && inputRange.IsOutOfRange(0, 2)) ||
                (InputType == 1 && inputRange.IsOutOfRange(0, 6)))
            {
                throw new InvalidDataException("Invalid input range.");
            }

            return unitValues[InputType][inputRange];
        }

        public override string GetCouplingValue(int couplingValue)
        {
            if(InputType.IsOutOfRange(0, 1))
            {
                throw new InvalidDataException("Invalid input type value.");
            }

            if ((InputType == 0 && couplingValue.IsOutOfRange(0, 3)) ||
                (InputType == 1 && couplingValue.IsOutOfRange(0, 1)))
            {
                throw new InvalidDataException("Invalid coupling value.");
            }

            return couplingValues[InputType][couplingValue];
        }

        /// <summary>
        /// Adds 32500, wraps into 16 bits and clears bits 14–15, which hold a scale index. E.g. data
        /// -32500 gives 0 × 0.01 = 0.
        /// </summary>
        private static float MeasPulse(short data)
        {
            // Indexed by the value's top two bits, 0 to 3. E.g. data -32768 decodes to 65268,
            // which gives index 3 and 16116 × 1.0 = 16116.
            var units = new float[] { 1.0E-02f, 1.0E-01f, 5.0E-01f, 1.0E+00f };
            var value = MeasCount(data);
            return (value & ~0xc000) * units[value >> 14];
        }

        /// <summary>
        /// Example: data 100 gives 32600, and data -32768 gives -268, which becomes 65268.
        /// </summary>
        private static ushort MeasCount(short data)
        {
            // Wraps the sum into 16 bits and keeps it unsigned.
            return (ushort)((data + 32500) & 0xffff);
        }
    }
}
