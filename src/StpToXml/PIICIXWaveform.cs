/*
 * Turns a binary recording made of tagged blocks into XML text holding vital signs, alarms,
 * waveform samples, patient names and imported parameter values. XmlHeader opens the BedMasterEx
 * root and leaves it unclosed, and XmlFooter returns the closing tag, so per-segment text from
 * ToXml can be placed between them. For each segment the caller runs InitWaveChannels, then Add
 * for the segment's buffers, then ToXml, which closes the writer that Add depends on. ProcessData
 * reads a 4-byte tag at the start of each block and passes the reader to the handler for that tag.
 * Each vital-sign block stores its collection time in LastVitalsTime and LastVitalsTimeUTC, and
 * later alarm, wave and import blocks copy those times. A patient name held from a patient block,
 * or from database event rows loaded in the constructor, is written before the next vital-sign
 * block.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StpToXml
{
    public class PIICIXWaveform
    {
        /// <summary>
        /// Sentinel value. Samples that fall in an unavailable or invalid range are overwritten
        /// with it, and parameter values equal to it are written as the text NODATA.
        /// </summary>
        private const float NODATA = -32768f;

        #region Member Variables

        public string Bed;
        public string PatientName;
        public string PatientId;

        /// <summary>
        /// Lookup source for parameter display names, units, rhythm labels and value formatting. It
        /// is used by both the vital-sign writer and the import writer.
        /// </summary>
        private WDeviceData.ViridiaParCodes VParCodes;

        /// <summary>
        /// Holds the parameter list from the most recent import block. It is replaced on every
        /// ProcessImportData call.
        /// </summary>
        private ArrayList ImportParArray;
        /// <summary>
        /// Holds the parameter list from the most recent vital-sign block. TimeSearch and
        /// ProcessVitalData both overwrite it.
        /// </summary>
        private ArrayList ParArray;

        private bool ExcludePars;
        private bool ExcludeWaves;
        private bool ScaleWave;
        private bool BlankHipa;
        private bool ShowAlarms;
        private bool Show32WaveData;
        private bool IsJSON;
        private bool IsSocket;
        /// <summary>
        /// When this is true and BlankHipa is false, patient names come from AllPatients rows
        /// matched by time. Patient XML blocks are then ignored.
        /// </summary>
        private bool PollDatabase;
        private string Filename;

        /// <summary>
        /// Writer for the segment being built. InitWaveChannels creates it and ToXml closes it, so
        /// every Process method needs an InitWaveChannels call since the last ToXml.
        /// </summary>
        private XmlTextWriter VsWriter;
        private string PatName;
        private string PatID;
        private bool WritePatName;
        private string PatientNames;
        /// <summary>
        /// Event rows loaded in the constructor, and only in database mode. ProcessVitalData
        /// removes rows from it as their times are passed, so it shrinks while the recording is
        /// read.
        /// </summary>
        private DataTable AllPatients;

        /// <summary>
        /// Backing buffer for VsWriter. ToXml decodes it as UTF-8.
        /// </summary>
        private MemoryStream Ms;

        /// <summary>
        /// Local-time text and Unix-seconds text of the last vital-sign block. Both are empty
        /// strings until the first one arrives, and alarm, wave and import elements reuse them as
        /// their collection times.
        /// </summary>
        private string LastVitalsTime;
        private string LastVitalsTimeUTC;
        /// <summary>
        /// Segment number from the last InitWaveChannels call. ConsoleLog adds it to each message,
        /// and it is 0 before the first call.
        /// </summary>
        private long SegmentNum;

        private bool ImportDataPresent;
        private bool FirstLoop;

        #endregion //Member Variables

        #region Enums

        /// <summary>
        /// Parameter and wave identifiers in two sets: plain names, and names with the PiX_ prefix.
        /// ProcessFileData casts a wave's numeric PhysioId to this type, and GetScaleFactor
        /// switches on it.
        /// </summary>
        public enum ParTypes
        {
            NULL_PAR = 0,
            HR_PAR = 0x313131,
            RESP_PAR = 0x314C4C,
            PVC_PAR = 0x319B9B,
            CVP_PAR = 0x323338,
            LAP_PAR = 0x323339,
            ICP_PAR = 0x32333E,
            RAP_PAR = 0x323347,
            UVP_PAR = 0x3233C2,
            TEMP_PAR = 0x3A5454,
            TSKIN_PAR = 0x3A54B7,
            TCORE_PAR = 0x3A54B8,
            TRECT_PAR = 0x3A54B9,
            TESOPH_PAR = 0x3A54BA,
            TNASO_PAR = 0x3A54BB,
            TART_PAR = 0x3A54BC,
            TVEN_PAR = 0x3A54BD,
            TBLOOD_PAR = 0x3B5C5C,
            PULSE_PAR = 0x403232,
            SPO2_PAR = 0x404D4D,
            SPO2pc79_PAR = 0x407979,
            SPO2V_PAR = 0x999999,
            ABP_PAR = 0x323334,
            PAP_PAR = 0x32333A,
            ART_PAR = 0x32333F,
            AO_PAR = 0x323348,
            UAP_PAR = 0x3233BE,
            NBP_PAR = 0x364343,
            ST_I_PAR = 0x316063,
            ST_II_PAR = 0x316064,
            ST_III_PAR = 0x316065,
            ST_AVR_PAR = 0x316066,
            ST_AVL_PAR = 0x316067,
            ST_AVF_PAR = 0x316068,
            ST_V1_PAR = 0x316069,
            ST_V2_PAR = 0x31606A,
            ST_V3_PAR = 0x31606B,
            ST_V4_PAR = 0x31606C,
            ST_V5_PAR = 0x31606D,
            ST_V6_PAR = 0x31606E,
            ST_V_PAR = 0x31606F,
            ST_MCL1_PAR = 0x316070,
            ST_MCL2_PAR = 0x316071,
            ST_MCL3_PAR = 0x316072,
            ST_MCL4_PAR = 0x316073,
            ST_MCL5_PAR = 0x316074,
            ST_MCL6_PAR = 0x316075,
            ST_MCL_PAR = 0x316076,

            I_PAR = 0x447895,
            II_PAR = 0x447896,
            III_PAR = 0x447897,
            AVR_PAR = 0x447898,
            AVL_PAR = 0x447899,
            AVF_PAR = 0x44789A,
            V_PAR = 0x44789B,
            V1_PAR = 0x44789C,
            V2_PAR = 0x44789D,
            V3_PAR = 0x44789E,
            V4_PAR = 0x44789F,
            V5_PAR = 0x4478A0,
            V6_PAR = 0x4478A1,
            MCL_PAR = 0x4478A2,

            AWP_PAR = 0x434F4F,
            AWF_PAR = 0x435050,
            AWRR_PAR = 0x355353,
            PIP_PAR = 0x435151,
            TV_PAR = 0x435252,

            PAWP_PAR = 0x325B5B,

            CO_PAR = 0x3B5A5A,
            CI_PAR = 0x3BD2D2,
            CO2_PAR = 0x355656,
            EtCO2_PAR = 0x355657,
            IMCO2_PAR = 0x355658,
            SvO2_PAR = 0x427A7A,
            SpvO2_PAR = 0x30F6F6,
            BIS_PAR = 0x30D0D0,
            EEG_PAR = 0x30D1D1,
            tcpO2_PAR = 0x485E5E,
            tcpCO2_PAR = 0x485959,
            dSpO2_PAR = 0x3230F4,
            BAP_PAR = 0x32331D,
            SpO2l_PAR = 0x4079F7,
            SpO2r_PAR = 0x4079F8,
            PLETHl_PAR = 0x404DFA,
            PLETHr_PAR = 0x404DFB,
            SPO2T_PAR = 0x407914,

            PULSET_PAR = 0x403215,
            HRT_PR = 0x343131,
            PVCT_PAR = 0x349B9B,
            RHYTHMT_PAR = 0x349C9C,
            ECTOPICT_PAR = 0x349D9D,
            RESPT_PAR = 0x374C4C,

            PULSEt_PAR = 0x323232,
            CCO_PAR = 0x3BB6B6,
            CCI_PAR = 0x3BD8D8,
            SVR_PAR = 0x304444,
            SVRI_PAR = 0x304545,

            STindx_PAR = 0x31CFCF,
            PLETHt_PAR = 0x404D16,
            IC1_PAR = 0x323317,
            IC2_PAR = 0x323318,
            RHYTHM_PAR = 0x319C9C,
            ECTOPIC_PAR = 0x319D9D,

            CPP_PAR = 0x307B7B,
            P1_PAR = 0x32337F,
            P1_7F_PAR = 0x327F7F,
            P2_PAR = 0x323383,
            QTc_PAR = 0x314848,
            dQTc_PAR = 0x314949,

            RSO2_PAR = 0xE0,
            SPL_PAR = 0xE1,
            INO2_PAR = 0x2B,
            ST1_PAR = 0xB3,
            ST2_PAR = 0xB4,
            T1_PAR = 0x2C,
            T2_PAR = 0x93,

            PiX_HR_PAR = 0x24182,
            PiX_PVC_PAR = 0x24261,
            PiX_TEMP_PAR = 0x24B48,
            PiX_TSKIN_PAR = 0x24B74,
            PiX_TCORE_PAR = 0x24B60,
            PiX_TRECT_PAR = 0x2E004,
            PiX_TESOPH_PAR = 0x24B64,
            PiX_TNASO_PAR = 0x24B6C,
            PiX_TART_PAR = 0x24B50,
            PiX_TVEN_PAR = 0x24B7C,
            PiX_TBLOOD_PAR = 0x2E014,
            PiX_ABPs_PAR = 0x24A15,
            PiX_ABPd_PAR = 0x24A16,
            PiX_ABPm_PAR = 0x24A17,
            PiX_ARTs_PAR = 0x24A11,
            PiX_ARTd_PAR = 0x24A12,
            PiX_ARTm_PAR = 0x24A13,
            PiX_AOs_PAR = 0x24A0D,
            PiX_AOd_PAR = 0x24A0E,
            PiX_AOm_PAR = 0x24A0F,
            PiX_UAPs_PAR = 0x24A29,
            PiX_UAPd_PAR = 0x24A2A,
            PiX_UAPm_PAR = 0x24A2B,
            PiX_NBP_PAR = 0x24A04,
            PiX_NBPs_PAR = 0x24A05,
            PiX_NBPd_PAR = 0x24A06,
            PiX_NBPm_PAR = 0x24A07,
            PiX_ST_PAR = 0x20300,
            PiX_ST_I_PAR = 0x20301,
            PiX_ST_II_PAR = 0x20302,
            PiX_ST_III_PAR = 0x2033D,
            PiX_ST_AVR_PAR = 0x2033E,
            PiX_ST_AVL_PAR = 0x2033F,
            PiX_ST_AVF_PAR = 0x20340,
            PiX_ST_V1_PAR = 0x20303,
            PiX_ST_V2_PAR = 0x20304,
            PiX_ST_V3_PAR = 0x20305,
            PiX_ST_V4_PAR = 0x20306,
            PiX_ST_V5_PAR = 0x20307,
            PiX_ST_V6_PAR = 0x20308,
            PiX_ST_V_PAR = 0x20343,
            PiX_ST_MCL_PAR = 0x2034B,

            PiX_I_PAR = 0x20101,
            PiX_II_PAR = 0x20102,
            PiX_III_PAR = 0x2013D,
            PiX_AVR_PAR = 0x2013E,
            PiX_AVL_PAR = 0x2013F,
            PiX_AVF_PAR = 0x20140,
            PiX_V_PAR = 0x20143,
            PiX_V1_PAR = 0x20103,
            PiX_V2_PAR = 0x20104,
            PiX_V3_PAR = 0x20105,
            PiX_V4_PAR = 0x20106,
            PiX_V5_PAR = 0x20107,
            PiX_V6_PAR = 0x20108,
            PiX_MCL_PAR = 0x2014B,
            PiX_Pleth_PAR = 0x24BB4,
            PiX_PLETHl_PAR = 0x2F08D,
            PiX_PLETHr_PAR = 0x2F08C,
            PiX_PLETHt_PAR = 0x2F09B,
            PiX_PLETHpr_PAR = 0x2F1BC,
            PiX_PLETHpo_PAR = 0x2F1D0,
            PiX_AO_PAR = 0x24A0C,
            PiX_ART_PAR = 0x24A10,
            PiX_ABP_PAR = 0x24A14,
            PiX_PAP_PAR = 0x24A1C,
            PiX_CVP_PAR = 0x24A44,
            PiX_LAP_PAR = 0x24A30,
            PiX_ICP_PAR = 0x25808,
            PiX_RAP_PAR = 0x24A34,
            PiX_UVP_PAR = 0x24A48,
            PiX_UAP_PAR = 0x24A28,
            PiX_RESP_PAR = 0x25000,
            PiX_CO2_PAR = 0x250AC,
            PiX_O2_PAR = 0x25164,
            PiX_EEG_PAR = 0x2592C,
            PiX_AWP_PAR = 0x250F0,
            PiX_AWF_PAR = 0x250D4,
            PiX_AWRR_PAR = 0x25012,
            PiX_PIP_PAR = 0x25109,
            PiX_TV_PAR = 0x2513C,
            PiX_CO_PAR = 0x24B04,
            PiX_CI_PAR = 0x2490C,
            PiX_SvO2_PAR = 0x24B3C,
            PiX_BIS_PAR = 0x2F04E,
            PiX_tcpO2_PAR = 0x250D0,
            PiX_tcpCO2_PAR = 0x250CC,
            PiX_dSpO2_PAR = 0x24BC4,
            PiX_SpO2l_PAR = 0x24BC8,
            PiX_SpO2r_PAR = 0x24BCC,
            PiX_SPO2T_PAR = 0x2F09C,
            PiX_PULSET_PAR = 0x2F09D,
            PiX_RHYTHMT_PAR = 0x2D007,
            PiX_ECTOPICT_PAR = 0x2D006,
            PiX_CCO_PAR = 0x24BDC,
            PiX_CCI_PAR = 0x2F047,
            PiX_SVR_PAR = 0x24B28,
            PiX_SVRI_PAR = 0x24900,
            PiX_CPP_PAR = 0x25804,
            PiX_P1_PAR = 0x4010030,
            PiX_P2_PAR = 0x4010034,
            PiX_QTc_PAR = 0x23F24,
            PiX_dQTc_PAR = 0x2F156,
            PiX_SpO2_PAR = 0x24BB8,
            PiX_RR_PAR = 0x2500A,
            PiX_PULSE_PAR = 0x24822,
            PiX_STindx_PAR = 0x2F03D,
            PiX_PAPs_PAR = 0x24A1D,
            PiX_PAPm_PAR = 0x24A1E,
            PiX_PAPd_PAR = 0x24A1F,
            PiX_etCO2_PAR = 0x250B0,
            PiX_imCO2_PAR = 0x250BA,
            PiX_PAWP_PAR = 0x24A24,

            /// <summary>
            /// Has no explicit value, so by C# rules it is one more than PiX_PAWP_PAR, which gives
            /// 0x24A25.
            /// </summary>
            MAX_PARAMETER_TYPES

        }
        #endregion


        #region Constructors
        /// <summary>
        /// Stores the output switches. In database mode it also loads the event rows that later
        /// supply patient names. Any failure in that loading is logged and does not stop
        /// construction.
        /// </summary>
        public PIICIXWaveform(bool xp, bool xw, bool scale, bool blnk, bool alrm, bool show32data,
                               bool isjson, bool issocket, string filename, bool pollDB)
        {
            ExcludePars = xp;
            ExcludeWaves = xw;
            ScaleWave = scale;
            BlankHipa = blnk;
            ShowAlarms = alrm;
            Show32WaveData = show32data;
            IsJSON = isjson;
            IsSocket = issocket;
            PollDatabase = pollDB;
            Filename = filename;
            PatName = "";
            PatID = "";
            WritePatName = false;
            PatientNames = string.Empty;

            LastVitalsTime = string.Empty;
            LastVitalsTimeUTC = string.Empty;

            // Created for every instance, because both the vital-sign writer and the import writer
            // index its tables by parameter code.
            VParCodes = new WDeviceData.ViridiaParCodes();

            // Nothing is read from the database when BlankHipa is set. AllPatients then stays
            // null, which is fine because its only reader checks the same two flags.
            if (!BlankHipa)
            {
                if (PollDatabase)
                {
                    var connString = @"server=localhost;database=BedMaster;uid=sa;pwd=<password>;";
                    var connectAppSettings = ConfigurationManager.AppSettings;
                    // Uses the value of the first appSettings key named SqlServer in place of the
                    // built-in connection string. If no key has that name, the default is kept.
                    for (var keyIdx = 0; keyIdx < connectAppSettings.Count; keyIdx++)
                    {
                        if (connectAppSettings.GetKey(keyIdx) == "SqlServer")
                        {
                            connString = connectAppSettings[keyIdx];
                            break;
                        }
                    }

                    try
                    {
                        // Assigned first inside the try, so a later failure still leaves an empty
                        // table rather than null.
                        AllPatients = new DataTable();

                        // The wave-cycle start comes from the text after the last '-' in the file
                        // name. For example, ICU_12-1234.stp gives "1234" after upper-casing and
                        // removing ".STP". Text that is not an integer throws, and the catch below
                        // logs it.
                        var parts = Filename.Split('-');
                        var wcstart = parts[parts.Length - 1].ToUpper().Replace(".STP", "");

                        using var conn = new SqlConnection(connString);
                        var wcDataAdapter = new SqlDataAdapter();
                        // Fetches the wave-cycle row for that start value. If there is no such
                        // row, the dt.Rows[0] reads below throw and the catch logs it.
                        var cmd = new SqlCommand("select top 1 * from wavecycletable where wavecyclestart=@p1", conn);
                        cmd.Parameters.Add("@p1", SqlDbType.Int);
                        cmd.Parameters["@p1"].Value = Convert.ToInt32(wcstart);

                        wcDataAdapter.SelectCommand = cmd;
                        conn.Open();

                        var dt = new DataTable();
                        wcDataAdapter.Fill(dt);

                        // Selects events of types 4, 6 and 7 for the same bed between the cycle's
                        // start and stop. ProcessVitalData later reads the EventTime, PatientName
                        // and PatientID columns of these rows.
                        cmd =
                            new SqlCommand(
                                "select * from eventtable where " +
                                "eventtime >= @p1 and " +
                                "eventtime <= @p2 and " +
                                "unitbeduid = @p3 and " +
                                "(eventtype = 4 or " +
                                "eventtype = 6 or " +
                                "eventtype = 7)", conn);

                        cmd.Parameters.Add("@p1", SqlDbType.Int);
                        cmd.Parameters["@p1"].Value = (int) dt.Rows[0]["WaveCycleStart"];

                        // A stop value of -2 makes the search window end at the current time,
                        // converted to Unix seconds by GetUTCTime. Any other value is used as the
                        // stop directly.
                        if ((int) dt.Rows[0]["WaveCycleStop"] == -2)
                        {
                            cmd.Parameters.Add("@p2", SqlDbType.Int);
                            cmd.Parameters["@p2"].Value = GetUTCTime(DateTime.Now);
                        }
                        else
                        {
                            cmd.Parameters.Add("@p2", SqlDbType.Int);
                            cmd.Parameters["@p2"].Value = (int) dt.Rows[0]["WaveCycleStop"];
                        }

                        cmd.Parameters.Add("@p3", SqlDbType.Int);
                        cmd.Parameters["@p3"].Value = (int) dt.Rows[0]["UnitBedUID"];

                        wcDataAdapter.SelectCommand = cmd;
                        // The second Fill reuses the same adapter with the event query. The
                        // wave-cycle table dt is only used to build that query's parameters.
                        wcDataAdapter.Fill(AllPatients);

                        conn.Close();
                    }
                    catch (Exception exp)
                    {
                        // The log message holds the stack trace rather than the exception message.
                        // AllPatients keeps whatever rows were loaded before the failure, possibly
                        // none.
                        ConsoleLog(Filename, "PIICIXWaveform", "Could not connect to Database. Msg = " + exp.StackTrace);
                    }
                }
            }
        }
        #endregion //Constructors


        #region Methods

        #region XML Init, Utility and Conversion Methods

        /// <summary>
        /// Starts a new in-memory XML document whose root element is Segment, with attributes N
        /// (the segment number) and Offset. It must run before Add, because the block handlers
        /// write through VsWriter.
        /// </summary>
        public void InitWaveChannels(long segment, long offset)
        {
            Ms = new MemoryStream();
            // The writer gets no encoding argument and is set to indented output with six-space
            // indentation and namespace handling turned off. That setting is what allows the
            // literal xmlns:json attribute.
            VsWriter = new XmlTextWriter(Ms, null) {Formatting = Formatting.Indented, Indentation = 6, Namespaces = false};
            SegmentNum = segment;
            VsWriter.WriteStartDocument();
            VsWriter.WriteStartElement("", "Segment", "");
            if (IsJSON) VsWriter.WriteAttributeString("", "xmlns:json", "", "http://james.newtonking.com/projects/json");
            VsWriter.WriteAttributeString("", "N", "", segment.ToString());
            VsWriter.WriteAttributeString("", "Offset", "", offset.ToString());
        }

        /// <summary>
        /// Walks the blocks of a buffer and returns the time of the first parameter in the first
        /// vital-sign block, in Unix seconds. It returns 0 when no such block exists or that
        /// block's list is empty, and it writes no XML.
        /// </summary>
        public int TimeSearch(byte[] buf)
        {
            var br = new BinaryReader(new MemoryStream(buf));

            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                // Every block begins with an Int32 tag. A tag matching none of these branches
                // consumes only those four bytes, so the next four bytes are read as the next tag.
                var cmd = (WDeviceData.ViridiaObjectTypes)(br.ReadInt32());

                if (cmd == WDeviceData.ViridiaObjectTypes.iC_SEGMENT)
                {
                    // Segment, wave-time and alarm-info blocks are skipped by reading their Int32
                    // length and then that many bytes.
                    int count = br.ReadInt32();
                    br.ReadBytes(count);
                }
                else if (cmd == WDeviceData.ViridiaObjectTypes.iC_VITTIM)
                {
                    // Stops the search at the first vital-sign block. As a side effect, ParArray
                    // now holds that block's parameters.
                    return (ProcessTimeVitalData(br));
                }
                else if (cmd == WDeviceData.ViridiaObjectTypes.iC_VIDEO)
                {
                    // Video blocks use their own fixed header instead of a single length field, so
                    // they must be parsed to be skipped.
                    ProcessVideoData(br);
                }
                else if (cmd == WDeviceData.ViridiaObjectTypes.iC_WAVETIME)
                {
                    int count = br.ReadInt32();
                    br.ReadBytes(count);
                }
                else if (cmd == WDeviceData.ViridiaObjectTypes.iC_ALARMINFO) // 0x55
                {
                    int count = br.ReadInt32();
                    br.ReadBytes(count);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the length-prefixed blob, deserializes it into ParArray, and returns ParTime of
        /// element 0. The first entry's time stands for the whole block.
        /// </summary>
        private int ProcessTimeVitalData(BinaryReader br)
        {
            var count = br.ReadInt32();

            var blob = br.ReadBytes(count);

            var memStream = new MemoryStream(blob);
            memStream.Position = 0;
            var formatter = new BinaryFormatter { Binder = new ParDataBinder() };
            // ParDataBinder limits which types this deserialization will create. Any other type
            // throws SerializationException, which leaves this method.
            ParArray = (ArrayList)formatter.Deserialize(memStream);
            if (ParArray.Count == 0) return 0;

            var parData = (WDeviceData.ViridiaParData)ParArray[0];

            return parData.ParTime;

        }

        /// <summary>
        /// Builds the opening of the output: an XML declaration, then the BedMasterEx root, then a
        /// FileInfo element. The closing root tag is removed so that segment text and XmlFooter can
        /// follow it.
        /// </summary>
        public string XmlHeader(string filename)
        {

            var ms = new MemoryStream();
            // ReSharper disable once UseObjectOrCollectionInitializer
            var xtw = new XmlTextWriter(ms, null);
            xtw.Formatting = Formatting.Indented;
            xtw.Indentation = 6;
            xtw.Namespaces = false;

            xtw.WriteStartDocument();

            var asm = Assembly.GetExecutingAssembly();
            var assemblyName = asm.GetName();

            if (!IsJSON)
            {
                // The XML form carries the assembly version in a leading comment, while the JSON
                // form carries it as a Version attribute on the root.
                var fileHeader = "BedMasterEx StpToolkit Converter Version " + assemblyName.Version.Major + "." + assemblyName.Version.Minor;
                xtw.WriteComment(fileHeader);
                xtw.WriteStartElement("", "BedMasterEx", "");
            }
            else
            {
                xtw.WriteStartElement("", "BedMasterEx", "");
                xtw.WriteAttributeString("", "xmlns:json", "", "http://james.newtonking.com/projects/json");
                xtw.WriteAttributeString("", "Version", "", assemblyName.Version.Major + "." + assemblyName.Version.Minor);
            }

            // Unit and bed come from the file name without its extension. ICU_12-1234.stp gives
            // "ICU_12-1234", which splits on '_' into unit "ICU" and then "12-1234", whose part
            // before '-' is bed "12".
            var filenoext = Path.GetFileName(filename);
            var ext = Path.GetExtension(filenoext);
            filenoext = filenoext.Substring(0, filenoext.Length - ext.Length);
            // A name with no '_' sets unit to the whole name and leaves bed as "". Splitting "" on
            // '-' gives a single empty part, so bed stays "".
            var parts = filenoext.Split('_');
            var unit = parts[0];
            var bed = "";
            if (parts.Length >= 2)
                bed = parts[1];
            parts = bed.Split('-');
            bed = parts[0];
            // FileInfo.Length further down requires that the file exists. A missing file throws
            // out of this method.
            var fi = new FileInfo(filename);

            xtw.WriteStartElement("", "FileInfo", "");
            xtw.WriteStartElement("", "Filename", "");
            xtw.WriteString(filename);
            xtw.WriteEndElement(); // FileName
            xtw.WriteStartElement("", "Size", "");
            xtw.WriteString(fi.Length.ToString());
            xtw.WriteEndElement(); // Size
            // In socket mode EndByte holds the literal text {0}. Otherwise EndByte is written
            // empty.
            if (IsSocket)
            {
                xtw.WriteStartElement("", "EndByte", "");
                xtw.WriteString("{0}");
                xtw.WriteEndElement(); // EndByte
            }
            else
            {
                xtw.WriteStartElement("", "EndByte", "");
                xtw.WriteEndElement(); // EndByte
            }

            // Unit and Bed are omitted when BlankHipa is set. Filename, Size and FamilyType are
            // written in both cases.
            if (!BlankHipa)
            {
                xtw.WriteStartElement("", "Unit", "");
                xtw.WriteString(unit);
                xtw.WriteEndElement(); // Unit
                xtw.WriteStartElement("", "Bed", "");
                xtw.WriteString(bed);
                xtw.WriteEndElement(); // Bed
            }

            xtw.WriteStartElement("", "FamilyType", "");
            xtw.WriteString("PhilipsIX");
            xtw.WriteEndElement(); // FamilyType

            xtw.WriteEndElement(); // FileInfo
            xtw.WriteEndDocument();
            xtw.Flush();

            // The text is taken from the buffer before the writer is closed. WriteEndDocument has
            // already added the closing root tag, and the return statement removes it.
            var header = Encoding.UTF8.GetString(ms.ToArray());
            xtw.Close();

            // Removes every copy of the closing root tag, which leaves the root open for the
            // segments that follow.
            return (header.Replace("</BedMasterEx>", ""));
        }

        /// <summary>
        /// Closes every open element, including Segment, then returns the buffered text without its
        /// first 22 characters. It returns an empty string if the writer fails, for example when it
        /// was already closed by an earlier ToXml.
        /// </summary>
        public string ToXml()
        {
            try
            {
                // Closing the writer here means VsWriter cannot be used again until
                // InitWaveChannels creates a new one.
                VsWriter.WriteEndDocument();
                VsWriter.Flush();

                var xmldoc = Encoding.UTF8.GetString(Ms.ToArray());
                VsWriter.Close();

                return xmldoc.Remove(0, 22);
            }
            catch (Exception exp)
            {
                ConsoleLog(Filename, "ToXml", exp.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The closing tag that XmlHeader removed. It is meant to follow the last segment.
        /// </summary>
        public string XmlFooter()
        {
            return ("</BedMasterEx>");
        }

        #endregion

        #region Buffer Processing Methods

        /// <summary>
        /// Parses the whole buffer through ProcessData, which writes into the current segment, and
        /// always returns true.
        /// </summary>
        public bool Add(byte[] buf, int len)
        {
            ProcessData(buf);

            return true;
        }

        /// <summary>
        /// Runs every block in the buffer through its handler in order: tag iC_SEGMENT goes to
        /// ProcessFileData, iC_VITTIM to ProcessVitalData, iC_VIDEO to ProcessVideoData,
        /// iC_WAVETIME to ProcessPatientData, and iC_ALARMINFO to ProcessImportData.
        /// </summary>
        private bool ProcessData(byte[] buf)
        {
            var br = new BinaryReader(new MemoryStream(buf));

            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                // The tag read is outside the try, so a buffer ending in fewer than four bytes
                // throws out of this method instead of being logged.
                var cmd = (WDeviceData.ViridiaObjectTypes)(br.ReadInt32());
                // A failure inside a handler is logged and the loop keeps going from wherever the
                // reader stopped. That may be partway through the failed block's bytes.
                try
                {


                    if (cmd == WDeviceData.ViridiaObjectTypes.iC_SEGMENT)
                    {
                        ProcessFileData(br);
                    }
                    else if (cmd == WDeviceData.ViridiaObjectTypes.iC_VITTIM)
                    {
                        ProcessVitalData(br);
                    }
                    else if (cmd == WDeviceData.ViridiaObjectTypes.iC_VIDEO)
                    {
                        ProcessVideoData(br);
                    }
                    else if (cmd == WDeviceData.ViridiaObjectTypes.iC_WAVETIME)
                    {
                        ProcessPatientData(br);
                    }
                    else if (cmd == WDeviceData.ViridiaObjectTypes.iC_ALARMINFO) // 0x55
                    {
                        ProcessImportData(br);
                    }
                }
                catch (Exception exp)
                {
                    ConsoleLog(Filename, "ProcessData", exp.StackTrace);
                }
            }
            return true;

        }
        #endregion

        #region Data Processing Methods

        /// <summary>
        /// Reads a length-prefixed XML blob. When names come from the stream rather than the
        /// database, it takes the first PatientUpdateResponse's DisplayName and PrimaryId and flags
        /// them to be written before the next vital-sign block.
        /// </summary>
        private void ProcessPatientData(BinaryReader br)
        {

            int count = br.ReadInt32();
            var blob = br.ReadBytes(count);
            var patientStream = new MemoryStream();
            patientStream.Write(blob, 0, blob.Length);
            patientStream.Seek(0, SeekOrigin.Begin);

            // The blob is parsed with XDocument and its text reloaded into an XmlDocument, which
            // the SelectSingleNode path lookups below need. The resolver is cleared so external
            // resources are not fetched.
            var xdoc = XDocument.Load(patientStream);

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xdoc.ToString());

            XmlNodeList nlist = doc.GetElementsByTagName("PatientUpdateResponse");

            if (nlist.Count > 0)
            {
                // In database mode this block is ignored, because ProcessVitalData takes names
                // from AllPatients instead.
                if ((!BlankHipa) && !(PollDatabase))
                {
                    PatName = nlist[0].SelectSingleNode("Patient/PatientInfo/DisplayName") == null
                        ? ""
                        : nlist[0].SelectSingleNode("Patient/PatientInfo/DisplayName").InnerText;

                    PatID = nlist[0].SelectSingleNode("Patient/PatientInfo/PrimaryId") == null
                        ? ""
                        : nlist[0].SelectSingleNode("Patient/PatientInfo/PrimaryId").InnerText;

                    // Only ProcessVitalData clears this flag, after writing one PatientName
                    // element. If two patient blocks arrive before a vital-sign block, only the
                    // second name is written.
                    WritePatName = true;

                    // Keeps a running list of names, each followed by "; ". A missing name still
                    // adds "; ".
                    PatientNames = PatientNames + PatName + "; ";
                }
            }
        }
        /// <summary>
        /// Reads a length-prefixed physio XML blob. When ShowAlarms is set it writes an Alarms
        /// element, and unless ExcludeWaves is set it writes a Waveforms element. Both are stamped
        /// with the last vital-sign times rather than the blob's own Time.
        /// </summary>
        private void ProcessFileData(BinaryReader br)
        {

            int count = br.ReadInt32();
            var blob = br.ReadBytes(count);
            var physioStream = new MemoryStream();
            physioStream.Write(blob, 0, blob.Length);
            physioStream.Seek(0, SeekOrigin.Begin);

            XDocument xdoc = XDocument.Load(physioStream);

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xdoc.ToString());

            XmlNodeList nlist = doc.GetElementsByTagName("PhysioData");
            // A blob without a PhysioData element produces no output at all, alarms included.
            if (nlist.Count == 0) return;

            String str = nlist[0].SelectSingleNode("Time").InnerText;
            DateTime t = DateTime.Parse(str);

            bool alarmsAdded = false;
            bool wavesAdded = false;

            // Each Alert becomes one Alarm. The Alarms wrapper is opened only when the first alert
            // with a label appears, so a blob whose alerts all lack labels writes nothing.
            if (ShowAlarms)
            {
                var alarmsList = doc.GetElementsByTagName("Alert");

                for (var i = 0; i < alarmsList.Count; i++)
                {
                    var alarmLabel = alarmsList[i].SelectSingleNode("Label") == null ?
                        "" : alarmsList[i].SelectSingleNode("Label").InnerText;

                    var alarmCode = alarmsList[i].SelectSingleNode("Code") == null ?
                        "0" : alarmsList[i].SelectSingleNode("Code").InnerText;

                    var alarmSeverity = alarmsList[i].SelectSingleNode("Severity") == null ?
                        "-1" : alarmsList[i].SelectSingleNode("Severity").InnerText;

                    var alarmKind = alarmsList[i].SelectSingleNode("Kind") == null ?
                        "-1" : alarmsList[i].SelectSingleNode("Kind").InnerText;

                    var isSilenced = alarmsList[i].SelectSingleNode("IsSilenced") == null ?
                        "0" : alarmsList[i].SelectSingleNode("IsSilenced").InnerText;

                    var isEnded = alarmsList[i].SelectSingleNode("IsEnded") == null ?
                        "0" : alarmsList[i].SelectSingleNode("IsEnded").InnerText;

                    // A missing AnnounceTime falls back to the Unix epoch shown in local time.
                    // That way the DateTime.Parse below still gets text it can parse.
                    var alarmTimeStr = alarmsList[i].SelectSingleNode("AnnounceTime") == null ?
                        ParDateTime(0).ToString() : alarmsList[i].SelectSingleNode("AnnounceTime").InnerText;

                    // Alerts without a label are skipped, and they never open the Alarms wrapper.
                    if (alarmLabel == string.Empty)
                        continue;

                    if (!alarmsAdded)
                    {
                        VsWriter.WriteStartElement("", "Alarms", "");
                        if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteAttributeString("", "CollectionTime", "", LastVitalsTime);
                        VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", LastVitalsTimeUTC);
                        alarmsAdded = true;
                    }

                    // A malformed AnnounceTime throws here. The exception leaves this method and
                    // is logged by ProcessData.
                    var alarmTime = DateTime.Parse(alarmTimeStr);

                    var severity = string.Empty;
                    // Maps the numeric severity text to a color name and the kind text to a
                    // category. The raw numbers are also kept as Level attributes. A missing node
                    // gives "-1", which maps to Unknown.
                    switch (alarmSeverity)
                    {
                        case "0":
                            severity = "Red";
                            break;
                        case "1":
                            severity = "Yellow";
                            break;
                        case "2":
                            severity = "Short Yellow";
                            break;
                        case "3":
                            severity = "Severe Cyan";
                            break;
                        case "4":
                            severity = "Cyan";
                            break;
                        case "5":
                            severity = "Silent Cyan";
                            break;
                        case "6":
                            severity = "White";
                            break;
                        default:
                            severity = "Unknown";
                            break;
                    }

                    var alarmType = string.Empty;
                    switch (alarmKind)
                    {
                        case "0":
                            alarmType = "Patient";
                            break;
                        case "1":
                            alarmType = "Technical";
                            break;
                        case "2":
                            alarmType = "Notification";
                            break;
                        case "3":
                            alarmType = "Status";
                            break;
                        default:
                            alarmType = "Unknown";
                            break;
                    }

                    VsWriter.WriteStartElement("", "Alarm", "");
                    if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteStartElement("", "Message", "");
                    VsWriter.WriteString(alarmLabel);
                    VsWriter.WriteEndElement(); // Label

                    VsWriter.WriteStartElement("", "ID", "");
                    VsWriter.WriteString(alarmCode);
                    VsWriter.WriteEndElement(); // Code

                    VsWriter.WriteStartElement("", "Level", "");
                    // The Level element is not the severity. It is the number of marker characters
                    // in the label, as counted by GetAlarmLevel.
                    VsWriter.WriteString(GetAlarmLevel(alarmLabel));
                    VsWriter.WriteEndElement(); // Level

                    VsWriter.WriteStartElement("", "StartTime", "");
                    // Start, silence and end times all come from the last vital-sign block, not
                    // from the alert. Silence and end get that time only when their flag is
                    // exactly "1", and "-1" otherwise.
                    VsWriter.WriteString(LastVitalsTime);
                    VsWriter.WriteEndElement(); // StartTime

                    VsWriter.WriteStartElement("", "StartTimeUTC", "");
                    VsWriter.WriteString(LastVitalsTimeUTC);
                    VsWriter.WriteEndElement(); // StartTimeUTC

                    VsWriter.WriteStartElement("", "SilenceTime", "");
                    if (isSilenced == "1")
                        VsWriter.WriteString(LastVitalsTime);
                    else
                        VsWriter.WriteString("-1");
                    VsWriter.WriteEndElement(); // SilenceTime

                    VsWriter.WriteStartElement("", "SilenceTimeUTC", "");
                    if (isSilenced == "1")
                        VsWriter.WriteString(LastVitalsTimeUTC);
                    else
                        VsWriter.WriteString("-1");
                    VsWriter.WriteEndElement(); // SilenceTimeUTC

                    VsWriter.WriteStartElement("", "EndTime", "");
                    if (isEnded == "1")
                        VsWriter.WriteString(LastVitalsTime);
                    else
                        VsWriter.WriteString("-1");

                    VsWriter.WriteEndElement(); // EndTime

                    VsWriter.WriteStartElement("", "EndTimeUTC", "");
                    if (isEnded == "1")
                        VsWriter.WriteString(LastVitalsTimeUTC);
                    else
                        VsWriter.WriteString("-1");

                    VsWriter.WriteEndElement(); // EndTimeUTC

                    VsWriter.WriteStartElement("", "Kind", "");
                    VsWriter.WriteAttributeString("Level", alarmKind);
                    VsWriter.WriteString(alarmType);
                    VsWriter.WriteEndElement(); // Type

                    VsWriter.WriteStartElement("", "Severity", "");
                    VsWriter.WriteAttributeString("Level", alarmSeverity);
                    VsWriter.WriteString(severity);
                    VsWriter.WriteEndElement(); // Severity

                    VsWriter.WriteEndElement(); // Alarm
                }

                if (alarmsAdded)
                    VsWriter.WriteEndElement(); // Alarms
            }

            // Waves

            wavesAdded = false;

            // Each Wave with a PhysioId becomes one WaveformData element. Its Cal attribute lists
            // absolute low, absolute high, scaled low and scaled high, in that order.
            if (!ExcludeWaves)
            {
                var waveFormList = doc.GetElementsByTagName("Wave");

                for (var i = 0; i < waveFormList.Count; i++)
                {
                    // Only the first WaveAttribute and the first WaveSegment of each Wave are
                    // read, because SelectSingleNode returns the first match.
                    var waveId = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/PhysioId") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/PhysioId").InnerText;

                    var label = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/Label") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/Label").InnerText;

                    var unitLabel = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/UnitLabel") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/UnitLabel").InnerText;

                    var calAbsUpper = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationAbsUpper") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationAbsUpper").InnerText;

                    var calAbsLower = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationAbsLower") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationAbsLower").InnerText;

                    var calScaledUpper = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationScaledUpper") == null
                       ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationScaledUpper").InnerText;

                    var calScaledLower = waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationScaledLower") == null
                       ? "" : waveFormList[i].SelectSingleNode("WaveAttributes/WaveAttribute/CalibrationScaledLower").InnerText;

                    var samplePeriod = waveFormList[i].SelectSingleNode("WaveSegments/WaveSegment/SamplePeriod") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveSegments/WaveSegment/SamplePeriod").InnerText;

                    var waveSamples = waveFormList[i].SelectSingleNode("WaveSegments/WaveSegment/WaveSamples") == null
                        ? "" : waveFormList[i].SelectSingleNode("WaveSegments/WaveSegment/WaveSamples").InnerText;

                    // Ranges of samples to blank out. Each SampleRange has a Start index, which is
                    // included, and a Stop index, which is excluded.
                    var waveUnavailable = waveFormList[i].SelectNodes("WaveSegments/WaveSegment/UnavailableSamples/SampleRange");
                    var waveInvalid = waveFormList[i].SelectNodes("WaveSegments/WaveSegment/InvalidSamples/SampleRange");

                    // Waves without a PhysioId are skipped, and they never open the Waveforms
                    // wrapper.
                    if (waveId == string.Empty)
                        continue;

                    if (!wavesAdded)
                    {
                        VsWriter.WriteStartElement("", "Waveforms", "");
                        if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteAttributeString("", "CollectionTime", "", LastVitalsTime);
                        VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", LastVitalsTimeUTC);
                        VsWriter.WriteAttributeString("", "TTX", "", "");
                        VsWriter.WriteAttributeString("", "DisplayOrder", "", "");
                        wavesAdded = true;
                    }

                    VsWriter.WriteStartElement("", "WaveformData", "");
                    if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteAttributeString("", "ID", "", waveId);
                    VsWriter.WriteAttributeString("Label", label);
                    VsWriter.WriteAttributeString("UOM", unitLabel);
                    VsWriter.WriteAttributeString("", "Cal", "", string.Format("{0},{1},{2},{3}", calAbsLower, calAbsUpper, calScaledLower, calScaledUpper));

                    float[] waveData;
                    // The sample period picks the array size, and each case covers 1024 ms: 4 ×
                    // 256, 8 × 128 and 16 × 64 all equal 1024.
                    switch (samplePeriod)
                    {
                        case "4":
                            waveData = new float[256];
                            VsWriter.WriteAttributeString("", "SampleRate", "", "256");
                            VsWriter.WriteAttributeString("", "SamplePeriodInMsec", "", "1024");
                            VsWriter.WriteAttributeString("", "Samples", "", "256");
                            break;
                        case "8":
                            waveData = new float[128];
                            VsWriter.WriteAttributeString("", "SampleRate", "", "128");
                            VsWriter.WriteAttributeString("", "SamplePeriodInMsec", "", "1024");
                            VsWriter.WriteAttributeString("", "Samples", "", "128");
                            break;
                        case "16":
                            waveData = new float[64];
                            VsWriter.WriteAttributeString("", "SampleRate", "", "64");
                            VsWriter.WriteAttributeString("", "SamplePeriodInMsec", "", "1024");
                            VsWriter.WriteAttributeString("", "Samples", "", "64");
                            break;
                        // Any other period closes WaveformData with its attributes but no samples,
                        // then moves to the next wave.
                        default:
                            VsWriter.WriteEndElement(); // WaveformData
                            continue;
                    }

                    var idx = 0;

                    var calLo = Convert.ToSingle(calAbsLower);
                    var calHi = Convert.ToSingle(calAbsUpper);
                    var gridLo = Convert.ToInt16(calScaledLower);
                    var gridHi = Convert.ToInt16(calScaledUpper);
                    var par = (ParTypes)Convert.ToInt32(waveId);

                    // WaveSamples is hex text, four characters per sample, with the low byte
                    // first. "3412" is rearranged to "1234", which is 4660, and "FFFF" becomes -1
                    // as a signed 16-bit value. More samples than the array holds throws
                    // IndexOutOfRangeException, which ProcessData logs.
                    for (var j = 0; j < waveSamples.Length; j += 4)
                    {
                        var sample = waveSamples.Substring(j, 4);

                        var loByte = sample.Substring(2, 2);
                        var hiByte = sample.Substring(0, 2);

                        waveData[idx++] = Convert.ToInt16(loByte + hiByte, 16);
                    }

                    var start = 0;
                    var stop = 0;

                    // Each unavailable range is blanked on its own. A range whose Start or Stop is
                    // missing is skipped. A range running past the array end throws, and the empty
                    // catch drops the rest of that range while keeping the indices already set.
                    for (var uv = 0; uv < waveUnavailable.Count; uv++)
                    {
                        try
                        {
                            start = Convert.ToInt32(waveUnavailable[uv].SelectSingleNode("Start") == null
                                ? "-1"
                                : waveUnavailable[uv].SelectSingleNode("Start").InnerText);
                            stop = Convert.ToInt32(waveUnavailable[uv].SelectSingleNode("Stop") == null
                                ? "-1"
                                : waveUnavailable[uv].SelectSingleNode("Stop").InnerText);

                            if ((start == -1) || (stop == -1)) continue;
                            for (var z = start; z < stop; z++)
                            {
                                waveData[z] = NODATA;
                            }
                        }
                        catch (Exception)
                        {
                            // do nothing
                        }
                    }

                    // Invalid ranges are handled like unavailable ones and use the same sentinel,
                    // so the output does not tell the two apart.
                    for (var iv = 0; iv < waveInvalid.Count; iv++)
                    {
                        try
                        {
                            start = Convert.ToInt32(waveInvalid[iv].SelectSingleNode("Start") == null
                                ? "-1"
                                : waveInvalid[iv].SelectSingleNode("Start").InnerText);
                            stop = Convert.ToInt32(waveInvalid[iv].SelectSingleNode("Stop") == null
                                ? "-1"
                                : waveInvalid[iv].SelectSingleNode("Stop").InnerText);

                            if ((start == -1) || (stop == -1)) continue;
                            for (var z = start; z < stop; z++)
                            {
                                waveData[z] = NODATA;
                            }
                        }
                        catch (Exception)
                        {
                            // do nothing
                        }
                    }

                    // Writes every sample, NODATA included, as a comma-separated list. For
                    // example, samples 1, -32768 and 3 become "1,-32768,3".
                    var sb = new StringBuilder();

                    if (ScaleWave)
                    {
                        for (var j = 0; j < waveData.Length; j++)
                        {
                            sb.AppendFormat("{0},", waveData[j]);
                        }
                    }
                    else
                    {
                        for (var j = 0; j < waveData.Length; j++)
                        {
                            sb.AppendFormat("{0},", waveData[j]);
                        }
                    }

                    // Leaves out the trailing comma that the loop adds after the last value.
                    VsWriter.WriteString(sb.ToString(0, sb.Length - 1));

                    VsWriter.WriteEndElement(); // WaveformData

                }

                if (wavesAdded)
                    VsWriter.WriteEndElement(); // Waveforms
            }
        }

        /// <summary>
        /// Writes one VitalSigns element per vital-sign block and records its time as the
        /// collection time for later blocks. It first writes any pending patient name and, in
        /// database mode, matches event rows against the block time.
        /// </summary>
        private void ProcessVitalData(BinaryReader br)
        {

            // The blob is read before the ExcludePars check so that the reader always moves past
            // this block, even when its contents are not used.
            var count = br.ReadInt32();
            var blob = br.ReadBytes(count);
            var memStream = new MemoryStream(blob);
            memStream.Position = 0;

            if (ExcludePars) return;

            var formatter = new BinaryFormatter { Binder = new ParDataBinder() };
            ParArray = (ArrayList)formatter.Deserialize(memStream);

            // An empty list is logged and nothing is written. LastVitalsTime keeps its earlier
            // value.
            if (ParArray.Count == 0)
            {
                ConsoleLog(Filename, "ProcessVitalData", "Empty ParArray found. LastVitalsTime = " + LastVitalsTime);
                return;
            }
            var parData = (WDeviceData.ViridiaParData)ParArray[0];

            // Matches the block time, taken from the first entry, against the loaded event rows.
            // Rows within one second supply the name and ID, and rows already in the past are
            // dropped. With time 1000, a row at 998 is removed without a match, 1001 matches and
            // is removed, and 1005 is kept.
            if (!BlankHipa && PollDatabase)
            {
                for (var row = 0; row < AllPatients.Rows.Count; row++)
                {
                    var eventTime = (int)AllPatients.Rows[row]["EventTime"];
                    if (Math.Abs(parData.ParTime - eventTime) <= 1)
                    {
                        PatName = (string)AllPatients.Rows[row]["PatientName"];
                        PatID = (string)AllPatients.Rows[row]["PatientID"];
                        WritePatName = true;
                        // After RemoveAt, the index is stepped back so the row that moved into
                        // this position is checked next. When several rows match, the last one's
                        // name and ID are kept.
                        AllPatients.Rows.RemoveAt(row--);
                    }
                    else if (parData.ParTime > eventTime)
                    {
                        AllPatients.Rows.RemoveAt(row--);
                    }
                }
            }

            // Written at most once per flag set. Its Time and TimeUTC come from this block's first
            // parameter.
            if (WritePatName)
            {
                VsWriter.WriteStartElement("", "PatientName", "");
                if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                VsWriter.WriteAttributeString("", "ID", "", PatID);
                VsWriter.WriteAttributeString("", "Time", "", ParDateTime(parData.ParTime).ToString());
                VsWriter.WriteAttributeString("", "TimeUTC", "", parData.ParTime.ToString());
                VsWriter.WriteAttributeString("", "AgeCode", "", "");
                VsWriter.WriteString(PatName);
                VsWriter.WriteEndElement(); // PatientName
                WritePatName = false;
            }

            VsWriter.WriteStartElement("", "VitalSigns", "");
            if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");

            // Set before the parameter loop because the NBP and ART branches below parse these
            // fields again.
            LastVitalsTime = ParDateTime(parData.ParTime).ToString();
            VsWriter.WriteAttributeString("", "CollectionTime", "", LastVitalsTime);
            LastVitalsTimeUTC = parData.ParTime.ToString();
            VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", LastVitalsTimeUTC);

            var idx = 0;

            while (idx < ParArray.Count)
            {
                parData = (WDeviceData.ViridiaParData)ParArray[idx];

                // Entries with the null code are skipped. All other entries produce a VitalSign,
                // whose name and unit are looked up by casting the code to an index.
                if (parData.Par == WDeviceData.ViridiaParCodes.EmeParCode.NullParCode)
                {
                    idx++;
                    continue;
                }

                VsWriter.WriteStartElement("", "VitalSign", "");
                if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                VsWriter.WriteStartElement("", "Parameter", "");
                VsWriter.WriteString(VParCodes.EmeParCodeString[(int)parData.Par]);
                VsWriter.WriteEndElement(); // Par

                VsWriter.WriteStartElement("", "BpChannel", "");
                VsWriter.WriteEndElement(); // BpChannel

                VsWriter.WriteStartElement("", "Time", "");
                // Blood-pressure values keep their own time of day but take the date of the
                // collection time. A collection at 10:00:05 and a reading at 09:58:00 give
                // 09:58:00 on the collection date.
                switch (parData.Par)
                {
                    case WDeviceData.ViridiaParCodes.EmeParCode.NBP_S_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.NBP_D_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.NBP_M_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.ART_S_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.ART_D_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.ART_M_PAR:
                        var eT = DateTime.Parse(LastVitalsTime);
                        var dT = ParDateTime(parData.ParTime);
                        var newTime = new DateTime(eT.Year, eT.Month, eT.Day, dT.Hour, dT.Minute, dT.Second);
                        VsWriter.WriteString(newTime.ToString()); // Value
                        break;
                    default:
                        VsWriter.WriteString(LastVitalsTime); // Value
                        break;
                }
                VsWriter.WriteEndElement(); // Time

                VsWriter.WriteStartElement("", "TimeUTC", "");
                // The UTC form rebuilds the same combined time from the Unix-seconds text, and
                // GetUTCTime turns it back into seconds.
                switch (parData.Par)
                {
                    case WDeviceData.ViridiaParCodes.EmeParCode.NBP_S_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.NBP_D_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.NBP_M_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.ART_S_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.ART_D_PAR:
                    case WDeviceData.ViridiaParCodes.EmeParCode.ART_M_PAR:
                        var eT = ParDateTime(Convert.ToInt32(LastVitalsTimeUTC));
                        var dT = ParDateTime(parData.ParTime);
                        var newTime = new DateTime(eT.Year, eT.Month, eT.Day, dT.Hour, dT.Minute, dT.Second);
                        VsWriter.WriteString(GetUTCTime(newTime).ToString()); // Value
                        break;
                    default:
                        VsWriter.WriteString(LastVitalsTimeUTC); // Value
                        break;
                }
                VsWriter.WriteEndElement(); // TimeUTC

                VsWriter.WriteStartElement("", "Value", "");

                string valueString;

                // A rhythm value is cast to the rhythm enum and shown as its label. For GCS,
                // ParLabel serves as the format string with the value inserted. All other codes
                // are formatted by VParCodes.GetValue.
                if (parData.Par == WDeviceData.ViridiaParCodes.EmeParCode.RhyhtmcodeParCode)
                {
                    var enumRhythmCode = (WDeviceData.ViridiaParCodes.RhythmCodes)((int)parData.ParValue);
                    valueString = VParCodes.GetRhythmLabel(enumRhythmCode);
                }
                else
                    valueString = parData.Par == WDeviceData.ViridiaParCodes.EmeParCode.GcsEmeParCode
                        ? string.Format(parData.ParLabel, parData.ParValue)
                        : VParCodes.GetValue(parData.Par,
                            parData.ParValue);

                VsWriter.WriteAttributeString("", "UOM", "", VParCodes.EmeParCodeUom[(int)parData.Par]); // Unit Of Measure

                VsWriter.WriteAttributeString("", "Q", "", ""); // Qualifier
                // Both 8388607 and NODATA are written as the text NODATA in place of the formatted
                // value. AlarmLimitLow and AlarmLimitHigh are always written empty.
                if ((parData.ParValue == 8388607) || (parData.ParValue == NODATA))
                    VsWriter.WriteString("NODATA");
                else
                    VsWriter.WriteString(valueString); // Value
                VsWriter.WriteEndElement(); // Value

                VsWriter.WriteStartElement("", "AlarmLimitLow", "");
                VsWriter.WriteEndElement(); // AlarmLimitLow

                VsWriter.WriteStartElement("", "AlarmLimitHigh", "");
                VsWriter.WriteEndElement(); // AlarmLimitHigh

                VsWriter.WriteEndElement(); // VitalSign

                idx++;
            }

            VsWriter.WriteEndElement(); // VitalSigns
        }

        /// <summary>
        /// Reads a serialized parameter list and writes it inside an ImportedData element. The
        /// element is written even when ExcludePars is set or the list is empty. Unlike
        /// ProcessVitalData, entries with the null code are not skipped.
        /// </summary>
        private void ProcessImportData(BinaryReader br)
        {

            var count = br.ReadInt32();
            var blob = br.ReadBytes(count);
            var memStream = new MemoryStream(blob);
            memStream.Position = 0;

            var formatter = new BinaryFormatter { Binder = new ParDataBinder() };
            ImportParArray = (ArrayList)formatter.Deserialize(memStream);


            // The wrapper's collection times come from the last vital-sign block. Each imported
            // value below is stamped with its own ParTime.
            VsWriter.WriteStartElement("", "ImportedData", "");
            if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");

            if (!ExcludePars)
            {
                if (ImportParArray.Count > 0)
                {
                    VsWriter.WriteStartElement("", "VitalSigns", "");
                    if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteAttributeString("", "CollectionTime", "", LastVitalsTime);
                    VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", LastVitalsTimeUTC);
                }

                for (var i = 0; i < ImportParArray.Count; i++)
                {
                    var parData = (WDeviceData.ViridiaParData)ImportParArray[i];

                    VsWriter.WriteStartElement("", "VitalSign", "");
                    if (IsJSON) VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteStartElement("", "Parameter", "");
                    VsWriter.WriteString(VParCodes.EmeParCodeString[(int)parData.Par]);
                    VsWriter.WriteEndElement(); // Par

                    VsWriter.WriteStartElement("", "BpChannel", "");
                    VsWriter.WriteEndElement(); // BpChannel

                    VsWriter.WriteStartElement("", "Time", "");
                    // Imported values always use their own time, without the date-merging applied
                    // to blood pressure in ProcessVitalData.
                    VsWriter.WriteString(ParDateTime(parData.ParTime).ToString()); // Value
                    VsWriter.WriteEndElement(); // Time

                    VsWriter.WriteStartElement("", "TimeUTC", "");
                    VsWriter.WriteString(parData.ParTime.ToString()); // Value
                    VsWriter.WriteEndElement(); // TimeUTC

                    VsWriter.WriteStartElement("", "Value", "");

                    string valueString;

                    if (parData.Par == WDeviceData.ViridiaParCodes.EmeParCode.RhyhtmcodeParCode)
                    {
                        var enumRhythmCode = (WDeviceData.ViridiaParCodes.RhythmCodes)((int)parData.ParValue);
                        valueString = VParCodes.GetRhythmLabel(enumRhythmCode);
                    }
                    else
                        valueString = parData.Par == WDeviceData.ViridiaParCodes.EmeParCode.GcsEmeParCode
                            ? string.Format(parData.ParLabel, parData.ParValue)
                            : VParCodes.GetValue(parData.Par,
                                parData.ParValue);

                    VsWriter.WriteAttributeString("", "UOM", "", VParCodes.EmeParCodeUom[(int)parData.Par]);

                    if ((parData.ParValue == 8388607) || (parData.ParValue == NODATA))
                        VsWriter.WriteString("NODATA");
                    else
                        VsWriter.WriteString(valueString);

                    VsWriter.WriteEndElement(); // Value

                    VsWriter.WriteStartElement("", "AlarmLimitLow", "");
                    VsWriter.WriteEndElement(); // AlarmLimitLow

                    VsWriter.WriteStartElement("", "AlarmLimitHigh", "");
                    VsWriter.WriteEndElement(); // AlarmLimitHigh

                    VsWriter.WriteEndElement(); // VitalSign

                }

                // Closes VitalSigns only in the case where it was opened, matching the count check
                // above.
                if (ImportParArray.Count > 0)
                    VsWriter.WriteEndElement(); // VitalSigns
            }

            VsWriter.WriteEndElement(); // ImportedData
        }

        /// <summary>
        /// Steps past a video block. Its layout is five single bytes, an Int32 time, a UInt16 type
        /// and an Int32 length, followed by that many payload bytes, so the header is 15 bytes.
        /// Nothing is written.
        /// </summary>
        private void ProcessVideoData(BinaryReader br)
        {
            byte dFlag = br.ReadByte();
            byte bFlag = br.ReadByte();
            byte diFlag = br.ReadByte();
            byte miscFlag = br.ReadByte();
            byte temp = br.ReadByte();
            int videoTime = br.ReadInt32();
            ushort bufType = br.ReadUInt16();
            int count = br.ReadInt32();
            br.ReadBytes(count);
        }

        #endregion //Data Processing Methods

        #region Helper/Utility Methods

        /// <summary>
        /// Converts Unix seconds to local time. For example, 60 is one minute after the Unix epoch
        /// in UTC, shown in the machine's time zone.
        /// </summary>
        private DateTime ParDateTime(Int32 unixTime)
        {
            var unixStartTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            unixStartTime = unixStartTime.AddSeconds(unixTime);
            // The epoch value has Kind Unspecified, which ToLocalTime treats as UTC.
            return unixStartTime.ToLocalTime();
        }

        /// <summary>
        /// Converts back to Unix seconds. A Local value from ParDateTime round-trips, so
        /// ParDateTime(60) gives 60. An Unspecified value is treated as local time before
        /// conversion.
        /// </summary>
        private Int32 GetUTCTime(DateTime dt)
        {
            var unixStartTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (Int32)(dt.ToUniversalTime() - unixStartTime).TotalSeconds;
        }

        /// <summary>
        /// Returns a numeric format pattern for a parameter type. Pressure, respiration and SpO2
        /// codes get "0", airway codes get "##", and ECG leads get "###". Any other code falls
        /// through to "##".
        /// </summary>
        public string GetDigits(WDeviceData.ViridiaParCodes.ParTypes code)
        {
            switch (code)
            {
                case WDeviceData.ViridiaParCodes.ParTypes.RESP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.CVP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.PAP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.SPO2_PAR:
                    return "0";
                case WDeviceData.ViridiaParCodes.ParTypes.ABP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.LAP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.ICP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.ART_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.RAP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.AO_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.P1_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.UAP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.UVP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.CO2_PAR:
                    return "0";
                case WDeviceData.ViridiaParCodes.ParTypes.AWP_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.AWF_PAR:
                    return "##";
                case WDeviceData.ViridiaParCodes.ParTypes.I_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.II_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.III_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.AVR_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.AVL_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.AVF_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V1_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V2_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V3_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V4_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V5_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.V6_PAR:
                case WDeviceData.ViridiaParCodes.ParTypes.MCL_PAR:
                    return "###";
            }
            return "##";
        }

        /// <summary>
        /// Returns a display scale factor for a wave. Fixed cases return a constant, pressure-type
        /// cases return 76 divided by the absolute calibration span, and pleth cases return the
        /// negative of that.
        /// </summary>
        public float GetScaleFactor(ParTypes code, float calLo, float calHi, Int16 gridLo, Int16 gridHi)
        {
            switch (code)
            {
                case ParTypes.PiX_I_PAR:
                case ParTypes.PiX_II_PAR:
                case ParTypes.PiX_III_PAR:
                case ParTypes.PiX_AVR_PAR:
                case ParTypes.PiX_AVL_PAR:
                case ParTypes.PiX_AVF_PAR:
                case ParTypes.PiX_V1_PAR:
                case ParTypes.PiX_V2_PAR:
                case ParTypes.PiX_V3_PAR:
                case ParTypes.PiX_V4_PAR:
                case ParTypes.PiX_V5_PAR:
                case ParTypes.PiX_V6_PAR:
                case ParTypes.PiX_V_PAR:
                case ParTypes.PiX_MCL_PAR:
                case ParTypes.PiX_AWF_PAR:
                case ParTypes.PiX_AWP_PAR:
                case ParTypes.BIS_PAR:
                case ParTypes.I_PAR:
                case ParTypes.II_PAR:
                case ParTypes.III_PAR:
                case ParTypes.AVR_PAR:
                case ParTypes.AVL_PAR:
                case ParTypes.AVF_PAR:
                case ParTypes.V1_PAR:
                case ParTypes.V2_PAR:
                case ParTypes.V3_PAR:
                case ParTypes.V4_PAR:
                case ParTypes.V5_PAR:
                case ParTypes.V6_PAR:
                case ParTypes.V_PAR:
                case ParTypes.MCL_PAR:
                case ParTypes.AWF_PAR:
                case ParTypes.AWP_PAR:
                    return 32f;
                case ParTypes.PiX_RESP_PAR:
                    return 20f;
                case ParTypes.SPO2_PAR:
                case ParTypes.SPO2pc79_PAR:
                case ParTypes.SPO2T_PAR:
                    return 1f;
                case ParTypes.PiX_ABP_PAR:
                case ParTypes.PiX_ART_PAR:
                case ParTypes.PiX_AO_PAR:
                case ParTypes.PiX_PAP_PAR:
                case ParTypes.PiX_UAP_PAR:
                case ParTypes.PiX_LAP_PAR:
                case ParTypes.PiX_ICP_PAR:
                case ParTypes.PiX_RAP_PAR:
                case ParTypes.PiX_UVP_PAR:
                case ParTypes.PiX_CVP_PAR:
                case ParTypes.PiX_CO2_PAR:
                case ParTypes.PiX_O2_PAR:
                case ParTypes.ABP_PAR:
                case ParTypes.ART_PAR:
                case ParTypes.PAP_PAR:
                case ParTypes.AO_PAR:
                case ParTypes.UAP_PAR:
                case ParTypes.BAP_PAR:
                case ParTypes.LAP_PAR:
                case ParTypes.UVP_PAR:
                case ParTypes.ICP_PAR:
                case ParTypes.CVP_PAR:
                case ParTypes.RAP_PAR:
                case ParTypes.CO2_PAR:
                case ParTypes.P1_7F_PAR:
                case ParTypes.P1_PAR:
                case ParTypes.P2_PAR:
                case ParTypes.PLETHt_PAR:
                case ParTypes.PLETHl_PAR:
                case ParTypes.PLETHr_PAR:
                    // With calLo 0 and calHi 200, this gives 76 / 200 = 0.38. Equal bounds make
                    // the float division infinite rather than throwing.
                    return (76f) / (calHi - calLo);
                case ParTypes.RESP_PAR:
                case ParTypes.RESPT_PAR:
                    // With gridLo 0 and gridHi 100, this gives 76 / (4096 / 100) = 76 / 40.96 ≈
                    // 1.855.
                    return (76f) / (4096f / (gridHi - gridLo));
                case ParTypes.PiX_EEG_PAR:
                case ParTypes.EEG_PAR:
                    return 0.6f;
                case ParTypes.PiX_Pleth_PAR:
                case ParTypes.PiX_PLETHl_PAR:
                case ParTypes.PiX_PLETHr_PAR:
                case ParTypes.PiX_PLETHt_PAR:
                case ParTypes.PiX_PLETHpr_PAR:
                case ParTypes.PiX_PLETHpo_PAR:
                    // Negative, so pleth values come out flipped in sign compared with the
                    // pressure cases above.
                    return -1f * ((76f) / (calHi - calLo));
            }

            // An unlisted code prints a console notice and returns a neutral factor of 1.
            Console.WriteLine("Unknown Scale Factor for Par: {0}", code);
            return 1;
        }

        /// <summary>
        /// Returns, as text, how many marker characters the alarm label contains. For example,
        /// "!!ABC" gives "2", and a label with no markers gives "0".
        /// </summary>
        private string GetAlarmLevel(string alarm)
        {
            int count = 0;

            for (int idx = 0; idx < alarm.Length; idx++)
            {
                // Counts '*', '!' and the character 0x2731 at any position in the label, not only
                // at its start.
                if (alarm[idx] == '*' || alarm[idx] == '!' || alarm[idx] == 0x2731)
                    count++;
            }

            return count.ToString();
        }

        /// <summary>
        /// Prints one line in the form file (location) Segment: n, MSG: text, followed by a blank
        /// line.
        /// </summary>
        private void ConsoleLog(string file, string loc, string msg)
        {
            Console.WriteLine(string.Format("{0} ({1}) Segment: {2}, MSG: {3}", file, loc, SegmentNum, msg));
            Console.WriteLine();
        }
        #endregion //Helper/Utility Methods

        #endregion //Methods

        // Serialized blocks hold only ArrayLists and this program's own data types (WDeviceData, and the Unity alarm and pid objects).
        internal sealed class ParDataBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the assembly-qualified name and accepts only ArrayList or types from the
            /// assembly that defines ViridiaParData. A name that cannot be resolved, or any other
            /// type, throws SerializationException, which ends the deserialization.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type != null &&
                    (type == typeof(ArrayList) || type.Assembly == typeof(WDeviceData.ViridiaParData).Assembly))
                    return type;
                throw new SerializationException("Unexpected type in parameter data: " + typeName);
            }
        }
    }
}
