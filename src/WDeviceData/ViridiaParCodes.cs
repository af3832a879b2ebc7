/*
 * Turns the codes found in records into text. ParTypes holds the raw label numbers that records
 * carry, EmeParCode the compact codes that ViridiaVitalSigns emits, and RhythmCodes the values of
 * a rhythm parameter. A private table keyed by EmeParCode feeds both the constructor, which copies
 * names and units into arrays indexed by code, and GetValue, which takes its format from it.
 * GetRhythmLabel, GetSiteLabel and GetUomLabel turn rhythm codes and wave labels into text without
 * using any instance state.
 */
using System;
using System.Collections.Generic;

namespace WDeviceData
{
    // Philips parameter codes. ParTypes are the monitor's labels of waves and vitals (Viridia,
    // and PIIC iX with PiX_); EmeParCode are the parameters written to the XML, with a name,
    // a unit and a value format each.
    public class ViridiaParCodes
    {
        /// <summary>
        /// Values are the raw Int32 labels read from records and matched as numbers, so changing a
        /// value makes records with that label go unrecognized. Names are output text too, because
        /// GetSiteLabel builds wave labels from them.
        /// </summary>
        public enum ParTypes
        {
            /// <summary>
            /// Zero, which GetSiteLabel renders as "NULL".
            /// </summary>
            NULL_PAR = 0,
            /// <summary>
            /// Only the members registered in ViridiaVitalSigns.BuildCodes decode as vitals; the
            /// rest reach text only through GetSiteLabel and GetUomLabel.
            /// </summary>
            HR_PAR = 3223857,
            RESP_PAR = 3230796,
            PVC_PAR = 3251099,
            /// <summary>
            /// CVP, LAP, ICP, RAP and UVP are registered with one code each in BuildCodes and get
            /// "mmHg" from GetUomLabel.
            /// </summary>
            CVP_PAR = 3289912,
            LAP_PAR = 3289913,
            ICP_PAR = 3289918,
            RAP_PAR = 3289927,
            UVP_PAR = 3290050,
            /// <summary>
            /// Each temperature label maps one-to-one to an EmeParCode temperature that formats
            /// with "0.0".
            /// </summary>
            TEMP_PAR = 3822676,
            TSKIN_PAR = 3822775,
            TCORE_PAR = 3822776,
            TRECT_PAR = 3822777,
            TESOPH_PAR = 3822778,
            TNASO_PAR = 3822779,
            TART_PAR = 3822780,
            TVEN_PAR = 3822781,
            TBLOOD_PAR = 3890268,
            PULSE_PAR = 4207154,
            SPO2_PAR = 4214093,
            SPO2pc79_PAR = 4225401,
            SPO2V_PAR = 10066329,
            /// <summary>
            /// These six labels are registered with three codes each in BuildCodes, so one record
            /// yields systolic, diastolic and mean values.
            /// </summary>
            ABP_PAR = 3289908,
            PAP_PAR = 3289914,
            ART_PAR = 3289919,
            AO_PAR = 3289928,
            UAP_PAR = 3290046,
            NBP_PAR = 3556163,
            /// <summary>
            /// ST_I_PAR to ST_V_PAR and ST_MCL_PAR decode as vitals; ST_MCL1_PAR to ST_MCL6_PAR are
            /// not registered in BuildCodes, so their records are skipped.
            /// </summary>
            ST_I_PAR = 3235939,
            ST_II_PAR = 3235940,
            ST_III_PAR = 3235941,
            ST_AVR_PAR = 3235942,
            ST_AVL_PAR = 3235943,
            ST_AVF_PAR = 3235944,
            ST_V1_PAR = 3235945,
            ST_V2_PAR = 3235946,
            ST_V3_PAR = 3235947,
            ST_V4_PAR = 3235948,
            ST_V5_PAR = 3235949,
            ST_V6_PAR = 3235950,
            ST_V_PAR = 3235951,
            ST_MCL1_PAR = 3235952,
            ST_MCL2_PAR = 3235953,
            ST_MCL3_PAR = 3235954,
            ST_MCL4_PAR = 3235955,
            ST_MCL5_PAR = 3235956,
            ST_MCL6_PAR = 3235957,
            ST_MCL_PAR = 3235958,
            /// <summary>
            /// ECG leads: GetUomLabel gives these 14 unprefixed members the unit "mV".
            /// </summary>
            I_PAR = 4487317,
            II_PAR = 4487318,
            III_PAR = 4487319,
            AVR_PAR = 4487320,
            AVL_PAR = 4487321,
            AVF_PAR = 4487322,
            V_PAR = 4487323,
            V1_PAR = 4487324,
            V2_PAR = 4487325,
            V3_PAR = 4487326,
            V4_PAR = 4487327,
            V5_PAR = 4487328,
            V6_PAR = 4487329,
            MCL_PAR = 4487330,
            AWP_PAR	=	4411215,
            AWF_PAR = 4411472,
            AWRR_PAR = 3494739,
            PIP_PAR	=	4411729,
            TV_PAR	= 4411986,
            PAWP_PAR = 3300187,
            CO_PAR = 3889754,
            CI_PAR = 3920594,
            CO2_PAR = 3495510,
            EtCO2_PAR	=	3495511,
            IMCO2_PAR	=	3495512,
            SvO2_PAR	=	4356730,
            SpvO2_PAR = 3208950,
            BIS_PAR	=	3199184,
            EEG_PAR	=	3199441,
            tcpO2_PAR = 4742750,
            tcpCO2_PAR = 4741465,
            dSpO2_PAR = 3289332,
            BAP_PAR = 3289885,
            SpO2l_PAR = 4225527,
            SpO2r_PAR = 4225528,
            PLETHl_PAR = 4214266,
            PLETHr_PAR = 4214267,
            /// <summary>
            /// None of the labels from SPO2T_PAR to PULSEt_PAR is registered in BuildCodes, so
            /// vitals records carrying them are skipped.
            /// </summary>
            SPO2T_PAR=4225300,
            PULSET_PAR=4207125,
            HRT_PR=3420465,
            PVCT_PAR=3447707,
            RHYTHMT_PAR=3447964,
            ECTOPICT_PAR=3448221,
            RESPT_PAR=3624012,
            PULSEt_PAR=3289650,
            CCO_PAR=3913398,
            CCI_PAR=3922136,
            SVR_PAR=3163204,
            SVRI_PAR=3163461,
            STindx_PAR=3264463,
            PLETHt_PAR=4214038,
            IC1_PAR=3289879,
            IC2_PAR=3289880,
            /// <summary>
            /// RHYTHM_PAR decodes to DIAGNOSTIC_RHYTHM_PAR, whose values GetRhythmLabel can turn
            /// into text once cast to RhythmCodes; ECTOPIC_PAR is not registered.
            /// </summary>
            RHYTHM_PAR=3251356,
            ECTOPIC_PAR=3251613,
            CPP_PAR=3177339,
            /// <summary>
            /// P1_PAR is registered with three codes, P1_S_PAR to P1_M_PAR; P1_7F_PAR and P2_PAR
            /// are not registered.
            /// </summary>
            P1_PAR=3289983,
            P1_7F_PAR=3309439,
            P2_PAR=3289987,
            QTc_PAR=3229768,
            dQTc_PAR=3230025,
            /// <summary>
            /// RSO2_PAR, INO2_PAR, T1_PAR and T2_PAR are registered in BuildCodes and decode as
            /// vitals like the larger labels; SPL_PAR, ST1_PAR and ST2_PAR are not.
            /// </summary>
            RSO2_PAR = 224,
            SPL_PAR = 225,
            INO2_PAR = 43,
            ST1_PAR = 179,
            ST2_PAR = 180,
            T1_PAR = 44, 
            T2_PAR = 147,

