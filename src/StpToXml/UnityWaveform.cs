/*
 * Decodes a binary buffer of interleaved monitor records into timestamped vital-sign records,
 * alarms, patient identity changes and multi-channel waveform samples, then renders the buffered
 * records as XML, optionally with attributes that guide a JSON conversion. Add hands each buffer
 * to ProcessData, which walks it block by block. Every par record found by
 * UnityVitalSigns.ProcessPar is appended to Channels.ParArray together with the imported-data,
 * alarm and patient-id blocks that follow it. Each waveform packet after it is decoded by its rate
 * code and written into Channels.data by a WaveAdd method. ToXml then reads ParArray, AlarmArray
 * and data by record index and gives each record a two-second slice of every channel, while
 * XmlHeader and XmlFooter wrap the segment fragments. All of this state lives in fixed-size arrays
 * that persist across calls, and InitWaveChannels is what empties them and rewinds the shared
 * counters.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;

using BedUtils;

namespace StpToXml
{
    /// <summary>
    /// Holds the decoder state for one input file: the channel buffers, the counters that tie
    /// waveform packets to par records, the patient tracking fields and the output flags set by the
    /// constructor. ProcessData fills the state and ToXml reads it, so the two must run against the
    /// same segment buffers.
    /// </summary>
    public class UnityWaveform
    {
        /// <summary>
        /// Current segment buffers. InitWaveChannels replaces the whole object rather than clearing
        /// it, so any reference taken to the old object stops seeing new data.
        /// </summary>
        public WaveChannels Channels;
        /// <summary>
        /// Count of completed rounds of waveform packets, advanced by FindPar each time the first
        /// channel's par id comes round again. Each WaveAdd method stores its samples at waveIndex
        /// times its samples per packet; e.g. round 10 of a 240 rate channel lands at sample
        /// indexes 40 to 43.
        /// </summary>
        public int waveIndex;
        /// <summary>
        /// Next free slot in Channels.ParArray. ProcessData post-increments it for every real,
        /// placeholder or out-of-order par record, and ToXml loops from 0 up to it.
        /// </summary>
        public int parIndex;
        /// <summary>
        /// Par id of the first waveform packet seen since the last reset, used by FindPar to detect
        /// a new round. 0 means not chosen yet, which works because a par id of 0 ends a waveform
        /// block and is never stored in a channel.
        /// </summary>
        byte firstPar;

        public byte[] zBuf;

        /// <summary>
        /// Lookup tables indexed by the EmeParCode value: parameter name strings, unit strings, and
        /// value formatting through GetValue.
        /// </summary>
        WDeviceData.UnityParCodes unityParCodes = new WDeviceData.UnityParCodes();

        /// <summary>
        /// Par record parser. ProcessPar also updates the patient name passed to it by reference,
        /// and its TTX value and site label helpers are read by ToXml and GetChannelName.
        /// </summary>
        private BedUtils.UnityVitalSigns Par;

        /// <summary>
        /// Fixed number of waveform channel slots; once 16 distinct par ids are in use, FindPar
        /// returns -1 and further packets with new ids are dropped.
        /// </summary>
        private const int numChannels = 16;

        // Patient Info Packets
        private const int PROCESSED_RT_FC = 4;


        // ECG lead wire definitions
        private const int RT_I_LEAD_ECG = 7;
        /// <summary>
        /// ECG lead waveform ids run from 7 to 18. GetLead, GetChannelName, SetUOM and GetDigits
        /// all switch on this same set, so adding a lead means touching each of them.
        /// </summary>
        private const int RT_II_LEAD_ECG = 8;
        private const int RT_III_LEAD_ECG = 9;
        private const int RT_V_LEAD_ECG = 10;
        private const int RT_AVR_LEAD_ECG = 11;
        private const int RT_AVF_LEAD_ECG = 12;
        private const int RT_AVL_LEAD_ECG = 13;
        private const int RT_V2_LEAD_ECG = 14;
        private const int RT_V3_LEAD_ECG = 15;
        private const int RT_V4_LEAD_ECG = 16;
        private const int RT_V5_LEAD_ECG = 17;
        private const int RT_V6_LEAD_ECG = 18;

        // ECG marker and rate definitions
        private const int RT_RATE_OFF = 0;
        /// <summary>
        /// Values of the low four bits of a waveform packet's marker_rate byte. The packet loops
        /// read them with marker_rate &amp; 0x0f and pick the packet length from them: 9, 10, 11,
        /// 12 and 13 give 60, 120, 240, 480 and 960 samples per second.
        /// </summary>
        private const int RT_RATE_1 = 3;
        private const int RT_RATE_2 = 4;
        private const int RT_RATE_4 = 5;
        private const int RT_RATE_8 = 6;
        private const int RT_RATE_15 = 7;
        private const int RT_RATE_30 = 8;
        private const int RT_RATE_60 = 9;
        private const int RT_RATE_120 = 10;
        private const int RT_RATE_240 = 11;
        private const int RT_RATE_480 = 12;
        private const int RT_RATE_960 = 13;
        /// <summary>
        /// Marker values sit in the upper four bits of marker_rate, as RT_MARK_MASK shows, so they
        /// never collide with the low-nibble rate codes above.
        /// </summary>
        private const int RT_MARK_PACE = 16;
        private const int RT_MARK_ST = 32;
        private const int RT_MARK_R_WAVE = 48;
        private const int RT_MARK_P_WAVE = 64;
        private const int RT_MARK_DEFIB = 80;
        private const int RT_MARK_NO_DISP = 240;
        private const int RT_MARK_MASK = 240;

        /// <summary>
        /// Invasive pressure channels 27 to 34. GetScaleFactor gives them BpCal, SetUOM gives mmHg,
        /// GetDigits gives exactly one decimal place, and their labels come from the site lookup on
        /// the first par record.
        /// </summary>
        private const int RT_BP1 = 27;
        private const int RT_BP2 = 28;
        private const int RT_BP3 = 29;
        private const int RT_BP4 = 30;
        private const int RT_BP5 = 31;
        private const int RT_BP6 = 32;
        private const int RT_BP7 = 33;
        private const int RT_BP8 = 34;

        /// <summary>
        /// These marker values repeat the ECG ones (16 to 80), so a marker's meaning depends on the
        /// channel's par id, not on the value alone.
        /// </summary>
        private const int RT_MARK_BEAT_DETECT = 16;
        private const int RT_MARK_SYS = 32;
        private const int RT_MARK_DIA = 48;
        private const int RT_MARK_MEAN = 64;
        private const int RT_MARK_BEAT_THR = 80;

        // Resp ID definition

        private const int RT_RESP = 23;

        // Other Misc wave defines

        private const int RT_TEMP1 = 35;
        private const int RT_TEMP2 = 36;
        private const int RT_TEMP1_CAL = 37;
        private const int RT_TEMP2_CAL = 38;

        /// <summary>
        /// Par ids 39, 66, 68 and 69 are all handled as SpO2 waves: labelled SPO2 by GetChannelName
        /// and scaled by SpO2Cal.
        /// </summary>
        private const int RT_SaO2 = 39;
        private const int RT_NIBPX = 40;
        private const int RT_SvO2 = 41;
        private const int RT_CO2 = 42;
        private const int RT_EEG = 43;

        private const int RT_MARK_AO2_BEAT_DETECT = 16;
        private const int RT_MARK_SaO2_PPR = 16;

        private const int RT_MARK_INSPIRATION = 16;
        private const int RT_MARK_EXPIRATION = 32;
        private const int RT_MARK_END_TIDAL = 16;

        // ECG lead status bit
        private const int RT_LA_FAIL = 7;
        /// <summary>
        /// The lead-fail values skip 10, so they cannot be treated as a contiguous range.
        /// </summary>
        private const int RT_RA_FAIL = 8;
        private const int RT_LL_FAIL = 9;
        private const int RT_V1_FAIL = 11;
        private const int RT_V2_FAIL = 12;
        private const int RT_V3_FAIL = 13; 
        private const int RT_V4_FAIL = 14;
        private const int RT_V5_FAIL = 15;
        private const int RT_V6_FAIL = 16;
        private const int RT_RR_FAIL = 25;  // Respiration error indicator

        // Misc definitions
        private const int RT_ANA_GND = 43;
        private const int RT_5_V_iso = 44;
        private const int RT_2_5_V_Ref = 45;
        private const int RT_CAL_CHAN = 46;
        private const int RT_DAS_TEMP = 47;
        private const int RT_BP1_ID = 48;
        private const int RT_BP2_ID = 49;
        private const int RT_BP3_ID = 50;
        private const int RT_BP4_ID = 51;
        private const int RT_CO_BT = 52;
        private const int RT_CO_IT = 53;


        private const int RT_MARK_CO_30 = 1;
        private const int RT_MARK_CO_70 = 2;

        private const int FAIL_QUAN = 1;

        //CRG Ranges

        private const int RT_RESP_CRG = 55;
        /// <summary>
        /// Several ids here repeat others, e.g. RT_RESP_PAUSE_CRG and RT_GAS2 are both 62. A C#
        /// switch cannot take two labels with one value, which is why only RT_GAS2 appears in the
        /// label and unit switches.
        /// </summary>
        private const int RT_BP_MAP_CRG = 56;
        private const int RT_B2B_HR_CRG = 57;
        private const int RT_SaO2_CRG = 58;
        private const int RT_SaO2_PPR_CRG = 59;
        private const int RT_RESP_PAUSE_CRG = 62;

        /// <summary>
        /// RT_O2 gets scale factor O2Cal, unit % and the fixed label O2; the gas ids get their
        /// labels from the site lookup on the first par record.
        /// </summary>
        private const int RT_O2 = 60;
        private const int RT_GAS1 = 61;
        private const int RT_GAS2 = 62;
        private const int RT_GAS3 = 63;
        private const int RT_GAS4 = 64;
        private const int RT_GAS5 = 65;
        private const int RT_AO2M = 66;
        private const int RT_GAS6 = 67;
        private const int RT_AO2X1 = 68;
        private const int RT_AO2X2 = 69;

        // CRG


        private const int RT_BP1X = 70;
        /// <summary>
        /// These ids appear in none of the switches below, so they would be scaled with the default
        /// EcgCal, get an empty unit and be labelled by their number.
        /// </summary>
        private const int RT_BP2X = 71;
        private const int RT_BP3X = 72;
        private const int RT_BP4X = 73;
        private const int RT_BP5X = 74;
        private const int RT_BP6X = 75;
        private const int RT_BP7X = 76;
        private const int RT_BP8X = 77;
        private const int RT_RESPX = 78;

        // packets 79-85 are various EEG channels

        private const int RT_EEG_CH1 = 80;
        /// <summary>
        /// EEG channels 80 to 83 and RT_BISM get unit Uncalib and up to three decimals. Only
        /// RT_BISM has its own label; the EEG channels fall through to their numeric id.
        /// </summary>
        private const int RT_EEG_CH2 = 81;
        private const int RT_EEG_CH3 = 82;
        private const int RT_EEG_CH4 = 83;
        private const int RT_BISM = 86;

        // Network configuration values

        private const int RT_RAC = 128;
        /// <summary>
        /// 192 is shared by RT_VENT_PRES, RT_VENT and RT_TPAK, and 195 and 198 are shared in the
        /// same way. The switches use RT_VENT, RT_RM_PRES and RT_ICG_ICG for those values.
        /// </summary>
        private const int RT_VENT_PRES = 192;
        private const int RT_VENT_FLOW = 193;
        private const int RT_VENT = 192;
        private const int RT_TPAK = 192;
        private const int RT_RM_PRES = 195;
        private const int RT_RM_FLOW = 196;
        private const int RT_RM_VOL = 197;
        private const int RT_RM = 195;
        private const int RT_ICG_ICG = 198;
        private const int RT_ICG_ECG = 199;
        private const int RT_ICG = 198;
        private const int RT_VENT_PRES_1 = 200;
        private const int RT_VENT_FLOW_1 = 201;

        // Display configuration

        private const int RT_DISP_CONFIG = 250;

        // Special values

        private const int RT_COMBO_SYNCH = 251;

        private const string ErrorDateFormat = "MMM-yyyy";

        // Waveform scale factors
        public const float BpCal = 0.2f;
        /// <summary>
        /// Multipliers from a raw sample to the unit chosen by SetUOM when scaling is on. E.g. a BP
        /// sample of 600 becomes 600 × 0.2 = 120.0 mmHg, and an ECG sample of 1000 becomes 1000 ×
        /// 0.00244 = 2.44 mV.
        /// </summary>
        public const float CO2Cal = 0.25f;
        public const float EcgCal = 0.00244f;
        public const float RespCal = 0.078f;
        public const float SpO2Cal = 0.039f;
        public const float O2Cal = 0.1f;

        #region wave channel class

        /// <summary>
        /// Per-segment buffers shared by ProcessData, the WaveAdd methods and ToXml. The
        /// per-channel arrays line up, so index i of parId, mr_rate, Uom and wf_list, and the first
        /// dimension of data, all describe the same channel slot.
        /// </summary>
        public class WaveChannels
        {
            /// <summary>
            /// Set to the wall-clock time at which InitWaveChannels ran, not to any time read from
            /// the stream.
            /// </summary>
            public DateTime WaveStart;
            /// <summary>
            /// Samples as [channel slot, sample index], 16 × 67200, prefilled with short.MinValue
            /// so unwritten positions are recognisable. At 960 samples per second, 67200 holds 35
            /// two-second records.
            /// </summary>
            public short[,] data;
            /// <summary>
            /// Samples per second of each slot, set by the WaveAdd method that last stored into it;
            /// ToXml takes rate × 2 samples per record.
            /// </summary>
            public int[] mr_rate;
            /// <summary>
            /// Copy of the display configuration's waveform list in host order, refreshed by every
            /// WaveAdd call.
            /// </summary>
            public short[] wf_list;
            public DateTime[] vitalsTime;
            /// <summary>
            /// Par id per channel slot; 0 marks a free slot and ends the channel scans in ToXml.
            /// </summary>
            public byte[] parId;
            /// <summary>
            /// One list per par record, 60 slots. Element 0 of each list carries the record's
            /// ParTime and the later elements are its parameter values.
            /// </summary>
            public ArrayList[] ParArray;
            /// <summary>
            /// One entry per record added by the main path of ProcessData, null when that record
            /// had no alarm block.
            /// </summary>
            public List<AlarmObject> AlarmArray;
            /// <summary>
            /// Unit per channel slot, filled by SetUOM just before waveforms are written.
            /// </summary>
            public string[] Uom;
        }
        #endregion

        #region Wave Packet Classes

        /// <summary>
        /// Display configuration packet layout: 1 + 1 + 8 × 2 + 2 + 14 = 34 bytes, the 0x22 that
        /// swfDispConfigPktSize skips by default.
        /// </summary>
        public class SwfDispConfigPkt
        {
            private int SWF_DISP_CONF_WF_COUNT = 8;         //EMDEV_MAX_WAVE_COUNT
            private const int SWF_DISP_CONF_EXTRA_BYTES = 14;

            public byte par_id;
            public byte marker_rate;
            public short[] wf_list;
            public short disp_mode;
            public byte[] extra;

            /// <summary>
            /// Reads the fields in stream order from the current reader position. ProcessData and
            /// TimeSearch skip these packets by size instead of calling this constructor.
            /// </summary>
            public SwfDispConfigPkt(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();

                wf_list = new short[SWF_DISP_CONF_WF_COUNT];

                for (int i = 0; i < SWF_DISP_CONF_WF_COUNT; i++)
                    wf_list[i] = br.ReadInt16();

                disp_mode = br.ReadInt16();
                extra = br.ReadBytes(SWF_DISP_CONF_EXTRA_BYTES);
            }

            /// <summary>
            /// Used by the UnityWaveform constructor to build a default configuration whose wf_list
            /// is filled by hand.
            /// </summary>
            public SwfDispConfigPkt()
            {
            }
        }

        /// <summary>
        /// Waveform packet for rate code 13: par id, marker_rate byte and 16 samples in network
        /// byte order, 34 bytes in all; WaveAdd960 swaps each sample to host order.
        /// </summary>
        public class Pkt960
        {
            public byte par_id;
            public byte marker_rate;
            public short wSample0;
            public short wSample1;
            public short wSample2;
            public short wSample3;
            public short wSample4;
            public short wSample5;
            public short wSample6;
            public short wSample7;
            public short wSample8;
            public short wSample9;
            public short wSample10;
            public short wSample11;
            public short wSample12;
            public short wSample13;
            public short wSample14;
            public short wSample15;

            /// <summary>
            /// Fields are read in wire order; the samples stay in network order until a WaveAdd
            /// method converts them.
            /// </summary>
            public Pkt960(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();
                wSample0 = br.ReadInt16();
                wSample1 = br.ReadInt16();
                wSample2 = br.ReadInt16();
                wSample3 = br.ReadInt16();
                wSample4 = br.ReadInt16();
                wSample5 = br.ReadInt16();
                wSample6 = br.ReadInt16();
                wSample7 = br.ReadInt16();
                wSample8 = br.ReadInt16();
                wSample9 = br.ReadInt16();
                wSample10 = br.ReadInt16();
                wSample11 = br.ReadInt16();
                wSample12 = br.ReadInt16();
                wSample13 = br.ReadInt16();
                wSample14 = br.ReadInt16();
                wSample15 = br.ReadInt16();
            }
        }

        /// <summary>
        /// Rate code 12: par id, marker_rate and 8 samples, 18 bytes.
        /// </summary>
        public class Pkt480
        {
            public byte par_id;
            public byte marker_rate;
            public short wSample0;
            public short wSample1;
            public short wSample2;
            public short wSample3;
            public short wSample4;
            public short wSample5;
            public short wSample6;
            public short wSample7;

            public Pkt480(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();
                wSample0 = br.ReadInt16();
                wSample1 = br.ReadInt16();
                wSample2 = br.ReadInt16();
                wSample3 = br.ReadInt16();
                wSample4 = br.ReadInt16();
                wSample5 = br.ReadInt16();
                wSample6 = br.ReadInt16();
                wSample7 = br.ReadInt16();
            }
        }

        /// <summary>
        /// Rate code 11: par id, marker_rate and 4 samples, 10 bytes.
        /// </summary>
        public class Pkt240
        {
            public byte par_id;
            public byte marker_rate;
            public short wSample0;
            public short wSample1;
            public short wSample2;
            public short wSample3;

            public Pkt240(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();
                wSample0 = br.ReadInt16();
                wSample1 = br.ReadInt16();
                wSample2 = br.ReadInt16();
                wSample3 = br.ReadInt16();
            }
        }

        /// <summary>
        /// Rate code 10: par id, marker_rate and 2 samples, 6 bytes.
        /// </summary>
        public class Pkt120
        {
            public byte par_id;
            public byte marker_rate;
            public short wSample0;
            public short wSample1;

            public Pkt120(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();
                wSample0 = br.ReadInt16();
                wSample1 = br.ReadInt16();
            }
        }

        /// <summary>
        /// Rate code 9, and also any unknown rate code: par id, marker_rate and 1 sample, 4 bytes.
        /// </summary>
        public class Pkt60
        {
            public byte par_id;
            public byte marker_rate;
            public short wSample;

            public Pkt60(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();
                wSample = br.ReadInt16();
            }
        }

        /// <summary>
        /// Two-byte header peeked before each waveform packet. Callers rewind after reading it so
        /// that the full packet class reads par_id and marker_rate again.
        /// </summary>
        public class SwfPacket
        {
            public byte par_id;
            public byte marker_rate;

            public SwfPacket(BinReader br)
            {
                par_id = br.ReadByte();
                marker_rate = br.ReadByte();
            }
        }

        /// <summary>
        /// Header of a block whose format byte is 0xa5; the constructor reads 15 bytes after the
        /// 4-byte SrtPacket.
        /// </summary>
        public class VideoPacket
        {
            public byte format;
            public byte seqNo;
            public byte isVideo;
            public byte codec;
            public byte isKeyframe;
            public byte frameRate;
            public int timestamp;
            public UInt16 crc;
            public Int32 length;

            public VideoPacket(BinReader br)
            {
                // Set rather than read, since SrtPacket has already consumed the format byte that
                // routed the block here.
                format = 0xa5;
                seqNo = br.ReadByte();
                isVideo = br.ReadByte();
                codec = br.ReadByte();
                isKeyframe = br.ReadByte();
                frameRate = br.ReadByte();
                timestamp = br.ReadInt32();
                crc = br.ReadUInt16();
                length = br.ReadInt32();
            }
        }

        /// <summary>
        /// Four-byte header read at each block start. format chooses video (0xa5) or waveform (0x04
        /// or 0x00) handling, and seq_num feeds the gap detection in ProcessData.
        /// </summary>
        public class SrtPacket
        {
            public byte format;
            public byte seq_num;
            public short digital_data;

            public SrtPacket(BinReader br)
            {
                format = br.ReadByte();
                seq_num = br.ReadByte();
                digital_data = br.ReadInt16();
            }
        }
        #endregion

        /// <summary>
        /// Table of alarm description strings. Any reader that indexes into it depends on the
        /// order, so entries are added at the end rather than inserted.
        /// </summary>
        public string[] AlarmDescrip = {"ASYSTOLE",			
        "VFIB/VTAC",
        "BRADY",
        "APNEA",
        "V TACH",
        "VT > 2",
        "V BRADY",
        "R ON T",
        "TRIGEMINY",
        "COUPLET",
        "BIGEMINY",
        "PAUSE",
        "TACHY",
        "PVC",
        "ARTIFACT",
        "HR HI",
        "HR LO",
        "PVC HI",
        "IRREGULAR",
        "ARRHY SUSPEND",
        "LEADS FAIL",
        "NO TELEM",
        "NBP D HI",
        "NBP M HI",
        "NBP S HI",
        "NBP D LO",
        "NBP M LO",
        "NBP S LO",
        "NBP FAIL",
        "NBP MAX TIME",
        "NBP OVER PRES",
        "NBP >5 MINS",
        "RR LEADS FAIL",
        "RSP HI",
        "RSP LO",
        "SENSOR",
        "SPO2 HI",
        "SPO2 LO",
        "SPO2M HI",
        "SPO2M LO",
        "SPO2 R LO",
        "SPO2 R HI",
        "SPO2 PROBE",
        "SPO2 SENSOR",
        "PULSE SEARCH",
        "TMP CAL CHECK",
        "NO VENT",
        "ACC VENT",
        "DISCON VENTIL",
        "VNT ALARM",
        "CHECK VENT",
        "LOW MIN VOL",
        "INSP ISO HI",
        "INSP ISO LO",
        "HI RESP RATE",
        "HIGH PRESSURE",
        "RATE HI",
        "CAL CO2",
        "CO2 RSP HI",
        "CO2 RSP LO",
        "CHECK ADAPTER",
        "CAL SENSOR",
        "NO BREATH",
        "EXP CO2 HI",
        "EXP CO2 LO",
        "INSP O2 HI",
        "INSP O2 LO",
        "INSP CO2 HI",
        "INSP CO2 LO",
        "TC CO2 HI",
        "TC CO2 LO",
        "TC O2 HI",
        "TC O2 LO",
        "ST-AVF HI",
        "ST-AVF LO",
        "ST-AVL HI",
        "ST-AVL LO",
        "ST-AVR HI",
        "ST-AVR LO",
        "ST-I HI",
        "ST-I LO",
        "ST-I",
        "ST-II HI",
        "ST-II LO",
        "ST-II",
        "ST-III HI",
        "ST-III LO",
        "ST-III",
        "ST-V1 HI",
        "ST-V1 LO",
        "ST-V1",
        "ST-V2 HI",
        "ST-V2 LO",
        "ST-V2",
        "ST-V3 HI",
        "ST-V3 LO",
        "ST-V3",
        "ST-V4 HI",
        "ST-V4 LO",
        "ST-V4",
        "ST-V5 HI",
        "ST-V5 LO",
        "ST-V5",
        "ST-V6 HI",
        "ST-V6 LO",
        "ST-V6",
        "UA1 D HI",
        "UA2 D HI",
        "UA3 D HI",
        "UA4 D HI",
        "UA5 D HI",
        "UA6 D HI",
        "UA7 D HI",
        "UA8 D HI",
        "UA1 D LO",
        "UA2 D LO",
        "UA3 D LO",
        "UA4 D LO",
        "UA5 D LO",
        "UA6 D LO",
        "UA7 D LO",
        "UA8 D LO",
        "UA1 M HI",
        "UA2 M HI",
        "UA3 M HI",
        "UA4 M HI",
        "UA5 M HI",
        "UA6 M HI",
        "UA7 M HI",
        "UA8 M HI",
        "UA1 M LO",
        "UA2 M LO",
        "UA3 M LO",
        "UA4 M LO",
        "UA5 M LO",
        "UA6 M LO",
        "UA7 M LO",
        "UA8 M LO",
        "UA1 S HI",
        "UA2 S HI",
        "UA3 S HI",
        "UA4 S HI",
        "UA5 S HI",
        "UA6 S HI",
        "UA7 S HI",
        "UA8 S HI",
        "UA1 S LO",
        "UA2 S LO",
        "UA3 S LO",
        "UA4 S LO",
        "UA5 S LO",
        "UA6 S LO",
        "UA7 S LO",
        "UA8 S LO",
        "UA1 DISCONN",
        "UA2 DISCONN",
        "UA3 DISCONN",
        "UA4 DISCONN",
        "UA5 DISCONN",
        "UA6 DISCONN",
        "UA7 DISCONN",
        "UA8 DISCONN",
        "CVP1 M HI",
        "CVP2 M HI",
        "CVP3 M HI",
        "CVP4 M HI",
        "CVP5 M HI",
        "CVP6 M HI",
        "CVP7 M HI",
        "CVP8 M HI",
        "CVP1 M LO",
        "CVP2 M LO",
        "CVP3 M LO",
        "CVP4 M LO",
        "CVP5 M LO",
        "CVP6 M LO",
        "CVP7 M LO",
        "CVP8 M LO",
        "CVP1 DISCONN",
        "CVP2 DISCONN",
        "CVP3 DISCONN",
        "CVP4 DISCONN",
        "CVP5 DISCONN",
        "CVP6 DISCONN",
        "CVP7 DISCONN",
        "CVP8 DISCONN",
        "UVC1 M HI",
        "UVC2 M HI",
        "UVC3 M HI",
        "UVC4 M HI",
        "UVC5 M HI",
        "UVC6 M HI",
        "UVC7 M HI",
        "UVC8 M HI",
        "UVC1 M LO",
        "UVC2 M LO",
        "UVC3 M LO",
        "UVC4 M LO",
        "UVC5 M LO",
        "UVC6 M LO",
        "UVC7 M LO",
        "UVC8 M LO",
        "UVC1 DISCONN",
        "UVC2 DISCONN",
        "UVC3 DISCONN",
        "UVC4 DISCONN",
        "UVC5 DISCONN",
        "UVC6 DISCONN",
        "UVC7 DISCONN",
        "UVC8 DISCONN",
        "ICP1 M HI",
        "ICP2 M HI",
        "ICP3 M HI",
        "ICP4 M HI",
        "ICP5 M HI",
        "ICP6 M HI",
        "ICP7 M HI",
        "ICP8 M HI",
        "ICP1 M LO",
        "ICP2 M LO",
        "ICP3 M LO",
        "ICP4 M LO",
        "ICP5 M LO",
        "ICP6 M LO",
        "ICP7 M LO",
        "ICP8 M LO",
        "ICP1 DISCONN",
        "ICP2 DISCONN",
        "ICP3 DISCONN",
        "ICP4 DISCONN",
        "ICP5 DISCONN",
        "ICP6 DISCONN",
        "ICP7 DISCONN",
        "ICP8 DISCONN",
        "LA1 M HI",
        "LA2 M HI",
        "LA3 M HI",
        "LA4 M HI",
        "LA5 M HI",
        "LA6 M HI",
        "LA7 M HI",
        "LA8 M HI",
        "LA1 M LO",
        "LA2 M LO",
        "LA3 M LO",
        "LA4 M LO",
        "LA5 M LO",
        "LA6 M LO",
        "LA7 M LO",
        "LA8 M LO",
        "LA1 DISCONN",
        "LA2 DISCONN",
        "LA3 DISCONN",
        "LA4 DISCONN",
        "LA5 DISCONN",
        "LA6 DISCONN",
        "LA7 DISCONN",
        "LA8 DISCONN",
        "RA1 M HI",
        "RA2 M HI",
        "RA3 M HI",
        "RA4 M HI",
        "RA5 M HI",
        "RA6 M HI",
        "RA7 M HI",
        "RA8 M HI",
        "RA1 M LO",
        "RA2 M LO",
        "RA3 M LO",
        "RA4 M LO",
        "RA5 M LO",
        "RA6 M LO",
        "RA7 M LO",
        "RA8 M LO",
        "RA1 DISCONN",
        "RA2 DISCONN",
        "RA3 DISCONN",
        "RA4 DISCONN",
        "RA5 DISCONN",
        "RA6 DISCONN",
        "RA7 DISCONN",
        "RA8 DISCONN",
        "AR1-D HI",
        "AR2-D HI",
        "AR3-D HI",
        "AR4-D HI",
        "AR5-D HI",
        "AR6-D HI",
        "AR7-D HI",
        "AR8-D HI",
        "AR1-D LO",
        "AR2-D LO",
        "AR3-D LO",
        "AR4-D LO",
        "AR5-D LO",
        "AR6-D LO",
        "AR7-D LO",
        "AR8-D LO",
        "AR1-M HI",
        "AR2-M HI",
        "AR3-M HI",
        "AR4-M HI",
        "AR5-M HI",
        "AR6-M HI",
        "AR7-M HI",
        "AR8-M HI",
        "AR1-M LO",
        "AR2-M LO",
        "AR3-M LO",
        "AR4-M LO",
        "AR5-M LO",
        "AR6-M LO",
        "AR7-M LO",
        "AR8-M LO",
        "AR1-S HI",
        "AR2-S HI",
        "AR3-S HI",
        "AR4-S HI",
        "AR5-S HI",
        "AR6-S HI",
        "AR7-S HI",
        "AR8-S HI",
        "AR1-S LO",
        "AR2-S LO",
        "AR3-S LO",
        "AR4-S LO",
        "AR5-S LO",
        "AR6-S LO",
        "AR7-S LO",
        "AR8-S LO",
        "AR1 DISCONN",
        "AR2 DISCONN",
        "AR3 DISCONN",
        "AR4 DISCONN",
        "AR5 DISCONN",
        "AR6 DISCONN",
        "AR7 DISCONN",
        "AR8 DISCONN",
        "FEM1 D HI",
        "FEM2 D HI",
        "FEM3 D HI",
        "FEM4 D HI",
        "FEM5 D HI",
        "FEM6 D HI",
        "FEM7 D HI",
        "FEM8 D HI",
        "FEM1 D LO",
        "FEM2 D LO",
        "FEM3 D LO",
        "FEM4 D LO",
        "FEM5 D LO",
        "FEM6 D LO",
        "FEM7 D LO",
        "FEM8 D LO",
        "FEM1 M HI",
        "FEM2 M HI",
        "FEM3 M HI",
        "FEM4 M HI",
        "FEM5 M HI",
        "FEM6 M HI",
        "FEM7 M HI",
        "FEM8 M HI",
        "FEM1 M LO",
        "FEM2 M LO",
        "FEM3 M LO",
        "FEM4 M LO",
        "FEM5 M LO",
        "FEM6 M LO",
        "FEM7 M LO",
        "FEM8 M LO",
        "FEM1 S HI",
        "FEM2 S HI",
        "FEM3 S HI",
        "FEM4 S HI",
        "FEM5 S HI",
        "FEM6 S HI",
        "FEM7 S HI",
        "FEM8 S HI",
        "FEM1 S LO",
        "FEM2 S LO",
        "FEM3 S LO",
        "FEM4 S LO",
        "FEM5 S LO",
        "FEM6 S LO",
        "FEM7 S LO",
        "FEM8 S LO",
        "FEM1 DISCONN",
        "FEM2 DISCONN",
        "FEM3 DISCONN",
        "FEM4 DISCONN",
        "FEM5 DISCONN",
        "FEM6 DISCONN",
        "FEM7 DISCONN",
        "FEM8 DISCONN",
        "PA1 D HI",
        "PA2 D HI",
        "PA3 D HI",
        "PA4 D HI",
        "PA5 D HI",
        "PA6 D HI",
        "PA7 D HI",
        "PA8 D HI",
        "PA1 D LO",
        "PA2 D LO",
        "PA3 D LO",
        "PA4 D LO",
        "PA5 D LO",
        "PA6 D LO",
        "PA7 D LO",
        "PA8 D LO",
        "PA1 M HI",
        "PA2 M HI",
        "PA3 M HI",
        "PA4 M HI",
        "PA5 M HI",
        "PA6 M HI",
        "PA7 M HI",
        "PA8 M HI",
        "PA1 M LO",
        "PA2 M LO",
        "PA3 M LO",
        "PA4 M LO",
        "PA5 M LO",
        "PA6 M LO",
        "PA7 M LO",
        "PA8 M LO",
        "PA1 S HI",
        "PA2 S HI",
        "PA3 S HI",
        "PA4 S HI",
        "PA5 S HI",
        "PA6 S HI",
        "PA7 S HI",
        "PA8 S HI",
        "PA1 S LO",
        "PA2 S LO",
        "PA3 S LO",
        "PA4 S LO",
        "PA5 S LO",
        "PA6 S LO",
        "PA7 S LO",
        "PA8 S LO",
        "PA1 DISCONN",
        "PA2 DISCONN",
        "PA3 DISCONN",
        "PA4 DISCONN",
        "PA5 DISCONN",
        "PA6 DISCONN",
        "PA7 DISCONN",
        "PA8 DISCONN",
        "BATTERY ERROR",
        "OFF NETWORK",
        "INSP HAL HI",
        "SERVICE MODUL",
        "INSP SEV HI",
        "EXP N2O HI",
        "EXP ISO HI",
        "LO FLUID PRES",
        "LO H2O FLOW",
        "H2O RESERVOIR LO",
        "H2O RESERVOIR EMPTY",
        "PURGE NOT COMPLETE",
        "SYS WARMING, PT TEMP 1 HI",
        "PT TEMP 1 ABOVE LIMIT",
        "SYS COOLING, PT TEMP 1 LO",
        "PT TEMP 1 BELOW LIMIT",
        "PT AND H2O TEMP HI",
        "PT AND H2O TEMP LO",
        "PT TEMP 1 PROBE DISC",
        "UNSTABLE PT TEMP FOR AUTO CTRL",
        "TEMP PROBE 1 MALF",
        "PT TEMP 1 CAL ERROR",
        "PT TEMP 2 HI",
        "PT TEMP 2 ABOVE LIMIT",
        "PT TEMP 2 LO",
        "PT TEMP 2 BELOW LIMIT",
        "SYS WARMING, PT TEMP 2 HI",
        "SYS COOLING, PT TEMP 2 LO",
        "PT TEMP 2 PROBE DISC",
        "TEMP PROBE 2 MALF",
        "PT TEMP 2 CAL ERROR",
        "H2O TEMP HI",
        "H2O TEMP LO",
        "H2O TEMP > SAFETY LVL",
        "H2O TEMP < SAFETY LVL",
        "SYS UNSTABLE H2O TEMP",
        "LO BYPASS FLOW",
        "USER SETTINGS NOT SAVED",
        "INVALID LOG ENTRY",
        "USER INT DISC",
        "PT TEMP OUT INVALID",
        "PT TEMP OUT SYS ERROR",
        "PT TEMP 1 ERRATIC",
        "PT TEMP 1 BELOW CTRL",
        "SYS FAULT",
        "RSO2-1 SENSOR NOT CONNECTED",
        "RSO2-1 EXCESSIVE LIGHT",
        "RSO2-1 POOR SIGNAL QUALITY",
        "RSO2-1 ALARM HIGH",
        "RSO2-1 ALARM LOW",
        "RSO2-1 BATTERY LOW",
        "RSO2-1 PREAMP NOT CONNECTED",
        "RSO2-1 REPLACE SENSOR",
        "RSO2-1 INTERFERENCE DETECTED",
        "RSO2-2 SENSOR NOT CONNECTED",
        "RSO2-2 EXCESSIVE LIGHT",
        "RSO2-2 POOR SIGNAL QUALITY",
        "RSO2-2 ALARM HIGH",
        "RSO2-2 ALARM LOW",
        "RSO2-2 BATTERY LOW",
        "RSO2-2 PREAMP NOT CONNECTED",
        "RSO2-2 REPLACE SENSOR",
        "RSO2-2 INTERFERENCE DETECTED",
        "RSO2-3 SENSOR NOT CONNECTED",
        "RSO2-3 EXCESSIVE LIGHT",
        "RSO2-3 POOR SIGNAL QUALITY",
        "RSO2-3 ALARM HIGH",
        "RSO2-3 ALARM LOW",
        "RSO2-3 BATTERY LOW",
        "RSO2-3 PREAMP NOT CONNECTED",
        "RSO2-3 REPLACE SENSOR",
        "RSO2-3 INTERFERENCE DETECTED",
        "RSO2-4 SENSOR NOT CONNECTED",
        "RSO2-4 EXCESSIVE LIGHT",
        "RSO2-4 POOR SIGNAL QUALITY",
        "RSO2-4 ALARM HIGH",
        "RSO2-4 ALARM LOW",
        "RSO2-4 BATTERY LOW",
        "RSO2-4 PREAMP NOT CONNECTED",
        "RSO2-4 REPLACE SENSOR",
        "RSO2-4 INTERFERENCE DETECTED",
        "RAM ERROR",
        "CPU ERROR",
        "PIO ERROR",
        "RS232 ERROR",
        "PROBE DEFECTIVE",
        "NO SMART CARD",
        "SMART CARD ERROR",
        "TEMP TOO LOW",
        "TEMP TOO HIGH",
        "TEMP SET TOO LOW",
        "TEMP SET TOO HI",
        "PROBE CARD OK",
        "DUMMY PROBE",
        "SERVICE",
        "PEDAL PRESSED",
        "CHNG BATTERY",
        "ARR SUSPEND",
        "LF: NO TELEM",
        "BATTERY LOW",

        "POWERING DOWN",
        "NBP MODULE",

        "NURSE CALL",

        "RATE LO",
        "CO2 CAL?",
        "CO2 BLKD LINE",
        "ST I",
        "ST II",
        "ST III",
        "ST V6",
        "ST V1",
        "ST V3",
        "ST V4",
        "ST V5",
        "ST V2",
        "SP1 D HI",
        "SP2 D HI",
        "SP3 D HI",
        "SP4 D HI",
        "SP5 D HI",
        "SP6 D HI",
        "SP7 D HI",
        "SP8 D HI",
        "SP1 D LO",
        "SP2 D LO",
        "SP3 D LO",
        "SP4 D LO",
        "SP5 D LO",
        "SP6 D LO",
        "SP7 D LO",
        "SP8 D LO",
        "SP1 M HI",
        "SP2 M HI",
        "SP3 M HI",
        "SP4 M HI",
        "SP5 M HI",
        "SP6 M HI",
        "SP7 M HI",
        "SP8 M HI",
        "SP1 M LO",
        "SP2 M LO",
        "SP3 M LO",
        "SP4 M LO",
        "SP5 M LO",
        "SP6 M LO",
        "SP7 M LO",
        "SP8 M LO",
        "SP1 S HI",
        "SP2 S HI",
        "SP3 S HI",
        "SP4 S HI",
        "SP5 S HI",
        "SP6 S HI",
        "SP7 S HI",
        "SP8 S HI",
        "SP1 S LO",
        "SP2 S LO",
        "SP3 S LO",
        "SP4 S LO",
        "SP5 S LO",
        "SP6 S LO",
        "SP7 S LO",
        "SP8 S LO",
        "SP1 DISCONN",
        "SP2 DISCONN",
        "SP3 DISCONN",
        "SP4 DISCONN",
        "SP5 DISCONN",
        "SP6 DISCONN",
        "SP7 DISCONN",
        "SP8 DISCONN",
        "SVO2 LO",
        "SVO2 HI",
        "SVO2 SERVICE",
        "LOW TIDAL VOL",
        "NO ECG",					// seen on a Carescape Monitor
        "CONNECT PROBE",
        "CCO: Catheter Verification, Use Bolus Mode",
        "Bolus: Injectate Too Warm, Check Probe",
        "CCO: Thermal Signal Loss",
        "Check Thermistor Connection",
        "CCO: Check Thermal Filament Position"  ,
        "CCO: Check Thermal Filament Connection",
        "CCO: Catheter Memory, Use Bolus Mode",
        "Check Catheter and Cable Connections",
        "CCO: Blood Temp out of range (<31 or >41)",
        "CCO: Thermal Filament, Use Bolus Mode",
        "CCO: is less than 1.0 l/min",
        "Intermittent Thermistor Connection",
        "CCO: Signal Processor, Use Bolus Mode",
        "Oximetry: OM2 Memory (OM Memory)",
        "Oximetry: Auto Zero",
        "Oximetry: Light Range",
        "Oximetry: Out of Range (Value Out of Range)",
        "Oximetry: Red/IR Transmit",
        "Oximetry: OM Disconnected",
        "Oximetry: EPROM",
        "Oximetry: RAM",
        "Oximetry: Offset",
        "Oximetry: Gain",
        "Oximetry: Watchdog Timeout",
        "Oximetry: Not Responding",
        "CO: Board Not Responding",
        "CCO: Not Available, Use Bolus Mode",
        "CCO: Thermal Element, Use Bolus Mode",
        "CCO: not configured   R. Heart mon unavailable",
        "Bolus: Injectate Volume not Valid",
        "Bolus: IT Out of Range, Check Probe",
        "CO: Arterial Pressure Not Zeroed   Not Used",
        "CO: Check Pressure Cable Connections",
        "CO: Check Arterial Waveform",
        "Bolus: Check Injectate Probe Connection",
        "Bolus: Curve Not Detected   Not Used",
        "CO: Incompatible Sensor",
        "Oximetry: Oximetry Not Available",
        "Oximetry: OM Temperature",
        "Bolus: Curve Not Detected",
        "Bolus: Extended Curve",
        "Bolus: Irregular Curve",
        "CCO: Unstable Blood Temp. - Continuing",
        "CCO: Signal Adapting - Continuing",
        "Bolus: Warm Injectate",
        "Bolus: Unstable Baseline",
        "Electrical Interference",
        "Oximetry: SQI = 4",
        "Oximetry: Wedge or Wall Artifact",
        "Oximetry: Unstable Baseline",
        "CEDV: Heart Rate Signal Loss",
        "CEDV: Signal Adapting - Continuing",
        "CEDV: Exceeding HR Threshold Limit",
        "CEDV: Irregular ECG Pattern",
        "SV: Heart Rate Signal Loss",
        "SVR: Slaved-In Pressures Signal Loss",
        "CO: Unstable Pressure Signal",
        "CO: Pulse Pressure Low",
        "CCO Hi",
        "CCO Lo",
        "CCI Hi",
        "CCI Lo",
        "ScvO2 Hi",
        "ScvO2 Lo",
        "EDV Hi",
        "EDV Lo",
        "EDVI Hi",
        "EDVI Lo",
        "RVEF Hi",
        "RVEF Lo",
        "SV Hi",
        "SV Lo",
        "SVI Hi",
        "SVI Lo",
        "SVR Hi",
        "SVR Lo",
        "SVRI Hi",
        "SVRI Lo",
        "CAL ERROR",
        "CAL CANNULA",
        "CHNGE BATTERY",
        "AR1-R HI",
        "AR2-R HI",
        "AR3-R HI",
        "AR4-R HI",
        "AR5-R HI",
        "AR6-R HI",
        "AR7-R HI",
        "AR8-R HI",
        "AR1-R LO",
        "AR2-R LO",
        "AR3-R LO",
        "AR4-R LO",
        "AR5-R LO",
        "AR6-R LO",
        "AR7-R LO",
        "AR8-R LO",
        "FEM1 R HI",
        "FEM2 R HI",
        "FEM3 R HI",
        "FEM4 R HI",
        "FEM5 R HI",
        "FEM6 R HI",
        "FEM7 R HI",
        "FEM8 R HI",
        "FEM1 R LO",
        "FEM2 R LO",
        "FEM3 R LO",
        "FEM4 R LO",
        "FEM5 R LO",
        "FEM6 R LO",
        "FEM7 R LO",
        "FEM8 R LO",
        "Catheter missing",
        "Pressure port inactive",
        "System reset",
        "IMICP <",
        "IMCPP <",
        "IMICP >=",
        "WRONG CABLE",
        "ATRIAL FIB",
        "NBP NO RESULT",
        "LA1 MEAN LOW",
        "LA2 MEAN LOW",
        "LA3 MEAN LOW",
        "LA4 MEAN LOW",
        "LA5 MEAN LOW",
        "LA6 MEAN LOW",
        "LA7 MEAN LOW",
        "LA8 MEAN LOW",
        "LA1 MEAN HI",
        "LA2 MEAN HI",
        "LA3 MEAN HI",
        "LA4 MEAN HI",
        "LA5 MEAN HI",
        "LA6 MEAN HI",
        "LA7 MEAN HI",
        "LA8 MEAN HI",
        "LA1 MEAN HIGH",
        "LA2 MEAN HIGH",
        "LA3 MEAN HIGH",
        "LA4 MEAN HIGH",
        "LA5 MEAN HIGH",
        "LA6 MEAN HIGH",
        "LA7 MEAN HIGH",
        "LA8 MEAN HIGH",
        "CVP1 MEAN LOW",
        "CVP2 MEAN LOW",
        "CVP3 MEAN LOW",
        "CVP4 MEAN LOW",
        "CVP5 MEAN LOW",
        "CVP6 MEAN LOW",
        "CVP7 MEAN LOW",
        "CVP8 MEAN LOW",
        "CVP1 MEAN HI",
        "CVP2 MEAN HI",
        "CVP3 MEAN HI",
        "CVP4 MEAN HI",
        "CVP5 MEAN HI",
        "CVP6 MEAN HI",
        "CVP7 MEAN HI",
        "CVP8 MEAN HI",
        "CVP1 MEAN HIGH",
        "CVP2 MEAN HIGH",
        "CVP3 MEAN HIGH",
        "CVP4 MEAN HIGH",
        "CVP5 MEAN HIGH",
        "CVP6 MEAN HIGH",
        "CVP7 MEAN HIGH",
        "CVP8 MEAN HIGH",
        "RA1 MEAN LOW",
        "RA2 MEAN LOW",
        "RA3 MEAN LOW",
        "RA4 MEAN LOW",
        "RA5 MEAN LOW",
        "RA6 MEAN LOW",
        "RA7 MEAN LOW",
        "RA8 MEAN LOW",
        "RA1 MEAN HI",
        "RA2 MEAN HI",
        "RA3 MEAN HI",
        "RA4 MEAN HI",
        "RA5 MEAN HI",
        "RA6 MEAN HI",
        "RA7 MEAN HI",
        "RA8 MEAN HI",
        "RA1 MEAN HIGH",
        "RA2 MEAN HIGH",
        "RA3 MEAN HIGH",
        "RA4 MEAN HIGH",
        "RA5 MEAN HIGH",
        "RA6 MEAN HIGH",
        "RA7 MEAN HIGH",
        "RA8 MEAN HIGH",
        "ART1 DIAS LOW",
        "ART2 DIAS LOW",
        "ART3 DIAS LOW",
        "ART4 DIAS LOW",
        "ART5 DIAS LOW",
        "ART6 DIAS LOW",
        "ART7 DIAS LOW",
        "ART8 DIAS LOW",
        "ART1 DIAS HI",
        "ART2 DIAS HI",
        "ART3 DIAS HI",
        "ART4 DIAS HI",
        "ART5 DIAS HI",
        "ART6 DIAS HI",
        "ART7 DIAS HI",
        "ART8 DIAS HI",
        "ART1 DIAS HIGH",
        "ART2 DIAS HIGH",
        "ART3 DIAS HIGH",
        "ART4 DIAS HIGH",
        "ART5 DIAS HIGH",
        "ART6 DIAS HIGH",
        "ART7 DIAS HIGH",
        "ART8 DIAS HIGH",
        "ART1 MEAN LOW",
        "ART2 MEAN LOW",
        "ART3 MEAN LOW",
        "ART4 MEAN LOW",
        "ART5 MEAN LOW",
        "ART6 MEAN LOW",
        "ART7 MEAN LOW",
        "ART8 MEAN LOW",
        "ART1 MEAN HI",
        "ART2 MEAN HI",
        "ART3 MEAN HI",
        "ART4 MEAN HI",
        "ART5 MEAN HI",
        "ART6 MEAN HI",
        "ART7 MEAN HI",
        "ART8 MEAN HI",
        "ART1 MEAN HIGH",
        "ART2 MEAN HIGH",
        "ART3 MEAN HIGH",
        "ART4 MEAN HIGH",
        "ART5 MEAN HIGH",
        "ART6 MEAN HIGH",
        "ART7 MEAN HIGH",
        "ART8 MEAN HIGH",
        "ART1 SYS LOW",
        "ART2 SYS LOW",
        "ART3 SYS LOW",
        "ART4 SYS LOW",
        "ART5 SYS LOW",
        "ART6 SYS LOW",
        "ART7 SYS LOW",
        "ART8 SYS LOW",
        "ART1 SYS HI",
        "ART2 SYS HI",
        "ART3 SYS HI",
        "ART4 SYS HI",
        "ART5 SYS HI",
        "ART6 SYS HI",
        "ART7 SYS HI",
        "ART8 SYS HI",
        "ART1 SYS HIGH",
        "ART2 SYS HIGH",
        "ART3 SYS HIGH",
        "ART4 SYS HIGH",
        "ART5 SYS HIGH",
        "ART6 SYS HIGH",
        "ART7 SYS HIGH",
        "ART8 SYS HIGH",
        "FEM1 DIAS LOW",
        "FEM2 DIAS LOW",
        "FEM3 DIAS LOW",
        "FEM4 DIAS LOW",
        "FEM5 DIAS LOW",
        "FEM6 DIAS LOW",
        "FEM7 DIAS LOW",
        "FEM8 DIAS LOW",
        "FEM1 DIAS HI",
        "FEM2 DIAS HI",
        "FEM3 DIAS HI",
        "FEM4 DIAS HI",
        "FEM5 DIAS HI",
        "FEM6 DIAS HI",
        "FEM7 DIAS HI",
        "FEM8 DIAS HI",
        "FEM1 DIAS HIGH",
        "FEM2 DIAS HIGH",
        "FEM3 DIAS HIGH",
        "FEM4 DIAS HIGH",
        "FEM5 DIAS HIGH",
        "FEM6 DIAS HIGH",
        "FEM7 DIAS HI",
        "FEM8 DIAS HIGH",
        "FEM1 MEAN LOW",
        "FEM2 MEAN LOW",
        "FEM3 MEAN LOW",
        "FEM4 MEAN LOW",
        "FEM5 MEAN LOW",
        "FEM6 MEAN LOW",
        "FEM7 MEAN LOW",
        "FEM8 MEAN LOW",
        "FEM1 MEAN HI",
        "FEM2 MEAN HI",
        "FEM3 MEAN HI",
        "FEM4 MEAN HI",
        "FEM5 MEAN HI",
        "FEM6 MEAN HI",
        "FEM7 MEAN HI",
        "FEM8 MEAN HI",
        "FEM1 MEAN HIGH",
        "FEM2 MEAN HIGH",
        "FEM3 MEAN HIGH",
        "FEM4 MEAN HIGH",
        "FEM5 MEAN HIGH",
        "FEM6 MEAN HIGH",
        "FEM7 MEAN HIGH",
        "FEM8 MEAN HIGH",
        "FEM1 SYS LOW",
        "FEM2 SYS LOW",
        "FEM3 SYS LOW",
        "FEM4 SYS LOW",
        "FEM5 SYS LOW",
        "FEM6 SYS LOW",
        "FEM7 SYS LOW",
        "FEM8 SYS LOW",
        "FEM1 SYS HI",
        "FEM2 SYS HI",
        "FEM3 SYS HI",
        "FEM4 SYS HI",
        "FEM5 SYS HI",
        "FEM6 SYS HI",
        "FEM7 SYS HI",
        "FEM8 SYS HI",
        "FEM1 SYS HIGH",
        "FEM2 SYS HIGH",
        "FEM3 SYS HIGH",
        "FEM4 SYS HIGH",
        "FEM5 SYS HIGH",
        "FEM6 SYS HIGH",
        "FEM7 SYS HIGH",
        "FEM8 SYS HIGH",
        "ST ANT LOW",
        "ST ANT HI",
        "ST INF LOW",
        "ST INF HI",
        "ST LAT LOW",
        "ST LAT HI",
        "SPO2 SAT LOW",
        "SPO2 SAT HI",
        "SPO2 SAT HIGH",
        "IO2 LO",
        "IO2 LOW",
        "IO2 HI",
        "IO2 HIGH",
        "RATE-M LO",
        "RATE-M HI",
        "RSO2-1 BLANK",
        "RSO2-2 BLANK",
        "RSO2-3 BLANK",
        "RSO2-4 BLANK",
        "BIS LOW",
        "ECG Artifact2",
        "NBP Indeterm",
        "NBP MEAN LOW",
        "UAC2 DIAS HI",
        "UAC2 SYS HIGH",
        "PA3 SYS LOW",
        "PA3 MEAN LOW",
        "NOISY ECG",
        "IP REMOVED",
        "ECG REMOVED",
        "TEMP REMOVED",
        "FREQUENT PVCS",
        "ART HIGH",
        "CCO: Arterial Pressure Not Zeroed  Not Used",
        "CCO: not configured R. Heart mon unavailable",
        "ETCO2 LOW",
        "ST-V LO",
        "ST-V HI",
        };


        /// <summary>
        /// Channel slot last written by a WaveAdd method. ProcessData resets it to 0 for each
        /// buffer and blanks slots 0 through this one when waveform blocks are missing.
        /// </summary>
        public int LastKnownOffset = 0;

        #region Constructor and Initialization
        /// <summary>
        /// Stores the output flags, builds the first empty segment with number -1, seeds a default
        /// display list and, when polling is on and patient identity is not blanked, loads the
        /// patient events for the file's bed. The flags map as xp to ExcludePars, xw to
        /// ExcludeWaves, scale to ScaleWave, blnk to BlankHipa and alrm to ShowAlarms; isjson and
        /// issocket change what the header and segments write.
        /// </summary>
        public UnityWaveform(bool xp, bool xw, bool scale, bool blnk, bool alrm, bool isCarescape, bool isjson, bool issocket, string filename, bool pollDB)
        {
            this.ExcludePars = xp;
            this.ExcludeWaves = xw;
            this.ShowAlarms = alrm;
            this.ScaleWave = scale;
            this.BlankHipa = blnk;
            this.IsCarescape = isCarescape;
            this.IsJSON = isjson;
            this.IsSocket = issocket;
            this.PollDatabase = pollDB;
            this.PatNameChanged = false;
            this.PatList = new List<PatientObject>();
            this.FirstPatientInfo = new PatientObject();
            this.hasWrittenOutPatInfo = false;
            this.Filename = filename;
            // With this flag set, display configuration packets are skipped as 0x32 (50) bytes
            // instead of the default 0x22 (34).
            if (this.IsCarescape)
                this.swfDispConfigPktSize = 0x32;
            // An empty string and the same flag are passed straight to the par parser.
            Par = new BedUtils.UnityVitalSigns("", isCarescape);

            // -1 marks the segment before any call to InitWaveChannels with a real segment number;
            // ConsoleLog prints it in every log line.
            SegmentNum = -1;
            InitWaveChannels(SegmentNum);

            this.lastBp1 = 0;
            this.lastBp2 = 0;
            this.lastBp3 = 0;
            this.lastBp4 = 0;
            this.lastBp5 = 0;
            this.lastBp6 = 0;
            this.lastBp7 = 0;
            this.lastBp8 = 0;
            this.lastSpO2 = 0;
            this.lastSpO2_1 = 0;
            this.lastSpO2_2 = 0;
            this.lastSpO2_M = 0;
            this.lastI = 0;
            this.lastII = 0;
            this.lastIII = 0;
            this.lastAVR = 0;
            this.lastAVL = 0;
            this.lastAVF = 0;
            this.lastV = 0;
            this.lastV2 = 0;
            this.lastV3 = 0;
            this.lastV4 = 0;
            this.lastV5 = 0;
            this.lastV6 = 0;
            this.PatName = "";
            this.PatientId = "";
            this.PatientNames = "";
            this.PatientAdmitTime = 0;
            this.IsInStandby = false;
            this.AgeCode = "";

            // Default display list: ECG II, BP1 and BP2 stored in network order, so the second
            // NetworkToHostOrder in the WaveAdd methods gives back the host values 8, 27 and 28.
            // The other five entries stay 0.
            this.dispCfg = new SwfDispConfigPkt();
            this.dispCfg.wf_list = new short[8];
            this.dispCfg.wf_list[0] = IPAddress.NetworkToHostOrder((short)RT_II_LEAD_ECG);
            this.dispCfg.wf_list[1] = IPAddress.NetworkToHostOrder((short)RT_BP1);
            this.dispCfg.wf_list[2] = IPAddress.NetworkToHostOrder((short)RT_BP2);
            // Patient events are loaded only when identity is not blanked and polling is on.
            // Otherwise AllPatients stays null, and ToXml never reads it because it checks the
            // same two conditions.
            if (!blnk)
            {
                if (this.PollDatabase)
                {
                    // Default connection string, replaced by the value of the first app setting
                    // whose key is exactly SqlServer.
                    string connectionString = "server=localhost;database=BedMaster;uid=sa;pwd=<password>;";

                    // Get the AppSettings collection.
                    NameValueCollection appSettings = ConfigurationManager.AppSettings;

                    for (int i = 0; i < appSettings.Count; i++)
                    {
                        if (appSettings.GetKey(i) == "SqlServer")
                        {
                            connectionString = appSettings[i];
                            break;
                        }
                    }
                    try
                    {
                        // Created before any query, so a failure later in this block leaves an
                        // empty table and ToXml then writes no database names.
                        this.AllPatients = new DataTable();
                        // The wave cycle start is the last '-' separated part of the file name
                        // with the extension removed after upper-casing; e.g. ICU_12-1234.stp
                        // gives 1234.
                        string[] sTemp = Filename.Split('-');
                        string utcTime = sTemp[sTemp.Length - 1].ToUpper().Replace(".STP", "");

                        using SqlConnection sqlc = new SqlConnection(connectionString);
                        SqlDataAdapter sqla = new SqlDataAdapter();
                        SqlCommand sqlcmd = new SqlCommand("select top 1 * from wavecycletable where wavecyclestart=@p1", sqlc);
                        sqlcmd.Parameters.Add("@p1", SqlDbType.Int);
                        sqlcmd.Parameters["@p1"].Value = utcTime;

                        sqla.SelectCommand = sqlcmd;
                        sqlc.Open();

                        DataTable dt = new DataTable();
                        sqla.Fill(dt);

                        // Loads every event of type 4, 6 or 7 for the same bed within the cycle.
                        // ToXml casts EventTime to int and PatientName and PatientID to string, so
                        // these columns must hold those types.
                        sqlcmd = new SqlCommand("select * from eventtable where eventtime >= @p1 and eventtime <= @p2 and unitbeduid = @p3 and (eventtype = 4 or eventtype = 6 or eventtype = 7)", sqlc);
                        sqlcmd.Parameters.Add("@p1", SqlDbType.Int);
                        // If no wave cycle matched, dt.Rows[0] throws here and the catch below
                        // logs it.
                        sqlcmd.Parameters["@p1"].Value = (int)dt.Rows[0]["WaveCycleStart"];
                        // A stop time of -2 is handled as an open cycle: the window runs up to the
                        // current time, converted to seconds by GetUTCTime.
                        if ((int)dt.Rows[0]["WaveCycleStop"] == -2)
                        {
                            sqlcmd.Parameters.Add("@p2", SqlDbType.Int);
                            sqlcmd.Parameters["@p2"].Value = GetUTCTime(DateTime.Now);
                        }
                        else
                        {
                            sqlcmd.Parameters.Add("@p2", SqlDbType.Int);
                            sqlcmd.Parameters["@p2"].Value = (int)dt.Rows[0]["WaveCycleStop"];
                        }
                        sqlcmd.Parameters.Add("@p3", SqlDbType.Int);
                        sqlcmd.Parameters["@p3"].Value = (int)dt.Rows[0]["UnitBedUID"];

                        sqla.SelectCommand = sqlcmd;
                        // The query has no ORDER BY, so rows arrive in whatever order the server
                        // returns; ToXml's scan compares rows by their position.
                        sqla.Fill(this.AllPatients);
                        sqlc.Close();
                    }
                    catch (Exception exc) { ConsoleLog(Filename, "UnityWaveform", "Could not connect to Database. Msg = " + exc.Message); }
                }
            }
        }

        /// <summary>
        /// Replaces the channel buffers with a fresh, blank set and rewinds waveIndex, parIndex and
        /// firstPar, so every record and sample buffered so far is dropped. The WaveAdd methods
        /// also call it on error with the current segment number. Filling 16 × 67200 shorts with
        /// short.MinValue is about 1.07 million writes per call.
        /// </summary>
        public void InitWaveChannels(long segment)
        {
            Channels = new WaveChannels();
            Channels.WaveStart = DateTime.Now;
            Channels.mr_rate = new int[numChannels];
            Channels.data = new short[numChannels, 67200];
            Channels.wf_list = new short[numChannels];
            Channels.parId = new byte[numChannels];
            // 60 record slots. A buffer that produces more records throws inside ProcessData,
            // which logs the error and returns 0.
            Channels.ParArray = new ArrayList[60];
            Channels.Uom = new string[numChannels];
            Channels.AlarmArray = new List<AlarmObject>();

            for (int i = 0; i < numChannels; i++)
            {
                Channels.wf_list[i] = 0;
                Channels.parId[i] = 0;
                Channels.Uom[i] = String.Empty;
                for (int j = 0; j < 67200; j++)
                    Channels.data[i, j] = short.MinValue;
            }

            waveIndex = 0;
            parIndex = 0;
            firstPar = 0;

            // Log lines written by ConsoleLog from now on show this segment number.
            SegmentNum = segment;
        }
        #endregion

        #region Generate XML strings


        /// <summary>
        /// Builds the opening of the output document: the declaration, a version comment in XML
        /// mode or the json namespace and a Version attribute in JSON mode, the root element and a
        /// FileInfo block. The root's closing tag is removed from the result so that segment
        /// fragments from ToXml and the text from XmlFooter can follow it.
        /// </summary>
        public string XmlHeader(string filename)
        {
            MemoryStream ms = new MemoryStream();
            // A null encoding makes XmlTextWriter write UTF-8 without an encoding attribute in the
            // declaration, matching the UTF-8 decoding of the stream below.
            XmlTextWriter w = new XmlTextWriter(ms, null);
            w.Formatting = Formatting.Indented;
            w.Indentation = 6;
            w.Namespaces = false;

            // The version written to the output is the running assembly's major and minor number.
            System.Reflection.Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemName = assem.GetName();

            if (!this.IsJSON)
            {
                w.WriteStartDocument();
                string comment = "BedMasterEx StpToolkit Converter Version " + assemName.Version.Major + "." + assemName.Version.Minor;
                w.WriteComment(comment);
                w.WriteStartElement("", "BedMasterEx", "");
            }
            else
            {
                w.WriteStartDocument();
                w.WriteStartElement("", "BedMasterEx", "");
                w.WriteAttributeString("", "xmlns:json", "", "http://james.newtonking.com/projects/json");
                w.WriteAttributeString("", "Version", "", assemName.Version.Major + "." + assemName.Version.Minor);
            }

            string filepath, sequenceNum;

            // Unit and bed come from the file name. The extension is removed, the unit is the text
            // before the first '_' and the bed is the text after it up to the first '-'; e.g.
            // ICU_12-1234.stp gives unit ICU and bed 12, and a name with no '_' gives an empty
            // bed.
            filepath = Path.GetFileName(filename);
            sequenceNum = Path.GetExtension(filepath);
            // Replace removes every occurrence of the extension text in the name, not only the
            // trailing one.
            filepath = filepath.Replace(sequenceNum, "");

            char[] del = { '_' };
            string[] f2 = filepath.Split(del);
            string unit = f2[0], bed = "";
            if (f2.Length >= 2)
                bed = f2[1];
            del[0] = '-';
            string[] f3 = bed.Split(del);
            bed = f3[0];

            // FileInfo.Length throws if the file does not exist, so the header needs the path of a
            // real file.
            FileInfo fi = new FileInfo(filename);
            w.WriteStartElement("", "FileInfo", "");
            w.WriteStartElement("", "Filename", "");
            w.WriteString(filename);
            w.WriteEndElement();
            w.WriteStartElement("", "Size", "");
            w.WriteString(fi.Length.ToString());
            w.WriteEndElement();
            // In socket mode EndByte holds the literal text {0}, a composite format item;
            // otherwise the element is empty.
            if (this.IsSocket)
            {
                w.WriteStartElement("", "EndByte", "");
                w.WriteString("{0}");
                w.WriteEndElement();
            }
            else
            {
                w.WriteStartElement("", "EndByte", "");
                w.WriteEndElement();
            }
            // Unit and bed are left out when patient identity is blanked.
            if (!BlankHipa)
            {
                w.WriteStartElement("", "Unit", "");
                w.WriteString(f2[0]);
                w.WriteEndElement();
                w.WriteStartElement("", "Bed", "");
                w.WriteString(bed);
                w.WriteEndElement();
            }
            w.WriteStartElement("", "FamilyType", "");
            w.WriteString("GEMarquette");
            w.WriteEndElement();
            // Closes FileInfo; WriteEndDocument then closes the root, whose end tag is stripped
            // before returning.
            w.WriteEndElement();
            w.WriteEndDocument();
            w.Flush();
            // The writer must be flushed before the stream is read, or buffered output would be
            // missing from ms.
            string str = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            w.Close();
            return str.Replace("</BedMasterEx>", "");
        }

        /// <summary>
        /// Closing tag for the root element that XmlHeader leaves open.
        /// </summary>
        public string XmlFooter()
        {
            return "</BedMasterEx>";
        }

        /// <summary>
        /// Renders every record from 0 to parIndex - 1 inside a Segment element carrying the
        /// segment and offset values. Each record may get PatientName, PatientUpdate, VitalSigns
        /// with ImportedData, Alarms and Waveforms elements. The queued patient updates, the
        /// imported values and the first-patient info are consumed as they are written, so a second
        /// call on the same buffers gives different output. Any exception is logged and an empty
        /// string is returned.
        /// </summary>
        public String ToXml(long segment, long offset)
        {
            XmlTextWriter w = null;

            string lolimit = string.Empty, hilimit = string.Empty;
            // start and ndx place each record's waveform slice; ndx counts only the records whose
            // waveforms were written.
            int start = 0, ndx = 0;

            try
            {
                MemoryStream ms = new MemoryStream();
                w = new XmlTextWriter(ms, null);
                w.Formatting = Formatting.Indented;
                w.Indentation = 6;
                w.Namespaces = false;

                w.WriteStartDocument();
                w.WriteStartElement("", "Segment", "");
                if (this.IsJSON) w.WriteAttributeString("", "xmlns:json", "", "http://james.newtonking.com/projects/json");

                w.WriteAttributeString("", "N", "", segment.ToString());
                w.WriteAttributeString("", "Offset", "", offset.ToString());

                // Element 0 of each record is its time entry; its ParTime, in seconds since the
                // Unix epoch in UTC, drives every time attribute of the record.
                for (int pchk = 0; pchk < parIndex; pchk++)
                {
                    WDeviceData.UnityParData x1 = (WDeviceData.UnityParData)this.Channels.ParArray[pchk][0];
                    int unixTime = x1.ParTime;

                    if (!this.BlankHipa)
                    {
                        // Picks which patient row applies to this record. Scanning rows in order:
                        // a record later than the last row's event writes that row if it differs
                        // from the current name or ID, or row 0 once if nothing has been written
                        // yet; a record within one second of an event writes that row if the
                        // patient differs; a record earlier than an event writes the previous row
                        // if it differs. Every write updates PatName and PatientId and stops the
                        // scan.
                        if (this.PollDatabase)
                        {
                            for (int i = 0; i < this.AllPatients.Rows.Count; i++)
                            {
                                // Later than this row's event: unless this is the last row, the
                                // scan moves on to the next row.
                                if (unixTime > (int)this.AllPatients.Rows[i]["EventTime"])
                                {
                                    if (i + 1 == this.AllPatients.Rows.Count)
                                    {
                                        if ((string)this.AllPatients.Rows[i]["PatientName"] != PatName ||
                                            (string)this.AllPatients.Rows[i]["PatientID"] != PatientId)
                                        {
                                            PatName = (string)this.AllPatients.Rows[i]["PatientName"];
                                            PatientId = (string)this.AllPatients.Rows[i]["PatientID"];

                                            w.WriteStartElement("", "PatientName", "");
                                            if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                            w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[i]["PatientID"]);
                                            w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                            w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                            w.WriteAttributeString("", "AgeCode", "", "");
                                            w.WriteString((string)this.AllPatients.Rows[i]["PatientName"]);
                                            w.WriteEndElement();
                                            this.hasWrittenOutPatInfo = true;

                                            // PatientNames collects names with ';' after each,
                                            // using a substring test, so a name contained in one
                                            // already listed is not added.
                                            if (!this.PatientNames.Contains((string)this.AllPatients.Rows[i]["PatientName"]))
                                                this.PatientNames += (string)this.AllPatients.Rows[i]["PatientName"] + ";";

                                            break;
                                        }
                                        else
                                        {
                                            // Same patient as the last row but nothing written
                                            // yet: row 0's name and ID are written with the last
                                            // row's event time.
                                            if (!this.hasWrittenOutPatInfo)
                                            {
                                                w.WriteStartElement("", "PatientName", "");
                                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                                w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[0]["PatientID"]);
                                                w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                                w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                                w.WriteAttributeString("", "AgeCode", "", "");
                                                w.WriteString((string)this.AllPatients.Rows[0]["PatientName"]);
                                                w.WriteEndElement();

                                                if (!this.PatientNames.Contains((string)this.AllPatients.Rows[0]["PatientName"]))
                                                    this.PatientNames += (string)this.AllPatients.Rows[0]["PatientName"] + ";";
                                                break;
                                            }
                                        }
                                    }
                                    else continue;
                                }

                                // Within ±1 second counts as at the event; e.g. an event at 1000
                                // matches records at 999, 1000 and 1001.
                                if ((unixTime == (int)this.AllPatients.Rows[i]["EventTime"] ||
                                    unixTime == (int)this.AllPatients.Rows[i]["EventTime"] + 1 ||
                                    unixTime == (int)this.AllPatients.Rows[i]["EventTime"] - 1) &&
                                    ((string)this.AllPatients.Rows[i]["PatientName"] != PatName ||
                                    this.PatientId != (string)this.AllPatients.Rows[i]["PatientID"]))
                                {
                                    PatName = (string)this.AllPatients.Rows[i]["PatientName"];
                                    PatientId = (string)this.AllPatients.Rows[i]["PatientID"];
                                    w.WriteStartElement("", "PatientName", "");
                                    if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                    w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[i]["PatientID"]);
                                    w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                    w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                    w.WriteAttributeString("", "AgeCode", "", "");
                                    w.WriteString((string)this.AllPatients.Rows[i]["PatientName"]);
                                    w.WriteEndElement();
                                    this.hasWrittenOutPatInfo = true;

                                    if (!this.PatientNames.Contains((string)this.AllPatients.Rows[i]["PatientName"]))
                                        this.PatientNames += (string)this.AllPatients.Rows[i]["PatientName"] + ";";
                                    break;
                                }

                                // Earlier than this row's event, so the previous row's patient was
                                // still current; it is written if it differs from the one last
                                // written, while the Time attributes use this row's event time.
                                if (unixTime < (int)this.AllPatients.Rows[i]["EventTime"])
                                {
                                    if (i != 0)
                                    {
                                        if ((string)this.AllPatients.Rows[i - 1]["PatientName"] != PatName ||
                                            (string)this.AllPatients.Rows[i - 1]["PatientID"] != PatientId)
                                        {
                                            PatName = (string)this.AllPatients.Rows[i - 1]["PatientName"];
                                            PatientId = (string)this.AllPatients.Rows[i - 1]["PatientID"];

                                            w.WriteStartElement("", "PatientName", "");
                                            if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                            w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[i - 1]["PatientID"]);
                                            w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                            w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                            w.WriteAttributeString("", "AgeCode", "", "");
                                            w.WriteString((string)this.AllPatients.Rows[i-1]["PatientName"]);
                                            w.WriteEndElement();
                                            this.hasWrittenOutPatInfo = true;

                                            if (!this.PatientNames.Contains((string)this.AllPatients.Rows[i - 1]["PatientName"]))
                                                this.PatientNames += (string)this.AllPatients.Rows[i - 1]["PatientName"] + ";";
                                            break;
                                        }

                                        // Last row reached without a change and nothing written
                                        // yet: row 0 is written as a fallback.
                                        if (i + 1 == this.AllPatients.Rows.Count && !this.hasWrittenOutPatInfo)
                                        {
                                            w.WriteStartElement("", "PatientName", "");
                                            if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                            w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[0]["PatientID"]);
                                            w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                            w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                            w.WriteAttributeString("", "AgeCode", "", "");
                                            w.WriteString((string)this.AllPatients.Rows[0]["PatientName"]);
                                            w.WriteEndElement();

                                            if (!this.PatientNames.Contains((string)this.AllPatients.Rows[0]["PatientName"]))
                                                this.PatientNames += (string)this.AllPatients.Rows[0]["PatientName"] + ";";
                                            break;
                                        }
                                    }

                                    // This is a transition so write out the change
                                    else
                                    {
                                        // Record earlier than the first row's event: that row is
                                        // written only if it has a name or an ID and differs from
                                        // the current patient.
                                        if ((string)this.AllPatients.Rows[i]["PatientName"] != string.Empty)
                                        {
                                            if ((string)this.AllPatients.Rows[i]["PatientName"] != PatName ||
                                                (string)this.AllPatients.Rows[i]["PatientID"] != this.PatientId)
                                            {
                                                PatName = (string)this.AllPatients.Rows[i]["PatientName"];
                                                PatientId = (string)this.AllPatients.Rows[i]["PatientID"];
                                                w.WriteStartElement("", "PatientName", "");
                                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                                w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[i]["PatientID"]);
                                                w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                                w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                                w.WriteAttributeString("", "AgeCode", "", "");
                                                w.WriteString((string)this.AllPatients.Rows[i]["PatientName"]);
                                                w.WriteEndElement();
                                                this.hasWrittenOutPatInfo = true;

                                                if (!this.PatientNames.Contains((string)this.AllPatients.Rows[i]["PatientName"]))
                                                    this.PatientNames += (string)this.AllPatients.Rows[i]["PatientName"] + ";";
                                                break;
                                            }

                                        }
                                        else if ((string)this.AllPatients.Rows[i]["PatientID"] != string.Empty)
                                        {
                                            if ((string)this.AllPatients.Rows[i]["PatientName"] != PatName ||
                                                (string)this.AllPatients.Rows[i]["PatientID"] != this.PatientId)
                                            {
                                                PatName = (string)this.AllPatients.Rows[i]["PatientName"];
                                                PatientId = (string)this.AllPatients.Rows[i]["PatientID"];

                                                w.WriteStartElement("", "PatientName", "");
                                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                                w.WriteAttributeString("", "ID", "", (string)this.AllPatients.Rows[i]["PatientID"]);
                                                w.WriteAttributeString("", "Time", "", ParDateTime((int)this.AllPatients.Rows[i]["EventTime"]).ToString());

                                                w.WriteAttributeString("", "TimeUTC", "", ((int)this.AllPatients.Rows[i]["EventTime"]).ToString());
                                                w.WriteAttributeString("", "AgeCode", "", "");
                                                w.WriteString((string)this.AllPatients.Rows[i]["PatientName"]);

                                                w.WriteEndElement();
                                                this.hasWrittenOutPatInfo = true;

                                                if (!this.PatientNames.Contains((string)this.AllPatients.Rows[i]["PatientName"]))
                                                    this.PatientNames += (string)this.AllPatients.Rows[i]["PatientName"] + ";";
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without polling, the patient seen first in the stream is written
                            // once, at the first record. FirstPatientInfo is then replaced by a
                            // new object, so a later call starts from whatever ProcessData sets in
                            // it next.
                            if (pchk == 0)
                            {
                                w.WriteStartElement("", "PatientName", "");
                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                w.WriteAttributeString("", "ID", "", this.FirstPatientInfo.PatientID);
                                w.WriteAttributeString("", "Time", "", this.FirstPatientInfo.PatientAdmitTime);

                                // ProcessData stored the admit time as local time text from
                                // ParDateTime; parsing it back and passing it through GetUTCTime
                                // recovers the seconds value, provided the current culture is the
                                // same as when it was formatted.
                                DateTime dt = DateTime.Parse(this.FirstPatientInfo.PatientAdmitTime);
                                int utctime = GetUTCTime(dt);

                                w.WriteAttributeString("", "TimeUTC", "", utctime.ToString());
                                w.WriteAttributeString("", "AgeCode", "", this.FirstPatientInfo.AgeCode);
                                w.WriteString(this.FirstPatientInfo.PatientName);
                                w.WriteEndElement();

                                this.FirstPatientInfo = new PatientObject();
                            }
                        }
                    }

                    // Local time text of the record, used for the time attributes and as the match
                    // key for queued patient updates.
                    string adateTime = ParDateTime(x1.ParTime).ToString();

                    // Patient changes found by ProcessData wait in PatList. Only the head is
                    // checked; it is written and removed when its admit time text equals this
                    // record's time exactly, so updates come out in queue order and later entries
                    // wait until the head is written.
                    if (this.PatList.Count > 0)
                    {
                        if (this.PatList[0].PatientAdmitTime == adateTime)
                        {
                            w.WriteStartElement("", "PatientUpdate", "");
                            if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                            w.WriteAttributeString("", "Time", "", adateTime);
                            w.WriteAttributeString("", "TimeUTC", "", unixTime.ToString());

                            if (!this.BlankHipa && this.PatList[0].PatientName != string.Empty)
                                w.WriteAttributeString("", "NewPatientName", "", this.PatList[0].PatientName);
                            if (!this.BlankHipa && this.PatList[0].PatientID != string.Empty)
                                w.WriteAttributeString("", "NewPatientID", "", this.PatList[0].PatientID);
                            // An age code of "0" is left out of the update.
                            if (this.PatList[0].AgeCode != "0")
                                w.WriteAttributeString("", "NewPatientAgeCode", "", this.PatList[0].AgeCode);

                            w.WriteEndElement();

                            this.PatList.RemoveAt(0);
                        }
                    }

                    if (!this.ExcludePars)
                    {

                        w.WriteStartElement("", "VitalSigns", "");
                        if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                        w.WriteAttributeString("", "CollectionTime", "", adateTime);
                        w.WriteAttributeString("", "CollectionTimeUTC", "", unixTime.ToString());

                        // j starts at 1 because element 0 is the time entry read above.
                        for (int j = 1; j < this.Channels.ParArray[pchk].Count; j++)
                        {
                            WDeviceData.UnityParData pd = (WDeviceData.UnityParData)this.Channels.ParArray[pchk][j];
                            // Values -32768, -32767 and -3276.8 are skipped entirely: no VitalSign
                            // element is written for them.
                            if (pd.ParValue == -32768f || pd.ParValue == -32767 || pd.ParValue == -3276.8f)
                                continue;


                            w.WriteStartElement("", "VitalSign", "");
                            if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");

                            w.WriteStartElement("", "Parameter", "");
                            w.WriteString(unityParCodes.EmeParCodeString[(int)pd.Par]);
                            w.WriteEndElement();

                            w.WriteStartElement("", "BpChannel", "");
                            w.WriteString(string.Format("{0}", pd.BpChannel));
                            w.WriteEndElement();

                            w.WriteStartElement("", "Time", "");
                            // ST parameters keep their own time of day on the record's date; e.g.
                            // a record at 10:00:02 with an ST ParTime whose local time is 09:58:30
                            // gets 09:58:30 on the record's date. Every other parameter uses the
                            // record's time.
                            switch (pd.Par)
                            {
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_1_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_2_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_V_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_3_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_4_ST:
                                    DateTime parDT = DateTime.Parse(adateTime);
                                    DateTime dtTime = ParDateTime(pd.ParTime);
                                    DateTime newdt = new DateTime(parDT.Year, parDT.Month, parDT.Day, dtTime.Hour, dtTime.Minute, dtTime.Second);
                                    w.WriteString(newdt.ToString());
                                    break;
                                default:
                                    w.WriteString(adateTime);
                                    break;
                            }
                            w.WriteEndElement();

                            w.WriteStartElement("", "TimeUTC", "");
                            // Same combination for the UTC value: the time is built in local time
                            // and then converted back to seconds by GetUTCTime.
                            switch (pd.Par)
                            {
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_1_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_2_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_V_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_3_ST:
                                case WDeviceData.UnityParCodes.EmeParCode.ECG_4_ST:
                                    DateTime parDT = ParDateTime(unixTime);
                                    DateTime dtTime = ParDateTime(pd.ParTime);
                                    DateTime newdt = new DateTime(parDT.Year, parDT.Month, parDT.Day, dtTime.Hour, dtTime.Minute, dtTime.Second);
                                    w.WriteString(GetUTCTime(newdt).ToString());
                                    break; 
                                default:
                                    w.WriteString(unixTime.ToString());
                                    break;
                            }
                            w.WriteEndElement();

                            w.WriteStartElement("", "Value", "");
                            w.WriteAttributeString("", "UOM", "", unityParCodes.EmeParCodeUom[(int)pd.Par]);
                            // Only the parameter named SPO2-% gets a signal quality from
                            // GetSPO2Strength; every other parameter gets an empty Q.
                            if (unityParCodes.EmeParCodeString[(int)pd.Par] == "SPO2-%")
                                w.WriteAttributeString("", "Q", "", GetSPO2Strength(pd));
                            else
                                w.WriteAttributeString("", "Q", "", "");
                            // A value of 8388607 is written as NODATA; any other value is
                            // formatted by the code table's GetValue.
                            if (pd.ParValue == 8388607f || pd.ParValue == -32768f)
                                w.WriteString("NODATA");
                            else
                            {
                                string ostr = unityParCodes.GetValue(pd.Par, pd.ParValue);
                                w.WriteString(ostr);
                            }
                            w.WriteEndElement();

                            // FindLimits assigns both strings in every branch, so limits from the
                            // previous parameter never carry over.
                            this.FindLimits(pd, ref lolimit, ref hilimit);

                            string lowLabel = "", highLabel = "";
                            // PVC never gets a low limit label or value. A missing limit leaves
                            // its element empty with no Label attribute.
                            if (unityParCodes.EmeParCodeString[(int)pd.Par] != "PVC" && lolimit != string.Empty)
                            {
                                lowLabel = unityParCodes.EmeParCodeString[(int)pd.Par] + " LO";
                            }
                            else
                                lolimit = string.Empty;

                            if (hilimit != string.Empty)
                            {
                                highLabel = unityParCodes.EmeParCodeString[(int)pd.Par] + " HI";
                            }

                            w.WriteStartElement("", "AlarmLimitLow", "");
                            if (lowLabel != string.Empty)
                            {
                                w.WriteAttributeString("", "Label", "", lowLabel);
                                w.WriteString(lolimit);
                            }
                            w.WriteEndElement();

                            w.WriteStartElement("", "AlarmLimitHigh", "");
                            if (highLabel != string.Empty)
                            {
                                w.WriteAttributeString("", "Label", "", highLabel);
                                w.WriteString(hilimit);
                            }
                            w.WriteEndElement();

                            w.WriteEndElement();
                        }
                        w.WriteEndElement();

                        // An ImportedData element is written for every record but filled only at
                        // the first record processed while ImportedPars holds entries.
                        // ImportedPars is set to null after writing, so all imported values appear
                        // once, under that record.
                        w.WriteStartElement("", "ImportedData", "");
                        if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                        if (this.ImportedPars != null && this.ImportedPars.Count > 0)
                        {
                            if (this.ImportedPars.Count > 0)
                            {
                                w.WriteStartElement("", "VitalSigns", "");
                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                w.WriteAttributeString("", "CollectionTime", "", adateTime);
                                w.WriteAttributeString("", "CollectionTimeUTC", "", unixTime.ToString());
                            }
                            for (int j = 0; j < this.ImportedPars.Count; j++)
                            {
                                WDeviceData.UnityParData pd = (WDeviceData.UnityParData)this.ImportedPars[j];
                                // Same skipped values as the main list. Imported values carry
                                // their own ParTime, written directly, and get no channel or
                                // limits.
                                if (pd.ParValue == -32768f || pd.ParValue == -32767 || pd.ParValue == -3276.8f)
                                    continue;

                                w.WriteStartElement("", "VitalSign", "");
                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");

                                w.WriteStartElement("", "Parameter", "");
                                w.WriteString(unityParCodes.EmeParCodeString[(int)pd.Par]);
                                w.WriteEndElement();

                                w.WriteStartElement("", "BpChannel", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "Time", "");
                                w.WriteString(ParDateTime(pd.ParTime).ToString());
                                w.WriteEndElement();

                                w.WriteStartElement("", "TimeUTC", "");
                                w.WriteString(pd.ParTime.ToString());
                                w.WriteEndElement();

                                w.WriteStartElement("", "Value", "");
                                w.WriteAttributeString("", "UOM", "", unityParCodes.EmeParCodeUom[(int)pd.Par]);
                                if (unityParCodes.EmeParCodeString[(int)pd.Par] == "SPO2-%")
                                    w.WriteAttributeString("", "Q", "", GetSPO2Strength(pd));
                                else
                                    w.WriteAttributeString("", "Q", "", "");
                                string ostr = unityParCodes.GetValue(pd.Par, pd.ParValue);
                                w.WriteString(ostr);
                                w.WriteEndElement();

                                w.WriteStartElement("", "AlarmLimitLow", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "AlarmLimitHigh", "");
                                w.WriteEndElement();

                                w.WriteEndElement();
                            }
                            if (this.ImportedPars.Count > 0) w.WriteEndElement();
                            this.ImportedPars = null;
                        }
                        w.WriteEndElement();
                    }

                    if (this.ShowAlarms)
                    {
                        // Alarms are looked up at the record's own index. A null entry gives an
                        // empty Alarms element, and an index past the end of the list writes
                        // nothing.
                        if (pchk < this.Channels.AlarmArray.Count)
                        {
                            if (this.Channels.AlarmArray[pchk] != null)
                            {
                                string aLevel = String.Empty;

                                // Level codes map in pairs: 7 or 103 give Crisis, 6 or 102
                                // Warning, 5 or 101 Advisory, 3 or 100 System; any other code is
                                // written as its number.
                                switch (this.Channels.AlarmArray[pchk].AlarmLevel)
                                {
                                    case 7:
                                    case 103:
                                        aLevel = "Crisis";
                                        break;
                                    case 6:
                                    case 102:
                                        aLevel = "Warning";
                                        break;
                                    case 5:
                                    case 101:
                                        aLevel = "Advisory";
                                        break;
                                    case 3:
                                    case 100:
                                        aLevel = "System";
                                        break;
                                    default:
                                        aLevel = this.Channels.AlarmArray[pchk].AlarmLevel.ToString();
                                        break;
                                }
                                w.WriteStartElement("", "Alarms", "");
                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                w.WriteAttributeString("", "CollectionTime", "", ParDateTime(this.Channels.AlarmArray[pchk].CurrentTime).ToString());
                                w.WriteAttributeString("", "CollectionTimeUTC", "", this.Channels.AlarmArray[pchk].CurrentTime.ToString());

                                w.WriteStartElement("", "Alarm", "");
                                if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                                w.WriteStartElement("", "Message", "");
                                w.WriteString(this.Channels.AlarmArray[pchk].AlarmMessage.ToString());
                                w.WriteEndElement();

                                w.WriteStartElement("", "ID", "");
                                w.WriteString(this.Channels.AlarmArray[pchk].AlarmParcode.ToString());
                                w.WriteEndElement();

                                w.WriteStartElement("", "Level", "");
                                w.WriteString(aLevel);
                                w.WriteEndElement();

                                w.WriteStartElement("", "StartTime", "");
                                w.WriteString(ParDateTime(this.Channels.AlarmArray[pchk].AlarmStart).ToString());
                                w.WriteEndElement();

                                w.WriteStartElement("", "StartTimeUTC", "");
                                w.WriteString(this.Channels.AlarmArray[pchk].AlarmStart.ToString());
                                w.WriteEndElement();

                                // Silence, end, kind and severity elements are always written
                                // empty.
                                w.WriteStartElement("", "SilenceTime", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "SilenceTimeUTC", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "EndTime", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "EndTimeUTC", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "Kind", "");
                                w.WriteEndElement();

                                w.WriteStartElement("", "Severity", "");
                                w.WriteEndElement();

                                w.WriteEndElement();

                                w.WriteEndElement();
                            }
                            else
                            {
                                w.WriteStartElement("", "Alarms", "");
                                w.WriteEndElement();
                            }
                        }
                    }

                    if (!this.ExcludeWaves)
                    {
                        // Units are recomputed from the channel ids before each record's waveforms
                        // are written.
                        this.SetUOM();

                        w.WriteStartElement("", "Waveforms", "");
                        if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");
                        w.WriteAttributeString("", "CollectionTime", "", adateTime);
                        w.WriteAttributeString("", "CollectionTimeUTC", "", unixTime.ToString());
                        w.WriteAttributeString("", "TTX", "", Par.TTX.ToString());

                        w.WriteAttributeString("", "DisplayOrder", "", "");

                        // FindPar fills slots from 0 upward, so the first empty slot ends the list
                        // of channels.
                        for (int i = 0; i < numChannels; i++)
                        {
                            if (this.Channels.parId[i] == 0)
                            {
                                break;
                            }
                            float scf = GetScaleFactor(this.Channels.parId[i]);

                            w.WriteStartElement("", "WaveformData", "");
                            if (this.IsJSON) w.WriteAttributeString("", "json:Array", "", "true");

                            w.WriteAttributeString("", "ID", "", this.Channels.parId[i].ToString());
                            w.WriteAttributeString("", "Label", "", GetChannelName(this.Channels.parId[i]));
                            if (this.ScaleWave)
                                w.WriteAttributeString("", "UOM", "", this.Channels.Uom[i]);
                            else
                                w.WriteAttributeString("", "UOM", "", "Uncalib");
                            w.WriteAttributeString("", "Cal", "", "");

                            w.WriteAttributeString("", "SampleRate", "", this.Channels.mr_rate[i].ToString());
                            w.WriteAttributeString("", "SamplePeriodInMsec", "", "1000");
                            // Each record carries two seconds of samples, so a 240 rate channel
                            // has Samples = 480 with a period attribute of 1000 ms.
                            w.WriteAttributeString("", "Samples", "", (this.Channels.mr_rate[i] * 2).ToString());

                            StringBuilder sb = new StringBuilder();
                            // Slice for this record is the ndx-th block of rate × 2 samples; e.g.
                            // the third written record (ndx 2) of a 240 rate channel covers
                            // indexes 960 to 1439. Positions never filled still hold
                            // short.MinValue and are written like any other sample.
                            start = ndx * this.Channels.mr_rate[i] * 2;

                            int top = start + (this.Channels.mr_rate[i] * 2);

                            if (this.ScaleWave)
                            {
                                for (int j = start; j < top; j++)
                                {
                                    // Scaled samples use the format 0. followed by GetDigits; e.g.
                                    // ECG raw 1000 with EcgCal and ### prints 2.44, and BP raw 600
                                    // with BpCal and 0 prints 120.0.
                                    sb.AppendFormat("{0:0." + GetDigits(this.Channels.parId[i]) + "},", this.Channels.data[i, j] * scf);
                                }
                            }
                            else
                            {
                                for (int j = start; j < top; j++)
                                {
                                    sb.AppendFormat("{0},", this.Channels.data[i, j]);
                                }
                            }
                            // Drops the trailing comma left by the sample loops.
                            w.WriteString(sb.ToString(0, sb.Length - 1));
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                        // Advanced only when waveforms are written; with waveforms excluded it
                        // stays 0, and nothing reads it.
                        ndx++;
                    }
                }

                w.WriteEndDocument();
                w.Flush();
                string str = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                w.Close();
                // The first 22 characters, where the declaration written by WriteStartDocument
                // begins, are cut so the fragment can sit inside the root element opened by
                // XmlHeader.
                return str.Remove(0, 22);
            }
            catch (Exception exc)
            {
                // Any failure drops the text of the whole segment; the log line names the file and
                // the segment number.
                ConsoleLog(Filename, "ToXml", exc.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Label for a wave channel: lead names for ECG, site labels from the first par record for
        /// BP and gas channels, fixed names for the others, and the decimal par id as a fallback,
        /// e.g. 80 gives "80".
        /// </summary>
        private string GetChannelName(byte parid)
        {
            switch (parid)
            {
                case RT_I_LEAD_ECG:
                case RT_II_LEAD_ECG:
                case RT_III_LEAD_ECG:
                case RT_V_LEAD_ECG:
                case RT_AVR_LEAD_ECG:
                case RT_AVF_LEAD_ECG:
                case RT_AVL_LEAD_ECG:
                case RT_V2_LEAD_ECG:
                case RT_V3_LEAD_ECG:
                case RT_V4_LEAD_ECG:
                case RT_V5_LEAD_ECG:
                case RT_V6_LEAD_ECG:
                    return GetLead(parid);
                case RT_BP1:
                case RT_BP2:
                case RT_BP3:
                case RT_BP4:
                case RT_BP5:
                case RT_BP6:
                case RT_BP7:
                case RT_BP8:
                    // Site labels are read from ParArray[0], so every record in a segment uses the
                    // labels of its first record.
                    return this.Par.GetBpSiteLabel(this.Channels.ParArray[0], parid);
                case RT_SaO2:
                case RT_AO2M:
                case RT_AO2X1:
                case RT_AO2X2:
                    return "SPO2";

                case RT_RESP:
                    return "RR";

                case RT_CO2:
                    return "CO2";

                // Impedance cardiography
                case RT_ICG_ICG:
                    return "ICG";

                // Network definitions
                case RT_VENT:
                case RT_VENT_PRES_1:
                    return "VNT_PRES";
                case RT_VENT_FLOW:
                case RT_VENT_FLOW_1:
                    return "VNT_FLOW";
                case RT_RM_PRES:
                    return "RM_PRES";
                case RT_RM_FLOW:
                    return "RM_FLOW";
                case RT_RM_VOL:
                    return "RM_VOL";
                case RT_SvO2:
                    return "SvO2";
                case RT_EEG:
                    return "EEG";
                case RT_GAS1:
                case RT_GAS2:
                case RT_GAS3:
                case RT_GAS4:
                case RT_GAS5:
                case RT_GAS6:
                    return this.Par.GetGasSiteLabel(this.Channels.ParArray[0], parid);
                case RT_O2:
                    return "O2";

                // BIS channel
                case RT_BISM:
                    return "BIS";
            }

            return parid.ToString();
        }
        #endregion

        #region Helper functions
        /// <summary>
        /// Maps a par id to its channel slot, giving a new id the first free slot. The first id
        /// seen after a reset becomes firstPar, and each later packet with that id advances
        /// waveIndex. E.g. packets II, BP1, II, BP1: II gets slot 0, BP1 slot 1, II slot 0 with
        /// waveIndex now 1, then BP1 slot 1. Returns -1 when all 16 slots hold other ids.
        /// </summary>
        private int FindPar(byte parId)
        {
            if (firstPar == 0)
            {
                firstPar = parId;
            }

            for (int i = 0; i < numChannels; i++)
            {
                if (Channels.parId[i] == parId)
                {
                    if (parId == firstPar)
                    {
                        waveIndex++;
                    }
                    return i;
                }

                if (Channels.parId[i] == 0)
                {
                    Channels.parId[i] = parId;
                    return i;
                }
            }

            ConsoleLog(Filename, "FindPar", string.Format("Too many channels to add parId {0}", parId));
            return -1;
        }

        /// <summary>
        /// Stores one packet of a 60-per-second channel at sample index waveIndex. The local
        /// parIndex is the channel slot and hides the field of the same name. On any exception,
        /// such as an index past 67199, the whole segment is reset and this packet's id becomes the
        /// first channel, so the buffered records and samples are lost and this packet's sample is
        /// not stored.
        /// </summary>
        private void WaveAdd60(byte markerRate, byte parId, Pkt60 pkt60)
        {
            try
            {
                int parIndex = FindPar(parId);

                if (parIndex == -1) return;
                LastKnownOffset = parIndex;

                // Copies the 8 display list entries into the first 8 of the 16 channel entries,
                // converting each from network order.
                for (int i = 0; i < dispCfg.wf_list.Length; i++)
                {
                    Channels.wf_list[i] = IPAddress.NetworkToHostOrder(dispCfg.wf_list[i]);
                }

                Channels.mr_rate[parIndex] = 60;
                Channels.data[parIndex, waveIndex] = IPAddress.NetworkToHostOrder(pkt60.wSample);
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "WaveAdd", exc.Message);

                InitWaveChannels(this.SegmentNum);
                firstPar = parId;
                Channels.parId[0] = parId;
            }
        }

        /// <summary>
        /// Same as WaveAdd60 for 2 samples per packet, stored at waveIndex × 2 and waveIndex × 2 +
        /// 1; e.g. round 5 fills indexes 10 and 11.
        /// </summary>
        private void WaveAdd120(byte markerRate, byte parId, Pkt120 pkt120)
        {
            try
            {
                int parIndex = FindPar(parId);

                if (parIndex == -1) return;
                LastKnownOffset = parIndex;

                for (int i = 0; i < dispCfg.wf_list.Length; i++)
                {
                    Channels.wf_list[i] = IPAddress.NetworkToHostOrder(dispCfg.wf_list[i]);
                }

                Channels.mr_rate[parIndex] = 120;
                Channels.data[parIndex, waveIndex * 2] = IPAddress.NetworkToHostOrder(pkt120.wSample0);
                Channels.data[parIndex, waveIndex * 2 + 1] = IPAddress.NetworkToHostOrder(pkt120.wSample1);
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "WaveAdd", exc.Message);

                InitWaveChannels(this.SegmentNum);
                firstPar = parId;
                Channels.parId[0] = parId;
            }
        }

        /// <summary>
        /// 4 samples per packet stored from waveIndex × 4; at this rate the buffer holds 67200 / 4
        /// = 16800 rounds.
        /// </summary>
        private void WaveAdd240(byte markerRate, byte parId, Pkt240 pkt240)
        {
            try
            {
                int parIndex = FindPar(parId);

                if (parIndex == -1) return;
                LastKnownOffset = parIndex;

                for (int i = 0; i < dispCfg.wf_list.Length; i++)
                {
                    Channels.wf_list[i] = IPAddress.NetworkToHostOrder(dispCfg.wf_list[i]);
                }

                Channels.mr_rate[parIndex] = 240;
                Channels.data[parIndex, waveIndex * 4] = IPAddress.NetworkToHostOrder(pkt240.wSample0);
                Channels.data[parIndex, waveIndex * 4 + 1] = IPAddress.NetworkToHostOrder(pkt240.wSample1);
                Channels.data[parIndex, waveIndex * 4 + 2] = IPAddress.NetworkToHostOrder(pkt240.wSample2);
                Channels.data[parIndex, waveIndex * 4 + 3] = IPAddress.NetworkToHostOrder(pkt240.wSample3);
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "WaveAdd", exc.Message);

                InitWaveChannels(this.SegmentNum);
                firstPar = parId;
                Channels.parId[0] = parId;
            }
        }

        /// <summary>
        /// 8 samples per packet stored from waveIndex × 8; the buffer holds 8400 rounds.
        /// </summary>
        private void WaveAdd480(byte markerRate, byte parId, Pkt480 pkt480)
        {
            try
            {
                int parIndex = FindPar(parId);

                if (parIndex == -1) return;
                LastKnownOffset = parIndex;

                for (int i = 0; i < dispCfg.wf_list.Length; i++)
                {
                    Channels.wf_list[i] = IPAddress.NetworkToHostOrder(dispCfg.wf_list[i]);
                }

                Channels.mr_rate[parIndex] = 480;
                Channels.data[parIndex, waveIndex * 8] = IPAddress.NetworkToHostOrder(pkt480.wSample0);
                Channels.data[parIndex, waveIndex * 8 + 1] = IPAddress.NetworkToHostOrder(pkt480.wSample1);
                Channels.data[parIndex, waveIndex * 8 + 2] = IPAddress.NetworkToHostOrder(pkt480.wSample2);
                Channels.data[parIndex, waveIndex * 8 + 3] = IPAddress.NetworkToHostOrder(pkt480.wSample3);
                Channels.data[parIndex, waveIndex * 8 + 4] = IPAddress.NetworkToHostOrder(pkt480.wSample4);
                Channels.data[parIndex, waveIndex * 8 + 5] = IPAddress.NetworkToHostOrder(pkt480.wSample5);
                Channels.data[parIndex, waveIndex * 8 + 6] = IPAddress.NetworkToHostOrder(pkt480.wSample6);
                Channels.data[parIndex, waveIndex * 8 + 7] = IPAddress.NetworkToHostOrder(pkt480.wSample7);
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "WaveAdd", exc.Message);

                InitWaveChannels(this.SegmentNum);
                firstPar = parId;
                Channels.parId[0] = parId;
            }
        }

        /// <summary>
        /// 16 samples per packet stored from waveIndex × 16; the buffer holds 4200 rounds, which is
        /// 35 two-second records of 1920 samples.
        /// </summary>
        private void WaveAdd960(byte markerRate, byte parId, Pkt960 pkt960)
        {
            try
            {
                int parIndex = FindPar(parId);

                if (parIndex == -1) return;
                LastKnownOffset = parIndex;

                for (int i = 0; i < dispCfg.wf_list.Length; i++)
                {
                    Channels.wf_list[i] = IPAddress.NetworkToHostOrder(dispCfg.wf_list[i]);
                }

                Channels.mr_rate[parIndex] = 960;
                Channels.data[parIndex, waveIndex * 16] = IPAddress.NetworkToHostOrder(pkt960.wSample0);
                Channels.data[parIndex, waveIndex * 16 + 1] = IPAddress.NetworkToHostOrder(pkt960.wSample1);
                Channels.data[parIndex, waveIndex * 16 + 2] = IPAddress.NetworkToHostOrder(pkt960.wSample2);
                Channels.data[parIndex, waveIndex * 16 + 3] = IPAddress.NetworkToHostOrder(pkt960.wSample3);
                Channels.data[parIndex, waveIndex * 16 + 4] = IPAddress.NetworkToHostOrder(pkt960.wSample4);
                Channels.data[parIndex, waveIndex * 16 + 5] = IPAddress.NetworkToHostOrder(pkt960.wSample5);
                Channels.data[parIndex, waveIndex * 16 + 6] = IPAddress.NetworkToHostOrder(pkt960.wSample6);
                Channels.data[parIndex, waveIndex * 16 + 7] = IPAddress.NetworkToHostOrder(pkt960.wSample7);
                Channels.data[parIndex, waveIndex * 16 + 8] = IPAddress.NetworkToHostOrder(pkt960.wSample8);
                Channels.data[parIndex, waveIndex * 16 + 9] = IPAddress.NetworkToHostOrder(pkt960.wSample9);
                Channels.data[parIndex, waveIndex * 16 + 10] = IPAddress.NetworkToHostOrder(pkt960.wSample10);
                Channels.data[parIndex, waveIndex * 16 + 11] = IPAddress.NetworkToHostOrder(pkt960.wSample11);
                Channels.data[parIndex, waveIndex * 16 + 12] = IPAddress.NetworkToHostOrder(pkt960.wSample12);
                Channels.data[parIndex, waveIndex * 16 + 13] = IPAddress.NetworkToHostOrder(pkt960.wSample13);
                Channels.data[parIndex, waveIndex * 16 + 14] = IPAddress.NetworkToHostOrder(pkt960.wSample14);
                Channels.data[parIndex, waveIndex * 16 + 15] = IPAddress.NetworkToHostOrder(pkt960.wSample15);
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "WaveAdd", exc.Message);

                InitWaveChannels(this.SegmentNum);
                firstPar = parId;
                Channels.parId[0] = parId;
            }
        }
        #endregion

        #region Process Incoming Data
        /// <summary>
        /// Entry point for a buffer of stream data. It returns what ProcessData returns, which is 0
        /// except when a block with an unknown format byte stops parsing early.
        /// </summary>
        public int Add(byte[] buf, int len)
        {
            int index = ProcessData(buf);

            return index;
        }

        /// <summary>
        /// Scans a buffer for the first par record and returns its ParTime, stepping over video
        /// headers and waveform blocks without storing anything. Returns 0 for an empty buffer, an
        /// unknown block format, reaching the end, or any exception.
        /// </summary>
        public int TimeSearch(byte[] dbuf)
        {
            BinReader br = new BinReader(dbuf);


            if (br.Length == 0)
                return 0;

            try
            {
                while (true)
                {
                    // Get time info packet 
                    //	sync on a packet start
                    long currPos = br.Position;
                    // ProcessPar is tried at each block start; when it returns null the reader is
                    // rewound and the same bytes are read as a block header instead.
                    ArrayList parArray = Par.ProcessPar(br, ref this.PatName);

                    if (parArray != null)
                    {
                        int unixTime = ((WDeviceData.UnityParData)parArray[0]).ParTime;

                        return unixTime;
                    }

                    br.Position = currPos;

                    // Get packet format
                    // It can be 0xa5 or 0x04 or 0x00
                    // 165 is a video packet, 4 is a level two waveform packet

                    SrtPacket srt;
                    srt = new SrtPacket(br);

                    if (srt.format == 0xa5)
                    {
                        VideoPacket pkt = new VideoPacket(br);
                        // At most one byte left ends the scan.
                        if (br.Position + 1 == br.Length || br.Position >= br.Length)
                        {
                            break;
                        }
                    }
                    else if (srt.format != 0x04 && srt.format != 0x00)
                    {
                        return 0;
                    }
                    else
                    {
                        while (true)
                        {
                            // Waveform packets follow one after another until one with par id 0.
                            if (br.Position + 1 == br.Length || br.Position >= br.Length)
                            {
                                break;
                            }

                            // Get short header
                            long startpos = br.Position;
                            SwfPacket swf = new SwfPacket(br);
                            br.Position = startpos;

                            // A par id of 0 ends the block: one byte is skipped, or two for format
                            // 0x00.
                            if (swf.par_id == 0)
                            {
                                br.Position += 1;
                                if (srt.format == 0x00)
                                    br.Position += 1;
                                break;
                            }

                            // The low nibble of marker_rate picks the packet length; packets are
                            // read only to move the reader forward.
                            switch ((byte)(swf.marker_rate & 0x0f))
                            {
                                case RT_RATE_60:
                                    {
                                        Pkt60 pkt = new Pkt60(br);
                                        break;
                                    }
                                case RT_RATE_120:
                                    {
                                        Pkt120 pkt = new Pkt120(br);
                                        break;
                                    }
                                case RT_RATE_240:
                                    {
                                        Pkt240 pkt = new Pkt240(br);
                                        break;
                                    }
                                case RT_RATE_480:
                                    {
                                        Pkt480 pkt = new Pkt480(br);
                                        break;
                                    }
                                case RT_RATE_960:
                                    {
                                        // Display configuration packets share rate code 13 and are
                                        // skipped by swfDispConfigPktSize bytes.
                                        if (swf.par_id == RT_DISP_CONFIG)
                                        {
                                            // Ignore
                                            br.Position += swfDispConfigPktSize;
                                        }
                                        else
                                        {
                                            Pkt960 pkt = new Pkt960(br);
                                        }
                                        break;
                                    }
                                // Unknown rates are read as 4 bytes, like a 60 rate packet, and
                                // logged.
                                default:
                                    {
                                        Pkt60 pkt = new Pkt60(br);
                                        ConsoleLog(Filename, "TimeSearch", string.Format("Unknown packet rate: {0}", swf.marker_rate & 0x0f));
                                        break;
                                    }
                            }
                        }

                        if (br.Position + 1 == br.Length || br.Position >= br.Length)
                        {
                            break;
                        }
                    }
                }

                return 0;
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "TimeSearch", exc.Message);
                return 0;
            }
        }

        /// <summary>
        /// Walks a buffer block by block. A par record starts each group: placeholder records are
        /// inserted for any skipped 2-second steps, the record is appended to ParArray, and the
        /// imported-data, alarm and patient-id blocks after it are decoded. Waveform blocks that
        /// follow are checked for sequence gaps and their packets handed to the WaveAdd methods.
        /// Waveform packets before the buffer's first par record are read but not stored.
        /// Exceptions are logged and give 0.
        /// </summary>
        private int ProcessData(byte[] buf)
        {
            int numWaves = 0;
            BinReader br = new BinReader(buf);

            try
            {
                numWaves = 0;
                if (br.Length == 0)
                    return 0;

                // prevSeqNum -1 means no waveform block seen yet; ptNameCounter counts par records
                // handled in this call and gates waveform storage; prevParTime 0 means no record
                // yet.
                int prevSeqNum = -1, ptNameCounter = 0, prevParTime = 0;
                LastKnownOffset = 0;

                PatientObject po = new PatientObject();

                while (true)
                {
                    // Get time info packet 
                    //	sync on a packet start
                    long currPos = br.Position;
                    string prevPatName = PatName;
                    // ProcessPar may change PatName; comparing it with the value before the call
                    // detects a name change.
                    ArrayList parArray = Par.ProcessPar(br, ref PatName);

                    // On the first record and on every name change, the NUL-trimmed name is added
                    // to PatientNames (separated by ', ', skipped if already contained) and the
                    // admit time is taken from the record.
                    if (prevPatName != PatName || ptNameCounter == 0)
                    {
                        if (this.PatientNames == "") this.PatientNames = PatName.Trim(new char[] { '\0' });
                        else
                        {
                            if (!this.PatientNames.Contains(PatName.Trim(new char[] { '\0' })))
                                this.PatientNames += ", " + PatName.Trim(new char[] { '\0' });
                        }

                        if (parArray != null)
                        {
                            this.PatientAdmitTime = ((WDeviceData.UnityParData)parArray[0]).ParTime;

                            // The first record fills FirstPatientInfo; later changes fill po and
                            // set PatNameChanged so that po is queued further down.
                            if (ptNameCounter == 0)
                            {
                                FirstPatientInfo.PatientAdmitTime = ParDateTime(this.PatientAdmitTime).ToString();
                                FirstPatientInfo.PatientName = PatName.Trim(new char[] { '\0' });
                            }
                            else
                            {
                                po.PatientAdmitTime = ParDateTime(this.PatientAdmitTime).ToString();
                                this.PatNameChanged = true;
                                po.PatientName = PatName.Trim(new char[] { '\0' });
                            }
                        }
                    }

                    // Par records are expected 2 seconds apart. A larger gap inserts placeholder
                    // records at each missing step; e.g. previous 100 and current 108 give (108 -
                    // 100) / 2 - 1 = 3 placeholders at 102, 104 and 106. A repeated or earlier
                    // time gives a count of 0 or less, and nothing is inserted.
                    if (parArray != null)
                    {
                        if (prevParTime == 0)
                            prevParTime = ((WDeviceData.UnityParData)parArray[0]).ParTime;
                        else if (prevParTime + 2 == ((WDeviceData.UnityParData)parArray[0]).ParTime)
                            prevParTime = ((WDeviceData.UnityParData)parArray[0]).ParTime;
                        else
                        {
                            double missingCnt = (((WDeviceData.UnityParData)parArray[0]).ParTime - prevParTime) / 2.0 - 1.0;
                            missingCnt = Math.Floor(missingCnt);
                            if (missingCnt > 0)
                            {
                                ConsoleLog(Filename, "ProcessData", string.Format("Found missing ParObject. MissingCnt = {0} ArrayParTime = {1} prevParTime = {2}", missingCnt, ((WDeviceData.UnityParData)parArray[0]).ParTime, prevParTime));
                                for (int k = 0; k < missingCnt; k++)
                                {

                                    WDeviceData.UnityParData pd = new WDeviceData.UnityParData();
                                    pd.ParTime = prevParTime + 2;
                                    prevParTime = prevParTime + 2;
                                    pd.Par = WDeviceData.UnityParCodes.EmeParCode.PAR_NONE;
                                    pd.ParValue = 0.0f;
                                    pd.BpChannel = 0;
                                    // The placeholder list holds only this time entry, so ToXml
                                    // writes the record's time with no VitalSign elements under
                                    // it.
                                    pd.LoHiLimit = -32768;

                                    ArrayList pdAL = new ArrayList();
                                    pdAL.Add(pd);
                                    // ArrayList.Clone copies the list but shares the objects in
                                    // it.
                                    this.Channels.ParArray[this.parIndex++] = (ArrayList)pdAL.Clone();
                                }
                            }
                            prevParTime = ((WDeviceData.UnityParData)parArray[0]).ParTime;
                        }

                        // read any possible "special" data from transmitter
                        currPos = br.Position;
                        // Zero or more 0x55 blocks follow the record. Each holds a 4-byte length
                        // and a serialized ArrayList of par data, deserialized through
                        // ParDataBinder and appended to ImportedPars. The first byte that is not
                        // 0x55 is put back.
                        byte blockType;
                        while (true)
                        {
                            blockType = br.ReadByte();
                            if (blockType == 0x55)
                            {
                                if (this.ImportedPars == null) this.ImportedPars = new ArrayList();
                                int len = br.ReadInt32();
                                byte[] buf1 = br.ReadBytes(len);
                                MemoryStream ms1 = new MemoryStream();
                                ms1.Write(buf1, 0, len);
                                ms1.Position = 0;

                                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                bf.Binder = new PIICIXWaveform.ParDataBinder();
                                ArrayList sps = (ArrayList)bf.Deserialize(ms1);

                                foreach (object upd in sps)
                                {
                                    this.ImportedPars.Add((WDeviceData.UnityParData)upd);
                                }

                                currPos = br.Position;
                            }
                            else
                            {
                                br.Position = currPos;
                                break;
                            }
                        }

                        // Optional 0x56 block holding one serialized AlarmObject. Without it a
                        // null is added, so the alarm list still gains exactly one entry for this
                        // record.
                        currPos = br.Position;
                        blockType = br.ReadByte();
                        if (blockType == 0x56)
                        {
                            int len = br.ReadInt32();
                            byte[] buf1 = br.ReadBytes(len);
                            MemoryStream ms1 = new MemoryStream();
                            ms1.Write(buf1, 0, len);
                            ms1.Position = 0;

                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            bf.Binder = new PIICIXWaveform.ParDataBinder();
                            AlarmObject uao = (AlarmObject)bf.Deserialize(ms1);
                            this.Channels.AlarmArray.Add(uao);
                        }
                        else
                        {
                            br.Position = currPos;
                            this.Channels.AlarmArray.Add(null);
                        }

                        // Optional 0x57 block with patient id and age code. On the first record
                        // they seed FirstPatientInfo and the current values; later, a differing id
                        // or age code marks a change, queued in po with the current record's time.
                        currPos = br.Position;
                        blockType = br.ReadByte();
                        if (blockType == 0x57)
                        {
                            int len = br.ReadInt32();
                            byte[] buf1 = br.ReadBytes(len);
                            MemoryStream ms1 = new MemoryStream();
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            bf.Binder = new PIICIXWaveform.ParDataBinder();
                            ms1.Write(buf1, 0, buf1.Length);
                            ms1.Seek(0, SeekOrigin.Begin);
                            UnityPidObject pid = (UnityPidObject)bf.Deserialize(ms1);

                            if (ptNameCounter == 0)
                            {
                                FirstPatientInfo.PatientID = pid.pid;
                                FirstPatientInfo.AgeCode = pid.agecode.ToString();
                                PatientId = pid.pid;
                                AgeCode = pid.agecode.ToString();
                            }
                            else
                            {
                                if (PatientId != pid.pid)
                                {
                                    this.PatNameChanged = true;
                                    PatientId = pid.pid;
                                    po.PatientID = PatientId;
                                    po.PatientAdmitTime = ParDateTime(prevParTime).ToString();
                                }
                                if (AgeCode != pid.agecode.ToString())
                                {
                                    this.PatNameChanged = true;
                                    AgeCode = pid.agecode.ToString();
                                    po.AgeCode = AgeCode;
                                    po.PatientAdmitTime = ParDateTime(prevParTime).ToString();
                                }
                            }
                        }
                        else
                            br.Position = currPos;

                        // A queued change is added to PatList and a fresh po is started, so each
                        // change becomes its own entry.
                        if (this.PatNameChanged)
                        {
                            this.PatList.Add(po);
                            this.PatNameChanged = false;
                            po = new PatientObject();
                        }

                        // The record goes in after any placeholders for the gap before it, keeping
                        // ParArray in time order.
                        this.Channels.ParArray[this.parIndex++] = (ArrayList)parArray.Clone();
                        // A record that ends the buffer ends parsing before ptNameCounter is
                        // incremented.
                        if (br.Position + 1 == br.Length || br.Position >= br.Length)
                        {
                            break;
                        }

                        ptNameCounter++;
                    }
                    else
                        br.Position = currPos;

                    // Handles par records that follow each other with no waveform block between
                    // them. Those with the same time as the group's record are logged and dropped,
                    // others are logged and appended. The loop stops when ProcessPar fails or 66
                    // or fewer bytes remain.
                    while (true)
                    {
                        if (parArray == null)
                            break;

                        currPos = br.Position;

                        if (br.Position + 66 >= br.Length)
                            break;

                        ArrayList parArray1 = Par.ProcessPar(br, ref PatName);

                        if (parArray1 == null)
                        {
                            br.Position = currPos;
                            break;
                        }

                        // Each further record is compared with the group's first record, not with
                        // the one just before it.
                        WDeviceData.UnityParData pd1 = (WDeviceData.UnityParData)parArray[0];
                        WDeviceData.UnityParData pd2 = (WDeviceData.UnityParData)parArray1[0];

                        if (pd1.ParTime == pd2.ParTime)
                            ConsoleLog(Filename, "ProcessData", string.Format("Found duplicate back to back ParObjects. Time = " + pd1.ParTime));
                        else
                        {
                            ConsoleLog(Filename, "ProcessData", string.Format("Found out of order ParObject. Time = " + pd2.ParTime));
                            this.Channels.ParArray[this.parIndex++] = (ArrayList)parArray1.Clone();
                        }
                    }

                    // Get packet format
                    // It can be 0xa5 or 0x04 or 0x00
                    // 165 is a video packet, 4 is a level two waveform packet

                    SrtPacket srt;
                    // Block header after the par records; it is read even when no par record was
                    // found at this position.
                    srt = new SrtPacket(br);

                    if (srt.format == 0xa5)
                    {
                        VideoPacket pkt = new VideoPacket(br);
                        if (br.Position + 1 == br.Length || br.Position >= br.Length)
                        {
                            break;
                        }
                    }
                    else if (srt.format != 0x04 && srt.format != 0x00)
                    {
                        // An unknown format byte stops parsing and returns the count of waveform
                        // packets since the last display configuration packet.
                        return numWaves;
                    }
                    else
                    {
                        bool missingPkts = false;
                        int missingPktCount = -1;
                        // Sequence numbers run 0 to 255 and wrap, so 255 followed by 0 counts as
                        // in order.
                        if (prevSeqNum == -1)
                        {
                            prevSeqNum = srt.seq_num;
                        }
                        else if (!(((srt.seq_num == 0) && (prevSeqNum == 255)) || (srt.seq_num == (prevSeqNum + 1))))
                        {
                            // A repeated sequence number marks the block as a duplicate: its
                            // packets are still read to keep the reader aligned but are not
                            // stored.
                            if (srt.seq_num == prevSeqNum)
                            {
                                ConsoleLog(Filename, "ProcessData", "Found duplicate wave packet. SeqNum = " + prevSeqNum);
                                ConsoleLog(Filename, "ProcessData", "Last known ParTime = " + prevParTime);
                                missingPkts = true;
                            }
                            else
                            {
                                // Gap size allowing for wrap; e.g. previous 254 and current 1 give
                                // 1 + 256 - 254 - 1 = 2 missing blocks.
                                if (srt.seq_num < prevSeqNum)
                                {
                                    missingPktCount = (srt.seq_num + 256) - prevSeqNum - 1;
                                }
                                else
                                {
                                    missingPktCount = (srt.seq_num - prevSeqNum) - 1;
                                }
                                ConsoleLog(Filename, "ProcessData", "Found out of sync wave packet. MissingCnt = " + missingPktCount + " s.seq_num = " + srt.seq_num + " SeqNum = " + prevSeqNum);
                                ConsoleLog(Filename, "ProcessData", "Last known ParTime = " + prevParTime);


                                // Blanks missingPktCount × 15 packet rounds in every channel slot
                                // from 0 to LastKnownOffset, each slot starting at the same round.
                                // E.g. 2 missing blocks blank 30 rounds, and waveIndex ends 30
                                // rounds past that start. A 240 rate and any rate not listed blank
                                // 4 samples per round.
                                this.waveIndex++;
                                int idxweave = this.waveIndex;

                                for (int jp = 0; jp < this.LastKnownOffset + 1; jp++)
                                {
                                    this.waveIndex = idxweave;
                                    for (int kp = 0; kp < missingPktCount * 15; kp++)
                                    {
                                        switch (this.Channels.mr_rate[jp])
                                        {
                                            case 60:
                                                {
                                                    this.Channels.data[jp, waveIndex] = short.MinValue;
                                                    this.waveIndex++;
                                                    break;
                                                }
                                            case 120:
                                                {
                                                    this.Channels.data[jp, waveIndex * 2] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 2 + 1] = short.MinValue;
                                                    this.waveIndex++;
                                                    break;
                                                }
                                            case 240:
                                            default:
                                                {
                                                    this.Channels.data[jp, waveIndex * 4] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 4 + 1] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 4 + 2] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 4 + 3] = short.MinValue;
                                                    this.waveIndex++;
                                                    break;
                                                }
                                            case 480:
                                                {
                                                    this.Channels.data[jp, waveIndex * 8] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 1] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 2] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 3] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 4] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 5] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 6] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 8 + 7] = short.MinValue;
                                                    this.waveIndex++;
                                                    break;
                                                }
                                            case 960:
                                                {
                                                    this.Channels.data[jp, waveIndex * 16] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 1] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 2] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 3] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 4] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 5] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 6] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 7] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 8] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 9] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 10] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 11] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 12] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 13] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 14] = short.MinValue;
                                                    this.Channels.data[jp, waveIndex * 16 + 15] = short.MinValue;
                                                    this.waveIndex++;
                                                    break;
                                                }
                                        }
                                    }
                                }

                                prevSeqNum = srt.seq_num;
                            }
                        }
                        else
                            prevSeqNum = srt.seq_num;

                        // Waveform packets follow until one with par id 0. Each is stored only
                        // when the block is not a duplicate and a par record has already been
                        // handled in this call.
                        while (true)
                        {
                            if (br.Position + 1 == br.Length || br.Position >= br.Length)
                            {
                                break;
                            }

                            // Get short header
                            long startpos = br.Position;
                            SwfPacket swf = new SwfPacket(br);
                            br.Position = startpos;

                            if (swf.par_id == 0)
                            {
                                br.Position += 1;
                                if (srt.format == 0x00)
                                    br.Position += 1;
                                break;
                            }

                            switch ((byte)(swf.marker_rate & 0x0f))
                            {
                                case RT_RATE_60:
                                    {
                                        Pkt60 pkt = new Pkt60(br);
                                        if (!missingPkts && ptNameCounter > 0)
                                            WaveAdd60((byte)(swf.marker_rate & 0x0f), swf.par_id, pkt);
                                        numWaves++;
                                        break;
                                    }
                                case RT_RATE_120:
                                    {
                                        Pkt120 pkt = new Pkt120(br);
                                        if (!missingPkts && ptNameCounter > 0)
                                            WaveAdd120((byte)(swf.marker_rate & 0x0f), swf.par_id, pkt);
                                        numWaves++;
                                        break;
                                    }
                                case RT_RATE_240:
                                    {
                                        Pkt240 pkt = new Pkt240(br);
                                        if (!missingPkts && ptNameCounter > 0)
                                            WaveAdd240((byte)(swf.marker_rate & 0x0f), swf.par_id, pkt);
                                        numWaves++;
                                        break;
                                    }
                                case RT_RATE_480:
                                    {
                                        Pkt480 pkt = new Pkt480(br);
                                        if (!missingPkts && ptNameCounter > 0)
                                            WaveAdd480(((byte)(swf.marker_rate & 0x0f)), swf.par_id, pkt);
                                        numWaves++;
                                        break;
                                    }
                                case RT_RATE_960:
                                    {
                                        // Display configuration packets share rate code 13. If no
                                        // waveform packets were counted since the previous one,
                                        // IsInStandby is set; the count then restarts from 0.
                                        if (swf.par_id == RT_DISP_CONFIG)
                                        {
                                            // Ignore
                                            if (numWaves == 0)
                                            {
                                                this.IsInStandby = true;
                                            }
                                            else
                                                this.IsInStandby = false;

                                            numWaves = 0;

                                            br.Position += swfDispConfigPktSize;
                                        }
                                        else
                                        {
                                            Pkt960 pkt = new Pkt960(br);
                                            if (!missingPkts && ptNameCounter > 0)
                                                WaveAdd960((byte)(swf.marker_rate & 0x0f), swf.par_id, pkt);
                                            numWaves++;
                                        }
                                        break;
                                    }
                                // Unknown rates are read and stored as single-sample 60 rate
                                // packets, and logged.
                                default:
                                    {
                                        Pkt60 pkt = new Pkt60(br);
                                        if (!missingPkts && ptNameCounter > 0)
                                            WaveAdd60((byte)(swf.marker_rate & 0x0f), swf.par_id, pkt);
                                        numWaves++;
                                        ConsoleLog(Filename, "ProcessData", string.Format("Unknown packet rate: {0}", swf.marker_rate & 0x0f));
                                        break;
                                    }
                            }
                        }
                        // The duplicate flag applies to one block only.
                        missingPkts = false;
                        if (br.Position + 1 == br.Length || br.Position >= br.Length)
                        {
                            break;
                        }
                    }

                }

                // Reaching the end of the buffer returns 0, not the packet count.
                return 0;
            }
            catch (Exception exc)
            {
                ConsoleLog(Filename, "ProcessData", exc.Message);
                return 0;
            }
        }

        /// <summary>
        /// ECG lead name for a par id; any other id gives an empty string, although GetChannelName
        /// passes only ECG ids here.
        /// </summary>
        private string GetLead(int parId)
        {
            switch (parId)
            {
                case RT_I_LEAD_ECG: return "I";
                case RT_II_LEAD_ECG: return "II";
                case RT_III_LEAD_ECG: return "III";
                case RT_V_LEAD_ECG: return "V";
                case RT_AVR_LEAD_ECG: return "AVR";
                case RT_AVF_LEAD_ECG: return "AVF";
                case RT_AVL_LEAD_ECG: return "AVL";
                case RT_V2_LEAD_ECG: return "V2";
                case RT_V3_LEAD_ECG: return "V3";
                case RT_V4_LEAD_ECG: return "V4";
                case RT_V5_LEAD_ECG: return "V5";
                case RT_V6_LEAD_ECG: return "V6";
                default: return "";
            }
        }

        /// <summary>
        /// Converts seconds since the Unix epoch to local time. The epoch value has unspecified
        /// kind, which ToLocalTime treats as UTC; e.g. 3600 gives one hour after the epoch, shown
        /// in the local zone.
        /// </summary>
        private DateTime ParDateTime(int unixTime)
        {
            DateTime utcStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            utcStart = utcStart.AddSeconds(unixTime);

            return utcStart.ToLocalTime();
        }
        #endregion
        #region Helper Functions
        /// <summary>
        /// Unpacks a par's limit word: the upper 16 bits, sign kept by the arithmetic shift, are
        /// the low limit, and the lower 16 bits, read unsigned, are the high limit; e.g. 0x00320096
        /// gives low 50 and high 150.
        /// </summary>
        public void FindLimits(WDeviceData.UnityParData pd, ref string loLimit, ref string hiLimit)
        {
            switch (pd.Par)
            {
                case WDeviceData.UnityParCodes.EmeParCode.ECG_1_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_2_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_3_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_4_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_AVR_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_AVL_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_AVF_LEAD:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V1_ST:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V2_ST:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V3_ST:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V4_ST:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V5_ST:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_V6_ST:
                    {
                        // ECG lead and ST limits are in tenths: an upper half of 0xFFF6 gives -10
                        // / 10 = -1.0. A low of -32768 (-3276.8) or a high of 32768 (3276.8) is
                        // left empty.
                        float ftemp = pd.LoHiLimit >> 16;
                        ftemp /= 10;
                        if (ftemp != -3276.8f)
                            loLimit = string.Format("{0:F1}", ftemp);
                        else
                            loLimit = string.Empty;

                        ftemp = pd.LoHiLimit & 0xffff;
                        ftemp /= 10;
                        if (ftemp != 3276.8f)
                            hiLimit = string.Format("{0:F1}", ftemp);
                        else
                            hiLimit = string.Empty;

                        // An upper half of 0xFFFF together with a high of 0x8000, i.e. the word
                        // -32768 used by the placeholder records, clears both limits.
                        if (ftemp == 3276.8f && (pd.LoHiLimit >> 16) == -1)
                        {
                            loLimit = string.Empty;
                            hiLimit = string.Empty;
                        }
                        break;
                    }
                case WDeviceData.UnityParCodes.EmeParCode.ECG_HR:
                case WDeviceData.UnityParCodes.EmeParCode.ECG_PVC:
                default:
                    // Integer limits: low values -32768 and -32767 and high values 32768 and 32769
                    // are left empty. E.g. the word 0xFFFF8000 (the int -32768) gives low -1 at
                    // first, then the check below clears both.
                    int itemp = pd.LoHiLimit >> 16;
                    if (itemp != -32768 && itemp != -32767)
                        loLimit = string.Format("{0}", itemp);
                    else
                        loLimit = string.Empty;

                    itemp = pd.LoHiLimit & 0xffff;
                    if (itemp != 32768 && itemp != 32769)
                        hiLimit = string.Format("{0}", itemp);
                    else
                        hiLimit = string.Empty;

                    if (itemp == 32768 && (pd.LoHiLimit >> 16) == -1)
                    {
                        loLimit = string.Empty;
                        hiLimit = string.Empty;
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns bits 5 and 6 of ParStatus as a number from 0 to 3; e.g. status 0x60 gives 3 and
        /// 0x20 gives 1.
        /// </summary>
        public string GetSPO2Strength(WDeviceData.UnityParData pd)
        {
            ushort status = (ushort)pd.ParStatus;
            status >>= 5;
            status &= 0x03;
            return status.ToString();
        }



        /// <summary>
        /// Any id not listed, including every ECG lead, gets EcgCal.
        /// </summary>
        public float GetScaleFactor(int parid)
        {
            switch (parid)
            {
                case RT_RESP:
                    return RespCal;
                case RT_BP1:
                case RT_BP2:
                case RT_BP3:
                case RT_BP4:
                case RT_BP5:
                case RT_BP6:
                case RT_BP7:
                case RT_BP8:
                    return BpCal;
                case RT_SaO2:
                case RT_AO2M:
                case RT_AO2X1:
                case RT_AO2X2:
                    return SpO2Cal;
                case RT_CO2:
                    return CO2Cal;
                case RT_O2:
                    return O2Cal;
            }

            return EcgCal;
        }

        /// <summary>
        /// Recomputes every slot's unit from its par id; free slots and unlisted ids, including
        /// RT_AO2X2, get an empty unit.
        /// </summary>
        public void SetUOM()
        {
            for (int i = 0; i < numChannels; i++)
            {
                switch (this.Channels.parId[i])
                {
                    case RT_I_LEAD_ECG:
                    case RT_II_LEAD_ECG:
                    case RT_III_LEAD_ECG:
                    case RT_V_LEAD_ECG:
                    case RT_AVR_LEAD_ECG:
                    case RT_AVF_LEAD_ECG:
                    case RT_AVL_LEAD_ECG:
                    case RT_V2_LEAD_ECG:
                    case RT_V3_LEAD_ECG:
                    case RT_V4_LEAD_ECG:
                    case RT_V5_LEAD_ECG:
                    case RT_V6_LEAD_ECG:
                        this.Channels.Uom[i] = "mV";
                        break;
                    case RT_BP1:
                    case RT_BP2:
                    case RT_BP3:
                    case RT_BP4:
                    case RT_BP5:
                    case RT_BP6:
                    case RT_BP7:
                    case RT_BP8:
                        this.Channels.Uom[i] = "mmHg";
                        break;
                    case RT_RESP:
                    case RT_SaO2:
                    case RT_AO2M:
                    case RT_AO2X1:
                        this.Channels.Uom[i] = "Uncalib";
                        break;
                    case RT_CO2:
                        this.Channels.Uom[i] = "mmHg";
                        break;
                    case RT_O2:
                        this.Channels.Uom[i] = "%";
                        break;
                    // Impedance cardiography
                    case RT_ICG_ICG:
                        this.Channels.Uom[i] = "mmHg";
                        break;

                    // Network definitions
                    case RT_VENT:
                    case RT_VENT_PRES_1:
                        this.Channels.Uom[i] = "mmHg";
                        break;
                    case RT_VENT_FLOW:
                    case RT_VENT_FLOW_1:
                        this.Channels.Uom[i] = "mL/min";
                        break;
                    case RT_RM_PRES:
                        this.Channels.Uom[i] = "mmHg";
                        break;
                    case RT_RM_FLOW:
                        this.Channels.Uom[i] = "mL/min";
                        break;
                    case RT_RM_VOL:
                        this.Channels.Uom[i] = "mL";
                        break;
                    case RT_SvO2:
                    case RT_EEG:
                    case RT_GAS1:
                    case RT_GAS2:
                    case RT_GAS3:
                    case RT_GAS4:
                    case RT_GAS5:
                    case RT_GAS6:
                    case RT_EEG_CH1:
                    case RT_EEG_CH2:
                    case RT_EEG_CH3:
                    case RT_EEG_CH4:
                    case RT_BISM:
                        this.Channels.Uom[i] = "Uncalib";
                        break;
                    default:
                        this.Channels.Uom[i] = String.Empty;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the custom format digits placed after "0." in ToXml: "###" allows up to three
        /// optional decimals, "##" up to two, and "0" exactly one; e.g. 2.5 prints as 2.5 with ###
        /// and 120 as 120.0 with 0.
        /// </summary>
        public string GetDigits(int parid)
        {
            switch (parid)
            {
                case RT_I_LEAD_ECG:
                case RT_II_LEAD_ECG:
                case RT_III_LEAD_ECG:
                case RT_V_LEAD_ECG:
                case RT_AVR_LEAD_ECG:
                case RT_AVF_LEAD_ECG:
                case RT_AVL_LEAD_ECG:
                case RT_V2_LEAD_ECG:
                case RT_V3_LEAD_ECG:
                case RT_V4_LEAD_ECG:
                case RT_V5_LEAD_ECG:
                case RT_V6_LEAD_ECG:
                case RT_RESP:
                case RT_CO2:
                case RT_RM_PRES:
                case RT_RM_FLOW:
                case RT_RM_VOL:
                case RT_VENT:
                case RT_VENT_FLOW:
                case RT_VENT_PRES_1:
                case RT_ICG_ICG:
                case RT_VENT_FLOW_1:
                case RT_EEG_CH1:
                case RT_EEG_CH2:
                case RT_EEG_CH3:
                case RT_EEG_CH4:
                case RT_BISM:
                    return "###";

                case RT_SaO2:
                case RT_AO2M:
                case RT_AO2X1:
                case RT_AO2X2:
                    return "###";

                case RT_BP1:
                case RT_BP2:
                case RT_BP3:
                case RT_BP4:
                case RT_BP5:
                case RT_BP6:
                case RT_BP7:
                case RT_BP8:
                    return "0";
                default:
                    return "##";
            }
        }

        /// <summary>
        /// Inverse of ParDateTime: converts to UTC, treating unspecified kinds as local, and
        /// returns whole seconds since the epoch, truncated by the int cast.
        /// </summary>
        public int GetUTCTime(DateTime dt)
        {
            DateTime utcStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (int)(dt.ToUniversalTime() - utcStart).TotalSeconds;
        }

        /// <summary>
        /// Writes file, location, current segment number and message to the console, followed by a
        /// blank line.
        /// </summary>
        private void ConsoleLog(string file, string loc, string msg)
        {
            Console.WriteLine(string.Format("{0} ({1}) Segment: {2}, MSG: {3}", file, loc, SegmentNum, msg));
            Console.WriteLine();
        }
        #endregion

        #region Global Variables

        /// <summary>
        /// Display configuration read by the WaveAdd methods; it is only ever the default built by
        /// the constructor.
        /// </summary>
        private SwfDispConfigPkt dispCfg;

        private float lastBp1;
        private float lastBp2;
        private float lastBp3;
        private float lastBp4;
        private float lastBp5;
        private float lastBp6;
        private float lastBp7;
        private float lastBp8;
        private float lastSpO2;
        private float lastSpO2_1;
        private float lastSpO2_2;
        private float lastSpO2_M;
        private float lastI;
        private float lastII;
        private float lastIII;
        private float lastV;
        private float lastAVR;
        private float lastAVF;
        private float lastAVL;
        private float lastV2;
        private float lastV3;
        private float lastV4;
        private float lastV5;
        private float lastV6;

        /// <summary>
        /// Current patient name; ProcessPar updates it by reference and the database path in ToXml
        /// overwrites it.
        /// </summary>
        private string PatName;
        /// <summary>
        /// Distinct patient names seen so far: ProcessData joins them with ", ", while the database
        /// path in ToXml appends each with ";".
        /// </summary>
        public string PatientNames;
        public string PatientId;
        /// <summary>
        /// ParTime of the record at which the current patient name was first seen.
        /// </summary>
        public int PatientAdmitTime;
        public TimeSpan MsgSpan;
        /// <summary>
        /// Set by ProcessData when a display configuration packet arrives with no waveform packets
        /// counted before it.
        /// </summary>
        public bool IsInStandby;

        private bool ExcludePars;
        private bool ExcludeWaves;
        private bool ShowAlarms;
        private bool ScaleWave;
        private bool BlankHipa;
        private bool IsCarescape;
        private bool IsJSON;
        private bool IsSocket;
        private bool PollDatabase;
        private bool PatNameChanged;

        /// <summary>
        /// Imported par values from 0x55 blocks; null until one is read, and null again after ToXml
        /// writes them.
        /// </summary>
        private ArrayList ImportedPars;
        /// <summary>
        /// Patient event rows loaded by the constructor; null unless polling was on and identity
        /// was not blanked.
        /// </summary>
        private DataTable AllPatients;
        private string Filename;
        private string AgeCode;
        /// <summary>
        /// Queue of patient changes found by ProcessData, consumed head first by ToXml.
        /// </summary>
        private List<PatientObject> PatList;
        private PatientObject FirstPatientInfo;
        /// <summary>
        /// Whether the database path in ToXml has written a patient element yet; it is never reset,
        /// so it covers the object's whole life.
        /// </summary>
        private bool hasWrittenOutPatInfo;
        private long SegmentNum;

        #endregion

        /// <summary>
        /// Bytes skipped for each display configuration packet. 0x22 matches the 34-byte
        /// SwfDispConfigPkt layout, and the constructor switches it to 0x32 under its flag.
        /// </summary>
        public int swfDispConfigPktSize = 0x22;
    }
}
