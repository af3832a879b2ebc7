/*
 * Builds the raw bytes of synthetic recordings. Each Viridia, PIIC iX or Unity helper writes one
 * object into a BinaryWriter, Bytes turns a batch of such writes into one segment's array, and
 * Write compresses each segment into its own zlib block in one file. BinaryWriter writes numbers
 * little-endian, so every int and short lands low byte first, except wave samples in Frame, which
 * are swapped to network order. Serialize supplies the BinaryFormatter blobs that the import, iX
 * and Unity block helpers embed after a length.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using WDeviceData;

namespace StpToolkit.Tests
{
    // Writes .Stp files for the tests: each segment one zlib block, laid out as the readers expect.
    static class StpFiles
    {
        public static string TempDir()
        {
            // A fresh directory per call, named from a GUID, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "stp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string path, params byte[][] segments)
        {
            using (FileStream fs = File.Create(path))
            {
                foreach (byte[] seg in segments)
                {
                    // A new ZLibStream per segment, with leaveOpen true, so disposing it finishes
                    // that block without closing the file. The blocks sit back to back.
                    using (ZLibStream z = new ZLibStream(fs, CompressionLevel.Optimal, true))
                        z.Write(seg, 0, seg.Length);
                }
            }
            return path;
        }

        public static byte[] Serialize(object o)
        {
            MemoryStream ms = new MemoryStream();
#pragma warning disable SYSLIB0011
            new BinaryFormatter().Serialize(ms, o);
#pragma warning restore SYSLIB0011
            return ms.ToArray();
        }

        public static byte[] Bytes(Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            write(w);
            // Flushing before ToArray keeps anything still buffered in the writer from being lost.
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Encodes into exactly size bytes, truncating or zero-padding. For example, "BED01" in
        /// UTF-16 takes 10 bytes, so Fixed("BED01", 14, Encoding.Unicode) adds four zero bytes.
        /// </summary>
        public static byte[] Fixed(string s, int size, Encoding enc)
        {
            byte[] b = new byte[size];
            byte[] t = enc.GetBytes(s);
            Array.Copy(t, b, Math.Min(t.Length, size));
            return b;
        }

        public static ViridiaParData Vpd(ViridiaParCodes.EmeParCode par, float value, int time, string label = null)
        {
            return new ViridiaParData { Par = par, ParValue = value, ParTime = time, ParLabel = label };
        }

        // ---- Philips Viridia ----

        public static void Demo(BinaryWriter w, string bed, string first, string last, string id)
        {
            // Layout: type int, a 14-byte UTF-16 bed, then fixed Latin-1 fields for first name,
            // last name and ID with zero gaps between them, ending with three zero ints. Each
            // field sits at a fixed offset from the type, so the widths and gaps must stay as
            // written.
            w.Write((int)ViridiaObjectTypes.PATIENT_DEMO_OBJECT);
            w.Write(Fixed(bed, 14, Encoding.Unicode));
            w.Write(new byte[18]);
            w.Write(Fixed(first, 36, Encoding.Latin1));
            w.Write(new byte[28]);
            w.Write(Fixed(last, 36, Encoding.Latin1));
            w.Write(new byte[28]);
            w.Write(Fixed(id, 32, Encoding.Latin1));
            // 42 + 4 + 32 + 7 = 85 zero bytes after the ID.
            w.Write(new byte[42 + 4 + 32 + 7]);
            w.Write(0);
            w.Write(0);
            w.Write(0);
        }

        /// <summary>
        /// One wave's input to Data: its parameter, at least 125 samples, and the grid and
        /// calibration ranges.
        /// </summary>
        public class Wave
        {
            public ViridiaParCodes.ParTypes Par;
            public int[] Samples;
            public short GridLo, GridHi;
            public float CalLo, CalHi;
        }

        public class VRec
        {
            public ViridiaParCodes.ParTypes Label;
            public int Time;
            public int[] Values;
        }

        public class Alarm
        {
            public int Uid, Id, Status, Time;
            public string Message;
        }

        // IEEE 11073 FLOAT-Type
        public static int Float11073(int mantissa, int exponent)
        {
            // Exponent in the top byte, mantissa in the low 24 bits. For Float11073(372, -1), -1
            // << 24 is 0xFF000000 and 372 is 0x174, giving 0xFF000174, read as 37.2.
            return (exponent << 24) | (mantissa & 0xFFFFFF);
        }

        public static void Data(BinaryWriter w, int time, Wave[] waves, VRec[] vitals, Alarm[] alarms)
        {
            // Data object: type, 14 zero bytes, segment time, 21 zero bytes, then counted lists of
            // waves, vitals and alarms in that order.
            w.Write((int)ViridiaObjectTypes.PATIENT_DATA_OBJECT);
            w.Write(new byte[14]);
            w.Write(time);
            w.Write(new byte[14 + 7]);
            w.Write(waves.Length);
            foreach (Wave wv in waves)
            {
                // The parameter id is split into three bytes from high to low, each followed by 7
                // zero bytes. The byte casts drop any bits above the third byte.
                int id = (int)wv.Par;
                w.Write(new byte[14]);
                w.Write((byte)(id >> 16));
                w.Write(new byte[7]);
                w.Write((byte)(id >> 8));
                w.Write(new byte[7]);
                w.Write((byte)id);
                w.Write(new byte[7]);
                // Always writes 125 samples. A shorter Samples array throws
                // IndexOutOfRangeException, and extra samples are ignored.
                for (int j = 0; j < 125; j++)
                    w.Write(wv.Samples[j]);
                w.Write(new byte[8]);
                w.Write(wv.GridLo);
                w.Write(wv.GridHi);
                w.Write(new byte[2]);
                w.Write(wv.CalLo);
                w.Write(wv.CalHi);
                w.Write(new byte[4]);
            }
            w.Write(vitals.Length);
            foreach (VRec v in vitals)
            {
                w.Write((int)v.Label);
                w.Write(v.Time);
                // The count is the array's real length, but exactly three slots follow,
                // zero-filled. NBP fills all three and HR one.
                w.Write(v.Values.Length);
                for (int k = 0; k < 3; k++)
                    w.Write(k < v.Values.Length ? v.Values[k] : 0);
                w.Write(new byte[36]);
            }
            w.Write(alarms.Length);
            foreach (Alarm a in alarms)
            {
                // Uid, Id and Status are written as 16-bit values, so anything above 65535 is cut.
                w.Write((ushort)a.Uid);
                w.Write((ushort)a.Id);
                w.Write((short)0);
                w.Write((ushort)a.Status);
                // 38 bytes of UTF-16 hold 19 characters. "**FC ÉLEVÉE" takes 22 bytes and is
                // zero-padded.
                w.Write(Fixed(a.Message, 38, Encoding.Unicode));
                w.Write((ushort)0);
                w.Write(a.Time);
            }
        }

        public static void Import(BinaryWriter w, params ViridiaParData[] pars)
        {
            // The ViridiaParData list is serialized, then written as type, a byte 1, length and
            // blob.
            byte[] blob = Serialize(new ArrayList(pars));
            w.Write((int)ViridiaObjectTypes.IMPORT_DATA_OBJECT);
            w.Write((byte)1);
            w.Write(blob.Length);
            w.Write(blob);
        }

        // ---- Philips PIIC iX ----

        public static void Ix(BinaryWriter w, ViridiaObjectTypes type, byte[] blob)
        {
            w.Write((int)type);
            w.Write(blob.Length);
            w.Write(blob);
        }

        /// <summary>
        /// Video object: type, five zero bytes, time, a 16-bit 1, then the frame after its length.
        /// </summary>
        public static void IxVideo(BinaryWriter w, int time, byte[] frame)
        {
            w.Write((int)ViridiaObjectTypes.iC_VIDEO);
            w.Write(new byte[5]);
            w.Write(time);
            w.Write((ushort)1);
            w.Write(frame.Length);
            w.Write(frame);
        }

        // ---- GE Unity / Carescape ----

        public class URec
        {
            public UnityParCodes.EmeParCode Code;
            public int Channel;
            public float Value;
            /// <summary>
            /// The Unity test expects a high limit of -32768 and a low limit of -1 to come out
            /// empty.
            /// </summary>
            public short Lo = -1, Hi = -32768;
            public int Status;
            public int Time;
        }

        public static void ParPacket(BinaryWriter w, int time, int ttx, string name, params URec[] recs)
        {
            w.Write((byte)0x7E);
            w.Write((byte)0x01);
            // The length counts the whole packet. The header is 46 bytes: marker, type, length,
            // time, ttx, a 32-byte name and two shorts. Each record adds 20, so the ten records of
            // Pars give 246.
            w.Write((ushort)(46 + 20 * recs.Length));
            w.Write(time);
            w.Write((ushort)ttx);
            w.Write(Fixed(name, 32, Encoding.ASCII));
            w.Write((ushort)0);
            w.Write((ushort)recs.Length);
            foreach (URec r in recs)
            {
                w.Write((ushort)r.Code);
                w.Write((ushort)r.Channel);
                w.Write(r.Value);
                // Low limit in the upper 16 bits, high limit in the lower. Lo 50 and Hi 120 give
                // 0x00320078; Hi -32768 becomes 0x8000.
                w.Write((r.Lo << 16) | (ushort)r.Hi);
                w.Write((ushort)r.Status);
                w.Write((ushort)0);
                w.Write(r.Time);
            }
        }

        public static void UnityBlock(BinaryWriter w, byte tag, object o)
        {
            // Writes the tag byte, then the blob length, then the serialized object.
            byte[] blob = Serialize(o);
            w.Write(tag);
            w.Write(blob.Length);
            w.Write(blob);
        }

        // One wave channel of a frame: par id, rate code (9 = 60/s ... 13 = 960/s), samples.
        public class Chan
        {
            public byte ParId, Rate;
            public Func<int, short> Sample;
            public int PerFrame
            {
                // Samples per frame double with each rate step: rate 9 gives 1, 11 gives 4 and 13
                // gives 16. At 60 frames a second that is 60, 240 and 960 samples a second.
                get { return 1 << (Rate - 9); }
            }
        }

        // A frame of format 0x04: its channels, then a 0 byte; frame n holds samples n*k .. n*k+k-1.
        public static void Frame(BinaryWriter w, byte seq, int n, Chan[] chans, int dispConfigSize = 0)
        {
            w.Write((byte)0x04);
            w.Write(seq);
            w.Write((short)0);
            // A display-config block of exactly dispConfigSize bytes: 250, 13, then zeros. Zero
            // leaves the block out.
            if (dispConfigSize > 0)
            {
                w.Write((byte)250);
                w.Write((byte)13);
                w.Write(new byte[dispConfigSize - 2]);
            }
            foreach (Chan c in chans)
            {
                w.Write(c.ParId);
                w.Write(c.Rate);
                for (int k = 0; k < c.PerFrame; k++)
                    w.Write(IPAddress.HostToNetworkOrder(c.Sample(n * c.PerFrame + k)));
            }
            w.Write((byte)0);
        }
    }
}