            /// <summary>
            /// GetSiteLabel strips the PiX_ prefix, so PiX_HR_PAR prints as "HR" just as HR_PAR
            /// does. GetUomLabel has no case for any PiX_ member, so each of them gets an empty
            /// unit.
            /// </summary>
            PiX_HR_PAR = 147842,
            PiX_PVC_PAR = 148065,
            PiX_TEMP_PAR = 150344,
            PiX_TSKIN_PAR = 150388,
            PiX_TCORE_PAR = 150368,
            PiX_TRECT_PAR = 188420,
            PiX_TESOPH_PAR = 150372,
            PiX_TNASO_PAR = 150380,
            PiX_TART_PAR = 150352,
            PiX_TVEN_PAR = 150396,
            PiX_TBLOOD_PAR = 188436,
            PiX_ABPs_PAR = 150037,
            PiX_ABPd_PAR = 150038,
            PiX_ABPm_PAR = 150039,
            PiX_ARTs_PAR = 150033,
            PiX_ARTd_PAR = 150034,
            PiX_ARTm_PAR = 150035,
            PiX_AOs_PAR = 150029,
            PiX_AOd_PAR = 150030,
            PiX_AOm_PAR = 150031,
            PiX_UAPs_PAR = 150057,
            PiX_UAPd_PAR = 150058,
            PiX_UAPm_PAR = 150059,
            PiX_NBP_PAR = 150020,
            PiX_NBPs_PAR = 150021,
            PiX_NBPd_PAR = 150022,
            PiX_NBPm_PAR = 150023,
            PiX_ST_PAR = 131840,
            PiX_ST_I_PAR = 131841,
            PiX_ST_II_PAR = 131842,
            PiX_ST_III_PAR = 131901,
            PiX_ST_AVR_PAR = 131902,
            PiX_ST_AVL_PAR = 131903,
            PiX_ST_AVF_PAR = 131904,
            PiX_ST_V1_PAR = 131843,
            PiX_ST_V2_PAR = 131844,
            PiX_ST_V3_PAR = 131845,
            PiX_ST_V4_PAR = 131846,
            PiX_ST_V5_PAR = 131847,
            PiX_ST_V6_PAR = 131848,
            PiX_ST_V_PAR = 131907,
            PiX_ST_MCL_PAR = 131915,
            PiX_I_PAR = 131329,
            PiX_II_PAR = 131330,
            PiX_III_PAR = 131389,
            PiX_AVR_PAR = 131390,
            PiX_AVL_PAR = 131391,
            PiX_AVF_PAR = 131392,
            PiX_V_PAR = 131395,
            PiX_V1_PAR = 131331,
            PiX_V2_PAR = 131332,
            PiX_V3_PAR = 131333,
            PiX_V4_PAR = 131334,
            PiX_V5_PAR = 131335,
            PiX_V6_PAR = 131336,
            PiX_MCL_PAR = 131403,
            PiX_Pleth_PAR = 150452,
            PiX_PLETHl_PAR = 192653,
            PiX_PLETHr_PAR = 192652,
            PiX_PLETHt_PAR = 192667,
            PiX_PLETHpr_PAR = 192956,
            PiX_PLETHpo_PAR = 192976,
            PiX_AO_PAR = 150028,
            PiX_ART_PAR = 150032,
            PiX_ABP_PAR = 150036,
            PiX_PAP_PAR = 150044,
            PiX_CVP_PAR = 150084,
            PiX_LAP_PAR = 150064,
            PiX_ICP_PAR = 153608,
            PiX_RAP_PAR = 150068,
            PiX_UVP_PAR = 150088,
            PiX_UAP_PAR = 150056,
            PiX_RESP_PAR = 151552,
            PiX_CO2_PAR = 151724,
            PiX_O2_PAR = 151908,
            PiX_EEG_PAR = 153900,
            PiX_AWP_PAR = 151792,
            PiX_AWF_PAR = 151764,
            PiX_AWRR_PAR = 151570,
            PiX_PIP_PAR = 151817,
            PiX_TV_PAR = 151868,
            PiX_CO_PAR = 150276,
            PiX_CI_PAR = 149772,
            PiX_SvO2_PAR = 150332,
            PiX_BIS_PAR = 192590,
            PiX_tcpO2_PAR = 151760,
            PiX_tcpCO2_PAR = 151756,
            PiX_dSpO2_PAR = 150468,
            PiX_SpO2l_PAR = 150472,
            PiX_SpO2r_PAR = 150476,
            PiX_SPO2T_PAR = 192668,
            PiX_PULSET_PAR = 192669,
            PiX_RHYTHMT_PAR = 184327,
            PiX_ECTOPICT_PAR = 184326,
            PiX_CCO_PAR = 150492,
            PiX_CCI_PAR = 192583,
            PiX_SVR_PAR = 150312,
            PiX_SVRI_PAR = 149760,
            PiX_CPP_PAR = 153604,
            PiX_P1_PAR = 67174448,
            PiX_P2_PAR = 67174452,
            PiX_QTc_PAR = 147236,
            PiX_dQTc_PAR = 192854,
            PiX_SpO2_PAR = 150456,
            PiX_RR_PAR = 151562,
            PiX_PULSE_PAR = 149538,
            PiX_STindx_PAR = 192573,
            PiX_PAPs_PAR = 150045,
            PiX_PAPm_PAR = 150046,
            PiX_PAPd_PAR = 150047,
            PiX_etCO2_PAR = 151728,
            PiX_imCO2_PAR = 151738,
            PiX_PAWP_PAR = 150052,
            /// <summary>
            /// GetSiteLabel treats this as an ordinary member and returns its name unchanged, since
            /// it neither starts with PiX_ nor ends in _PAR.
            /// </summary>
            MAX_PARAMETER_TYPES = 150053
        }

