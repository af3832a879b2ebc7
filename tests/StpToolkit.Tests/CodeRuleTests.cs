/*
 * Checks the parameter-code tables and the two vital-sign readers against hand-built values and
 * bytes. The table checks index the name and unit arrays by each enum value, so any enum member
 * added without a matching array entry fails here. The reader checks feed
 * ViridiaVitalSigns.ProcessPar a hand-written block and UnityVitalSigns.ProcessPar a packet, then
 * inspect what each returns and where the reader stops.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BedUtils;
using WDeviceData;
using Xunit;
using E = WDeviceData.ViridiaParCodes.EmeParCode;

namespace StpToolkit.Tests
{
    public class CodeRuleTests
    {
        [Fact]
        public void ParCodeTablesNameAndFormatEveryCode()
        {
            ViridiaParCodes v = new ViridiaParCodes();
            // Each ViridiaParCodes code except NullParCode must have a non-empty name at the index
            // equal to its value. A value past the array's end throws instead of failing the
            // assertion.
            foreach (E code in Enum.GetValues(typeof(E)).Cast<E>().Where(c => c != E.NullParCode))
                Assert.False(string.IsNullOrEmpty(v.EmeParCodeString[(int)code]), code.ToString());
            // The name and unit arrays are read in parallel by code, so they must be the same
            // length.
            Assert.Equal(v.EmeParCodeString.Length, v.EmeParCodeUom.Length);
            // GetValue rounds to a per-code precision: temperature 37.2 keeps one decimal, CO
            // 5.249 becomes "5.25" with two, and HR 80.4 becomes "80" with none.
            Assert.Equal(new[] { "37.2", "5.25", "80", "ARTs", "NBPd" },
                new[] { v.GetValue(E.TEMP_PAR, 37.2f), v.GetValue(E.CO_PAR, 5.249f), v.GetValue(E.HR_PAR, 80.4f), v.EmeParCodeString[59], v.EmeParCodeString[42] });
            // Both names are the same enum value, so either one reads the same table entry.
            Assert.Equal(E.DIAGNOSTIC_RHYTHM_PAR, E.RhyhtmcodeParCode);

            UnityParCodes u = new UnityParCodes();
            // Every Unity code needs a unit entry; an empty string passes, but null does not.
            foreach (UnityParCodes.EmeParCode code in Enum.GetValues(typeof(UnityParCodes.EmeParCode)))
                Assert.NotNull(u.EmeParCodeUom[(int)code]);
            // ST values round to one decimal (1.46 becomes "1.5"), and SpO2 to a whole number
            // (97.6 becomes "98").
            Assert.Equal(new[] { "SPO2-%", "PVC", "1.5", "98" },
                new[] { u.EmeParCodeString[(int)UnityParCodes.EmeParCode.SPO2_PCT], u.EmeParCodeString[(int)UnityParCodes.EmeParCode.ECG_PVC],
                        u.GetValue(UnityParCodes.EmeParCode.ECG_1_ST, 1.46f), u.GetValue(UnityParCodes.EmeParCode.SPO2_PCT, 97.6f) });
        }

        [Fact]
        public void RhythmAndWaveLabels()
        {
            ViridiaParCodes v = new ViridiaParCodes();
            Assert.Equal("V-Fib/V-Tach", v.GetRhythmLabel(ViridiaParCodes.RhythmCodes.VFIB_VTACH));
            // A rhythm code with no label falls back to "Rhythm " followed by its number, here
            // "Rhythm 99".
            Assert.Equal("Rhythm 99", v.GetRhythmLabel((ViridiaParCodes.RhythmCodes)99));
            // An unknown site type also falls back to its number, and SPO2 has an empty unit.
            Assert.Equal(new[] { "ABP", "RESP", "12345", "mmHg", "" },
                new[] { v.GetSiteLabel(ViridiaParCodes.ParTypes.ABP_PAR), v.GetSiteLabel(ViridiaParCodes.ParTypes.PiX_RESP_PAR),
                        v.GetSiteLabel((ViridiaParCodes.ParTypes)12345), v.GetUomLabel(ViridiaParCodes.ParTypes.CVP_PAR), v.GetUomLabel(ViridiaParCodes.ParTypes.SPO2_PAR) });
        }

        [Fact]
        public void ViridiaVitalsDecodeFloatTypeAndSkipUnknownLabels()
        {
            Assert.Equal(8388607f, ViridiaVitalSigns.DecodeFloat(0x007FFFFF));
            // Both special inputs read as 8388607. Ordinary values are mantissa times ten to the
            // exponent: -15 with -1 gives -1.5, and 12 with 2 gives 1200.
            Assert.Equal(8388607f, ViridiaVitalSigns.DecodeFloat(StpFiles.Float11073(-0x800000, 0)));
            Assert.Equal(-1.5f, ViridiaVitalSigns.DecodeFloat(StpFiles.Float11073(-15, -1)));
            Assert.Equal(1200f, ViridiaVitalSigns.DecodeFloat(StpFiles.Float11073(12, 2)));

            // The block is an Int32 count of 2, then two 60-byte records (3 Int32s and 48 zero
            // bytes, then 4 Int32s and 44 bytes). The first record has code 777, which is not in
            // the table. The trailing 3 is read after the records to show the reader stopped
            // exactly at the block's end.
            byte[] block = StpFiles.Bytes(w =>
            {
                w.Write(2);
                w.Write(777); w.Write(0); w.Write(1); w.Write(new byte[48]);
                w.Write((int)ViridiaParCodes.ParTypes.SPO2_PAR); w.Write(5); w.Write(1); w.Write(StpFiles.Float11073(98, 0)); w.Write(new byte[44]);
                w.Write(3);
            });
            BinaryReader br = new BinaryReader(new MemoryStream(block));
            ArrayList list = new ViridiaVitalSigns("BED01").ProcessPar(br);
            // The unknown code is dropped. The list holds a leading entry labelled with the bed,
            // then the SpO2 record.
            Assert.Equal(2, list.Count);
            Assert.Equal("BED01", ((ViridiaParData)list[0]).ParLabel);
            ViridiaParData spo2 = (ViridiaParData)list[1];
            // The value and the time 5 come straight from the second record.
            Assert.Equal(new object[] { E.SPO2_PAR, 98f, 5 }, new object[] { spo2.Par, spo2.ParValue, spo2.ParTime });
            Assert.Equal(3, br.ReadInt32());
        }

        [Fact]
        public void UnityPacketIsNotFoundInWavesOrBlocks()
        {
            // The constructor ignores both arguments, so empty ones are fine.
            UnityVitalSigns vs = new UnityVitalSigns("", false);
            string name = "unchanged";
            byte[] packet = StpFiles.Bytes(w => StpFiles.ParPacket(w, 1700000000, 7, "SMITH", new StpFiles.URec { Code = UnityParCodes.EmeParCode.ART_M, Channel = 3, Value = 90 }));
            // A wave frame or a following block starts with one of these bytes instead of the 0x7E
            // sync byte, so each altered copy must read as no packet.
            foreach (byte first in new byte[] { 0x04, 0x00, 0xa5, 0x55, 86, 0x57 })
            {
                byte[] other = (byte[])packet.Clone();
                other[0] = first;
                Assert.Null(vs.ProcessPar(new BinReader(other), ref name));
            }
            // One byte short fails the check that start plus length fits the stream. patName is
            // assigned only after a packet has been fully read, so it keeps "unchanged".
            Assert.Null(vs.ProcessPar(new BinReader(packet.Take(packet.Length - 1).ToArray()), ref name));
            Assert.Equal("unchanged", name);

            ArrayList pars = vs.ProcessPar(new BinReader(packet), ref name);
            Assert.Equal("SMITH", name);
            Assert.Equal(7, vs.TTX);
            // Entry 0 is the PAR_NONE header, which carries the packet's own time.
            Assert.Equal(1700000000, ((UnityParData)pars[0]).ParTime);
            // The packet has ART_M on channel 3. Wave id 29 maps to channel 29 - 27 + 1 = 3,
            // giving "ART". Id 27 maps to channel 1, which has no record, so it falls back to
            // "BP1", as does a null array. Id 62 maps to gas channel 2, which has no gas record,
            // so it gives "GAS2".
            Assert.Equal(new[] { "ART", "BP1", "BP1", "GAS2" },
                new[] { vs.GetBpSiteLabel(pars, 29), vs.GetBpSiteLabel(pars, 27), vs.GetBpSiteLabel(null, 27), vs.GetGasSiteLabel(pars, 62) });
        }
    }
}
