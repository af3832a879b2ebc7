namespace WDeviceData
{
    // The Int32 that starts each object of a decompressed Philips segment.
    public enum ViridiaObjectTypes
    {
        // Viridia (ViridiaWaveform)
        EOP_OBJECT = 0,
        PATIENT_DEMO_OBJECT = 1,
        COLOR_CFG_OBJECT = 2,
        PATIENT_DATA_OBJECT = 3,
        IMPORT_DATA_OBJECT = 4,
        PATIENT_DEMO_OBJECT2 = 5,
        PATIENT_DATA_OBJECT2 = 6,

        // PIIC iX (PIICIXWaveform)
        iC_SEGMENT = 0x51,
        iC_VITTIM = 0x52,
        iC_VIDEO = 0x53,
        iC_WAVETIME = 0x54,
        iC_ALARMINFO = 0x55
    }
}