        /// <summary>
        /// Values run without gaps from 0 to 82 and serve as the array indexes the constructor
        /// fills. A new member needs the next free value and its own Table entry: a value past the
        /// entry count makes the constructor throw, and a member without an entry has no slot in
        /// the arrays.
        /// </summary>
        public enum EmeParCode
        {
            /// <summary>
            /// The head item that ViridiaVitalSigns puts first carries this code; its Table row has
            /// empty name and unit and the format "0".
            /// </summary>
            NullParCode = 0,
            HR_PAR = 1,
            PVC_PAR = 2,
            RESP_PAR = 3,
            PULSE_PAR = 4,
            SPO2_PAR = 5,
            TEMP_PAR = 6,
            TSKIN_PAR = 7,
            TCORE_PAR = 8,
            TRECT_PAR = 9,
            TESOPH_PAR = 10,
            TNASO_PAR = 11,
            TART_PAR = 12,
            TVEN_PAR = 13,
            TBLOOD_PAR = 14,
            ST_I_PAR = 15,
            ST_II_PAR = 16,
            ST_III_PAR = 17,
            ST_AVR_PAR = 18,
            ST_AVL_PAR = 19,
            ST_AVF_PAR = 20,
            ST_V1_PAR = 21,
            ST_V2_PAR = 22,
            ST_V3_PAR = 23,
            ST_V4_PAR = 24,
            ST_V5_PAR = 25,
            ST_V6_PAR = 26,
            ST_V_PAR = 27,
            ST_MCL_PAR = 28,
            /// <summary>
            /// Systolic, diastolic and mean sit at consecutive values in that order, because
            /// BuildCodes derives D and M by adding 1 and 2 to S.
            /// </summary>
            ABP_S_PAR = 29,
            ABP_D_PAR = 30,
            ABP_M_PAR = 31,
            AO_S_PAR = 32,
            AO_D_PAR = 33,
            AO_M_PAR = 34,
            PAP_S_PAR = 35,
            PAP_D_PAR = 36,
            PAP_M_PAR = 37,
            UAP_S_PAR = 38,
            UAP_D_PAR = 39,
            UAP_M_PAR = 40,
            NBP_S_PAR = 41,
            NBP_D_PAR = 42,
            NBP_M_PAR = 43,
            CVP_PAR = 44,
            LAP_PAR = 45,
            RAP_PAR = 46,
            ICP_PAR = 47,
            UVP_PAR = 48,
            PAWP_PAR = 49,
            CPP_PAR = 50,
            CO_PAR = 51,
            CI_PAR = 52,
            CCO_PAR = 53,
            CCI_PAR = 54,
            SVR_PAR = 55,
            SVRI_PAR = 56,
            ETCO2_PAR = 57,
            IMCO2_PAR = 58,
            ART_S_PAR = 59,
            ART_D_PAR = 60,
            ART_M_PAR = 61,
            AWRR_PAR = 62,
            PIP_PAR = 63,
            TV_PAR = 64,
            SVO2_PAR = 65,
            TCPO2_PAR = 66,
            TCPCO2_PAR = 67,
            DSPO2_PAR = 68,
            BIS_PAR = 69,
            QTC_PAR = 70,
            DQTC_PAR = 71,
            STINDX_PAR = 72,
            P1_S_PAR = 73,
            P1_D_PAR = 74,
            P1_M_PAR = 75,
            RSO2_PAR = 76,
            INO2_PAR = 77,
            T1_PAR = 78,
            T2_PAR = 79,
            DIAGNOSTIC_RHYTHM_PAR = 80,
            /// <summary>
            /// An alias with the same value, 80. It must not get its own Table entry, since a
            /// second key 80 would make the Table initializer throw when the type is first used;
            /// ToString of 80 may return either name.
            /// </summary>
            RhyhtmcodeParCode = DIAGNOSTIC_RHYTHM_PAR,
            /// <summary>
            /// BIRTHWEIGHT_PAR and GcsEmeParCode have Table rows but no label in BuildCodes, and no
            /// three-code range there reaches them, so ViridiaVitalSigns never emits either.
            /// </summary>
            BIRTHWEIGHT_PAR = 81,
            GcsEmeParCode = 82
        }

