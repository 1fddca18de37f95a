/*
 * Concrete unit whose three unit-specific operations all throw NotSupportedException, so an
 * instance offers only the shared base parsing and helpers.
 */
using System;
using System.IO;

namespace Evvivo.Nr600Importer
{
    public class Nr600Unit600 : Nr600Unit
    {
        public Nr600Unit600(FileStream fs, BinaryReader br, int unitType) : base(fs, br, unitType)
        {
        }
        public override string ConvertUnitYString(int inputRange, int ch)
        {
            throw new NotSupportedException();
        }

        public override void LoadMeasUnitSpecific()
        {
            throw new NotSupportedException();
        }

        public override float[] SamplingDataToMeasData(short inputRange, int ch)
        {
            throw new NotSupportedException();
        }
    }
}
