using System;

namespace WDeviceData
{
    // One GE Unity vital sign. LoHiLimit holds the low alarm limit in its high 16 bits
    // and the high limit in its low 16 bits; ParStatus bits 5-6 are the SpO2 signal strength.
    [Serializable]
    public class UnityParData
    {
        public UnityParCodes.EmeParCode Par;
        public float ParValue;
        public int ParTime;
        public int BpChannel;
        public int LoHiLimit;
        public int ParStatus;
    }
}