        /// <summary>
        /// GetRhythmLabel accepts any int cast to this type, including values that have no member.
        /// </summary>
        public enum RhythmCodes
        {
            UNKNOWN_RHYTHM = 0,
            SINUS_RHYTHM = 1,
            SINUS_BRADY = 2,
            SINUS_TACHY = 3,
            ATRIAL_FIB = 4,
            ATRIAL_FLUTTER = 5,
            SVT = 6,
            JUNCTIONAL_RHYTHM = 7,
            PACED_RHYTHM = 8,
            A_PACED_RHYTHM = 9,
            V_PACED_RHYTHM = 10,
            AV_DUAL_PACED = 11,
            VENT_RHYTHM = 12,
            VENT_BIGEMINY = 13,
            VENT_TRIGEMINY = 14,
            IDIOVENTRICULAR = 15,
            VFIB_VTACH = 16,
            ASYSTOLE = 17,
            IRREGULAR_HR = 18,
            LEARNING_RHYTHM = 19
        }

        // name, unit and value format of every EmeParCode
        private static readonly Dictionary<EmeParCode, string[]> Table = new Dictionary<EmeParCode, string[]>
        {
            { EmeParCode.NullParCode, new[] { "", "", "0" } },
            { EmeParCode.HR_PAR, new[] { "HR", "bpm", "0" } },
            { EmeParCode.PVC_PAR, new[] { "PVC", "/min", "0" } },
            { EmeParCode.RESP_PAR, new[] { "RESP", "rpm", "0" } },
            { EmeParCode.PULSE_PAR, new[] { "Pulse", "bpm", "0" } },
            { EmeParCode.SPO2_PAR, new[] { "SpO2", "%", "0" } },
            { EmeParCode.TEMP_PAR, new[] { "Temp", "degC", "0.0" } },
            { EmeParCode.TSKIN_PAR, new[] { "Tskin", "degC", "0.0" } },
            { EmeParCode.TCORE_PAR, new[] { "Tcore", "degC", "0.0" } },
            { EmeParCode.TRECT_PAR, new[] { "Trect", "degC", "0.0" } },
            { EmeParCode.TESOPH_PAR, new[] { "Tesoph", "degC", "0.0" } },
            { EmeParCode.TNASO_PAR, new[] { "Tnaso", "degC", "0.0" } },
            { EmeParCode.TART_PAR, new[] { "Tart", "degC", "0.0" } },
            { EmeParCode.TVEN_PAR, new[] { "Tven", "degC", "0.0" } },
            { EmeParCode.TBLOOD_PAR, new[] { "Tblood", "degC", "0.0" } },
            { EmeParCode.ST_I_PAR, new[] { "ST-I", "mm", "0.0" } },
            { EmeParCode.ST_II_PAR, new[] { "ST-II", "mm", "0.0" } },
            { EmeParCode.ST_III_PAR, new[] { "ST-III", "mm", "0.0" } },
            { EmeParCode.ST_AVR_PAR, new[] { "ST-aVR", "mm", "0.0" } },
            { EmeParCode.ST_AVL_PAR, new[] { "ST-aVL", "mm", "0.0" } },
            { EmeParCode.ST_AVF_PAR, new[] { "ST-aVF", "mm", "0.0" } },
            { EmeParCode.ST_V1_PAR, new[] { "ST-V1", "mm", "0.0" } },
            { EmeParCode.ST_V2_PAR, new[] { "ST-V2", "mm", "0.0" } },
            { EmeParCode.ST_V3_PAR, new[] { "ST-V3", "mm", "0.0" } },
            { EmeParCode.ST_V4_PAR, new[] { "ST-V4", "mm", "0.0" } },
            { EmeParCode.ST_V5_PAR, new[] { "ST-V5", "mm", "0.0" } },
            { EmeParCode.ST_V6_PAR, new[] { "ST-V6", "mm", "0.0" } },
            { EmeParCode.ST_V_PAR, new[] { "ST-V", "mm", "0.0" } },
            { EmeParCode.ST_MCL_PAR, new[] { "ST-MCL", "mm", "0.0" } },
            { EmeParCode.ABP_S_PAR, new[] { "ABPs", "mmHg", "0" } },
            { EmeParCode.ABP_D_PAR, new[] { "ABPd", "mmHg", "0" } },
            { EmeParCode.ABP_M_PAR, new[] { "ABPm", "mmHg", "0" } },
            { EmeParCode.AO_S_PAR, new[] { "AOs", "mmHg", "0" } },
            { EmeParCode.AO_D_PAR, new[] { "AOd", "mmHg", "0" } },
            { EmeParCode.AO_M_PAR, new[] { "AOm", "mmHg", "0" } },
            { EmeParCode.PAP_S_PAR, new[] { "PAPs", "mmHg", "0" } },
            { EmeParCode.PAP_D_PAR, new[] { "PAPd", "mmHg", "0" } },
            { EmeParCode.PAP_M_PAR, new[] { "PAPm", "mmHg", "0" } },
            { EmeParCode.UAP_S_PAR, new[] { "UAPs", "mmHg", "0" } },
            { EmeParCode.UAP_D_PAR, new[] { "UAPd", "mmHg", "0" } },
            { EmeParCode.UAP_M_PAR, new[] { "UAPm", "mmHg", "0" } },
            { EmeParCode.NBP_S_PAR, new[] { "NBPs", "mmHg", "0" } },
            { EmeParCode.NBP_D_PAR, new[] { "NBPd", "mmHg", "0" } },
            { EmeParCode.NBP_M_PAR, new[] { "NBPm", "mmHg", "0" } },
            { EmeParCode.CVP_PAR, new[] { "CVP", "mmHg", "0" } },
            { EmeParCode.LAP_PAR, new[] { "LAP", "mmHg", "0" } },
            { EmeParCode.RAP_PAR, new[] { "RAP", "mmHg", "0" } },
            { EmeParCode.ICP_PAR, new[] { "ICP", "mmHg", "0" } },
            { EmeParCode.UVP_PAR, new[] { "UVP", "mmHg", "0" } },
            { EmeParCode.PAWP_PAR, new[] { "PAWP", "mmHg", "0" } },
            { EmeParCode.CPP_PAR, new[] { "CPP", "mmHg", "0" } },
            { EmeParCode.CO_PAR, new[] { "C.O.", "l/min", "0.00" } },
            { EmeParCode.CI_PAR, new[] { "C.I.", "l/min/m2", "0.00" } },
            { EmeParCode.CCO_PAR, new[] { "CCO", "l/min", "0.00" } },
            { EmeParCode.CCI_PAR, new[] { "CCI", "l/min/m2", "0.00" } },
            { EmeParCode.SVR_PAR, new[] { "SVR", "DS/cm5", "0" } },
            { EmeParCode.SVRI_PAR, new[] { "SVRI", "DS*m2/cm5", "0" } },
            { EmeParCode.ETCO2_PAR, new[] { "etCO2", "mmHg", "0" } },
            { EmeParCode.IMCO2_PAR, new[] { "imCO2", "mmHg", "0" } },
            { EmeParCode.ART_S_PAR, new[] { "ARTs", "mmHg", "0" } },
            { EmeParCode.ART_D_PAR, new[] { "ARTd", "mmHg", "0" } },
            { EmeParCode.ART_M_PAR, new[] { "ARTm", "mmHg", "0" } },
            { EmeParCode.AWRR_PAR, new[] { "awRR", "rpm", "0" } },
            { EmeParCode.PIP_PAR, new[] { "PIP", "cmH2O", "0" } },
            { EmeParCode.TV_PAR, new[] { "TV", "ml", "0" } },
            { EmeParCode.SVO2_PAR, new[] { "SvO2", "%", "0" } },
            { EmeParCode.TCPO2_PAR, new[] { "tcpO2", "mmHg", "0" } },
            { EmeParCode.TCPCO2_PAR, new[] { "tcpCO2", "mmHg", "0" } },
            { EmeParCode.DSPO2_PAR, new[] { "dSpO2", "%", "0" } },
            { EmeParCode.BIS_PAR, new[] { "BIS", "", "0" } },
            { EmeParCode.QTC_PAR, new[] { "QTc", "msec", "0" } },
            { EmeParCode.DQTC_PAR, new[] { "dQTc", "msec", "0" } },
            { EmeParCode.STINDX_PAR, new[] { "STindx", "mm", "0.0" } },
            { EmeParCode.P1_S_PAR, new[] { "P1s", "mmHg", "0" } },
            { EmeParCode.P1_D_PAR, new[] { "P1d", "mmHg", "0" } },
            { EmeParCode.P1_M_PAR, new[] { "P1m", "mmHg", "0" } },
            { EmeParCode.RSO2_PAR, new[] { "rSO2", "%", "0" } },
            { EmeParCode.INO2_PAR, new[] { "inO2", "%", "0" } },
            { EmeParCode.T1_PAR, new[] { "T1", "degC", "0.0" } },
            { EmeParCode.T2_PAR, new[] { "T2", "degC", "0.0" } },
            { EmeParCode.DIAGNOSTIC_RHYTHM_PAR, new[] { "Rhythm", "", "0" } },
            { EmeParCode.BIRTHWEIGHT_PAR, new[] { "Birthweight", "g", "0" } },
            { EmeParCode.GcsEmeParCode, new[] { "GCS", "", "0" } }
        };

