using System.IO;
using System.Linq;

namespace Evvivo.Nr600Importer
{
    /// <seealso cref="Evvivo.Nr600Importer.Nr600Unit" />
    public class Nr600UnitTh08 : Nr600Unit
    {
        /// <summary>
        /// Indexed by input range 0 to 17, parallel to converterUnits; 1 to 6 are voltage, 7 to 17
        /// temperature ranges.
        /// </summary>
        private readonly string[] unitString = new[] { string.Empty, "V", "V", "V", "V", "mV", "mV", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC", "ﾟC" };
        /// <summary>
        /// Some temperature rows add a fixed offset. Example: range 10 turns a sample of 2000 into
        /// 2000 * 0.05 + 100 = 200.
        /// </summary>
        private readonly float[][] converterUnits = new[]
        {
            new float[] {0f, 0f},      // min
			new[] {0.01f, 0f},	// 40V
			new[] {0.001f, 0f},	// 10V
			new[] {0.001f, 0f},	// 4V
			new[] {0.0001f, 0f},	// 1V
			new[] {0.1f, 0f},	// 400mV
			new[] {0.01f, 0f},	// 100mV
			new[] {0.05f, 0f},	// 200 ℃
			new[] {0.05f, 0f},	// 200 ℉
			new[] {0.01f, 0f},	// -170~-70 ℃
			new[] {0.05f, 100f},	// -270~1080 ℃
			new[] {0.05f, 1000f},	// -270~3249 ℃
			new[] {0.05f, 1000f},	// 0~3249 ℃
			new[] {0.05f, 1000f},	// -50~1768 ℃
			new[] {0.05f, 0f},	// -270~1300 ℃
			new[] {0.05f, 1000f},	// 0~2314 ℃
			new[] {0.02f, 100f},   // 0~1666 ℃
			new[] {0.02f, 100f},   // 1 ~ 1666 ℃
		};

        /// <summary>
        /// Initializes a new instance of the <see cref="Nr600UnitTh08"/> class.
        /// </summary>
        public Nr600UnitTh08(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }

        /// <summary>
        /// Converts the sampling data to meas data.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            return GetExistedSamplingDatas(ch)
                    .Select(data => data * converterUnits[inputRange][0] + converterUnits[inputRange][1]).ToArray();
        }

        /// <summary>
        /// Loads the unit specific settings which is different from unit type.
        /// </summary>
        public override void LoadMeasUnitSpecific()
        {
            // Four bytes after one Int32; both skips are needed to keep the stream aligned for the
            // next section.
            fs.SkipInt32(1);
            fs.SkipBytes(4);
        }

        /// <summary>
        /// Converts the unit y string.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        /// <returns>
        /// The Y channel unit string
        /// </returns>
        public override string ConvertUnitYString(int inputRange, int ch)
        {
            // No range check here, so an input range outside 0 to 17 throws an index exception
            // instead of InvalidDataException.
            return $"[{unitString[inputRange]}]";
        }
    }
}
