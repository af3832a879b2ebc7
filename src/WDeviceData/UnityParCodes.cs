/*
 * Gives display text for the parameter codes of UnityParData. EmeParCode values index the rows of
 * a fixed name, unit and format table. The constructor copies names and units into arrays indexed
 * by code, and GetValue formats a value with its row's pattern. Because rows are matched by
 * position, a member added to the enum needs a row at the same place in the table.
 */
using System.Collections.Generic;

namespace WDeviceData
{
    // GE Unity parameter codes, as a parameter packet carries them, with the name, unit and
    // value format of each.
    public class UnityParCodes
    {
        /// <summary>
        /// Members take 0, 1, 2 and so on in declaration order, ending with BIS at 62, and that
        /// order is the table's row order. UnityVitalSigns casts the packet's UInt16 straight to
        /// this enum, so inserting or renumbering a member changes what packets decode to as well
        /// as the labels.
        /// </summary>
        public enum EmeParCode
        {
            PAR_NONE = 0,
            ECG_HR,
            ECG_PVC,
            ECG_1_LEAD,
            ECG_2_LEAD,
            ECG_3_LEAD,
            ECG_4_LEAD,
            ECG_V_LEAD,
            ECG_AVR_LEAD,
            ECG_AVL_LEAD,
            ECG_AVF_LEAD,
            ECG_V1_ST,
            ECG_V2_ST,
            ECG_V3_ST,
            ECG_V4_ST,
            ECG_V5_ST,
            ECG_V6_ST,
            ECG_1_ST,
            ECG_2_ST,
            ECG_3_ST,
            ECG_4_ST,
            ECG_V_ST,
            /// <summary>
            /// ART_S through SP_M form five systolic, diastolic and mean triples; together with
            /// CVP_M to UVC_M they are the codes UnityVitalSigns turns into BP site labels, and CPP
            /// is not.
            /// </summary>
            ART_S,
            ART_D,
            ART_M,
            FEM_S,
            FEM_D,
            FEM_M,
            PA_S,
            PA_D,
            PA_M,
            UAC_S,
            UAC_D,
            UAC_M,
            SP_S,
            SP_D,
            SP_M,
            CVP_M,
            LA_M,
            RA_M,
            ICP_M,
            UVC_M,
            CPP,
            NBP_S,
            NBP_D,
            NBP_M,
            SPO2_PCT,
            SPO2_R,
            RESP_RATE,
            /// <summary>
            /// The expired and inspired codes of CO2, O2, N2O and AA are the ones UnityVitalSigns
            /// maps to gas sites; CO2_RR is not among them.
            /// </summary>
            CO2_EXP,
            CO2_INSP,
            CO2_RR,
            O2_EXP,
            O2_INSP,
            N2O_EXP,
            N2O_INSP,
            AA_EXP,
            AA_INSP,
            TEMP_1,
            TEMP_2,
            SVO2,
            CO,
            BIS
        }

        // name, unit and value format, in the order of EmeParCode
        private static readonly string[,] Table =
        {
            { "", "", "0" },
            { "HR", "bpm", "0" },
            { "PVC", "/min", "0" },
            { "ST-I", "mm", "0.0" },
            { "ST-II", "mm", "0.0" },
            { "ST-III", "mm", "0.0" },
            { "ST-4", "mm", "0.0" },
            { "ST-V", "mm", "0.0" },
            { "ST-AVR", "mm", "0.0" },
            { "ST-AVL", "mm", "0.0" },
            { "ST-AVF", "mm", "0.0" },
            { "ST-V1", "mm", "0.0" },
            { "ST-V2", "mm", "0.0" },
            { "ST-V3", "mm", "0.0" },
            { "ST-V4", "mm", "0.0" },
            { "ST-V5", "mm", "0.0" },
            { "ST-V6", "mm", "0.0" },
            { "ST1", "mm", "0.0" },
            { "ST2", "mm", "0.0" },
            { "ST3", "mm", "0.0" },
            { "ST4", "mm", "0.0" },
            { "STV", "mm", "0.0" },
            { "ART-S", "mmHg", "0" },
            { "ART-D", "mmHg", "0" },
            { "ART-M", "mmHg", "0" },
            { "FEM-S", "mmHg", "0" },
            { "FEM-D", "mmHg", "0" },
            { "FEM-M", "mmHg", "0" },
            { "PA-S", "mmHg", "0" },
            { "PA-D", "mmHg", "0" },
            { "PA-M", "mmHg", "0" },
            { "UAC-S", "mmHg", "0" },
            { "UAC-D", "mmHg", "0" },
            { "UAC-M", "mmHg", "0" },
            { "SP-S", "mmHg", "0" },
            { "SP-D", "mmHg", "0" },
            { "SP-M", "mmHg", "0" },
            { "CVP-M", "mmHg", "0" },
            { "LA-M", "mmHg", "0" },
            { "RA-M", "mmHg", "0" },
            { "ICP-M", "mmHg", "0" },
            { "UVC-M", "mmHg", "0" },
            { "CPP", "mmHg", "0" },
            { "NBP-S", "mmHg", "0" },
            { "NBP-D", "mmHg", "0" },
            { "NBP-M", "mmHg", "0" },
            { "SPO2-%", "%", "0" },
            { "SPO2-R", "bpm", "0" },
            { "RESP", "br/min", "0" },
            { "CO2-EX", "mmHg", "0" },
            { "CO2-IN", "mmHg", "0" },
            { "CO2-RR", "br/min", "0" },
            { "O2-EX", "%", "0" },
            { "O2-IN", "%", "0" },
            { "N2O-EX", "%", "0" },
            { "N2O-IN", "%", "0" },
            { "AA-EX", "%", "0.0" },
            { "AA-IN", "%", "0.0" },
            { "TMP-1", "degC", "0.0" },
            { "TMP-2", "degC", "0.0" },
            { "SVO2", "%", "0" },
            { "CO", "l/min", "0.00" },
            { "BIS", "", "0" }
        };

        /// <summary>
        /// Indexed by (int)EmeParCode: EmeParCodeString[1] is "HR" and EmeParCodeString[0] is
        /// empty.
        /// </summary>
        public string[] EmeParCodeString;
        public string[] EmeParCodeUom;

        public UnityParCodes()
        {
            // The arrays take their length from the table's 63 rows, so any code from 0 to 62
            // indexes them.
            int n = Table.GetLength(0);
            EmeParCodeString = new string[n];
            EmeParCodeUom = new string[n];
            for (int i = 0; i < n; i++)
            {
                EmeParCodeString[i] = Table[i, 0];
                EmeParCodeUom[i] = Table[i, 1];
            }
        }

        /// <summary>
        /// The pattern comes from the code's row, using .NET custom number formatting in the
        /// current culture. CO 4.567 becomes "4.57" and HR 72.6 becomes "73", while a code outside
        /// 0 to 62 falls back to "0.##", giving "12.5" for 12.5. A no-data 8388607 is formatted
        /// like any other value.
        /// </summary>
        public string GetValue(EmeParCode code, float value)
        {
            int i = (int)code;
            return value.ToString(i >= 0 && i < Table.GetLength(0) ? Table[i, 2] : "0.##");
        }
    }
}
