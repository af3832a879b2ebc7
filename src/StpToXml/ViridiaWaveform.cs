using System;
using System.Text;
using System.IO;

using System.Collections;
using System.Collections.Generic;

using System.Configuration;
using System.Xml;
using System.Linq;
using System.Reflection;
using System.Collections.Specialized;
using ICSharpCode.SharpZipLib.BZip2;
using System.Diagnostics;
using System.Data.SqlClient;

using System.Xml.Serialization;
using System.Threading;

using System.Data;

using BedUtils;
using WDeviceData;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace StpToXml
{
    /// <summary>
    /// Each instance writes one segment at a time. InitWaveChannels must run before Add or ToXml
    /// because both of them use VsWriter, and InitWaveChannels is what creates it.
    /// </summary>
    public class ViridiaWaveform
    {
        /// <summary>
        /// Pc decodes the byte fields into strings and turns 4-byte Unix timestamps into DateTime
        /// values for the demographic, wave and alarm readers.
        /// </summary>
        private PhilipsConverter Pc;
        /// <summary>
        /// Vvs is rebuilt for every patient data object with the current Bed value, and only
        /// ProcessVitals uses it, to parse the parameter block.
        /// </summary>
        private ViridiaVitalSigns Vvs;
        /// <summary>
        /// VParCodes supplies the site labels, units of measure, parameter names, rhythm labels and
        /// value formatting that are written into every output element.
        /// </summary>
        private ViridiaParCodes VParCodes;

        /// <summary>
        /// Wc holds the decoded channels of the current data object only. ProcessPatientData
        /// replaces it for each data object, so after a buffer it reflects the last data object
        /// read.
        /// </summary>
        public WaveChannels Wc;
        /// <summary>
        /// A fixed ordering of waveform parameter codes: II_PAR comes first, then the other lead
        /// codes, then the pressure codes, with AWF, AWP, SPO2, RESP and CO2 last.
        /// </summary>
        private ViridiaParCodes.ParTypes[] SortedParTypes =
        {
            ViridiaParCodes.ParTypes.II_PAR,
            ViridiaParCodes.ParTypes.I_PAR,
            ViridiaParCodes.ParTypes.III_PAR,
            ViridiaParCodes.ParTypes.V_PAR,
            ViridiaParCodes.ParTypes.V1_PAR,
            ViridiaParCodes.ParTypes.V2_PAR,
            ViridiaParCodes.ParTypes.V3_PAR,
            ViridiaParCodes.ParTypes.V4_PAR,
            ViridiaParCodes.ParTypes.V5_PAR,
            ViridiaParCodes.ParTypes.V6_PAR,
            ViridiaParCodes.ParTypes.MCL_PAR,
            ViridiaParCodes.ParTypes.AVR_PAR,
            ViridiaParCodes.ParTypes.AVL_PAR,
            ViridiaParCodes.ParTypes.AVF_PAR,
            ViridiaParCodes.ParTypes.ABP_PAR,
            ViridiaParCodes.ParTypes.AO_PAR,
            ViridiaParCodes.ParTypes.ART_PAR,
            ViridiaParCodes.ParTypes.PAP_PAR,
            ViridiaParCodes.ParTypes.P1_PAR,
            ViridiaParCodes.ParTypes.UAP_PAR,
            ViridiaParCodes.ParTypes.CVP_PAR,
            ViridiaParCodes.ParTypes.ICP_PAR,
            ViridiaParCodes.ParTypes.LAP_PAR,
            ViridiaParCodes.ParTypes.RAP_PAR,
            ViridiaParCodes.ParTypes.UVP_PAR,
            ViridiaParCodes.ParTypes.AWF_PAR,
            ViridiaParCodes.ParTypes.AWP_PAR,
            ViridiaParCodes.ParTypes.SPO2_PAR,
            ViridiaParCodes.ParTypes.RESP_PAR,
            ViridiaParCodes.ParTypes.CO2_PAR
        };

        /// <summary>
        /// These options are set once in the constructor. ExcludePars drops live and imported
        /// VitalSigns, ExcludeWaves drops Waveforms, and ScaleWave applies per-type decimal formats
        /// to 16-bit samples. BlankHipa suppresses patient names, the database lookup and the Unit
        /// and Bed header elements. ShowAlarms controls Alarms output and Show32WaveData selects
        /// 32-bit sample reads. IsSocket changes EndByte, and PollDatabase takes names from the
        /// event table instead of from demographic objects.
        /// </summary>
        private bool ExcludePars, ExcludeWaves, ScaleWave, BlankHipa, ShowAlarms, Show32WaveData, IsJSON, IsSocket,PollDatabase;
        /// <summary>
        /// Bed is decoded from the first 14 bytes of a demographic object and passed to
        /// ViridiaVitalSigns. It stays null until a demographic object has been read.
        /// </summary>
        public string Bed;

        /// <summary>
        /// Filename appears in every log line. When the database is polled, the constructor also
        /// parses it to find the wave cycle start.
        /// </summary>
        private string Filename;
        /// <summary>
        /// VsWriter writes into Ms. InitWaveChannels creates it, every Process method appends to
        /// it, and ToXml ends and closes it.
        /// </summary>
        private XmlTextWriter VsWriter;
        /// <summary>
        /// PatientName is built as last name, a comma and a space, then the first name, so a last
        /// name B and a first name A give "B, A". Two empty names give ", ".
        /// </summary>
        public string PatientName, PatientId;
        /// <summary>
        /// IsAdmitted is true whenever the decoded last name is not empty, whatever the first name
        /// or ID hold.
        /// </summary>
        public bool IsAdmitted;
        /// <summary>
        /// ParArray is the parameter list for the current data object. Entry 0 is not written out;
        /// the loop starts at index 1.
        /// </summary>
        private ArrayList ParArray;
        /// <summary>
        /// ImportParArray is replaced by each import object's deserialized list and holds
        /// ViridiaParData items.
        /// </summary>
        private ArrayList ImportParArray;
        private float[] LastSample;
        /// <summary>
        /// AllPatients holds the event rows loaded by the constructor. ProcessPatientData prunes
        /// them as data times advance, so each matched row is written at most once.
        /// </summary>
        private DataTable AllPatients;
        /// <summary>
        /// The demographic reader sets HasPatientName, and the non-database branch clears it after
        /// writing one PatientName element. Each demographic object therefore yields at most one
        /// such element.
        /// </summary>
        private bool HasPatientName;
        /// <summary>
        /// ViridiaAlarmList holds alarms that have started or been silenced, keyed by UID and ID.
        /// Entries survive across data objects and buffers until an end status removes them.
        /// </summary>
        private List<ViridiaAlarm> ViridiaAlarmList;
        /// <summary>
        /// AlarmDescrip is a public table of alarm message texts, indexed by position.
        /// </summary>
        public string[] AlarmDescrip = new string[] { 
        "ASYSTOLE","VFIB/VTAC","BRADY","APNEA","V TACH","VT > 2","V BRADY",
        "R ON T","TRIGEMINY","COUPLET","BIGEMINY","PAUSE","TACHY","PVC","ARTIFACT",
        "HR HI","HR LO","PVC HI",
        "IRREGULAR","ARRHY SUSPEND","LEADS FAIL",
        "NO TELEM","NBP D HI","NBP M HI","NBP S HI","NBP D LO","NBP M LO","NBP S LO",
        "NBP FAIL","NBP MAX TIME","NBP OVER PRES","NBP >5 MINS","RR LEADS FAIL",
        "RSP HI","RSP LO","SENSOR","SPO2 HI","SPO2 LO",
        "SPO2M HI","SPO2M LO","SPO2 R LO","SPO2 R HI","SPO2 PROBE","SPO2 SENSOR",
        "PULSE SEARCH","TMP CAL CHECK","NO VENT","ACC VENT",
        "DISCON VENTIL","VNT ALARM","CHECK VENT","LOW MIN VOL","INSP ISO HI",
        "INSP ISO LO","HI RESP RATE","HIGH PRESSURE","RATE HI","CAL CO2",
        "CO2 RSP HI","CO2 RSP LO","CHECK ADAPTER","CAL SENSOR","NO BREATH","EXP CO2 HI",
        "EXP CO2 LO","INSP O2 HI","INSP O2 LO","INSP CO2 HI","INSP CO2 LO","TC CO2 HI",
        "TC CO2 LO","TC O2 HI","TC O2 LO","ST-AVF HI","ST-AVF LO","ST-AVL HI",
        "ST-AVL LO","ST-AVR HI","ST-AVR LO","ST-I HI","ST-I LO","ST-I","ST-II HI",
        "ST-II LO","ST-II","ST-III HI","ST-III LO","ST-III","ST-V1 HI","ST-V1 LO",
        "ST-V1","ST-V2 HI","ST-V2 LO","ST-V2","ST-V3 HI","ST-V3 LO","ST-V3","ST-V4 HI",
        "ST-V4 LO","ST-V4","ST-V5 HI","ST-V5 LO","ST-V5","ST-V6 HI","ST-V6 LO","ST-V6",
        "UA1 D HI","UA2 D HI","UA3 D HI","UA4 D HI","UA5 D HI","UA6 D HI","UA7 D HI","UA8 D HI",
        "UA1 D LO","UA2 D LO","UA3 D LO","UA4 D LO","UA5 D LO","UA6 D LO","UA7 D LO","UA8 D LO","UA1 M HI",
        "UA2 M HI","UA3 M HI","UA4 M HI","UA5 M HI","UA6 M HI","UA7 M HI","UA8 M HI","UA1 M LO",
        "UA2 M LO","UA3 M LO","UA4 M LO","UA5 M LO","UA6 M LO","UA7 M LO","UA8 M LO","UA1 S HI",
        "UA2 S HI","UA3 S HI","UA4 S HI","UA5 S HI","UA6 S HI","UA7 S HI","UA8 S HI","UA1 S LO",
        "UA2 S LO","UA3 S LO","UA4 S LO","UA5 S LO","UA6 S LO","UA7 S LO","UA8 S LO","UA1 DISCONN",
        "UA2 DISCONN","UA3 DISCONN","UA4 DISCONN","UA5 DISCONN","UA6 DISCONN","UA7 DISCONN","UA8 DISCONN",
        "CVP1 M HI","CVP2 M HI","CVP3 M HI","CVP4 M HI","CVP5 M HI","CVP6 M HI","CVP7 M HI","CVP8 M HI",
        "CVP1 M LO","CVP2 M LO","CVP3 M LO","CVP4 M LO","CVP5 M LO","CVP6 M LO","CVP7 M LO","CVP8 M LO",
        "CVP1 DISCONN","CVP2 DISCONN","CVP3 DISCONN","CVP4 DISCONN","CVP5 DISCONN","CVP6 DISCONN","CVP7 DISCONN","CVP8 DISCONN",
        "UVC1 M HI","UVC2 M HI","UVC3 M HI","UVC4 M HI","UVC5 M HI","UVC6 M HI","UVC7 M HI","UVC8 M HI",
        "UVC1 M LO","UVC2 M LO","UVC3 M LO","UVC4 M LO","UVC5 M LO","UVC6 M LO","UVC7 M LO","UVC8 M LO",
        "UVC1 DISCONN","UVC2 DISCONN","UVC3 DISCONN","UVC4 DISCONN","UVC5 DISCONN","UVC6 DISCONN","UVC7 DISCONN","UVC8 DISCONN",
        "ICP1 M HI","ICP2 M HI","ICP3 M HI","ICP4 M HI","ICP5 M HI","ICP6 M HI","ICP7 M HI","ICP8 M HI",
        "ICP1 M LO","ICP2 M LO","ICP3 M LO","ICP4 M LO","ICP5 M LO","ICP6 M LO","ICP7 M LO","ICP8 M LO",
        "ICP1 DISCONN","ICP2 DISCONN","ICP3 DISCONN","ICP4 DISCONN","ICP5 DISCONN","ICP6 DISCONN","ICP7 DISCONN","ICP8 DISCONN",
        "LA1 M HI","LA2 M HI","LA3 M HI","LA4 M HI","LA5 M HI","LA6 M HI","LA7 M HI","LA8 M HI",
        "LA1 M LO","LA2 M LO","LA3 M LO","LA4 M LO","LA5 M LO","LA6 M LO","LA7 M LO","LA8 M LO",
        "LA1 DISCONN","LA2 DISCONN","LA3 DISCONN","LA4 DISCONN","LA5 DISCONN","LA6 DISCONN","LA7 DISCONN","LA8 DISCONN",
        "RA1 M HI","RA2 M HI","RA3 M HI","RA4 M HI","RA5 M HI","RA6 M HI","RA7 M HI","RA8 M HI",
        "RA1 M LO","RA2 M LO","RA3 M LO","RA4 M LO","RA5 M LO","RA6 M LO","RA7 M LO","RA8 M LO",
        "RA1 DISCONN","RA2 DISCONN","RA3 DISCONN","RA4 DISCONN","RA5 DISCONN","RA6 DISCONN","RA7 DISCONN","RA8 DISCONN",
        "ART1 D HI","ART2 D HI","ART3 D HI","ART4 D HI","ART5 D HI","ART6 D HI","ART7 D HI","ART8 D HI",
        "ART1 D LO","ART2 D LO","ART3 D LO","ART4 D LO","ART5 D LO","ART6 D LO","ART7 D LO","ART8 D LO",
        "ART1 M HI","ART2 M HI","ART3 M HI","ART4 M HI","ART5 M HI","ART6 M HI","ART7 M HI","ART8 M HI",
        "ART1 M LO","ART2 M LO","ART3 M LO","ART4 M LO","ART5 M LO","ART6 M LO","ART7 M LO","ART8 M LO",
        "ART1 S HI","ART2 S HI","ART3 S HI","ART4 S HI","ART5 S HI","ART6 S HI","ART7 S HI","ART8 S HI",
        "ART1 S LO","ART2 S LO","ART3 S LO","ART4 S LO","ART5 S LO","ART6 S LO","ART7 S LO","ART8 S LO","ART1 DISCONN","ART2 DISCONN","ART3 DISCONN",
        "ART4 DISCONN","ART5 DISCONN","ART6 DISCONN","ART7 DISCONN","ART8 DISCONN","FEM1 D HI","FEM2 D HI","FEM3 D HI","FEM4 D HI","FEM5 D HI",
        "FEM6 D HI","FEM7 D HI","FEM8 D HI","FEM1 D LO","FEM2 D LO","FEM3 D LO","FEM4 D LO","FEM5 D LO","FEM6 D LO",
        "FEM7 D LO","FEM8 D LO","FEM1 M HI","FEM2 M HI","FEM3 M HI","FEM4 M HI","FEM5 M HI","FEM6 M HI","FEM7 M HI",
        "FEM8 M HI","FEM1 M LO","FEM2 M LO","FEM3 M LO","FEM4 M LO","FEM5 M LO","FEM6 M LO","FEM7 M LO","FEM8 M LO",
        "FEM1 S HI","FEM2 S HI","FEM3 S HI","FEM4 S HI","FEM5 S HI","FEM6 S HI","FEM7 S HI","FEM8 S HI","FEM1 S LO",
        "FEM2 S LO","FEM3 S LO","FEM4 S LO","FEM5 S LO","FEM6 S LO","FEM7 S LO","FEM8 S LO","FEM1 DISCONN","FEM2 DISCONN",
        "FEM3 DISCONN","FEM4 DISCONN","FEM5 DISCONN","FEM6 DISCONN","FEM7 DISCONN","FEM8 DISCONN","PA1 D HI","PA2 D HI","PA3 D HI",
        "PA4 D HI","PA5 D HI","PA6 D HI","PA7 D HI","PA8 D HI","PA1 D LO","PA2 D LO","PA3 D LO","PA4 D LO",
        "PA5 D LO","PA6 D LO","PA7 D LO","PA8 D LO","PA1 M HI","PA2 M HI","PA3 M HI","PA4 M HI","PA5 M HI",
        "PA6 M HI","PA7 M HI","PA8 M HI","PA1 M LO","PA2 M LO","PA3 M LO","PA4 M LO","PA5 M LO","PA6 M LO",
        "PA7 M LO","PA8 M LO","PA1 S HI","PA2 S HI","PA3 S HI","PA4 S HI","PA5 S HI","PA6 S HI","PA7 S HI",
        "PA8 S HI","PA1 S LO","PA2 S LO","PA3 S LO","PA4 S LO","PA5 S LO","PA6 S LO","PA7 S LO","PA8 S LO",
        "PA1 DISCONN","PA2 DISCONN","PA3 DISCONN","PA4 DISCONN","PA5 DISCONN","PA6 DISCONN","PA7 DISCONN","PA8 DISCONN",
        "BATTERY ERROR","OFF NETWORK","INSP HAL HI","SERVICE MODUL","INSP SEV HI","EXP N2O HI","EXP ISO HI",
        "LO FLUID PRES","LO H2O FLOW","H2O RESERVOIR LO","H2O RESERVOIR EMPTY","PURGE NOT COMPLETE",
        "SYS WARMING, PT TEMP 1 HI","PT TEMP 1 ABOVE LIMIT","SYS COOLING, PT TEMP 1 LO","PT TEMP 1 BELOW LIMIT",
        "PT AND H2O TEMP HI","PT AND H2O TEMP LO","PT TEMP 1 PROBE DISC","UNSTABLE PT TEMP FOR AUTO CTRL","TEMP PROBE 1 MALF",
        "PT TEMP 1 CAL ERROR","PT TEMP 2 HI","PT TEMP 2 ABOVE LIMIT","PT TEMP 2 LO","PT TEMP 2 BELOW LIMIT",
        "SYS WARMING, PT TEMP 2 HI","SYS COOLING, PT TEMP 2 LO","PT TEMP 2 PROBE DISC","TEMP PROBE 2 MALF",
        "PT TEMP 2 CAL ERROR","H2O TEMP HI","H2O TEMP LO","H2O TEMP > SAFETY LVL","H2O TEMP < SAFETY LVL",
        "SYS UNSTABLE H2O TEMP","LO BYPASS FLOW","USER SETTINGS NOT SAVED","INVALID LOG ENTRY","USER INT DISC",
        "PT TEMP OUT INVALID","PT TEMP OUT SYS ERROR","PT TEMP 1 ERRATIC","PT TEMP 1 BELOW CTRL","SYS FAULT",
        "RSO2-1 SENSOR NOT CONNECTED","RSO2-1 EXCESSIVE LIGHT","RSO2-1 POOR SIGNAL QUALITY","RSO2-1 ALARM HIGH",
        "RSO2-1 ALARM LOW","RSO2-1 BATTERY LOW","RSO2-1 PREAMP NOT CONNECTED","RSO2-1 REPLACE SENSOR","RSO2-1 INTERFERENCE DETECTED",
        "RSO2-2 SENSOR NOT CONNECTED","RSO2-2 EXCESSIVE LIGHT","RSO2-2 POOR SIGNAL QUALITY","RSO2-2 ALARM HIGH","RSO2-2 ALARM LOW",
        "RSO2-2 BATTERY LOW","RSO2-2 PREAMP NOT CONNECTED","RSO2-2 REPLACE SENSOR","RSO2-2 INTERFERENCE DETECTED",
        "RSO2-3 SENSOR NOT CONNECTED","RSO2-3 EXCESSIVE LIGHT","RSO2-3 POOR SIGNAL QUALITY","RSO2-3 ALARM HIGH","RSO2-3 ALARM LOW",
        "RSO2-3 BATTERY LOW","RSO2-3 PREAMP NOT CONNECTED","RSO2-3 REPLACE SENSOR","RSO2-3 INTERFERENCE DETECTED",
        "RSO2-4 SENSOR NOT CONNECTED","RSO2-4 EXCESSIVE LIGHT","RSO2-4 POOR SIGNAL QUALITY","RSO2-4 ALARM HIGH",
        "RSO2-4 ALARM LOW","RSO2-4 BATTERY LOW","RSO2-4 PREAMP NOT CONNECTED","RSO2-4 REPLACE SENSOR","RSO2-4 INTERFERENCE DETECTED",
        "RAM ERROR","CPU ERROR","PIO ERROR","RS232 ERROR","PROBE DEFECTIVE","NO SMART CARD","SMART CARD ERROR",
        "TEMP TOO LOW","TEMP TOO HIGH","TEMP SET TOO LOW","TEMP SET TOO HI","PROBE CARD OK","DUMMY PROBE","SERVICE",
        "PEDAL PRESSED","CHNG BATTERY","ARR SUSPEND","LF: NO TELEM","BATTERY LOW","POWERING DOWN","NBP MODULE","NURSE CALL",
        "RATE LO","CO2 CAL?","CO2 BLKD LINE","ST I",
        "ST II","ST III","ST V6","ST V1","ST V3","ST V4","ST V5","ST V2",
        "SP1 D HI","SP2 D HI","SP3 D HI","SP4 D HI","SP5 D HI","SP6 D HI","SP7 D HI","SP8 D HI",
        "SP1 D LO","SP2 D LO","SP3 D LO","SP4 D LO","SP5 D LO","SP6 D LO","SP7 D LO","SP8 D LO",
        "SP1 M HI","SP2 M HI","SP3 M HI","SP4 M HI","SP5 M HI","SP6 M HI","SP7 M HI","SP8 M HI",
        "SP1 M LO","SP2 M LO","SP3 M LO","SP4 M LO","SP5 M LO","SP6 M LO","SP7 M LO","SP8 M LO",
        "SP1 S HI","SP2 S HI","SP3 S HI","SP4 S HI","SP5 S HI","SP6 S HI","SP7 S HI","SP8 S HI",
        "SP1 S LO","SP2 S LO","SP3 S LO","SP4 S LO","SP5 S LO","SP6 S LO","SP7 S LO","SP8 S LO",
        "SP1 DISCONN","SP2 DISCONN","SP3 DISCONN","SP4 DISCONN","SP5 DISCONN","SP6 DISCONN","SP7 DISCONN","SP8 DISCONN",
        "SVO2 LO","SVO2 HI","SVO2 SERVICE","LOW TIDAL VOL","NO ECG","CONNECT PROBE",
          "CCO: Catheter Verification, Use Bolus Mode",
          "Bolus: Injectate Too Warm, Check Probe",
          "CCO: Thermal Signal Loss",
          "Check Thermistor Connection",
          "CCO: Check Thermal Filament Position",
          "CCO: Check Thermal Filament Connection",
          "CCO: Catheter Memory, Use Bolus Mode",
          "Check Catheter and Cable Connections",
          "CCO: Blood Temp out of range (<31 or >41)",
          "CCO: Thermal Filament, Use Bolus Mode",
          "CCO: is less than 1.0 l/min",
          "Intermittent Thermistor Connection",
          "CCO: Signal Processor, Use Bolus Mode",
        "Oximetry: OM2 Memory (OM Memory)",
        "Oximetry: Auto Zero",
        "Oximetry: Light Range",
        "Oximetry: Out of Range (Value Out of Range)",
        "Oximetry: Red/IR Transmit",
        "Oximetry: OM Disconnected",
        "Oximetry: EPROM",
        "Oximetry: RAM",
        "Oximetry: Offset",
        "Oximetry: Gain",
        "Oximetry: Watchdog Timeout",
        "Oximetry: Not Responding",
        "CO: Board Not Responding",
        "CCO: Not Available, Use Bolus Mode",
        "CCO: Thermal Element, Use Bolus Mode",
        "CCO: not configured � R. Heart mon unavailable",
        "Bolus: Injectate Volume not Valid",
        "Bolus: IT Out of Range, Check Probe",
        "CO: Arterial Pressure Not Zeroed � Not Used",
        "CO: Check Pressure Cable Connections",
        "CO: Check Arterial Waveform",
        "Bolus: Check Injectate Probe Connection",
        "Bolus: Curve Not Detected � Not Used",
        "CO: Incompatible Sensor",
        "Oximetry: Oximetry Not Available",
        "Oximetry: OM Temperature",
        "Bolus: Curve Not Detected",
        "Bolus: Extended Curve",
        "Bolus: Irregular Curve",
        "CCO: Unstable Blood Temp. - Continuing",
        "CCO: Signal Adapting - Continuing",
        "Bolus: Warm Injectate",
        "Bolus: Unstable Baseline",
        "Electrical Interference",
        "Oximetry: SQI = 4",
        "Oximetry: Wedge or Wall Artifact",
        "Oximetry: Unstable Baseline",
        "CEDV: Heart Rate Signal Loss",
        "CEDV: Signal Adapting - Continuing",
        "CEDV: Exceeding HR Threshold Limit",
        "CEDV: Irregular ECG Pattern",
        "SV: Heart Rate Signal Loss",
        "SVR: Slaved-In Pressures Signal Loss",
        "CO: Unstable Pressure Signal",
        "CO: Pulse Pressure Low",
        "CCO Hi","CCO Lo","CCI Hi","CCI Lo","ScvO2 Hi","ScvO2 Lo",
        "EDV Hi","EDV Lo","EDVI Hi","EDVI Lo","RVEF Hi","RVEF Lo","SV Hi","SV Lo","SVI Hi","SVI Lo","SVR Hi","SVR Lo","SVRI Hi","SVRI Lo",
        "CAL ERROR","CAL CANNULA","CHNGE BATTERY",
        "ART1 R HI","ART2 R HI","ART3 R HI","ART4 R HI","ART5 R HI","ART6 R HI","ART7 R HI","ART8 R HI",
        "ART1 R LO","ART2 R LO","ART3 R LO","ART4 R LO","ART5 R LO","ART6 R LO","ART7 R LO","ART8 R LO",
        "FEM1 R HI","FEM2 R HI","FEM3 R HI","FEM4 R HI","FEM5 R HI","FEM6 R HI","FEM7 R HI","FEM8 R HI","FEM1 R LO","ART2 R LO",
        "FEM3 R LO","ART4 R LO","FEM5 R LO","FEM6 R LO","FEM7 R LO","FEM8 R LO",
       "Catheter missing",
       "Pressure port inactive",
        "System reset",
        "IMICP <","IMCPP <","IMICP >=","WRONG CABLE","ATRIAL FIB","NBP NO RESULT",
        "LA1 MEAN LOW","LA2 MEAN LOW","LA3 MEAN LOW","LA4 MEAN LOW","LA5 MEAN LOW","LA6 MEAN LOW","LA7 MEAN LOW","LA8 MEAN LOW",
        "LA1 MEAN HI","LA2 MEAN HI","LA3 MEAN HI","LA4 MEAN HI","LA5 MEAN HI","LA6 MEAN HI","LA7 MEAN HI","LA8 MEAN HI",
        "LA1 MEAN HIGH","LA2 MEAN HIGH","LA3 MEAN HIGH","LA4 MEAN HIGH","LA5 MEAN HIGH","LA6 MEAN HIGH","LA7 MEAN HIGH","LA8 MEAN HIGH",
        "CVP1 MEAN LOW","CVP2 MEAN LOW","CVP3 MEAN LOW","CVP4 MEAN LOW","CVP5 MEAN LOW","CVP6 MEAN LOW","CVP7 MEAN LOW","CVP8 MEAN LOW",
        "CVP1 MEAN HI","CVP2 MEAN HI","CVP3 MEAN HI","CVP4 MEAN HI","CVP5 MEAN HI","CVP6 MEAN HI","CVP7 MEAN HI","CVP8 MEAN HI",
        "CVP1 MEAN HIGH","CVP2 MEAN HIGH","CVP3 MEAN HIGH","CVP4 MEAN HIGH","CVP5 MEAN HIGH","CVP6 MEAN HIGH","CVP7 MEAN HIGH","CVP8 MEAN HIGH",
        "RA1 MEAN LOW","RA2 MEAN LOW","RA3 MEAN LOW","RA4 MEAN LOW","RA5 MEAN LOW","RA6 MEAN LOW","RA7 MEAN LOW","RA8 MEAN LOW",
        "RA1 MEAN HI","RA2 MEAN HI","RA3 MEAN HI","RA4 MEAN HI","RA5 MEAN HI","RA6 MEAN HI","RA7 MEAN HI","RA8 MEAN HI",
        "RA1 MEAN HIGH","RA2 MEAN HIGH","RA3 MEAN HIGH","RA4 MEAN HIGH","RA5 MEAN HIGH","RA6 MEAN HIGH","RA7 MEAN HIGH","RA8 MEAN HIGH",

        "ART1 DIAS LOW","ART2 DIAS LOW","ART3 DIAS LOW","ART4 DIAS LOW","ART5 DIAS LOW","ART6 DIAS LOW","ART7 DIAS LOW","ART8 DIAS LOW",
        "ART1 DIAS HI","ART2 DIAS HI","ART3 DIAS HI","ART4 DIAS HI","ART5 DIAS HI","ART6 DIAS HI","ART7 DIAS HI","ART8 DIAS HI",
       "ART1 DIAS HIGH","ART2 DIAS HIGH","ART3 DIAS HIGH","ART4 DIAS HIGH","ART5 DIAS HIGH","ART6 DIAS HIGH","ART7 DIAS HIGH","ART8 DIAS HIGH",

      "ART1 MEAN LOW","ART2 MEAN LOW","ART3 MEAN LOW","ART4 MEAN LOW","ART5 MEAN LOW","ART6 MEAN LOW","ART7 MEAN LOW","ART8 MEAN LOW",
      "ART1 MEAN HI","ART2 MEAN HI","ART3 MEAN HI","ART4 MEAN HI","ART5 MEAN HI","ART6 MEAN HI","ART7 MEAN HI","ART8 MEAN HI",
      "ART1 MEAN HIGH","ART2 MEAN HIGH","ART3 MEAN HIGH","ART4 MEAN HIGH","ART5 MEAN HIGH","ART6 MEAN HIGH","ART7 MEAN HIGH","ART8 MEAN HIGH",

      "ART1 SYS LOW","ART2 SYS LOW","ART3 SYS LOW","ART4 SYS LOW","ART5 SYS LOW","ART6 SYS LOW","ART7 SYS LOW","ART8 SYS LOW",
      "ART1 SYS HI","ART2 SYS HI","ART3 SYS HI","ART4 SYS HI","ART5 SYS HI","ART6 SYS HI","ART7 SYS HI","ART8 SYS HI",
      "ART1 SYS HIGH","ART2 SYS HIGH","ART3 SYS HIGH","ART4 SYS HIGH","ART5 SYS HIGH","ART6 SYS HIGH","ART7 SYS HIGH","ART8 SYS HIGH",

       "FEM1 DIAS LOW","FEM2 DIAS LOW","FEM3 DIAS LOW","FEM4 DIAS LOW","FEM5 DIAS LOW","FEM6 DIAS LOW","FEM7 DIAS LOW","FEM8 DIAS LOW",
       "FEM1 DIAS HI","FEM2 DIAS HI","FEM3 DIAS HI","FEM4 DIAS HI","FEM5 DIAS HI","FEM6 DIAS HI","FEM7 DIAS HI","FEM8 DIAS HI",
       "FEM1 DIAS HIGH","FEM2 DIAS HIGH","FEM3 DIAS HIGH","FEM4 DIAS HIGH","FEM5 DIAS HIGH","FEM6 DIAS HIGH","FEM7 DIAS HI","FEM8 DIAS HIGH",

       "FEM1 MEAN LOW","FEM2 MEAN LOW","FEM3 MEAN LOW","FEM4 MEAN LOW","FEM5 MEAN LOW","FEM6 MEAN LOW","FEM7 MEAN LOW","FEM8 MEAN LOW",
       "FEM1 MEAN HI","FEM2 MEAN HI","FEM3 MEAN HI","FEM4 MEAN HI","FEM5 MEAN HI","FEM6 MEAN HI","FEM7 MEAN HI","FEM8 MEAN HI",
       "FEM1 MEAN HIGH","FEM2 MEAN HIGH","FEM3 MEAN HIGH","FEM4 MEAN HIGH","FEM5 MEAN HIGH","FEM6 MEAN HIGH","FEM7 MEAN HIGH","FEM8 MEAN HIGH",

       "FEM1 SYS LOW","FEM2 SYS LOW","FEM3 SYS LOW","FEM4 SYS LOW","FEM5 SYS LOW","FEM6 SYS LOW","FEM7 SYS LOW","FEM8 SYS LOW",
       "FEM1 SYS HI","FEM2 SYS HI","FEM3 SYS HI","FEM4 SYS HI","FEM5 SYS HI","FEM6 SYS HI","FEM7 SYS HI","FEM8 SYS HI",
      "FEM1 SYS HIGH","FEM2 SYS HIGH","FEM3 SYS HIGH","FEM4 SYS HIGH","FEM5 SYS HIGH","FEM6 SYS HIGH","FEM7 SYS HIGH","FEM8 SYS HIGH",

      "ST ANT LOW","ST ANT HI","ST INF LOW","ST INF HI","ST LAT LOW","ST LAT HI","SPO2 SAT LOW","SPO2 SAT HI","SPO2 SAT HIGH",
      "IO2 LO","IO2 LOW","IO2 HI","IO2 HIGH",
      "RATE-M LO","RATE-M HI",
      "RSO2-1 BLANK","RSO2-2 BLANK","RSO2-3 BLANK","RSO2-4 BLANK",
      "BIS LOW","ECG Artifact2","NBP Indeterm","NBP MEAN LOW","UAC2 DIAS HI","UAC2 SYS HIGH","PA3 SYS LOW","PA3 MEAN LOW",
      "NOISY ECG","IP REMOVED","ECG REMOVED","TEMP REMOVED","FREQUENT PVCS","ART HIGH",
      "CCO: Arterial Pressure Not Zeroed  Not Used",
      "CCO: not configured R. Heart mon unavailable",
      "ETCO2 LOW","ST-V LO","ST-V HI"
      };

        /// <summary>
        /// SegmentNum is set by InitWaveChannels and printed in every log line, so messages can be
        /// traced to a segment.
        /// </summary>
        private long SegmentNum;
       

        /// <summary>
        /// Ms is the in-memory backing stream for VsWriter. ToXml reads it back as UTF-8.
        /// </summary>
        private MemoryStream Ms;
        /// <summary>
        /// VTime is the current data object's collection time as a local DateTime string, and
        /// VTimeUTC is the same instant as a Unix-seconds string. Both are empty before the first
        /// data object and are stamped onto the waves, vitals and alarms.
        /// </summary>
        private string VTime, VTimeUTC;
        /// <summary>
        /// PatientNames collects each distinct patient name with a trailing semicolon. The Contains
        /// test matches substrings, so a name whose text already appears inside the list is not
        /// appended again.
        /// </summary>
        private string PatientNames;

        // constructor
        public ViridiaWaveform(bool xp, bool xw, bool scale, bool blnk, bool alrm, bool show32data, bool isjson,bool issocket,string filename, bool pollDB)
        {
            // The alarm list is created before any data arrives because ProcessAlerts searches it
            // on the very first alarm record.
            ViridiaAlarmList = new List<ViridiaAlarm>();
            ExcludePars = xp;
            ExcludeWaves = xw;
            ScaleWave = scale;
            BlankHipa = blnk;
            ShowAlarms = alrm;
            Show32WaveData = show32data;
            IsJSON = isjson;
            IsSocket = issocket;
            PollDatabase = pollDB;
            Filename = filename;
            Pc = new PhilipsConverter();
            VParCodes = new ViridiaParCodes();
            LastSample = new float[10];
         
            VTime = string.Empty;
            VTimeUTC = string.Empty;
            PatientNames = string.Empty;
            HasPatientName = false;
            
            // The database is queried only when names are not blanked and PollDatabase is set. In
            // every other case AllPatients stays null, and ProcessPatientData checks the same two
            // flags before it touches the table.
            if (!BlankHipa)
            {
                if (PollDatabase)
                {
                    // A default connection string is used unless AppSettings contains a key
                    // exactly equal to SqlServer. The loop takes the first such entry and stops.
                    string srvr = "server=localhost;database=BedMaster;uid=sa;pwd=<password>;";
                    NameValueCollection appsettings = ConfigurationManager.AppSettings;
                    for (int i = 0; i < appsettings.Count; i++)
                    {
                        if (appsettings.GetKey(i) == "SqlServer")
                        {
                            srvr = appsettings[i];
                            break;
                        }
                    }

                    try
                    {
                        // AllPatients is created before anything that can throw. After a failed
                        // lookup ProcessPatientData therefore sees an empty table rather than
                        // null.
                        AllPatients = new DataTable();
                        // The wave cycle start is the text after the last '-' in the file name,
                        // upper-cased and with ".STP" removed. For example, "a-b-12345.stp" gives
                        // "12345.STP", then "12345", which converts to 12345. A non-numeric tail
                        // throws and is logged below.
                        string[] filearray = Filename.Split('-');
                        string WaveCyleStart = filearray[filearray.Length - 1].ToUpper().Replace(".STP", "");
                        // data table for patients found in waveCycle
                        using SqlConnection sqlconn = new SqlConnection(srvr);
                        SqlDataAdapter adap = new SqlDataAdapter();
                        // The first query fetches a single wave cycle row, which supplies the
                        // start, the stop and the bed UID for the event query.
                        SqlCommand comm = new SqlCommand("select top 1 * from wavecycletable where wavecyclestart=@p1", sqlconn);
                        comm.Parameters.Add("@p1", SqlDbType.Int);
                        comm.Parameters["@p1"].Value = Convert.ToInt32(WaveCyleStart);
                        adap.SelectCommand = comm;
                        sqlconn.Open();
                        DataTable tbl = new DataTable();
                        adap.Fill(tbl);
                        // The second query selects event rows for that bed between the cycle start
                        // and stop, limited to event types 4, 6 and 7. The rows are filled into
                        // AllPatients for matching against data times.
                        comm = new SqlCommand("select * from eventtable where eventtime >= @p1 and eventtime <= @p2 and unitbeduid = @p3 and (eventtype = 4 or eventtype = 6 or eventtype = 7)", sqlconn);
                        comm.Parameters.Add("@p1", SqlDbType.Int);
                        // If no wave cycle row matched, Rows[0] throws here, the catch logs it,
                        // and AllPatients stays empty.
                        comm.Parameters["@p1"].Value = (int)tbl.Rows[0]["WaveCycleStart"];
                        // A stop value of -2 is replaced by the current time in Unix seconds, so
                        // the event range runs up to the moment of conversion.
                        if ((int)tbl.Rows[0]["WaveCycleStop"] == -2)
                        {
                            comm.Parameters.Add("@p2", SqlDbType.Int);
                            comm.Parameters["@p2"].Value = GetUTCTime(DateTime.Now);
                        }
                        else
                        {
                            comm.Parameters.Add("@p2", SqlDbType.Int);
                            comm.Parameters["@p2"].Value = (int)tbl.Rows[0]["WaveCycleStop"];
                        }
                        comm.Parameters.Add("@p3", SqlDbType.Int);
                        comm.Parameters["@p3"].Value = (int)tbl.Rows[0]["UnitBedUID"];
                        adap.SelectCommand = comm;
                        adap.Fill(AllPatients);
                        sqlconn.Close();
                    }
                    catch (Exception e)
                    {
                        // The stack trace is logged rather than the message, and construction
                        // carries on without patient names from the database.
                        ConsoleLog(Filename, "ViridiaWaveform", "Could not connect to Database. Msg = " + e.StackTrace);
                    }
                }
            }
        }

         public void InitWaveChannels(long segment,long offset)
        {  Wc = new WaveChannels(8);
            Ms = new MemoryStream();
            VsWriter = new XmlTextWriter(Ms, null);
            VsWriter.Formatting = Formatting.Indented;
            VsWriter.Indentation = 6;
            VsWriter.Namespaces = false;
			SegmentNum = segment;
            VsWriter.WriteStartDocument();
            VsWriter.WriteStartElement("", "Segment", "");
            // Namespaces is off, so prefixed names such as json:Array are written as literal text.
            // This attribute declares that prefix once on Segment for every json:Array marker
            // written below it.
            if (IsJSON)
                VsWriter.WriteAttributeString("", "xmlns:json", "", "http://james.newtonking.com/projects/json");
            // N and Offset record the segment number and offset exactly as the caller passed them.
            VsWriter.WriteAttributeString("", "N", "", segment.ToString());
            VsWriter.WriteAttributeString("", "Offset", "", offset.ToString());
        }

        // call with a buffer of unknown size 
        public bool Add(byte[] buf, int len)
        {
            // Only the first len bytes are copied. A len larger than the buffer throws here,
            // outside ProcessData's error handling.
            byte[] readbuf = new byte[len];
            for (int i = 0; i < len; i++)
                readbuf[i] = buf[i];
            // The result is whatever ProcessData returns; see the note on its return value.
            return ProcessData(readbuf);
         }

        /// <summary>
        /// Walks the objects the same way ProcessData does but writes nothing. It returns the
        /// 4-byte timestamp of the first patient data object, or 0 when none is found, the data
        /// ends first, or reading fails.
        /// </summary>
        public int TimeSearch(byte[] dbuf)
        {
            bool doConsoleMsg = true;
            BinaryReader br = new BinaryReader(new MemoryStream(dbuf));
            try
            {
                // End and colour objects consume only their 4-byte type. Demographic and import
                // objects are read past so that the next type field lines up.
                while (br.BaseStream.Position < br.BaseStream.Length)
                {
                    ViridiaObjectTypes otype = (ViridiaObjectTypes)br.ReadInt32();
                    switch (otype)
                    {
                        case ViridiaObjectTypes.EOP_OBJECT:
                            doConsoleMsg = false;
                            break;
                        case ViridiaObjectTypes.PATIENT_DEMO_OBJECT:
                        case ViridiaObjectTypes.PATIENT_DEMO_OBJECT2:
                            ProcessTimeDemo(br);
                            doConsoleMsg = false;
                            break;
                        case ViridiaObjectTypes.COLOR_CFG_OBJECT:
                            doConsoleMsg = false;
                            break;
                        case ViridiaObjectTypes.PATIENT_DATA_OBJECT:
                        case ViridiaObjectTypes.PATIENT_DATA_OBJECT2:
                            // Returns straight away with the first data object's time; later
                            // objects in the buffer are never examined.
                            return ProcessTimeData(br);
                            
                        case ViridiaObjectTypes.IMPORT_DATA_OBJECT:
                            // An import object is skipped by reading its version byte, its length
                            // and that many payload bytes.
                            ProcessImportTimeData(br);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is logged only after an end, demographic, colour or data object has
                // been seen. A buffer that yields only unknown or import types ends silently.
                if (!doConsoleMsg)
                    ConsoleLog(Filename, "TimeSearch", e.Message);
            }
            br.Close();
            return 0;
        }
       

    /// <summary>
    /// Skips the 14-byte bed field and reads the 4-byte time in machine byte order. This matches
    /// the first 18 bytes that ProcessPatientData reads, so both see the same timestamp.
    /// </summary>
    private int ProcessTimeData(BinaryReader br)
    { br.ReadBytes(14);
        int tstamp;
        byte[] time = br.ReadBytes(4);
        tstamp = BitConverter.ToInt32(time, 0);
            return tstamp;
   }

        /// <summary>
        /// The 277 bytes skipped here equal the fixed fields ProcessPatientDemo reads before its
        /// wave count: 14+18+36+28+36+28+32+42+4+32+7 = 277. The rest skips the wave and parameter
        /// blocks, then reads each 52-byte record field by field.
        /// </summary>
        private void ProcessTimeDemo(BinaryReader br)
        {
            br.ReadBytes(277);
           int wcnt = br.ReadInt32();
            br.ReadBytes(564 * wcnt);
           
            int pcnt =  br.ReadInt32();
            byte[] buf = br.ReadBytes(60 * pcnt);
            int brcnt = br.ReadInt32();
            for (int i = 0; i < brcnt; i++)
            {
                br.ReadUInt16();
                br.ReadUInt16();
                short chnl = br.ReadInt16();
                br.ReadUInt16();
                byte[] label = br.ReadBytes(40);
                int code = br.ReadInt32();
            }

            }


        /// <summary>
        /// Reads the version and length and discards the payload, which keeps the reader aligned on
        /// the next object type.
        /// </summary>
        private void ProcessImportTimeData(BinaryReader br)
        {
           byte vers = br.ReadByte();
            int len = br.ReadInt32();
            byte[] mem = br.ReadBytes(len);
            
        }

        /// <summary>
        /// Main parse loop for one buffer. Each object is dispatched by its type, and the loop
        /// stops when the data runs out or a read fails.
        /// </summary>
        private bool ProcessData(byte[] buf)
        {
            try
            {
                bool doConsoleMsg = true;
                BinaryReader br = new BinaryReader(new MemoryStream(buf));
                try
                {
                    while (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        // An unknown type is logged and reading continues with the next four
                        // bytes, which are taken as the next object type.
                        ViridiaObjectTypes otype = (ViridiaObjectTypes)br.ReadInt32();
                        switch (otype)
                        {
                            case ViridiaObjectTypes.EOP_OBJECT:
                                doConsoleMsg = false;
                                break;
                            case ViridiaObjectTypes.PATIENT_DEMO_OBJECT:
                            case ViridiaObjectTypes.PATIENT_DEMO_OBJECT2:
                                ProcessPatientDemo(br);
                                doConsoleMsg = false;
                                break;
                            case ViridiaObjectTypes.COLOR_CFG_OBJECT:
                                doConsoleMsg = false;
                                break;
                            case ViridiaObjectTypes.PATIENT_DATA_OBJECT:
                            case ViridiaObjectTypes.PATIENT_DATA_OBJECT2:
                                // this process is repeated in a data block until data runs out
                                ProcessPatientData(br);
                                doConsoleMsg = false;
                                break;
                            case ViridiaObjectTypes.IMPORT_DATA_OBJECT:
                                // this process is repeated in a data block until data runs out
                                ProcessImportData(br);
                                break;
                            default:
                                ConsoleLog(Filename,"ProcessData","Unknown Object Type " + (int)otype);
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed read, for example one that runs past the end of the buffer, ends
                    // the loop. It is logged only once a known object has been seen, as in
                    // TimeSearch.
                    if (!doConsoleMsg)
                        ConsoleLog(Filename, "ProcessData", e.Message);
                }
                br.Close();

                // Gives the last data object in the buffer an empty ImportedData element when no
                // import object followed it. Each data object thus ends up with exactly one
                // ImportedData element.
                if (!ImportDataPresent)
                {
                    VsWriter.WriteStartElement("", "ImportedData", "");
                    if (IsJSON)
                        VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteEndElement();
                }
                
                // Returns true only when the buffer held no end, demographic, colour or patient
                // data object, for instance when it held only import or unknown objects.
                return doConsoleMsg;
            }
            catch (Exception e)
            {
                // Reached when something outside the inner loop fails, such as VsWriter still
                // being null because InitWaveChannels was never called. The failure is reported as
                // false.
                ConsoleLog(Filename, "ProcessData", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the demographic layout in order: bed, gap, first name, gap, last name, gap, ID,
        /// gap, an integer, two more fields, then the counted wave, parameter and record blocks.
        /// Field widths must stay in step with ProcessTimeDemo's 277-byte skip.
        /// </summary>
        private void ProcessPatientDemo(BinaryReader br)
        {
            try
            {
                byte[] wardbuf = br.ReadBytes(14);
                Bed = Pc.GetUnicodeString(wardbuf);
                br.ReadBytes(18);

                byte[] buf = br.ReadBytes(36);
                string first = Pc.DecodeString(buf);
                br.ReadBytes(28);
                buf = br.ReadBytes(36);
                string last = Pc.DecodeString(buf);
                br.ReadBytes(28);
                // Admission depends only on the decoded last name being non-empty.
                IsAdmitted = last != string.Empty;
                PatientName = string.Format("{0}, {1}", last, first);
                PatientId = Pc.DecodeString(br.ReadBytes(32));
                br.ReadBytes(42);
                
                int val = br.ReadInt32();
                byte[] timeregainedbuf = br.ReadBytes(32);
                
                byte[] unknown2 = br.ReadBytes(7);
                // The wave and parameter blocks are read by count times a fixed record size (564
                // and 60 bytes) and then discarded.
                int wcnt = br.ReadInt32();
                byte[] buf2 = br.ReadBytes(564 * wcnt);
            
                int pcnt = br.ReadInt32();
                byte[] buf3 = br.ReadBytes(60 * pcnt);
                int brcnt = br.ReadInt32();

                // Each 52-byte record (four 2-byte fields, a 40-byte label and a 4-byte code) is
                // read so the reader stays aligned, and its values are not kept.
                for (int i = 0; i < brcnt; i++)
                {
                    ushort waveuid = br.ReadUInt16();
                    ushort numsamples = br.ReadUInt16();
                    short chnl = br.ReadInt16();
                    ushort sampleline = br.ReadUInt16();
                    byte[] lbl = br.ReadBytes(40);
                    int code = br.ReadInt32();
                }
                
                // Set only after every field has been read. A truncated object leaves the flag
                // unchanged and is caught below.
                HasPatientName = true;
                if (!BlankHipa)
                {
                   if (!PatientNames.Contains(PatientName))
                       PatientNames = PatientNames + PatientName + ";";
                }
            }
            catch (Exception e)
            {
                ConsoleLog(Filename, "ProcessPatientDemo", e.Message);
            }
        }

        /// <summary>
        /// Reads a 39-byte header (14-byte bed, 4-byte time, 14 bytes, 7 bytes), writes any patient
        /// name records due at that time, pairs the previous data object with ImportedData, then
        /// decodes waves, vitals and alarms from the same reader.
        /// </summary>
        private void ProcessPatientData(BinaryReader br)
        {
            try
            {
                // A new channel set is created for every data object, so channel arrays never mix
                // values from two collection times.
                Wc = new WaveChannels(125);
                byte[] wardbuf = br.ReadBytes(14);

                int vtime;
                byte[] time = br.ReadBytes(4);
                vtime = BitConverter.ToInt32(time, 0);
                // VTime is produced by DateTime.ToString and later parsed back with DateTime.Parse
                // in ProcessVitals, so both steps depend on the same culture settings.
                Wc.VitalsTime = Pc.UnixDateTime(vtime);
                VTimeUTC = vtime.ToString();
                VTime = Wc.VitalsTime.ToString();
               
                byte[] unknown1 = br.ReadBytes(14);

              
                time = br.ReadBytes(7);

                int row;
                if (!BlankHipa)
                {
                    if (PollDatabase)
                    {
                        // Rows whose EventTime lies within one second of vtime are written and
                        // removed, and older rows are dropped without output. Removing a row and
                        // stepping row back keeps the loop index valid. For vtime 1000 and events
                        // at 998, 1001 and 1005, 998 is dropped, 1001 is written, and 1005 is kept
                        // for later.
                        for (row = 0; row < AllPatients.Rows.Count; row++)
                        {
                            if (vtime == (int)AllPatients.Rows[row]["EventTime"] || vtime + 1 == (int)AllPatients.Rows[row]["EventTime"] || vtime - 1 == (int)AllPatients.Rows[row]["EventTime"])
                            {
                                VsWriter.WriteStartElement("", "PatientName", "");
                                if (IsJSON)
                                    VsWriter.WriteAttributeString("", "json:Array", "", "true");
                                VsWriter.WriteAttributeString("", "ID", "", (string)AllPatients.Rows[row]["PatientID"]);
                                VsWriter.WriteAttributeString("", "Time", "", ParDateTime((int)AllPatients.Rows[row]["EventTime"]).ToString());
                                VsWriter.WriteAttributeString("", "TimeUTC", "", ((int)AllPatients.Rows[row]["EventTime"]).ToString());
                                VsWriter.WriteAttributeString("", "AgeCode", "", "");
                                VsWriter.WriteString((string)AllPatients.Rows[row]["PatientName"]);
                                VsWriter.WriteEndElement();
                                if (!PatientNames.Contains((string)AllPatients.Rows[row]["PatientName"]))
                                    PatientNames = PatientNames + (string)AllPatients.Rows[row]["PatientName"] + ";";
                                AllPatients.Rows.RemoveAt(row);
                                row--;
                            }
                            else if (vtime > (int)AllPatients.Rows[row]["EventTime"])
                            {
                                AllPatients.Rows.RemoveAt(row);
                                row--;
                            }
                        }
                    }
                    else
                    {
                        // Without the database, the name from the latest demographic object is
                        // written once. It is stamped with this data object's collection time, not
                        // with a time from the demographic object.
                        if (HasPatientName)
                        {
                            VsWriter.WriteStartElement("", "PatientName", "");
                            if (IsJSON)
                                VsWriter.WriteAttributeString("", "json:Array", "", "true");
                            VsWriter.WriteAttributeString("", "ID", "", PatientId);
                            VsWriter.WriteAttributeString("", "Time", "", VTime);
                            VsWriter.WriteAttributeString("", "TimeUTC", "", VTimeUTC);
                            VsWriter.WriteAttributeString("", "AgeCode", "", "");
                            VsWriter.WriteString(PatientName);
                            VsWriter.WriteEndElement();
                            HasPatientName = false;
                        }
                    }
                }
                // Trace over successive objects: the first data object skips this step because
                // FirstLoop is false. After that, a data object that was not followed by an import
                // object (ImportDataPresent still false) gets an empty ImportedData here, before
                // the next object's waves.
                if (!ImportDataPresent)
                {
                    if (FirstLoop)
                    {
                        VsWriter.WriteStartElement("", "ImportedData", "");
                        if (IsJSON)
                            VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteEndElement();
                    }
                }
                // These three calls must run in this order because they consume consecutive parts
                // of the object. Each catches its own errors, so the next one reads from wherever
                // the previous stopped.
                FirstLoop = true;
                ProcessWaves(br);
                ProcessVitals(br);
                ProcessAlerts(br);
                // Cleared so the next data object, or the end of ProcessData, can tell whether an
                // import object came in between.
                ImportDataPresent = false;
            }
            catch (Exception e)
            {
                ConsoleLog(Filename, "ProcessPatientData", e.Message);
            }
                
        }

        /// <summary>
        /// Decodes wcnt channel records, each 564 bytes (31 header bytes, 7 bytes, 500 sample
        /// bytes, 26 calibration bytes). It scales the samples into Wc and writes one Waveforms
        /// element unless waves are excluded, and returns the channel count or 0 on failure.
        /// </summary>
        private int ProcessWaves(BinaryReader br)
        {
            try
            {
               
                int wcnt = br.ReadInt32();
                for (int i = 0; i < wcnt; i++)
                {
                    string wardname = Pc.GetUnicodeString(br.ReadBytes(14));                  
                    byte b1 = br.ReadByte();
                    byte[] t1 = br.ReadBytes(7);
                    byte b2 = br.ReadByte();
                    byte[] t2 = br.ReadBytes(7);
                    byte b3 = br.ReadByte();
                    int PIEDreceiverPars = 0;

                   // For the listed b3 values the parameter ID is b3 alone. Otherwise the three
                   // bytes are packed high to low, so b1=1, b2=2 and b3=3 give 65536+512+3 =
                   // 66051.
                   if (b3 == 0xE0 || 
                       b3 == 0xE1|| 
                       b3 == 0x2B|| 
                       b3 == 0xB3|| 
                       b3 == 0xB4|| 
                       b3 == 0x2C ||
                       b3 == 0x93)
                    {
                        PIEDreceiverPars = b3;
                    }
                    else
                        PIEDreceiverPars = ((((int)b1) << 16) + (((int)b2) << 8) + ((int)b3));    
           
                    // The same ID is stored as the parameter ID and in the waveform list, and the
                    // label and unit lookups below use it.
                    Wc.ParId[i] = PIEDreceiverPars;
                    Wc.WfList[i] = PIEDreceiverPars;

                    byte[] as0 = br.ReadBytes(7);
                    short[] data = new short[125];
                    int[] data2 = new int[125];
                    // In both modes each sample takes 4 bytes: either a 32-bit value or a 16-bit
                    // value followed by 2 ignored bytes. The record size is therefore the same
                    // either way.
                    for (int j = 0; j < 125; j++)
                    {
                        if (Show32WaveData)
                        {
                            data2[j] = br.ReadInt32();
                        }
                        else
                        {
                            data[j] = br.ReadInt16();
                            br.ReadUInt16();
                        }
                    }
                    byte[] as1 = br.ReadBytes(8);
                    short wariCalLo = br.ReadInt16();
                    short wariCalHi = br.ReadInt16();
                    byte[] as2 = br.ReadBytes(2);
                    float calLo = br.ReadSingle();
                    float calHi = br.ReadSingle();
                    Wc.CalLo[i] = calLo;
                    Wc.CalHi[i] = calHi;
                    Wc.GridLo[i] = wariCalLo;
                    Wc.GridHi[i] = wariCalHi;
                    byte[] as3 = br.ReadBytes(4);

                    // Each grid step is worth (CalHi-CalLo)/(GridHi-GridLo) units. With CalLo 0,
                    // CalHi 100, GridLo 0 and GridHi 1000 that is 0.1, so a raw 500 becomes
                    // (500-0)*0.1+0 = 50. Equal grid bounds keep 0.025, unless all four bounds are
                    // zero, in which case raw values pass through with a factor of 1.
                    float DtPerTick = 0.025f;
                    if (Wc.GridHi[i] != Wc.GridLo[i])
                        DtPerTick = (Wc.CalHi[i] - Wc.CalLo[i]) / (Wc.GridHi[i] - Wc.GridLo[i]);
                    else if (Wc.CalHi[i] == 0 && Wc.CalLo[i] == 0 && Wc.GridHi[i] == 0 && Wc.GridLo[i] == 0)
                        DtPerTick = 1;

                    for (int j = 0; j < 125; j++)
                    {
                        // The raw sample is shifted by GridLo, multiplied by the step size and
                        // offset by CalLo, which maps GridLo to CalLo and GridHi to CalHi.
                        float value = ((float)((Show32WaveData ? data2[j] : data[j]) - Wc.GridLo[i])) * DtPerTick + Wc.CalLo[i];
                        Wc.Data[i, j] = value;
                    }

                   
                }
                // Decoding always happens first, so the reader position and Wc are the same
                // whether or not waveforms are excluded from the output.
                if (!ExcludeWaves)
                {
                    // output a <Waveforms> element
                    VsWriter.WriteStartElement("", "Waveforms", "");
                    if (IsJSON)
                        VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteAttributeString("", "CollectionTime", "", VTime);
                    VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", VTimeUTC);
                    VsWriter.WriteAttributeString("", "TTX", "", "");
                    VsWriter.WriteAttributeString("", "DisplayOrder", "", "");
                    for (int i = 0; i < wcnt; i++)
                    {
                        VsWriter.WriteStartElement("", "WaveformData", "");
                        if (IsJSON)
                            VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteAttributeString("", "ID", "", Wc.ParId[i].ToString());
                        VsWriter.WriteAttributeString("", "Label", "", VParCodes.GetSiteLabel((ViridiaParCodes.ParTypes)Wc.ParId[i]));
                        // A channel whose four calibration values are all zero is labelled Uncalib
                        // instead of having its unit looked up.
                        if (Wc.CalHi[i] == 0 && Wc.CalLo[i] == 0 && Wc.GridHi[i] == 0 && Wc.GridLo[i] == 0)
                            VsWriter.WriteAttributeString("", "UOM", "", "Uncalib");
                        else
                            VsWriter.WriteAttributeString("", "UOM", "", VParCodes.GetUomLabel((ViridiaParCodes.ParTypes)Wc.ParId[i]));
                        // The raw calibration numbers are kept as CalLo,CalHi,GridLo,GridHi so
                        // consumers can undo or check the scaling.
                        VsWriter.WriteAttributeString("", "Cal", "", string.Format("{0},{1},{2},{3}", Wc.CalLo[i], Wc.CalHi[i], Wc.GridLo[i], Wc.GridHi[i]));
                        VsWriter.WriteAttributeString("", "SampleRate", "", "125");
                        VsWriter.WriteAttributeString("", "SamplePeriodInMsec", "", "1000");
                        VsWriter.WriteAttributeString("", "Samples", "", "125");
                        StringBuilder sb = new StringBuilder();
                        // With scaling on and 16-bit samples, the format becomes "{0:0.<digits>}".
                        // For example "###" shows 1.23456 as 1.235, and "0" shows it as 1.2.
                        // Otherwise the default float formatting is used.
                        if (ScaleWave && !Show32WaveData)
                        {
                            for (int j = 0; j < 125; j++)
                                sb.AppendFormat("{0:0." + GetDigits((ViridiaParCodes.ParTypes)Wc.ParId[i]) + "},", Wc.Data[i, j]);
                        }
                        else
                        {
                            for (int j = 0; j < 125; j++)
                                sb.AppendFormat("{0},", Wc.Data[i, j]);
                        }
                        // Drops the trailing comma that the loop appends after the last of the 125
                        // values.
                        VsWriter.WriteString(sb.ToString(0, sb.Length - 1));
                        VsWriter.WriteEndElement();
                    }
                    VsWriter.WriteEndElement();
                }
                return wcnt;
            }
            catch (Exception e)
            {
                ConsoleLog(Filename, "ProcessWaves", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// ImportDataPresent is set by an import object and cleared at the end of each data object.
        /// FirstLoop becomes true after the first data object and is never reset.
        /// </summary>
        private bool ImportDataPresent;
        private bool FirstLoop;
        /// <summary>
        /// Has no handler of its own, so a read or deserialization failure propagates to
        /// ProcessData's loop, which logs it and stops reading the buffer.
        /// </summary>
        private void ProcessImportData(BinaryReader br)
        {
            
            ImportDataPresent = true;
            byte vers = br.ReadByte();
            int datasize = br.ReadInt32();
            byte[] mem = br.ReadBytes(datasize);

            MemoryStream ms = new MemoryStream(mem);
            ms.Position = 0;
            // The binder limits deserialization to ArrayList and types named in the WDeviceData
            // namespace. Any other type throws before the list is built.
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new ImportDataBinder();
            ImportParArray = (ArrayList)bf.Deserialize(ms);

            ViridiaParData Vpd;
            // An ImportedData element is always written for an import object. VitalSigns is nested
            // inside it only when parameters are included and the list is non-empty.
            VsWriter.WriteStartElement("", "ImportedData", "");
            if (IsJSON)
                VsWriter.WriteAttributeString("", "json:Array", "", "true");
            if (!ExcludePars)
            {
                if(ImportParArray.Count>0)
                {
                VsWriter.WriteStartElement("", "VitalSigns", "");
                if (IsJSON)
                    VsWriter.WriteAttributeString("", "json:Array", "", "true");
                VsWriter.WriteAttributeString("", "CollectionTime", "", VTime);
                VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", VTimeUTC);
                }
                for (int i = 0; i < ImportParArray.Count; i++)
                { Vpd = (ViridiaParData)ImportParArray[i];
                    VsWriter.WriteStartElement("", "VitalSign", "");
                    if (IsJSON)
                        VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteStartElement("", "Parameter", "");
                    VsWriter.WriteString(VParCodes.EmeParCodeString[(int)Vpd.Par]);
                    VsWriter.WriteEndElement();
                    VsWriter.WriteStartElement("", "BpChannel", "");
                    VsWriter.WriteEndElement();
                    VsWriter.WriteStartElement("", "Time", "");
                    // Imported values carry their own timestamp, unlike live vitals, which mostly
                    // use the data object's collection time.
                    VsWriter.WriteString(ParDateTime(Vpd.ParTime).ToString());
                    VsWriter.WriteEndElement();
                    VsWriter.WriteStartElement("", "TimeUTC", "");
                    VsWriter.WriteString(Vpd.ParTime.ToString());
                    VsWriter.WriteEndElement();
                    VsWriter.WriteStartElement("", "Value", "");
                    string ParLabel = string.Empty;
                    // Rhythm values are turned into labels, birthweight uses the item's own label
                    // as a format string, and all other parameters use VParCodes.GetValue.
                    if (Vpd.Par == ViridiaParCodes.EmeParCode.DIAGNOSTIC_RHYTHM_PAR)
                    { ViridiaParCodes.RhythmCodes rc = (ViridiaParCodes.RhythmCodes)Vpd.ParValue;
                        ParLabel = VParCodes.GetRhythmLabel(rc);
                    }
                    else if (Vpd.Par == ViridiaParCodes.EmeParCode.BIRTHWEIGHT_PAR)
                    {
                        ParLabel = string.Format(Vpd.ParLabel, Vpd.ParValue);
                    }
                    else
                    { ParLabel = VParCodes.GetValue(Vpd.Par, Vpd.ParValue);
                    }
                    VsWriter.WriteAttributeString("", "UOM", "", VParCodes.EmeParCodeUom[(int)Vpd.Par]);
                    // 8388607 and -32768 are treated as absent values and written as NODATA in
                    // place of the formatted label.
                    if (Vpd.ParValue == 8388607.0f || Vpd.ParValue == -32768.0f)
                        VsWriter.WriteString("NODATA");
                    else
                        VsWriter.WriteString(ParLabel);
                    VsWriter.WriteEndElement();
                    VsWriter.WriteStartElement("", "AlarmLimitLow", "");
                    VsWriter.WriteEndElement();
                    VsWriter.WriteStartElement("", "AlarmLimitHigh", "");
                    VsWriter.WriteEndElement();
                    VsWriter.WriteEndElement();
                }
                if(ImportParArray.Count>0)
                VsWriter.WriteEndElement();
            }
            VsWriter.WriteEndElement();
        }
     
        /// <summary>
        /// Returns the fractional part of a number format. "0" forces exactly one decimal place,
        /// while "##" and "###" show up to two or three decimals with trailing zeros dropped. Codes
        /// not listed get "##".
        /// </summary>
        public string GetDigits(ViridiaParCodes.ParTypes code)
        {
            switch (code)
            {
                case ViridiaParCodes.ParTypes.RESP_PAR:
                case ViridiaParCodes.ParTypes.CVP_PAR:
                case ViridiaParCodes.ParTypes.PAP_PAR:
                case ViridiaParCodes.ParTypes.SPO2_PAR:

                    return "0";
                case ViridiaParCodes.ParTypes.ABP_PAR:
                case ViridiaParCodes.ParTypes.LAP_PAR:
                case ViridiaParCodes.ParTypes.ICP_PAR:
                case ViridiaParCodes.ParTypes.ART_PAR:
                case ViridiaParCodes.ParTypes.RAP_PAR:
                case ViridiaParCodes.ParTypes.AO_PAR:
                case ViridiaParCodes.ParTypes.P1_PAR:
                case ViridiaParCodes.ParTypes.UAP_PAR:
                case ViridiaParCodes.ParTypes.UVP_PAR:
                case ViridiaParCodes.ParTypes.CO2_PAR:
                  
                    return "0";
                case ViridiaParCodes.ParTypes.AWP_PAR:
                case ViridiaParCodes.ParTypes.AWF_PAR:
                   return "##";
                case ViridiaParCodes.ParTypes.I_PAR:
                case ViridiaParCodes.ParTypes.II_PAR:
                case ViridiaParCodes.ParTypes.III_PAR:
                case ViridiaParCodes.ParTypes.AVR_PAR:
                case ViridiaParCodes.ParTypes.AVL_PAR:
                case ViridiaParCodes.ParTypes.AVF_PAR:
                case ViridiaParCodes.ParTypes.V_PAR:
                case ViridiaParCodes.ParTypes.V1_PAR:
                case ViridiaParCodes.ParTypes.V2_PAR:
                case ViridiaParCodes.ParTypes.V3_PAR:
                case ViridiaParCodes.ParTypes.V4_PAR:
                case ViridiaParCodes.ParTypes.V5_PAR:
                case ViridiaParCodes.ParTypes.V6_PAR:
                case ViridiaParCodes.ParTypes.MCL_PAR:
                    return "###";
                default:
                    return "##";
            }
        }

        /// <summary>
        /// Lets ViridiaVitalSigns parse the parameter block from the current reader position, then
        /// writes one VitalSigns element with a VitalSign for every entry after the first.
        /// </summary>
        private void ProcessVitals(BinaryReader br)
        {

            try
            {
                Vvs = new ViridiaVitalSigns(Bed);
                ParArray = Vvs.ProcessPar(br);

                // Reading entry 0 throws on an empty list. The catch logs it, so no VitalSigns
                // element is written for that data object.
                ViridiaParData Vpd = (ViridiaParData)ParArray[0];
               
          

                if (!ExcludePars)
                {
                    string ParLabel = string.Empty;
                    string Q = string.Empty;
                    VsWriter.WriteStartElement("", "VitalSigns", "");
                    if (IsJSON)
                        VsWriter.WriteAttributeString("", "json:Array", "", "true");
                    VsWriter.WriteAttributeString("", "CollectionTime", "", VTime);
                    VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", VTimeUTC);
                    for (int j = 1; j < ParArray.Count; j++)
                    {
                        Vpd = (ViridiaParData)ParArray[j];
                        VsWriter.WriteStartElement("", "VitalSign", "");
                        if (IsJSON)
                            VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteStartElement("", "Parameter", "");
                        VsWriter.WriteString(VParCodes.EmeParCodeString[(int)Vpd.Par]);
                        VsWriter.WriteEndElement();
                        VsWriter.WriteStartElement("", "BpChannel", "");
                        VsWriter.WriteEndElement();
                        VsWriter.WriteStartElement("", "Time", "");
                        // Blood pressure parameters carry their own measurement time. The output
                        // keeps the date of the collection time and takes the hour, minute and
                        // second from the parameter, so a 01:58:30 measurement seen at 02:00:05 is
                        // written as 01:58:30 on the collection day.
                        switch (Vpd.Par)
                        {
                            case ViridiaParCodes.EmeParCode.NBP_S_PAR:
                            case ViridiaParCodes.EmeParCode.NBP_D_PAR:
                            case ViridiaParCodes.EmeParCode.NBP_M_PAR:
                            case ViridiaParCodes.EmeParCode.ART_S_PAR:
                            case ViridiaParCodes.EmeParCode.ART_D_PAR:
                            case ViridiaParCodes.EmeParCode.ART_M_PAR:
                                DateTime fragment = DateTime.Parse(VTime);
                                DateTime pardt = ParDateTime(Vpd.ParTime);
                                DateTime convtime = new DateTime(fragment.Year, fragment.Month, fragment.Day, pardt.Hour, pardt.Minute, pardt.Second);
                                VsWriter.WriteString(convtime.ToString());
                                break;
                            default:
                                VsWriter.WriteString(VTime);
                                break;
                        }
                        VsWriter.WriteEndElement();
                      
                        VsWriter.WriteStartElement("", "TimeUTC", "");
                        switch (Vpd.Par)
                        {
                            case ViridiaParCodes.EmeParCode.NBP_S_PAR:
                            case ViridiaParCodes.EmeParCode.NBP_D_PAR:
                            case ViridiaParCodes.EmeParCode.NBP_M_PAR:
                            case ViridiaParCodes.EmeParCode.ART_S_PAR:
                            case ViridiaParCodes.EmeParCode.ART_D_PAR:
                            case ViridiaParCodes.EmeParCode.ART_M_PAR:
                                // The UTC value repeats this combination, starting from the
                                // collection time in Unix seconds converted to local time. The
                                // result is converted back to Unix seconds.
                                DateTime fragment = ParDateTime(Convert.ToInt32(VTimeUTC));
                                DateTime pardt = ParDateTime(Vpd.ParTime);
                                DateTime convtime = new DateTime(fragment.Year, fragment.Month, fragment.Day, pardt.Hour, pardt.Minute, pardt.Second);
                                VsWriter.WriteString(GetUTCTime(convtime).ToString());
                                break;
                            default:
                                VsWriter.WriteString(VTimeUTC);
                                break;
                        }
                        VsWriter.WriteEndElement();

                        VsWriter.WriteStartElement("", "Value", "");
                        ParLabel = string.Empty;
                        VsWriter.WriteAttributeString("", "UOM", "", VParCodes.EmeParCodeUom[(int)Vpd.Par]);
                        VsWriter.WriteAttributeString("", "Q", "", "");
                        // The sentinel check comes first, so NODATA wins even for the rhythm and
                        // birthweight parameters.
                        if (Vpd.ParValue == 8388607.0f || Vpd.ParValue == -32768.0f)
                            VsWriter.WriteString("NODATA");
                        else if (Vpd.Par == ViridiaParCodes.EmeParCode.DIAGNOSTIC_RHYTHM_PAR)
                        {
                            ViridiaParCodes.RhythmCodes rc = (ViridiaParCodes.RhythmCodes)Vpd.ParValue;
                            ParLabel=VParCodes.GetRhythmLabel(rc);
                            VsWriter.WriteString(ParLabel);
                        }
                        else if (Vpd.Par == ViridiaParCodes.EmeParCode.BIRTHWEIGHT_PAR)
                        {
                            ParLabel = string.Format(Vpd.ParLabel, Vpd.ParValue);
                            VsWriter.WriteString(ParLabel);
                        }
                        else
                        {
                            ParLabel = VParCodes.GetValue(Vpd.Par, Vpd.ParValue);
                            VsWriter.WriteString(ParLabel);
                        }
                        VsWriter.WriteEndElement();
                        VsWriter.WriteStartElement("", "AlarmLimitLow", "");
                        VsWriter.WriteEndElement();
                        VsWriter.WriteStartElement("", "AlarmLimitHigh", "");
                        VsWriter.WriteEndElement();
                 
                        VsWriter.WriteEndElement();
                    }
                    
                   
                    VsWriter.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                ConsoleLog(Filename, "ProcessVitals", e.Message);
            }
        }

        /// <summary>
        /// Reads a counted list of 52-byte alarm records (four 2-byte fields, a 38-byte message, a
        /// 2-byte field and a 4-byte time). It tracks each alarm's start, silence and end times in
        /// ViridiaAlarmList and optionally writes one Alarm element per record.
        /// </summary>
        private void ProcessAlerts(BinaryReader br)
        {
            long last_position = br.BaseStream.Position;
            try
            {
            
                int alrmcnt = br.ReadInt32();
                if (alrmcnt > 0)
                {
                    if (ShowAlarms)
                    {
                        VsWriter.WriteStartElement("", "Alarms", "");
                        if (IsJSON)
                            VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteAttributeString("", "CollectionTime", "", VTime);
                        VsWriter.WriteAttributeString("", "CollectionTimeUTC", "", VTimeUTC);
                    }

                    // Records are read even when ShowAlarms is off, so the reader position and the
                    // open alarm list stay the same either way.
                    for (int i = 0; i < alrmcnt; i++)
                    {
                        int alarmuid = br.ReadUInt16();
                        int alarmid = br.ReadUInt16();
                        short alarmchannelno = br.ReadInt16();
                        int status = br.ReadUInt16();
                        string alarmmessage = Pc.GetUnicodeString(br.ReadBytes(38));
                        int action = br.ReadUInt16();
                        DateTime alarmtime = Pc.UnixDateTime(br.ReadInt32());

                        string kind_severity = string.Empty;

                        // Status 0 means start, 1 silenced and 2 ended. Any other status leaves
                        // every time field untouched.
                        if (status == 0)
                            kind_severity = "Alarm Start";
                        if (status == 1)
                            kind_severity = "Alarm Silenced";
                        if (status == 2)
                            kind_severity = "Alarm Ended";

                        // Alarms are matched on UID and ID together. A new alarm is stored only
                        // when it arrives with status 0 or 1, and an end status for a known alarm
                        // removes it. An end that arrives first is written once with only its end
                        // time and is never stored.
                        ViridiaAlarm vax = ViridiaAlarmList.Find(x => x.AlarmUID == alarmuid && x.AlarmID == alarmid);
                        {
                            if (vax == null)
                            {
                                // The new alarm carries the message and channel from the current
                                // record, and those values are kept for as long as it remains in
                                // the list.
                                vax = new ViridiaAlarm(alarmid, alarmuid, alarmchannelno, alarmmessage, alarmtime);
                                if (status == 2)
                                {
                                     vax.BMEXEndTime = VTime;
                                    vax.BMEXEndTimeUTC = VTimeUTC;
                                }
                                else if (status == 1)
                                {
                                    vax.BMEXSilenceTime = VTime;
                                    vax.BMEXSilenceTimeUTC = VTimeUTC;
                                     ViridiaAlarmList.Add(vax);
                                }
                                else if (status == 0)
                                {
                                    vax.BMEXStartTime = VTime;
                                    vax.BMEXStartTimeUTC = VTimeUTC;
                                     ViridiaAlarmList.Add(vax);
                                }
                            }
                            else
                            {
                                if (status == 2)
                                {
                                     vax.BMEXEndTime = VTime;
                                    vax.BMEXEndTimeUTC = VTimeUTC;
                                     ViridiaAlarmList.Remove(vax);
                                }
                                else if (status == 1)
                                {
                                    vax.BMEXSilenceTime = VTime;
                                    vax.BMEXSilenceTimeUTC = VTimeUTC;
                                }
                                else if (status == 0)
                                {
                                    vax.BMEXStartTime = VTime;
                                    vax.BMEXStartTimeUTC = VTimeUTC;
                                }
                            }
                        }

                    // The output uses the stored alarm, so an end written in a later data object
                    // still shows the start and silence times recorded earlier. All times are
                    // collection times, not the record's own alarm time.
                    if (ShowAlarms)
                        {
                            VsWriter.WriteStartElement("", "Alarm", "");
                            if (IsJSON)
                                VsWriter.WriteAttributeString("", "json:Array", "", "true");
                            VsWriter.WriteStartElement("", "Message", "");
                            VsWriter.WriteString(vax.AlarmMessage);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "ID", "");
                            VsWriter.WriteString(vax.AlarmID.ToString());
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "Level", "");
                            // The level is derived from the message text (see FindAlarmLevel).
                            // Kind and Severity are written as empty elements.
                            VsWriter.WriteString(FindAlarmLevel(vax.AlarmMessage).ToString());
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "StartTime", "");
                            VsWriter.WriteString(vax.BMEXStartTime);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "StartTimeUTC", "");
                            VsWriter.WriteString(vax.BMEXStartTimeUTC);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "SilenceTime", "");
                            VsWriter.WriteString(vax.BMEXSilenceTime);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "SilenceTimeUTC", "");
                            VsWriter.WriteString(vax.BMEXSilenceTimeUTC);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "EndTime", "");
                            VsWriter.WriteString(vax.BMEXEndTime);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "EndTimeUTC", "");
                            VsWriter.WriteString(vax.BMEXEndTimeUTC);
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "Kind", "");
                            VsWriter.WriteEndElement();
                            VsWriter.WriteStartElement("", "Severity", "");
                            VsWriter.WriteEndElement();
                            VsWriter.WriteEndElement();
                        }
                    }
                    if (ShowAlarms)
                        VsWriter.WriteEndElement();
                }
                else
                {
                    // A data object with no alarms still produces an empty Alarms element when
                    // alarms are shown.
                    if (ShowAlarms)
                    {
                        VsWriter.WriteStartElement("", "Alarms", "");
                        if (IsJSON)
                            VsWriter.WriteAttributeString("", "json:Array", "", "true");
                        VsWriter.WriteEndElement();
                    }
                }
            }
            catch (Exception e)
            {
                ConsoleLog(Filename, "ProcessAlerts", e.Message);
            }
        }
        /// <summary>
        /// Counts the '*' and '!' characters anywhere in the message, so "**X!" gives 3 and a
        /// message without them gives 0.
        /// </summary>
        public int FindAlarmLevel(string alarm)
        {
            int lvl = 0;
            for (int j = 0; j < alarm.Length; j++)
            {
                if (alarm[j] == '*' || alarm[j] == '!')
                    lvl++;
            }
            return lvl;
        }

        /// <summary>
        /// Builds the opening part of the output: the root element, a version note, and a FileInfo
        /// element with the name, size, EndByte, optional Unit and Bed, and a fixed family name.
        /// The closing root tag is removed from the returned text, and XmlFooter supplies it.
        /// </summary>
        public string XmlHeader(string filename)
        {
            MemoryStream ms = new MemoryStream();
            XmlTextWriter xW = new XmlTextWriter(ms, null);
            xW.Formatting = Formatting.Indented;
            xW.Indentation = 6;
            xW.Namespaces = false;
            xW.WriteStartDocument();

            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assem.GetName();
            string comment;
            // In XML mode the assembly's major.minor version goes into a comment. In JSON mode it
            // becomes a Version attribute next to the json prefix declaration.
            if (!IsJSON)
            {
                comment = "BedMasterEx StpToXml Converter Version " + assemblyName.Version.Major.ToString() + "." + assemblyName.Version.Minor.ToString();
                xW.WriteComment(comment);
                xW.WriteStartElement("", "BedMasterEx", "");
            }
            else
            {
                xW.WriteStartElement("", "BedMasterEx", "");
                xW.WriteAttributeString("", "xmlns:json", "", "http://james.newtonking.com/projects/json");
                xW.WriteAttributeString("", "Version", "", assemblyName.Version.Major.ToString() + "." + assemblyName.Version.Minor.ToString());
            }

            // The unit is the file name text before the first '_'. The bed is the second '_' part
            // up to its first '-'. For example, "U1_B2-3-100.stp" gives unit "U1" and bed "B2",
            // and a name with no '_' gives an empty bed.
            string filepath = Path.GetFileName(filename);
            string ext = Path.GetExtension(filepath);
            filepath = filepath.Replace(ext, "");
            string[] filearray = filepath.Split('_');
            string lastFolder = filearray[0];
            string bed = "";
            if (filearray.Length >= 2)
                bed = filearray[1];
            filearray = bed.Split('-');
           bed = filearray[0];
            // FileInfo.Length needs the file to exist. A missing file throws from here to the
            // caller, because this method has no handler.
            FileInfo fi = new FileInfo(filename);
            xW.WriteStartElement("", "FileInfo", "");
            xW.WriteStartElement("", "Filename", "");
            xW.WriteString(filename);
            xW.WriteEndElement();
            xW.WriteStartElement("", "Size", "");
            xW.WriteString(fi.Length.ToString());
            xW.WriteEndElement();
            // In socket mode EndByte holds the literal text {0}. Otherwise it is written empty.
            if (IsSocket)
            {
                xW.WriteStartElement("", "EndByte", "");
                xW.WriteString("{0}");
                xW.WriteEndElement();
            }
            else
            {
                xW.WriteStartElement("", "EndByte", "");
                xW.WriteEndElement();
            }
              if (!BlankHipa)
              {
                  xW.WriteStartElement("", "Unit", "");
                  xW.WriteString(lastFolder);
                  xW.WriteEndElement();
                 xW.WriteStartElement("", "Bed", "");
                 xW.WriteString(bed);
                 xW.WriteEndElement();
             }
            xW.WriteStartElement("", "FamilyType", "");
            xW.WriteString("Philips");
            xW.WriteEndElement();
            xW.WriteEndElement();  

            xW.WriteEndDocument();
            xW.Flush();
            string xml = Encoding.UTF8.GetString(ms.ToArray());
            xW.Close();
            // The header document was closed to keep the writer valid, so the closing root tag is
            // stripped here. Segments can then be appended before XmlFooter closes the root.
            return xml.Replace("</BedMasterEx>", "");
        }

        /// <summary>
        /// Returns the closing root tag that XmlHeader removed, so header plus segments plus footer
        /// form one document.
        /// </summary>
        public string XmlFooter()
        {
            return "</BedMasterEx>";
        }

        /// <summary>
        /// Ends the document, which closes the Segment element and anything still open. It flushes
        /// and decodes the stream as UTF-8, then closes the writer, so InitWaveChannels must run
        /// again before the next segment.
        /// </summary>
        public string ToXml()
        {
            try
            {
                VsWriter.WriteEndDocument();
                VsWriter.Flush();
                string xml = Encoding.UTF8.GetString(Ms.ToArray());
                VsWriter.Close();
                // The first 22 characters of the serialized text are removed before it is
                // returned. Changing the writer's start-document settings would change what those
                // characters are.
                return xml.Remove(0, 22);
            }
            catch (Exception e)
            {
                ConsoleLog(Filename, "ToXml", e.Message);
                return string.Empty;
            }
        }


        /// <summary>
        /// Converts the time to UTC and returns whole seconds since the Unix epoch, truncated
        /// toward zero. A Local or Unspecified kind is treated as local time.
        /// </summary>
        public int GetUTCTime(DateTime dt)
        {
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (int)((dt.ToUniversalTime() - dt1970).TotalSeconds);
        }

        /// <summary>
        /// The same conversion for a string, parsed with DateTime.Parse under the current culture
        /// before conversion.
        /// </summary>
        public int GetUTCTime(string strdt)
        {
            DateTime dt = DateTime.Parse(strdt);
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (int)((dt.ToUniversalTime() - dt1970).TotalSeconds);
        }

        /// <summary>
        /// The inverse of GetUTCTime: it adds the Unix seconds to the epoch and returns local time.
        /// Rhe vitals, import and patient name code uses it to turn stored seconds into displayed
        /// times.
        /// </summary>
        private DateTime ParDateTime(int unixTime)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dateTime = dateTime.AddSeconds(unixTime);
            return dateTime.ToLocalTime();
        }

        /// <summary>
        /// Every log line names the file, the method label passed in and the current segment
        /// number, followed by a blank line.
        /// </summary>
        private void ConsoleLog(string file,string loc,string msg)
        {
            Console.WriteLine(string.Format("{0} ({1}) Segment: {2}, MSG: {3}", file, loc, SegmentNum, msg));
            Console.WriteLine();
        }

        /// <summary>
        /// Restricts the import deserializer to ArrayList and names beginning with "WDeviceData.".
        /// Each allowed type is resolved with its assembly name, and any other type raises a
        /// SerializationException.
        /// </summary>
        private sealed class ImportDataBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(ArrayList).FullName || typeName.StartsWith("WDeviceData."))
                    return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                throw new SerializationException("Unexpected type in imported data: " + typeName);
            }
        }
    }
}
