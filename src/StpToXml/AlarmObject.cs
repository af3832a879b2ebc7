/*
 * Holds an alarm record and a patient record as serializable classes with public fields, used as
 * plain data with no behavior beyond constructors that set starting values.
 */
using System;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace StpToXml
{
    [Serializable]
    public class AlarmObject
    {
        public int UnitBedUID;
        public int AlarmParcode;
        public string AlarmMessage;
        public int AlarmLevel;
        public int AlarmAudioLevel;
        public int AlarmStart;
        public int AlarmDuration;
        public int CurrentTime;
        public DateTime LastUpdate;

         /// <summary>
         /// Sets every numeric field to -1 instead of 0, the message to empty and LastUpdate to
         /// DateTime.MinValue, so a new object differs from one whose fields were set to zero.
         /// </summary>
         public AlarmObject()
        {
            UnitBedUID = -1;
            AlarmParcode = -1;
            AlarmMessage = String.Empty;
            AlarmLevel = -1;
            AlarmAudioLevel = -1;
            AlarmStart = -1;
            AlarmDuration = -1;
            CurrentTime = -1;
            LastUpdate = DateTime.MinValue;
        }
    }

    [Serializable]
    public class PatientObject
    {        
        public string PatientName;
        public string PatientAdmitTime;
        public string PatientID;
        public string AgeCode;

        public PatientObject()
        {
            PatientName = String.Empty;
            PatientAdmitTime = String.Empty;
            PatientID = String.Empty;
            // Unlike the other fields, which start empty, AgeCode starts as the string "0".
            AgeCode = "0";
        }

        /// <summary>
        /// Stores the four arguments as given, without checking for null or empty values.
        /// </summary>
        public PatientObject(string name, string time, string id, string code)
        {
            PatientName = name;
            PatientAdmitTime = time;
            PatientID = id;
            AgeCode = code;
        }
    }
}
