/*
 * Holds one channel's settings and samples as the importer fills them in, and converts the
 * settings to a FamosDataEx.
 */
namespace Evvivo.Nr600Importer
{
    class Nr600Data
    {
        public int UnitNumber { get; set; }
        public int UnitType { get; set; }
        public short InputRange { get; set; }
        public int ChannelId { get; set; }
        public int UnitChannelId { get; set; }
        public bool ChannelEnabled { get; set; }
        public string ChannelName { get; set; }
        public string Comment { get; set; }
        public string FileName { get; set; }
        public string UnitX { get; set; }
        public string UnitY { get; set; }
        public double DeltaX { get; set; }
        public double SlopeY { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double TriggerTime { get; set; }
        /// <summary>
        /// Starts as a one-element array, so a channel whose samples are never loaded reports a
        /// sampling count of 1.
        /// </summary>
        public float[] SamplingData { get; set; } = new float[1];
        /// <summary>
        /// Copies the channel's descriptive fields, turning ChannelEnabled into 1 or 0 and taking
        /// only the length of SamplingData. The samples themselves are fetched by ChannelId through
        /// the importer's GetSamplingData. UnitNumber, UnitType, InputRange and UnitChannelId are
        /// not copied.
        /// </summary>
        public FamosDataEx ToFamosDataEx()
        {
            return new FamosDataEx
            {
                ChannelID = this.ChannelId,
                ChannelEnabled = this.ChannelEnabled ? 1 : 0,
                ChannelName = this.ChannelName,
                Comment = this.Comment,
                DeltaX = this.DeltaX,
                SlopeY = this.SlopeY,
                FileName = this.FileName,
                OffsetX = this.OffsetX,
                OffsetY = this.OffsetY,
                TriggerTime = this.TriggerTime,
                SamplingCount = this.SamplingData.Length,
                UnitX = this.UnitX,
                UnitY = this.UnitY,
            };
        }
    }
}