        /// <summary>
        /// Has an entry for each of the 20 RhythmCodes members, so the fallback in GetRhythmLabel
        /// is reached only for values outside 0 to 19.
        /// </summary>
        private static readonly Dictionary<RhythmCodes, string> RhythmLabels = new Dictionary<RhythmCodes, string>
        {
            { RhythmCodes.UNKNOWN_RHYTHM, "Unknown Rhythm" },
            { RhythmCodes.SINUS_RHYTHM, "Sinus Rhythm" },
            { RhythmCodes.SINUS_BRADY, "Sinus Brady" },
            { RhythmCodes.SINUS_TACHY, "Sinus Tachy" },
            { RhythmCodes.ATRIAL_FIB, "Atrial Fib" },
            { RhythmCodes.ATRIAL_FLUTTER, "Atrial Flutter" },
            { RhythmCodes.SVT, "SVT" },
            { RhythmCodes.JUNCTIONAL_RHYTHM, "Junctional Rhythm" },
            { RhythmCodes.PACED_RHYTHM, "Paced Rhythm" },
            { RhythmCodes.A_PACED_RHYTHM, "A-Paced Rhythm" },
            { RhythmCodes.V_PACED_RHYTHM, "V-Paced Rhythm" },
            { RhythmCodes.AV_DUAL_PACED, "AV Dual Paced" },
            { RhythmCodes.VENT_RHYTHM, "Vent Rhythm" },
            { RhythmCodes.VENT_BIGEMINY, "Vent Bigeminy" },
            { RhythmCodes.VENT_TRIGEMINY, "Vent Trigeminy" },
            { RhythmCodes.IDIOVENTRICULAR, "Idioventricular" },
            { RhythmCodes.VFIB_VTACH, "V-Fib/V-Tach" },
            { RhythmCodes.ASYSTOLE, "Asystole" },
            { RhythmCodes.IRREGULAR_HR, "Irregular HR" },
            { RhythmCodes.LEARNING_RHYTHM, "Learning Rhythm" }
        };

