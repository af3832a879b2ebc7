using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using WDeviceData;
using Code = WDeviceData.UnityParCodes.EmeParCode;

namespace BedUtils
{
    // Reads the GE Unity parameter packet that BedMaster stores every two seconds between the
    // wave frames of a segment. Layout, little-endian:
    //
    //   0  Byte    0x7E       sync
    //   1  Byte    0x01       packet type
    //   2  UInt16  length     whole packet: 46 + 20 x count
    //   4  Int32   time       Unix time of the packet
    //   8  UInt16  TTX        transmitter number
    //   10 32 bytes           patient name, ASCII, NUL padded
    //   42 UInt16             not used
    //   44 UInt16  count      parameter records that follow
    //   46 count records of 20 bytes:
    //      0  UInt16  code     UnityParCodes.EmeParCode
    //      2  UInt16  channel  BP channel 1-8 of a pressure, gas channel 1-6 of a gas, else 0
    //      4  Single  value    8388607 when the monitor has no value
    //      8  Int32   limits   low alarm limit in the high 16 bits, high limit in the low 16
    //      12 UInt16  status   SpO2 signal strength in bits 5-6
    //      14 UInt16           not used
    //      16 Int32   time     own Unix time of an ST value, else 0
    //
    // Wave frames start with 0x04, 0x00 or 0xa5, and the imported (0x55), alarm (86) and
    // pid (0x57) blocks after a packet with their own bytes, so none of them is taken for a
    // packet. A Carescape monitor sends the same packet.
    public class UnityVitalSigns
    {
        public const byte Sync = 0x7E;
        public const byte PacketType = 0x01;
        public const int HeaderSize = 46;
        public const int RecordSize = 20;

        private const int RT_BP1 = 27;
        private const int RT_GAS1 = 61;
        private const int RT_GAS6 = 67;

        private static readonly Dictionary<Code, string> BpSites = new Dictionary<Code, string>
        {
            { Code.ART_S, "ART" }, { Code.ART_D, "ART" }, { Code.ART_M, "ART" },
            { Code.FEM_S, "FEM" }, { Code.FEM_D, "FEM" }, { Code.FEM_M, "FEM" },
            { Code.PA_S, "PA" }, { Code.PA_D, "PA" }, { Code.PA_M, "PA" },
            { Code.UAC_S, "UAC" }, { Code.UAC_D, "UAC" }, { Code.UAC_M, "UAC" },
            { Code.SP_S, "SP" }, { Code.SP_D, "SP" }, { Code.SP_M, "SP" },
            { Code.CVP_M, "CVP" }, { Code.LA_M, "LA" }, { Code.RA_M, "RA" },
            { Code.ICP_M, "ICP" }, { Code.UVC_M, "UVC" }
        };

        private static readonly Dictionary<Code, string> GasSites = new Dictionary<Code, string>
        {
            { Code.CO2_EXP, "CO2" }, { Code.CO2_INSP, "CO2" },
            { Code.O2_EXP, "O2" }, { Code.O2_INSP, "O2" },
            { Code.N2O_EXP, "N2O" }, { Code.N2O_INSP, "N2O" },
            { Code.AA_EXP, "AA" }, { Code.AA_INSP, "AA" }
        };

        public int TTX;

        // Neither the bed nor the Carescape flag changes how a packet reads.
        public UnityVitalSigns(string bed, bool isCarescape)
        {
        }

        // The packet at the reader's position, or null (reader left anywhere) where none starts.
        public ArrayList ProcessPar(BinReader br, ref string patName)
        {
            long start = br.Position;
            if (start + HeaderSize > br.Length)
                return null;
            byte[] head = br.ReadBytes(HeaderSize);
            int length = BitConverter.ToUInt16(head, 2);
            int count = BitConverter.ToUInt16(head, 44);
            if (head[0] != Sync || head[1] != PacketType || length != HeaderSize + count * RecordSize ||
                start + length > br.Length)
                return null;

            int time = BitConverter.ToInt32(head, 4);
            ArrayList list = new ArrayList();
            UnityParData first = new UnityParData();
            first.Par = Code.PAR_NONE;
            first.ParTime = time;
            list.Add(first);

            for (int i = 0; i < count; i++)
            {
                byte[] rec = br.ReadBytes(RecordSize);
                UnityParData pd = new UnityParData();
                pd.Par = (Code)BitConverter.ToUInt16(rec, 0);
                pd.BpChannel = BitConverter.ToUInt16(rec, 2);
                pd.ParValue = BitConverter.ToSingle(rec, 4);
                pd.LoHiLimit = BitConverter.ToInt32(rec, 8);
                pd.ParStatus = BitConverter.ToUInt16(rec, 12);
                int own = BitConverter.ToInt32(rec, 16);
                pd.ParTime = own != 0 ? own : time;
                list.Add(pd);
            }

            TTX = BitConverter.ToUInt16(head, 8);
            string name = Encoding.ASCII.GetString(head, 10, 32);
            int end = name.IndexOf('\0');
            patName = end < 0 ? name : name.Substring(0, end);
            return list;
        }

        // "ART", "PA", ... for wave channel RT_BP1-RT_BP8 from the BP values of a packet.
        public string GetBpSiteLabel(ArrayList parArray, int parId)
        {
            return FindSite(parArray, BpSites, parId - RT_BP1 + 1) ?? "BP" + (parId - RT_BP1 + 1);
        }

        // "CO2", "O2", ... for wave channel RT_GAS1-RT_GAS6 from the gas values of a packet.
        public string GetGasSiteLabel(ArrayList parArray, int parId)
        {
            int channel = parId == RT_GAS6 ? 6 : parId - RT_GAS1 + 1;
            return FindSite(parArray, GasSites, channel) ?? "GAS" + channel;
        }

        private static string FindSite(ArrayList parArray, Dictionary<Code, string> sites, int channel)
        {
            if (parArray == null)
                return null;
            string site;
            foreach (object o in parArray)
            {
                UnityParData pd = (UnityParData)o;
                if (pd.BpChannel == channel && sites.TryGetValue(pd.Par, out site))
                    return site;
            }
            return null;
        }
    }
}
