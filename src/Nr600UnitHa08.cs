/*
 * Scales samples of a unit with input ranges 0 to 7 and decides which channels carry data.
 * LoadMeasUnitSpecific reads a differential flag and a current flag. IsEnableData uses them to
 * exclude blocks of channel indexes. SamplingDataToMeasData and ConvertUnitYString index their
 * tables by input range.
 */
using System.IO;
using System.Linq;

namespace Evvivo.Nr600Importer
{
    public class Nr600UnitHa08 : Nr600Unit
    {
        /// <summary>
        /// Scale and offset per range 0 to 7, e.g. range 5 turns raw 250 into 25 mV. A larger range
        /// throws IndexOutOfRangeException.
        /// </summary>
        private readonly float[][] converterUnits = {
                new float[]{0, 0},
                new float[]{0.001f, 0},
                new float[]{0.001f, 0},
                new float[]{0.0001f, 0},
                new float[]{0.0001f, 0},
                new float[]{0.1f, 0},
                new float[]{0.01f, 0},
                new float[]{0.001f, 0},
            };

        private readonly string[] unitString =
        {
            string.Empty, "V", "V", "V", "V", "mV", 
            "mV", "mA"
        };

        public Nr600UnitHa08(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }

        private bool IsCurrentType { get; set; }
        private bool IsDifferential { get; set; }

        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            var existedData = GetExistedSamplingDatas(ch);
            var converted = existedData.Select(data => data * converterUnits[inputRange][0] + converterUnits[inputRange][1]);
            return converted.ToArray();
        }

        public override void LoadMeasUnitSpecific()
        {
            fs.SkipInt32(1);
            // These two flag bytes are read straight from fs between skips, so fs and br must
            // share the position.
            IsDifferential = fs.ReadByte() == 1;
            IsCurrentType = fs.ReadByte() == 1;
            fs.SkipBytes(2);
        }

        public override string ConvertUnitYString(int inputRange, int ch)
        {
            if (inputRange.IsRange(0, 7))
            {
                return unitString[inputRange];
            }

            throw new InvalidDataException("Invalid input range.");
        }

        /// <summary>
        /// Range 0 is always off. Otherwise the flags exclude channel blocks: differential without
        /// current drops 4 to 11, either current setting drops 4 to 7, and neither flag drops 8 to
        /// 11.
        /// </summary>
        public override bool IsEnableData(int inputRange, int ch)
        {
            if(inputRange == 0)
            {
                return false;
            }

            if (IsDifferential && !IsCurrentType && ch.IsRange(4, 11))
            {
                return false;
            }

            if(!IsDifferential && IsCurrentType && ch.IsRange(4, 7))
            {
                return false;
            }

            if (IsDifferential && IsCurrentType && ch.IsRange(4, 7))
            {
                return false;
            }

            if (!IsDifferential && !IsCurrentType && ch.IsRange(8, 11))
            {
                return false;
            }

            return true;
        }
    }
}
