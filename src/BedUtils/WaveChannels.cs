using System;

namespace BedUtils
{
    // The Philips wave block of one PATIENT_DATA_OBJECT: up to maxChannels channels of
    // 125 samples each (one second), with each channel's calibration.
    public class WaveChannels
    {
        public const int SamplesPerChannel = 125;

        public int[] ParId;
        public int[] WfList;
        public float[] CalLo;
        public float[] CalHi;
        public short[] GridLo;
        public short[] GridHi;
        public float[,] Data;
        public DateTime VitalsTime;

        public WaveChannels(int maxChannels)
        {
            ParId = new int[maxChannels];
            WfList = new int[maxChannels];
            CalLo = new float[maxChannels];
            CalHi = new float[maxChannels];
            GridLo = new short[maxChannels];
            GridHi = new short[maxChannels];
            Data = new float[maxChannels, SamplesPerChannel];
        }
    }
}