        /// <summary>
        /// Indexed by (int)EmeParCode from 0 to 82: EmeParCodeString[5] is "SpO2" and
        /// EmeParCodeUom[5] is "%".
        /// </summary>
        public string[] EmeParCodeString;
        public string[] EmeParCodeUom;

        public ViridiaParCodes()
        {
            // Sized by the Table's entry count of 83. That equals the highest key 82 plus one only
            // because the keys have no gaps.
            EmeParCodeString = new string[Table.Count];
            EmeParCodeUom = new string[Table.Count];
            // Enumeration order does not matter, as each entry is written to the slot of its own
            // key. Every instance gets fresh arrays, so changing one instance's arrays leaves
            // other instances and the Table untouched.
            foreach (KeyValuePair<EmeParCode, string[]> kv in Table)
            {
                EmeParCodeString[(int)kv.Key] = kv.Value[0];
                EmeParCodeUom[(int)kv.Key] = kv.Value[1];
            }
        }

        /// <summary>
        /// Formats with the code's pattern in the current culture: TEMP_PAR 36.74 gives "36.7",
        /// CO_PAR 5 gives "5.00", and HR_PAR 8388607 gives "8388607". A code without an entry uses
        /// "0.##", so 12.5 gives "12.5".
        /// </summary>
        public string GetValue(EmeParCode code, float value)
        {
            string[] entry;
            return value.ToString(Table.TryGetValue(code, out entry) ? entry[2] : "0.##");
        }

