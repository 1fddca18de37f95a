/*
 * Computes byte offsets of the blocks in a log file from the block sizes read from its header. The
 * sizes count 4-byte words, and each offset adds up the sizes of all blocks before it.
 */
using System;

namespace Evvivo.Nr600Importer
{
    public struct BlockSize
    {
        public byte DataShiftFlag;
        public UInt32 HeaderSize;
        public UInt32 BasicInfoSize;
        public UInt32 CollectConditionSize;
        public UInt32 DisplayConditionSize;
        public UInt32 Extended1DataSize;
        public UInt32 MeasurementDataSize;
        public UInt32 AlarmDataSize;
        public UInt32 MarkDataSize;
        public UInt32 Extended2DataSize;

        /// <summary>
        /// With HeaderSize 16, the basic info block starts at byte 64.
        /// </summary>
        public UInt32 GetBeginToBasicInfoBlock()
        {
            return 0x4 * this.HeaderSize;
        }
        public UInt32 GetBeginToCollectConditionBlock()
        {
            return 0x4 * (this.HeaderSize + this.BasicInfoSize);
        }
        public UInt32 GetBeginToMeasDataBlock()
        {
            return 0x4 * (this.HeaderSize + this.BasicInfoSize + this.CollectConditionSize + this.DisplayConditionSize + this.Extended1DataSize);
        }
    }
}
