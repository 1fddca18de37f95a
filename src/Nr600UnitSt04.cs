using System.IO;
using System.Linq;

namespace Evvivo.Nr600Importer
{
    /// <seealso cref="Evvivo.Nr600Importer.Nr600Unit" />
    public class Nr600UnitSt04 : Nr600Unit
    {
        /// <summary>
        /// Indexed by input range 0 to 10, parallel to converterUnits; 1 to 5 are voltage ranges, 6
        /// to 10 strain ranges.
        /// </summary>
        private readonly string[] unitString = new[] { string.Empty, "mV", "mV", "mV", "mV", "mV", "μST", "μST", "μST", "μST", "μST" };
        /// <summary>
        /// Rows are { slope, offset }, all with zero offset. Example: range 7 turns a sample of 400
        /// into 400 * 0.1 = 40 μST.
        /// </summary>
        private readonly float[][] converterUnits = new[]
        {
            new float[] {0f, 0f},     // min
            new[] {0.01f, 0f},	// 40mV
			new[] {0.001f, 0f},	// 10mV
			new[] {0.001f, 0f},	// 4mV
			new[] {0.001f, 0f},	// 2mV
			new[] {0.0001f, 0f},	// 1mV
			new[] {0.05f, 0f},	// 200 u-st
			new[] {0.1f, 0f},	// 100 u-st
			new[] {0.25f, 0f},	// 40 u-st
			new[] {0.5f, 0f},	// 20 u-st
			new[] {1f, 0f},     // 10 u-st
		};

        /// <summary>
        /// Initializes a new instance of the <see cref="Nr600UnitSt04"/> class.
        /// </summary>
        public Nr600UnitSt04(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }

        /// <summary>
        /// Converts the sampling data to meas data.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            // An out-of-table input range throws during ToArray, unlike ConvertUnitYString, which
            // raises InvalidDataException.
            return GetExistedSamplingDatas(ch)
                .Select(data => data * converterUnits[inputRange][0] + converterUnits[inputRange][1]).ToArray();
        }

        /// <summary>
        /// Loads the unit specific settings which is different from unit type.
        /// </summary>
        public override void LoadMeasUnitSpecific()
        {
            // This unit contributes a single Int32 to the stream; skipping a different size shifts
            // every following read.
            fs.SkipInt32(1);
        }

        /// <summary>
        /// Converts the unit y string.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        /// <returns>
        /// The Y channel unit string
        /// </returns>
        /// <exception cref="System.IO.InvalidDataException">Invalid input range value.</exception>
        /// <exception cref="InvalidDataException">Invalid input range value.</exception>
        public override string ConvertUnitYString(int inputRange, int ch)
        {
            if (inputRange.IsOutOfRange(0, 10))
                throw new InvalidDataException("Invalid input range value.");
            // The unit is wrapped in brackets here, while the Hv04 unit returns it bare; range 0
            // gives "[]".
            return $"[{this.unitString[inputRange]}]";
        }
    }
}
