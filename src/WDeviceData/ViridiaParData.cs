using System;

namespace WDeviceData
{
    // One Philips vital sign. ParLabel is a format string for values shown through it
    // (birth weight, GCS).
    [Serializable]
    public class ViridiaParData
    {
        public ViridiaParCodes.EmeParCode Par;
        public float ParValue;
        public int ParTime;
        public string ParLabel;
    }
}
