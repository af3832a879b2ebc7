using System;

namespace StpToXml
{
    // Patient ID and age code that BedMaster stores after a Unity parameter packet (block 0x57).
    [Serializable]
    public class UnityPidObject
    {
        public string pid;
        public int agecode;

        public UnityPidObject()
        {
            pid = String.Empty;
            agecode = 0;
        }
    }
}
