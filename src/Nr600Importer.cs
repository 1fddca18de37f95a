/*
 * Reads logger files whose 16-character identifier is NR600P.DAT or NR600R.DAT into per-channel
 * Nr600Data records. LoadData clears the shared singleton state, then LoadHeaders checks the
 * identifier and version and reads the block sizes. It then walks the collect-condition block,
 * building one Nr600Unit per unit and one Nr600Data per channel, grouped by unit id. The file is
 * then reopened and the matching loader fills in samples: LoadUdtData reads per-unit blocks of
 * 4-byte samples, while LoadRdtData reads a stream of unit-tagged records of 2-byte samples.
 * Callers must run LoadData before reading results through GetEnabledFamosData and
 * GetSamplingData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Evvivo.Nr600Importer
{
    public class Nr600Importer
    {
        #region ﾌﾟﾛﾊﾟﾃｨ
        public string FormatName => "KEYENCE NR600";
        /// <summary>
        /// Accepted file extensions, separated by a semicolon.
        /// </summary>
        public string DefinedExtension => "rdt;udt";
        public string FormatComment => "KEYENCE NR600 Log";
        public int FormatCount => 1;
        public int EnabledFamosDataCount()
        {
            // Counts enabled channels across every unit loaded by the last LoadData.
            return famosDatas.Values.Sum(famosData => famosData.Count(x => x.ChannelEnabled));
        }
        public FamosDataEx[] GetEnabledFamosData()
        {
            // Converts only enabled channels; their sample arrays are fetched separately by
            // ChannelId.
            return famosDatas.Values
                .SelectMany(famosData => famosData)
                .Where(data => data.ChannelEnabled)
                .Select(data => data.ToFamosDataEx()).ToArray();
        }
        /// <summary>
        /// Channel ids are numbered from 1 across all units in LoadHeaders, so at most one channel
        /// matches; null is returned when none does.
        /// </summary>
        public float[] GetSamplingData(int channelId)
        {
            return famosDatas.Values
                .SelectMany(famosData => famosData)
                .Where(data => data.ChannelId == channelId)
                .Select(data => data.SamplingData).FirstOrDefault();
        }
        #endregion

        #region ﾃﾞｰﾀ処理
        /// <summary>
        /// Highest accepted format versions per identifier; a file with a larger version number is
        /// rejected in LoadHeaders, and equal or smaller ones are read.
        /// </summary>
        private const uint SupportedRdtFileVersion = 0x1030101u;
        private const uint SupportedUdtFileVersion = 0x1030002u;

        /// <summary>
        /// Single shared instance, so units and channels from one load stay in place until the next
        /// LoadData clears them.
        /// </summary>
        private static Nr600Importer instance;
        /// <summary>
        /// Channels keyed by the unit id read from the collect-condition block; a repeated unit id
        /// makes Add throw, which LoadData reports as a failed load.
        /// </summary>
        private readonly IDictionary<int, IList<Nr600Data>> famosDatas;
        private readonly IList<string> identifyNameList;
        /// <summary>
        /// Units in the order they appear in the file; LoadRdtData indexes this list by the
        /// record's unit byte minus one, so that order matters.
        /// </summary>
        private readonly List<Nr600Unit> units;
        /// <summary>
        /// Set by LoadHeaders and read again by both data loaders to seek to the measurement block.
        /// </summary>
        private BlockSize blockSize;
        /// <summary>
        /// Seconds per sample of the standard unit; the interpolation checks compare each unit
        /// against this value.
        /// </summary>
        private double standardSamplingRate;
        private Nr600Importer()
        {
            this.famosDatas = new Dictionary<int, IList<Nr600Data>>();
            this.units = new List<Nr600Unit>();
            this.identifyNameList = new List<string> { "NR600P.DAT", "NR600R.DAT" };
        }
        public static Nr600Importer Instance()
        {
            return instance ?? (instance = new Nr600Importer());
        }
        /// <summary>
        /// Returns seconds per sample from a count and a unit code: 0 and 4 mean seconds, 1 to 3
        /// mean nano-, micro- and milliseconds, 5 minutes and 6 hours. For example, 10 with code 3
        /// gives 0.01 s. Any other code throws KeyNotFoundException.
        /// </summary>
        public double GetDeltaTimeSec(int samplingTime, int timeUnit)
        {
            var dict = new Dictionary<int, double> { { 0, 1 }, { 1, 1.0E-9 }, { 2, 1.0E-6 }, { 3, 0.001 }, { 4, 1 }, { 5, 60 }, { 6, 3600 } };
            return samplingTime * dict[timeUnit];
        }
        public void InitializeData()
        {
            this.famosDatas.Clear();
            this.units.Clear();
        }
        /// <summary>
        /// Any exception from either pass is shown in a message box and turned into false, so the
        /// collections may be left partly filled.
        /// </summary>
        public bool LoadData(string filePath)
        {
            this.InitializeData();
            try
            {
                string fileId;
                using (var fs = File.OpenRead(filePath))
                using (var br = new BinaryReader(fs, Encoding.Default))
                {
                    // The header pass closes its stream before the data loaders reopen the file;
                    // they rely on blockSize and units set here.
                    fileId = LoadHeaders(filePath, br, fs);
                }
                switch (fileId)
                {
                    case "NR600P.DAT":
                        this.LoadUdtData(filePath);
                        break;
                    case "NR600R.DAT":
                        this.LoadRdtData(filePath);
                        break;
                    default:
                        throw new InvalidDataException("The identifier is wrong.");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, this.GetType().ToString());
                return false;
            }
            return true;
        }
        private string LoadHeaders(string filePath, BinaryReader br, FileStream fs)
        {
            // The first 16 characters, stripped of NUL and space padding, must be one of the known
            // identifiers.
            var identifier = new string(br.ReadChars(16)).TrimBlank();
            if (!this.identifyNameList.Contains(identifier))
                throw new InvalidDataException("File type identifier is wrong.[" + identifier + "]");

            var formatVersion = br.ReadInt32();
            // The int version is compared with the uint limit after both are widened to long.
            var supportedFormatVersion = identifier.Equals("NR600R.DAT") ? SupportedRdtFileVersion : SupportedUdtFileVersion;
            if (formatVersion > supportedFormatVersion)
            {
                var loadedVersion = formatVersion.ToString("x08");
                var supportedVersion = supportedFormatVersion.ToString("x08");
                throw new InvalidDataException($"File format version error!.\n\nLoaded file version: 0x{loadedVersion}\nSupported version: 0x{supportedVersion} or less");
            }
            // One flag byte and 7 padding bytes come before the nine block sizes, which are read
            // in file order.
            var shiftDataFlag = br.ReadByte();
            fs.SkipBytes(7);
            this.blockSize = new BlockSize
            {
                DataShiftFlag = shiftDataFlag,
                HeaderSize = br.ReadUInt32(),
                BasicInfoSize = br.ReadUInt32(),
                CollectConditionSize = br.ReadUInt32(),
                DisplayConditionSize = br.ReadUInt32(),
                Extended1DataSize = br.ReadUInt32(),
                MeasurementDataSize = br.ReadUInt32(),
                AlarmDataSize = br.ReadUInt32(),
                MarkDataSize = br.ReadUInt32(),
                Extended2DataSize = br.ReadUInt32(),
            };
            fs.Seek(this.blockSize.GetBeginToBasicInfoBlock(), SeekOrigin.Begin);
            // Skips 48 bytes and two CFileTimeEx structures, then eight Int32 fields, to reach the
            // 256-byte comment that is added to every channel's Comment.
            var skipLength = 48 + Marshal.SizeOf(typeof(CFileTimeEx)) * 2;
            fs.SkipBytes(skipLength);
            fs.SkipInt32(8);
            var comment = br.ReadBytes(256).GetEncodedString().TrimEnd('\0');
            fs.Seek(this.blockSize.GetBeginToCollectConditionBlock(), SeekOrigin.Begin);
            // The collect-condition block must start with unit type 0xc2 and a fixed unit count of
            // exactly 8; those 8 entries are skipped before the standard unit id.
            var unitType = br.ReadInt32();
            if (unitType != 0xc2) throw new InvalidDataException("Unit identifier is wrong.");
            fs.SkipInt32(2);
            var fixedUnitCount = br.ReadInt32();
            if (fixedUnitCount != 8) throw new InvalidDataException("Fixed unit count is wrong.");
            fs.SkipInt32(fixedUnitCount);
            var standardUnitId = br.ReadInt32();
            fs.SkipInt32(6);
            var importUnitCount = br.ReadInt32();
            // Channel ids run on across units instead of restarting at 1 for each unit.
            var channelId = 1;
            for (var unitNumber = 0; unitNumber < importUnitCount; unitNumber++)
            {
                var unitId = br.ReadInt32();
                this.famosDatas.Add(unitId, new List<Nr600Data>());
                var famosData = this.famosDatas[unitId];
                var measUnitType = br.ReadInt32();
                // The unit object is chosen by measUnitType, and unit-specific reads below go
                // through the same reader and stream.
                var unit = Nr600Unit.CreateInstance(fs, br, measUnitType);
                unit.FilePath = filePath;
                // measOffsetSection is the unit's section length in 4-byte words, counted from the
                // position just after this field. The seek after the channel loops uses it to land
                // on the next unit whatever the unit's own readers consumed; 100 words puts the
                // next unit 400 bytes after currPos.
                var measOffsetSection = br.ReadInt32();
                var currPos = fs.Seek(0, SeekOrigin.Current);
                fs.SkipInt32(2);
                var baseSamplingTime = br.ReadUInt16();
                var baseSamplingTimeUnit = br.ReadUInt16();
                // A base time of 1 with unit code 3 gives 0.001 s per sample.
                unit.SamplingRate = this.GetDeltaTimeSec(baseSamplingTime, baseSamplingTimeUnit);
                // The unit whose id equals the standard unit id supplies the reference rate
                // that the interpolation checks compare against.
                if (unitId.Equals(standardUnitId))
                {
                    this.standardSamplingRate = unit.SamplingRate;
                }
                fs.SkipInt32(1);
                br.ReadUInt32();
                fs.SkipBytes(8);
                fs.SkipInt32(1);
                unit.LoadMeasUnitSpecific();
                unit.SetUnitNumber(unitId);
                var validDataCount = br.ReadInt32();
                for (var dataCount = 0; dataCount < validDataCount; dataCount++)
                {
                    // Each valid channel reads its measurement settings before its record is
                    // built, so UnitChannelId matches the order of channels in the file.
                    unit.LoadChMeasurementSettingData();
                    var channelData = new Nr600Data
                    {
                        UnitNumber = unitId,
                        UnitType = measUnitType,
                        InputRange = unit.InputRange,
                        FileName = filePath,
                        ChannelId = channelId++,
                        UnitChannelId = dataCount,
                        Comment = comment.TrimEnd('\0').JoinString(unit.CouplingValue).CutByteString(256),
                        DeltaX = unit.SamplingRate,
                        SlopeY = 1d,
                        UnitX = "[sec]",
                        UnitY = unit.ConvertUnitYString(unit.InputRange, dataCount).CutByteString(256),
                        ChannelEnabled = unit.IsEnableData(unit.InputRange, dataCount)
                    };
                    famosData.Add(channelData);
                }
                // Display settings come after all measurement settings and are read once per
                // channel in the same order, which is why this is a second pass.
                foreach (var unitData in famosData)
                {
                    unit.LoadChDisplaySetting();
                    // Codes 1 and 3 take slope, offset and unit text; code 2 keeps slope 1 but
                    // takes offset and unit text; code 0 takes only the offset; any other code
                    // leaves the defaults.
                    switch (unit.ConvertFlagValue)
                    {
                        case 1:
                            unitData.SlopeY = unit.SlopeY;
                            unitData.OffsetY = unit.OffsetY;
                            unitData.UnitY = unit.UnitBytes.GetEncodedString().TrimBlank().CutByteString(256);
                            break;
                        case 2:
                            unitData.OffsetY = unit.OffsetY;
                            unitData.UnitY = unit.UnitBytes.GetEncodedString().TrimBlank().CutByteString(256);
                            break;
                        case 3:
                            unitData.SlopeY = unit.SlopeY;
                            unitData.OffsetY = unit.OffsetY;
                            unitData.UnitY = unit.UnitBytes.GetEncodedString().TrimBlank().CutByteString(256);
                            break;
                        case 0:
                            unitData.OffsetY = unit.OffsetY;
                            break;
                    }
                    unitData.ChannelName = unit.ChannelName;
                }
                fs.Seek(currPos + 4 * measOffsetSection, SeekOrigin.Begin);
                // Units are marked enabled from their channel list before being added, and
                // LoadData's loaders skip disabled units.
                unit.SetUnitEnabled(this.famosDatas[unitId]);
                this.units.Add(unit);
            }
            // Runs after every unit is read, because the standard unit may come later than the
            // units being compared with it.
            foreach (var unit in this.units)
            {
                unit.SetInterpolatedDataEnabled(this.standardSamplingRate);
            }
            return identifier;
        }
        private void LoadUdtData(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
            using (var br = new BinaryReader(fs, Encoding.Default))
            {
                // After 8 bytes comes the number of measured units, which must equal the number of
                // enabled units.
                fs.Seek(this.blockSize.GetBeginToMeasDataBlock(), SeekOrigin.Begin);
                fs.SkipBytes(8);
                var measUnitCount = br.ReadInt32();
                if (!this.IsCorrectRealMeasUnitCount(measUnitCount))
                    throw new InvalidOperationException("Number of valid units do not match.");

                // Unit numbers are listed in the order of enabled units and are used as keys into
                // famosDatas, so each must equal a unit id read in LoadHeaders.
                foreach (var unit in this.units)
                {
                    if (!unit.UnitEnabled) continue;
                    unit.MeasUnitNumber = br.ReadInt32();
                }
                foreach (var unit in this.units)
                {
                    if (!unit.UnitEnabled) continue;

                    var famosDatas = this.famosDatas[unit.MeasUnitNumber];
                    fs.SkipInt32(2);
                    var startTime = new CFileTimeEx { LODWORD = br.ReadUInt32(), HIDWORD = br.ReadUInt32() };
                    var triggerTime = new CFileTimeEx { LODWORD = br.ReadUInt32(), HIDWORD = br.ReadUInt32() };
                    // An all-zero trigger time means no trigger was recorded, so the start time is
                    // used instead.
                    var triggerTimeValue = unit.FileTimeExToDouble(triggerTime.LODWORD == 0 && triggerTime.HIDWORD == 0 ? startTime : triggerTime);
                    var offsetX = br.ReadUInt32();
                    fs.SkipBytes(Marshal.SizeOf(typeof(CFileTimeEx)));
                    var fileFormat = br.ReadUInt32();
                    // A format of 1 is rejected; this loader reads only 4-byte samples.
                    if (fileFormat == 1) throw new InvalidDataException("The data type identifier is WORD");
                    fs.SkipInt32(1);
                    unit.SamplingDataCount = br.ReadInt32();
                    unit.ChannelCount = br.ReadInt32();
                    fs.SkipBytes(4);
                    // For example, 2 channels of 1000 samples need 8 bytes of channel indexes plus
                    // 8000 bytes of samples left in the file.
                    CheckSamplingDataSize(fs, unit.ChannelCount, unit.SamplingDataCount, 4);

                    for (var channelCount = 0; channelCount < unit.ChannelCount; channelCount++)
                    {
                        unit.ChannelIndexes.Add(br.ReadInt32());
                        unit.SamplingDatas.Add(new float[unit.SamplingDataCount]);
                    }
                    // Samples are stored sample by sample: each step holds one 4-byte value for
                    // every channel in turn.
                    for (var dataCount = 0; dataCount < unit.SamplingDataCount; dataCount++)
                    {
                        for (var channelCount = 0; channelCount < unit.ChannelCount; channelCount++)
                        {
                            var bytes = br.ReadBytes(4);
                            unit.SamplingDatas[channelCount][dataCount] = unit.ConvertPcSamplingData(bytes, channelCount);
                        }
                    }
                    // The i-th enabled channel takes the i-th stored channel array, so stored
                    // arrays line up only with enabled channels.
                    var enableChannelCount = 0;
                    foreach (var data in famosDatas)
                    {
                        if (!data.ChannelEnabled) continue;
                        data.TriggerTime = triggerTimeValue;
                        data.OffsetX = offsetX;
                        data.SamplingData = unit.SamplingDatas[enableChannelCount];

                        // Scaling is skipped for slope 1 and offset 0; with slope 2 and offset 1,
                        // a raw 3 becomes 7.
                        if (!data.SlopeY.Equals(1d) || !data.OffsetY.Equals(0d))
                        {
                            data.SamplingData = data.SamplingData.Select(val => val * (float)data.SlopeY + (float)data.OffsetY).ToArray();
                        }
                        if (unit.InterpolatedDataEnabled)
                        {
                            data.DeltaX = unit.GetDeltaX(enableChannelCount, this.standardSamplingRate);
                            // With 0.01 s for the unit and 0.001 s as the standard, the comment
                            // gets "9points interpolated" (10 - 1).
                            if (Math.Abs(data.DeltaX - this.standardSamplingRate) < 1.0)
                            {
                                var interpolationFactorCount = (int)(unit.SamplingRate / this.standardSamplingRate) - 1;
                                data.Comment = data.Comment.TrimEnd('\0').JoinString(interpolationFactorCount + "points interpolated").CutByteString(256);
                            }
                        }
                        enableChannelCount++;
                    }
                }
            }
        }
        private void LoadRdtData(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
            using (var br = new BinaryReader(fs, Encoding.Default))
            {
                fs.Seek(this.blockSize.GetBeginToMeasDataBlock(), SeekOrigin.Begin);
                fs.SkipBytes(8);
                var measUnitCount = br.ReadInt32();
                if (!this.IsCorrectRealMeasUnitCount(measUnitCount))
                    throw new InvalidOperationException("Number of valid units do not match.");

                foreach (var unit in this.units)
                {
                    if (!unit.UnitEnabled) continue;
                    // Units of type 0x86 cannot be read from this file type, so the whole load
                    // fails.
                    if (unit.UnitType == 0x86)
                    {
                        throw new InvalidDataException("Reading of unit NR-C512 is not supported with file identifier [NR600R.DAT]");
                    }
                    unit.MeasUnitNumber = br.ReadInt32();
                }
                foreach (var unit in this.units)
                {
                    if (!unit.UnitEnabled) continue;

                    unit.SectionSize = br.ReadInt32();
                    fs.SkipInt32(1);
                    var startTime = new CFileTimeEx { LODWORD = br.ReadUInt32(), HIDWORD = br.ReadUInt32() };
                    var triggerTime = new CFileTimeEx { LODWORD = br.ReadUInt32(), HIDWORD = br.ReadUInt32() };
                    unit.TriggerTime = unit.FileTimeExToDouble(triggerTime.LODWORD == 0 && triggerTime.HIDWORD == 0 ? startTime : triggerTime);
                    unit.OffsetX = br.ReadInt32();
                    // A negative X offset is rejected before any samples are read.
                    if (unit.OffsetX < 0)
                    {
                        throw new InvalidDataException("Offset value is negative");
                    }
                    fs.SkipBytes(Marshal.SizeOf(typeof(CFileTimeEx)));
                    unit.DataType = br.ReadInt32();
                    fs.SkipInt32(1);
                    unit.SamplingDataCount = br.ReadInt32();
                    unit.ChannelCount = br.ReadInt32();
                    fs.SkipBytes(4);
                    // This file type stores 2-byte samples, so the size check uses 2 bytes per
                    // sample.
                    CheckSamplingDataSize(fs, unit.ChannelCount, unit.SamplingDataCount, 2);
                    for (var channelCount = 0; channelCount < unit.ChannelCount; channelCount++)
                    {
                        unit.ChannelIndexes.Add(br.ReadInt32());
                        unit.SamplingDatas.Add(new float[unit.SamplingDataCount]);
                    }
                    // Each unit's write position starts at the first sample before the record
                    // stream is read.
                    unit.ResetCurrentDataIndex();
                }
                // A non-zero shift flag means 2 extra bytes come before the first record.
                if (this.blockSize.DataShiftFlag != 0)
                {
                    fs.SkipBytes(2);
                }
                try
                {
                    // Each record is one unit byte (1 to 8) followed by one Int16 per channel of
                    // that unit. Any other byte ends the loop, and byte 0xff also resets the
                    // units' sampling counts.
                    while (true)
                    {
                        const int samplingBegin = 0;
                        const int samplingEnd = 7;
                        var unitNumber = br.ReadByte() - 1;
                        if (unitNumber.IsOutOfRange(samplingBegin, samplingEnd))
                        {
                            this.ResetSamplingCount(unitNumber + 1);
                            break;
                        }
                        // The unit is found by its position in units, not by its unit id.
                        var unit = this.units[unitNumber];
                        for (var channelCount = 0; channelCount < unit.ChannelCount; channelCount++)
                        {
                            unit.SamplingDatas[channelCount][unit.CurrentDataIndex] = br.ReadInt16();
                        }
                        unit.IncrementCurrentDataIndex();
                        // After each record, the first enabled unit decides the outcome: if it is
                        // not yet full, reading goes on; if it is full, an ApplicationException
                        // ends the loop.
                        foreach (var enabledUnit in this.units)
                        {
                            if (!enabledUnit.UnitEnabled) continue;
                            if (!enabledUnit.IsFullSamplingDatas())
                            {
                                break;
                            }
                            throw new ApplicationException("Sampling data acquisition has not been completed.");
                        }
                    }
                }
                catch (ApplicationException)
                {

                }
                catch (Exception e)
                {
                    // Other read errors, such as reaching the end of the file, are shown to the
                    // user, but the samples already read are still converted below.
                    MessageBox.Show(e.Message, this.GetType().ToString());
                }

                foreach (var unit in this.units)
                {
                    if (!unit.UnitEnabled) continue;
                    var enableChannelCount = 0;
                    foreach (var data in this.famosDatas[unit.MeasUnitNumber])
                    {
                        if (!data.ChannelEnabled) continue;
                        data.TriggerTime = unit.TriggerTime;
                        data.OffsetX = unit.OffsetX;
                        // Raw Int16 values are converted according to the channel's input range,
                        // and enabled channels are matched to stored arrays in order.
                        data.SamplingData = unit.SamplingDataToMeasData(data.InputRange, enableChannelCount);
                        if (!data.SlopeY.Equals(1d) || !data.OffsetY.Equals(0d))
                        {
                            data.SamplingData = data.SamplingData.Select(val => val * (float)data.SlopeY + (float)data.OffsetY).ToArray();
                        }
                        if (unit.InterpolatedDataEnabled)
                        {
                            data.DeltaX = unit.GetDeltaX(enableChannelCount, this.standardSamplingRate);
                            if (Math.Abs(data.DeltaX - this.standardSamplingRate) < 1.0)
                            {
                                var interpolationFactorCount = (int)(unit.SamplingRate / this.standardSamplingRate) - 1;
                                data.Comment = data.Comment.TrimEnd('\0').JoinString(interpolationFactorCount + "points interpolated").CutByteString(256);
                            }
                        }
                        enableChannelCount++;
                    }
                }
            }
        }
        /// <summary>
        /// Only the byte value 0xff resets the counts; an end byte of 0 or above 8 does nothing
        /// here.
        /// </summary>
        private void ResetSamplingCount(int unitNumber)
        {
            if (unitNumber != 0xff) return;
            foreach (var unit in this.units)
            {
                unit.ResetSamplingCount();
            }
        }
        #endregion

        #region ﾌﾟﾗｲﾍﾞｰﾄﾒｿｯﾄﾞ
        /// <summary>
        /// ユニット数がデータが読みだせるユニットと合致しているか
        /// </summary>
        private bool IsCorrectRealMeasUnitCount(int measUnitCount)
        {
            // Counts only enabled units, as only they have data in the measurement block.
            var cnt = this.units.Count(unit => unit.UnitEnabled);
            return measUnitCount == cnt;
        }
        /// <summary>
        /// Checks that the channel indexes (4 bytes each) and all samples fit in the rest of the
        /// file, using long arithmetic so large counts cannot overflow; negative counts are
        /// rejected.
        /// </summary>
        private static void CheckSamplingDataSize(FileStream fs, int channelCount, int samplingDataCount, int bytesPerSample)
        {
            var remaining = fs.Length - fs.Position;
            if (channelCount < 0 || samplingDataCount < 0
                || (long)channelCount * 4 + (long)channelCount * samplingDataCount * bytesPerSample > remaining)
            {
                throw new InvalidDataException("Sampling data count is wrong.");
            }
        }
        #endregion
    }
}
