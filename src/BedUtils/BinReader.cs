/*
 * Serves typed reads from a byte array it holds by reference, not a copy, starting at a settable
 * Position. Every read goes through Take, which checks the range, copies the bytes into a new
 * array and then advances Position.
 */
using System;
using System.IO;

namespace BedUtils
{
    // Reads a decompressed segment little-endian, as BinaryReader does; UnityWaveform
    // swaps the big-endian wave samples itself.
    public class BinReader
    {
        private readonly byte[] buffer;

        public BinReader(byte[] buf)
        {
            buffer = buf;
        }

        public long Position { get; set; }

        public long Length
        {
            get { return buffer.Length; }
        }

        public byte ReadByte()
        {
            return Take(1)[0];
        }

        public short ReadInt16()
        {
            return BitConverter.ToInt16(Take(2), 0);
        }

        public ushort ReadUInt16()
        {
            return BitConverter.ToUInt16(Take(2), 0);
        }

        public int ReadInt32()
        {
            return BitConverter.ToInt32(Take(4), 0);
        }

        public byte[] ReadBytes(int count)
        {
            return Take(count);
        }

        private byte[] Take(int count)
        {
            // The check comes before anything moves, so a read that would cross the end, or start
            // from a negative Position, throws and leaves Position unchanged. With Length 10 and
            // Position 8, ReadInt32 fails but ReadInt16 succeeds.
            if (Position < 0 || Position + count > buffer.Length)
                throw new EndOfStreamException("Unable to read beyond the end of the segment.");
            byte[] b = new byte[count];
            Array.Copy(buffer, Position, b, 0, count);
            Position += count;
            return b;
        }
    }
}