        /// <summary>
        /// A known code gives its text; an undefined value such as 25 gives "Rhythm 25".
        /// </summary>
        public string GetRhythmLabel(RhythmCodes code)
        {
            string label;
            return RhythmLabels.TryGetValue(code, out label) ? label : string.Format("Rhythm {0}", (int)code);
        }

        // Wave label: the ParTypes name without its PiX_ prefix and _PAR suffix.
        public string GetSiteLabel(ParTypes code)
        {
            // A raw Int32 with no member comes out as its decimal value, so 12345 gives "12345";
            // the trimming below applies only to members.
            if (!Enum.IsDefined(typeof(ParTypes), code))
                return ((int)code).ToString();
            // ToString gives the member name, and since names become labels, renaming a member
            // changes the output.
            string name = code.ToString();
            // Both trims apply in turn: PiX_ABPs_PAR loses four characters at each end to become
            // "ABPs", and HR_PAR becomes "HR".
            if (name.StartsWith("PiX_"))
                name = name.Substring(4);
            if (name.EndsWith("_PAR"))
                name = name.Substring(0, name.Length - 4);
            return name;
        }

        /// <summary>
        /// Matches only unprefixed members, so PiX_ABP_PAR gets "" while ABP_PAR gets "mmHg". Any
        /// label not listed yields an empty unit rather than an error.
        /// </summary>
        public string GetUomLabel(ParTypes code)
        {
            switch (code)
            {
                case ParTypes.I_PAR:
                case ParTypes.II_PAR:
                case ParTypes.III_PAR:
                case ParTypes.AVR_PAR:
                case ParTypes.AVL_PAR:
                case ParTypes.AVF_PAR:
                case ParTypes.V_PAR:
                case ParTypes.V1_PAR:
                case ParTypes.V2_PAR:
                case ParTypes.V3_PAR:
                case ParTypes.V4_PAR:
                case ParTypes.V5_PAR:
                case ParTypes.V6_PAR:
                case ParTypes.MCL_PAR:
                    return "mV";
                case ParTypes.ABP_PAR:
                case ParTypes.AO_PAR:
                case ParTypes.ART_PAR:
                case ParTypes.PAP_PAR:
                case ParTypes.P1_PAR:
                case ParTypes.UAP_PAR:
                case ParTypes.CVP_PAR:
                case ParTypes.ICP_PAR:
                case ParTypes.LAP_PAR:
                case ParTypes.RAP_PAR:
                case ParTypes.UVP_PAR:
                case ParTypes.BAP_PAR:
                // CO2_PAR is grouped with the pressures and gets "mmHg".
                case ParTypes.CO2_PAR:
                    return "mmHg";
                case ParTypes.AWP_PAR:
                    return "cmH2O";
                case ParTypes.AWF_PAR:
                    return "l/min";
                // RESP_PAR gets "Ohm" here, while the Table row of EmeParCode RESP_PAR gives
                // "rpm"; the two methods answer for different enums.
                case ParTypes.RESP_PAR:
                    return "Ohm";
                case ParTypes.EEG_PAR:
                    return "uV";
                // Covers every unlisted member, every PiX_ member and any undefined value.
                default:
                    return "";
            }
        }
    }
}
