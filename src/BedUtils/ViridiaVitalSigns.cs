/*
 * Turns the vitals block into a flat list of values. ProcessPar reads the record count, then looks
 * up each 60-byte record's label in the static Codes table, which BuildCodes fills once when the
 * type is initialized. It emits one ViridiaParData per value, decoded by DecodeFloat. The reader
 * must stand on the record count when ProcessPar is called. The only instance state is the bed
 * label copied into the head item, so one instance can read any number of blocks in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using WDeviceData;

namespace BedUtils
{
    // Reads the vitals block that follows the wave block in a Viridia PATIENT_DATA_OBJECT
    // and leaves the reader on the alarm count after it. Layout, little-endian:
    //
    //   Int32  n                 number of records
    //   n records of 60 bytes:
    //     0  Int32     label     ViridiaParCodes.ParTypes of the measurement
    //     4  Int32     time      Unix time of the value (an NBP carries the time it was taken)
    //     8  Int32     count     values used below: 1, or 3 for systolic, diastolic, mean
    //     12 3 x Int32 values    IEEE 11073 FLOAT-Type: signed 8-bit exponent, signed 24-bit
    //                            mantissa; the mantissa 0x7FFFFF (NaN) and the other special
    //                            values mean no data and come out as 8388607
    //     24 36 bytes            not used
    //
    // Item 0 of the returned list heads the block (ParLabel the bed, ParValue the number of
    // values); items 1.. are one ViridiaParData per value. Records of unknown labels are skipped.
    public class ViridiaVitalSigns
    {
        /// <summary>
        /// Every record is read whole at this size, including its unused tail, so the next record
        /// starts at the right offset even when a label is skipped.
        /// </summary>
        public const int RecordSize = 60;
        /// <summary>
        /// Returned by DecodeFloat for every special mantissa, so a missing value reaches the list
        /// as this number rather than as NaN or zero.
        /// </summary>
        public const float NoData = 8388607f;

        /// <summary>
        /// Maps a record's label to the one or three EmeParCodes its values become, in the order
        /// the values appear in the record.
        /// </summary>
        private static readonly Dictionary<ViridiaParCodes.ParTypes, ViridiaParCodes.EmeParCode[]> Codes = BuildCodes();

        /// <summary>
        /// Copied into ParLabel of the head item of every list this instance returns.
        /// </summary>
        private readonly string bed;

        public ViridiaVitalSigns(string bed)
        {
            this.bed = bed;
        }

        /// <summary>
        /// Advances the caller's BinaryReader past the count and all n records. A block that ends
        /// early throws EndOfStreamException, here or in ReadInt32, after part of the block has
        /// already been consumed, so the reader is then not on a record boundary.
        /// </summary>
        public ArrayList ProcessPar(BinaryReader br)
        {
            ArrayList list = new ArrayList();
            // The head is added first so it sits at index 0, but its ParValue can only be filled
            // after the loop, once skipped labels and clamped counts are known.
            ViridiaParData head = new ViridiaParData();
            head.Par = ViridiaParCodes.EmeParCode.NullParCode;
            head.ParLabel = bed;
            list.Add(head);

            // A zero or negative count runs no records and returns the head alone, with ParValue
            // 0.
            int n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                byte[] rec = br.ReadBytes(RecordSize);
                // BinaryReader.ReadBytes returns a shorter array at the end of the stream instead
                // of throwing, so the short read becomes an exception here rather than a partial
                // record decoded from zeros.
                if (rec.Length < RecordSize)
                    throw new EndOfStreamException("Vitals record cut short.");

                ViridiaParCodes.EmeParCode[] codes;
                // Any Int32 casts to ParTypes. Labels absent from Codes, such as CO2_PAR or any
                // PiX_ member, are skipped only after their full 60 bytes have been read.
                if (!Codes.TryGetValue((ViridiaParCodes.ParTypes)BitConverter.ToInt32(rec, 0), out codes))
                    continue;

                int time = BitConverter.ToInt32(rec, 4);
                // The record's own count is clamped to the three value slots and to the codes the
                // label has. An HR record claiming 3 values yields 1, an NBP record claiming 1
                // yields only NBP_S_PAR, and a negative count yields none.
                int count = Math.Min(Math.Min(BitConverter.ToInt32(rec, 8), 3), codes.Length);
                for (int k = 0; k < count; k++)
                {
                    ViridiaParData pd = new ViridiaParData();
                    pd.Par = codes[k];
                    // All values of a record share its time, so systolic, diastolic and mean of
                    // one NBP carry the same ParTime.
                    pd.ParTime = time;
                    // Value k sits at byte 12 + 4k, that is at 12, 16 and 20.
                    pd.ParValue = DecodeFloat(BitConverter.ToInt32(rec, 12 + 4 * k));
                    list.Add(pd);
                }
            }

            // Counts only the values actually emitted: an HR record plus an NBP record give 1 + 3
            // = 4, with list.Count 5.
            head.ParValue = list.Count - 1;
            return list;
        }

        /// <summary>
        /// Unpacks a 32-bit value whose top byte is a signed power of ten and whose low 24 bits are
        /// a signed mantissa; the result is mantissa times ten to the exponent.
        /// </summary>
        public static float DecodeFloat(int raw)
        {
            // Shifting left then arithmetic right sign-extends the low 24 bits, and raw >> 24
            // keeps the top byte's sign. Raw 0xFF0003D9 gives mantissa 985 and exponent -1, so
            // 98.5.
            int mantissa = (raw << 8) >> 8;
            int exponent = raw >> 24;
            // Any mantissa of magnitude 8388606 or more counts as special. In the 24-bit field
            // that covers 0x7FFFFE, 0x7FFFFF and 0x800000 through 0x800002.
            if (mantissa >= 0x7FFFFE || mantissa <= -0x7FFFFE)
                return NoData;
            // Computed in double and narrowed to float, so a large exponent can overflow to
            // infinity and a very small one can round to zero.
            return (float)(mantissa * Math.Pow(10, exponent));
        }

        /// <summary>
        /// Each label is registered through one of two helpers. The dictionary indexer is used, so
        /// a label registered twice keeps its last codes instead of throwing.
        /// </summary>
        private static Dictionary<ViridiaParCodes.ParTypes, ViridiaParCodes.EmeParCode[]> BuildCodes()
        {
            Dictionary<ViridiaParCodes.ParTypes, ViridiaParCodes.EmeParCode[]> d = new Dictionary<ViridiaParCodes.ParTypes, ViridiaParCodes.EmeParCode[]>();
            Action<ViridiaParCodes.ParTypes, ViridiaParCodes.EmeParCode> one = (p, c) => d[p] = new[] { c };
            // Relies on the systolic, diastolic and mean members of EmeParCode being consecutive.
            // ABP_S_PAR 29 gives 29, 30, 31, that is ABP_S, ABP_D and ABP_M, so renumbering them
            // would mislabel the values.
            Action<ViridiaParCodes.ParTypes, ViridiaParCodes.EmeParCode> three = (p, s) => d[p] = new[] { s, s + 1, s + 2 };

            one(ViridiaParCodes.ParTypes.HR_PAR, ViridiaParCodes.EmeParCode.HR_PAR);
            one(ViridiaParCodes.ParTypes.PVC_PAR, ViridiaParCodes.EmeParCode.PVC_PAR);
            one(ViridiaParCodes.ParTypes.RESP_PAR, ViridiaParCodes.EmeParCode.RESP_PAR);
            one(ViridiaParCodes.ParTypes.PULSE_PAR, ViridiaParCodes.EmeParCode.PULSE_PAR);
            one(ViridiaParCodes.ParTypes.SPO2_PAR, ViridiaParCodes.EmeParCode.SPO2_PAR);
            one(ViridiaParCodes.ParTypes.TEMP_PAR, ViridiaParCodes.EmeParCode.TEMP_PAR);
            one(ViridiaParCodes.ParTypes.TSKIN_PAR, ViridiaParCodes.EmeParCode.TSKIN_PAR);
            one(ViridiaParCodes.ParTypes.TCORE_PAR, ViridiaParCodes.EmeParCode.TCORE_PAR);
            one(ViridiaParCodes.ParTypes.TRECT_PAR, ViridiaParCodes.EmeParCode.TRECT_PAR);
            one(ViridiaParCodes.ParTypes.TESOPH_PAR, ViridiaParCodes.EmeParCode.TESOPH_PAR);
            one(ViridiaParCodes.ParTypes.TNASO_PAR, ViridiaParCodes.EmeParCode.TNASO_PAR);
            one(ViridiaParCodes.ParTypes.TART_PAR, ViridiaParCodes.EmeParCode.TART_PAR);
            one(ViridiaParCodes.ParTypes.TVEN_PAR, ViridiaParCodes.EmeParCode.TVEN_PAR);
            one(ViridiaParCodes.ParTypes.TBLOOD_PAR, ViridiaParCodes.EmeParCode.TBLOOD_PAR);
            one(ViridiaParCodes.ParTypes.ST_I_PAR, ViridiaParCodes.EmeParCode.ST_I_PAR);
            one(ViridiaParCodes.ParTypes.ST_II_PAR, ViridiaParCodes.EmeParCode.ST_II_PAR);
            one(ViridiaParCodes.ParTypes.ST_III_PAR, ViridiaParCodes.EmeParCode.ST_III_PAR);
            one(ViridiaParCodes.ParTypes.ST_AVR_PAR, ViridiaParCodes.EmeParCode.ST_AVR_PAR);
            one(ViridiaParCodes.ParTypes.ST_AVL_PAR, ViridiaParCodes.EmeParCode.ST_AVL_PAR);
            one(ViridiaParCodes.ParTypes.ST_AVF_PAR, ViridiaParCodes.EmeParCode.ST_AVF_PAR);
            one(ViridiaParCodes.ParTypes.ST_V1_PAR, ViridiaParCodes.EmeParCode.ST_V1_PAR);
            one(ViridiaParCodes.ParTypes.ST_V2_PAR, ViridiaParCodes.EmeParCode.ST_V2_PAR);
            one(ViridiaParCodes.ParTypes.ST_V3_PAR, ViridiaParCodes.EmeParCode.ST_V3_PAR);
            one(ViridiaParCodes.ParTypes.ST_V4_PAR, ViridiaParCodes.EmeParCode.ST_V4_PAR);
            one(ViridiaParCodes.ParTypes.ST_V5_PAR, ViridiaParCodes.EmeParCode.ST_V5_PAR);
            one(ViridiaParCodes.ParTypes.ST_V6_PAR, ViridiaParCodes.EmeParCode.ST_V6_PAR);
            one(ViridiaParCodes.ParTypes.ST_V_PAR, ViridiaParCodes.EmeParCode.ST_V_PAR);
            one(ViridiaParCodes.ParTypes.ST_MCL_PAR, ViridiaParCodes.EmeParCode.ST_MCL_PAR);
            // These seven pressures, ABP, AO, PAP, UAP, NBP, ART and P1, carry three values per
            // record; the other pressures, such as CVP_PAR below, are registered with one.
            three(ViridiaParCodes.ParTypes.ABP_PAR, ViridiaParCodes.EmeParCode.ABP_S_PAR);
            three(ViridiaParCodes.ParTypes.AO_PAR, ViridiaParCodes.EmeParCode.AO_S_PAR);
            three(ViridiaParCodes.ParTypes.PAP_PAR, ViridiaParCodes.EmeParCode.PAP_S_PAR);
            three(ViridiaParCodes.ParTypes.UAP_PAR, ViridiaParCodes.EmeParCode.UAP_S_PAR);
            three(ViridiaParCodes.ParTypes.NBP_PAR, ViridiaParCodes.EmeParCode.NBP_S_PAR);
            three(ViridiaParCodes.ParTypes.ART_PAR, ViridiaParCodes.EmeParCode.ART_S_PAR);
            three(ViridiaParCodes.ParTypes.P1_PAR, ViridiaParCodes.EmeParCode.P1_S_PAR);
            one(ViridiaParCodes.ParTypes.CVP_PAR, ViridiaParCodes.EmeParCode.CVP_PAR);
            one(ViridiaParCodes.ParTypes.LAP_PAR, ViridiaParCodes.EmeParCode.LAP_PAR);
            one(ViridiaParCodes.ParTypes.RAP_PAR, ViridiaParCodes.EmeParCode.RAP_PAR);
            one(ViridiaParCodes.ParTypes.ICP_PAR, ViridiaParCodes.EmeParCode.ICP_PAR);
            one(ViridiaParCodes.ParTypes.UVP_PAR, ViridiaParCodes.EmeParCode.UVP_PAR);
            one(ViridiaParCodes.ParTypes.PAWP_PAR, ViridiaParCodes.EmeParCode.PAWP_PAR);
            one(ViridiaParCodes.ParTypes.CPP_PAR, ViridiaParCodes.EmeParCode.CPP_PAR);
            one(ViridiaParCodes.ParTypes.CO_PAR, ViridiaParCodes.EmeParCode.CO_PAR);
            one(ViridiaParCodes.ParTypes.CI_PAR, ViridiaParCodes.EmeParCode.CI_PAR);
            one(ViridiaParCodes.ParTypes.CCO_PAR, ViridiaParCodes.EmeParCode.CCO_PAR);
            one(ViridiaParCodes.ParTypes.CCI_PAR, ViridiaParCodes.EmeParCode.CCI_PAR);
            one(ViridiaParCodes.ParTypes.SVR_PAR, ViridiaParCodes.EmeParCode.SVR_PAR);
            one(ViridiaParCodes.ParTypes.SVRI_PAR, ViridiaParCodes.EmeParCode.SVRI_PAR);
            one(ViridiaParCodes.ParTypes.EtCO2_PAR, ViridiaParCodes.EmeParCode.ETCO2_PAR);
            one(ViridiaParCodes.ParTypes.IMCO2_PAR, ViridiaParCodes.EmeParCode.IMCO2_PAR);
            one(ViridiaParCodes.ParTypes.AWRR_PAR, ViridiaParCodes.EmeParCode.AWRR_PAR);
            one(ViridiaParCodes.ParTypes.PIP_PAR, ViridiaParCodes.EmeParCode.PIP_PAR);
            one(ViridiaParCodes.ParTypes.TV_PAR, ViridiaParCodes.EmeParCode.TV_PAR);
            one(ViridiaParCodes.ParTypes.SvO2_PAR, ViridiaParCodes.EmeParCode.SVO2_PAR);
            one(ViridiaParCodes.ParTypes.tcpO2_PAR, ViridiaParCodes.EmeParCode.TCPO2_PAR);
            one(ViridiaParCodes.ParTypes.tcpCO2_PAR, ViridiaParCodes.EmeParCode.TCPCO2_PAR);
            one(ViridiaParCodes.ParTypes.dSpO2_PAR, ViridiaParCodes.EmeParCode.DSPO2_PAR);
            one(ViridiaParCodes.ParTypes.BIS_PAR, ViridiaParCodes.EmeParCode.BIS_PAR);
            one(ViridiaParCodes.ParTypes.QTc_PAR, ViridiaParCodes.EmeParCode.QTC_PAR);
            one(ViridiaParCodes.ParTypes.dQTc_PAR, ViridiaParCodes.EmeParCode.DQTC_PAR);
            one(ViridiaParCodes.ParTypes.STindx_PAR, ViridiaParCodes.EmeParCode.STINDX_PAR);
            one(ViridiaParCodes.ParTypes.RSO2_PAR, ViridiaParCodes.EmeParCode.RSO2_PAR);
            one(ViridiaParCodes.ParTypes.INO2_PAR, ViridiaParCodes.EmeParCode.INO2_PAR);
            one(ViridiaParCodes.ParTypes.T1_PAR, ViridiaParCodes.EmeParCode.T1_PAR);
            one(ViridiaParCodes.ParTypes.T2_PAR, ViridiaParCodes.EmeParCode.T2_PAR);
            // The rhythm label decodes to DIAGNOSTIC_RHYTHM_PAR, which shares its value 80 with
            // RhyhtmcodeParCode.
            one(ViridiaParCodes.ParTypes.RHYTHM_PAR, ViridiaParCodes.EmeParCode.DIAGNOSTIC_RHYTHM_PAR);
            return d;
        }
    }
}
