using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Evvivo.Nr600Importer
{
    /// <summary>
    /// Class to deal with Hv04 unit.
    /// </summary>
    public class Nr600UnitHv04 : Nr600Unit
    {
        /// <summary>
        /// Indexed directly by the coupling value, so only 0 to 3 are accepted; any other value
        /// throws an index exception rather than returning a label.
        /// </summary>
        private readonly string[] couplingData = new[] { "DC", "AC", "DC-RMS", "AC-RMS" };
        /// <summary>
        /// Each row is { slope, offset } applied as value = sample * slope + offset, indexed by
        /// input range 0 to 9. Row 0 maps every sample to zero. Example: range 1 turns a sample of
        /// 2000 into 2000 * 0.05 = 100 V.
        /// </summary>
        private readonly float[][] converterUnits = new[] {
            new[] { 0f, 0f },                        // min
            new[] { 0.05f, 0f },						// 100V/DIV
			new[] { 0.02f, 0f },						// 40V/DIV
			new[] { 0.01f, 0f },						// 20V/DIV
			new[] { 0.005f, 0f },						// 10V/DIV
			new[] { 0.002f, 0f },						// 4V/DIV
			new[] { 0.001f, 0f },						// 2V/DIV
			new[] { 0.0005f, 0f },						// 1V/DIV
			new[] { 0.0002f, 0f },						// 0.4V/DIV
			new[] { 0.0001f, 0f },						// 0.2V/DIV
		};
        /// <summary>
        /// Kept parallel to converterUnits, so both must grow or shrink together; range 0 has no
        /// unit.
        /// </summary>
        private readonly string[] unitStrings = new[] { string.Empty, "V", "V", "V", "V", "V", "V", "V", "V", "V" };

        /// <summary>
        /// Initializes a new instance of the <see cref="Nr600UnitHv04"/> class.
        /// </summary>
        /// <param name="fs">The file stream.</param>
        /// <param name="br">The binary reader.</param>
        /// <param name="unitType">Type of the unit.</param>
        public Nr600UnitHv04(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }

        #region Properties
        /// <summary>
		/// Holds the math channel informations
		/// </summary>
        private IList<MathChannelInfo> MathChannels { get; set; } = null;
        #endregion

        /// <summary>
        /// Gets the coupling string.
        /// </summary>
        /// <param name="couplingValue">The coupling value.</param>
        /// <returns>The coupling string.</returns>
        public override string GetCouplingValue(int couplingValue)
        {
            return couplingData[couplingValue];
        }

        /// <summary>
        /// Converts the sampling data to meas data.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            // The row is looked up per sample, so an input range outside 0 to 9 throws during
            // enumeration; ToArray forces that to happen here. No sampling data yields an empty
            // array.
            return GetExistedSamplingDatas(ch)
                .Select(data => data * converterUnits[inputRange][0] + converterUnits[inputRange][1]).ToArray();
        }

        /// <summary>
        /// Loads the unit specific settings which is different from unit type.
        /// </summary>
        public override void LoadMeasUnitSpecific()
        {
            // Replaced on every call, so loading twice keeps only the latest two entries.
            MathChannels = new List<MathChannelInfo>();
            // Each of the two records is 1 + 2 + 7 = 10 Int32 values wide; the skips must stay in
            // this order or every later field is read from the wrong offset.
            for (var x = 0; x < 2; x++)
            {
                fs.SkipInt32(1);

                MathChannels.Add(new MathChannelInfo()
                {
                    X = br.ReadInt32(),
                    Y = br.ReadInt32(),
                });

                fs.SkipInt32(7);
            }
            // Trailing block after the math records; its total length must match the file layout
            // exactly so the next section starts at the right position.
            fs.SkipInt32(1);
            fs.SkipBytes(4);
            fs.SkipInt32(10);
        }

        /// <summary>
        /// Converts the unit y string.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        /// <returns>The Y channel unit string</returns>
        /// <exception cref="System.IO.InvalidDataException">Invalid input range value.</exception>
        public override string ConvertUnitYString(int inputRange, int ch)
        {
            // Bounds match unitStrings; changing the table without this check lets an index
            // exception through instead of InvalidDataException.
            if (inputRange.IsOutOfRange(0, 9))
                throw new InvalidDataException("Invalid input range value.");
            return unitStrings[inputRange];
        }

        /// <summary>
        /// Determines whether data can be got from specified input range.
        /// </summary>
        /// <param name="inputRange">The input range.</param>
        /// <param name="ch">The channel no.</param>
        /// <returns>
        ///   <c>true</c> if data can be got from specified input range; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsEnableData(int inputRange, int ch)
        {
            // Range 0 is the "min" row, which converts to zero, so it is treated as no data.
            if (inputRange == 0)
                return false;
            // Which channels carry data depends on OptionValue: channels 0 to 3 need 0, channel 4
            // needs 1, channel 5 needs 2; any other channel is always enabled apart from range 0.
            if (ch.IsRange(0, 3) && OptionValue != 0)
                return false;
            if (ch == 4 && OptionValue != 1)
                return false;
            if (ch == 5 && OptionValue != 2)
                return false;
            return true;
        }

        /// <summary>
        /// Holds the math channel information
        /// </summary>
        private struct MathChannelInfo
        {
            /// <summary> Signal name of X channel. </summary>
			public Int32 X;
            /// <summary> Signal name of Y channel. </summary>
            public Int32 Y;
        }

    }
}
