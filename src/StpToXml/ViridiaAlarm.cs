/*
 * Holds one alarm's IDs, severity, message and monitor start time, plus six BMEX time fields
 * stored as strings.
 */
using System;

namespace StpToXml
{
    public class ViridiaAlarm
    {
        public int AlarmUID;
        public int AlarmID;
        public short SeverityState;
        public string AlarmMessage;
        public DateTime MonitorStartTime;
        public string BMEXStartTime;
        public string BMEXSilenceTime;
        public string BMEXEndTime;
        public string BMEXStartTimeUTC;
        public string BMEXSilenceTimeUTC;
        public string BMEXEndTimeUTC;

        /// <summary>
        /// All six BMEX time strings start as "-1" rather than null, so each holds text until a
        /// caller sets it.
        /// </summary>
        public ViridiaAlarm(int id, int uid, short severity, string message, DateTime starttime)
        {
            AlarmID = id;
            AlarmUID = uid;
            SeverityState = severity;
            AlarmMessage = message;
            MonitorStartTime = starttime;

            BMEXStartTime = "-1";
            BMEXSilenceTime = "-1"; ;
            BMEXEndTime = "-1";
            BMEXStartTimeUTC = "-1";
            BMEXSilenceTimeUTC = "-1";
            BMEXEndTimeUTC = "-1";
        }

        /// <summary>
        /// Leaves every field at its type default: strings null, numbers zero, MonitorStartTime
        /// DateTime.MinValue.
        /// </summary>
        public ViridiaAlarm()
        {
        }
    }
}
