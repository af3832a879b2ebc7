/*
 * Builds synthetic Philips Viridia and PIIC iX recordings with StpFiles, runs the converter on
 * them and checks the XML it writes. ViridiaFile and PiicFile are public and static so PollDbTests
 * can reuse the same recordings. Every time in them is an offset from T0. Each test loads the
 * output path returned by Converter.Run into an XDocument and walks the Segment elements in file
 * order, so segs[k] is the k-th segment written. Local and Value are small lookups that the
 * assertions share.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using WDeviceData;
using Xunit;
using P = WDeviceData.ViridiaParCodes.ParTypes;
using E = WDeviceData.ViridiaParCodes.EmeParCode;

namespace StpToolkit.Tests
{
    public class PhilipsTests
    {
        /// <summary>
        /// Base instant in Unix seconds, the same value as UnityTests.T0. Every record, vital and
        /// alarm time below is an offset from it.
        /// </summary>
        public const int T0 = 1700000000;

        /// <summary>
        /// Formats a Unix time as local wall-clock text, the form the Viridia output uses for
        /// CollectionTime. The text depends on the machine's time zone and culture, so assertions
        /// compare against this call rather than a literal.
        /// </summary>
        static string Local(int t)
        {
            return DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString();
        }

        /// <summary>
        /// Two waves per segment, each with exactly the 125 samples that StpFiles.Data writes. II
        /// holds 100 everywhere with grid 0–200 and calibration 0–1, so the expected 0.5 is 100
        /// sitting halfway across the grid, mapped onto that calibration range. SpO2 leaves grid
        /// and calibration at zero and carries the caller's sample.
        /// </summary>
        static StpFiles.Wave[] Waves(int sample)
        {
            return new[]
            {
                new StpFiles.Wave { Par = P.II_PAR, Samples = Enumerable.Repeat(100, 125).ToArray(), GridLo = 0, GridHi = 200, CalLo = 0, CalHi = 1 },
                new StpFiles.Wave { Par = P.SPO2_PAR, Samples = Enumerable.Repeat(sample, 125).ToArray() }
            };
        }

        // Three segments: demographics, waves, vitals and an alarm that starts, is silenced and ends.
        public static string ViridiaFile(string dir, int sample = 7)
        {
            // One record per vital kind. NBP carries three values and the older time T0 − 30.
            // Temperature is Float11073(372, -1), mantissa 372 with exponent -1, expected as 37.2.
            // RESP's 0x007FFFFF is expected to come out as NODATA.
            StpFiles.VRec[] vitals =
            {
                new StpFiles.VRec { Label = P.HR_PAR, Time = T0, Values = new[] { StpFiles.Float11073(80, 0) } },
                new StpFiles.VRec { Label = P.NBP_PAR, Time = T0 - 30, Values = new[] { StpFiles.Float11073(120, 0), StpFiles.Float11073(80, 0), StpFiles.Float11073(93, 0) } },
                new StpFiles.VRec { Label = P.RHYTHM_PAR, Time = T0, Values = new[] { (int)ViridiaParCodes.RhythmCodes.ATRIAL_FIB } },
                new StpFiles.VRec { Label = P.TEMP_PAR, Time = T0, Values = new[] { StpFiles.Float11073(372, -1) } },
                new StpFiles.VRec { Label = P.RESP_PAR, Time = T0, Values = new[] { 0x007FFFFF } }
            };
            // Builds the same alarm with a given status and start time. The segments pass statuses
            // 0, 1 and 2 but always T0 as the start, so any silence or end time in the output must
            // come from the segment's own time, T0 + 1 or T0 + 2.
            Func<int, int, StpFiles.Alarm[]> alarm = (status, t) => new[] { new StpFiles.Alarm { Uid = 1, Id = 5, Status = status, Time = t, Message = "**FC ÉLEVÉE" } };
            // The file name carries unit, bed and T0. Each Bytes call below becomes one segment,
            // written as its own zlib block.
            return StpFiles.Write(Path.Combine(dir, "ICU_BED01-" + T0 + ".Stp"),
                StpFiles.Bytes(w =>
                {
                    StpFiles.Demo(w, "BED01", "Jane", "Doe", "MRN100");
                    StpFiles.Data(w, T0, Waves(sample), vitals, alarm(0, T0));
                    // Only the first segment gets an import object, which is why segs[1] expects
                    // no imported vitals. Birthweight's label "{0} g" is a format that receives
                    // the value, expected as "3200 g".
                    StpFiles.Import(w, StpFiles.Vpd(E.HR_PAR, 70, T0), StpFiles.Vpd(E.BIRTHWEIGHT_PAR, 3200, T0, "{0} g"));
                }),
                StpFiles.Bytes(w => StpFiles.Data(w, T0 + 1, Waves(sample), vitals, alarm(1, T0))),
                StpFiles.Bytes(w => StpFiles.Data(w, T0 + 2, Waves(sample), vitals, alarm(2, T0))));
        }

        // A segment of demographics alone, which holds no time, then segments at T0, T0 + 1 and T0 + 2;
        // every object is of the second demographics and data types.
        public static string ViridiaFile2(string path)
        {
            // Overwrites byte 0 of a segment in place. That byte is the low byte of the
            // little-endian object type that Demo or Data writes first, and the other three bytes
            // of that int stay as they were.
            Func<ViridiaObjectTypes, byte[], byte[]> retype = (type, segment) =>
            {
                segment[0] = (byte)type;
                return segment;
            };
            return StpFiles.Write(path, new[] { retype(ViridiaObjectTypes.PATIENT_DEMO_OBJECT2, StpFiles.Bytes(w => StpFiles.Demo(w, "BED02", "John", "Roe", "MRN101"))) }
                .Concat(Enumerable.Range(0, 3).Select(k => retype(ViridiaObjectTypes.PATIENT_DATA_OBJECT2,
                    StpFiles.Bytes(w => StpFiles.Data(w, T0 + k, Waves(7), new StpFiles.VRec[0], new StpFiles.Alarm[0]))))).ToArray());
        }

        /// <summary>
        /// Returns the Value text of the first VitalSign whose Parameter matches. First throws when
        /// nothing matches, so a missing vital fails the test instead of yielding null.
        /// </summary>
        static string Value(XElement vitals, string par)
        {
            return vitals.Elements("VitalSign").First(v => (string)v.Element("Parameter") == par).Element("Value").Value;
        }

        [Fact]
        public void ViridiaFileConvertsWithP()
        {
            string xml = Converter.Run(ViridiaFile(StpFiles.TempDir()), "-p", "-d");
            XDocument doc = XDocument.Load(xml);
            XElement[] segs = doc.Root.Elements("Segment").ToArray();
            // One Segment per zlib block written by ViridiaFile.
            Assert.Equal(3, segs.Length);
            Assert.Equal("Philips", doc.Root.Element("FileInfo").Element("FamilyType").Value);

            XElement name = segs[0].Element("PatientName");
            // Demo wrote first name Jane and last name Doe, and the output joins them last name
            // first.
            Assert.Equal("Doe, Jane", name.Value);
            Assert.Equal("MRN100", (string)name.Attribute("ID"));

            XElement[] waves = segs[0].Element("Waveforms").Elements("WaveformData").ToArray();
            Assert.Equal("II", (string)waves[0].Attribute("Label"));
            Assert.Equal("mV", (string)waves[0].Attribute("UOM"));
            Assert.Equal(string.Join(",", Enumerable.Repeat("0.5", 125)), waves[0].Value);
            Assert.Equal("SPO2", (string)waves[1].Attribute("Label"));
            Assert.Equal("Uncalib", (string)waves[1].Attribute("UOM"));

            XElement vitals = segs[0].Element("VitalSigns");
            // Viridia output gives CollectionTime as local text, hence Local rather than the raw
            // T0.
            Assert.Equal(Local(T0), (string)vitals.Attribute("CollectionTime"));
            Assert.Equal("80", Value(vitals, "HR"));
            // This check relies on HR coming out first, as it was the first record written.
            Assert.Equal("bpm", (string)vitals.Elements("VitalSign").First().Element("Value").Attribute("UOM"));
            Assert.Equal("120", Value(vitals, "NBPs"));
            Assert.Equal("93", Value(vitals, "NBPm"));
            // NBPd is looked up by hand because its TimeUTC is checked, not its Value. It carries
            // the record's own T0 − 30 rather than the segment time.
            Assert.Equal((T0 - 30).ToString(), vitals.Elements("VitalSign").First(v => (string)v.Element("Parameter") == "NBPd").Element("TimeUTC").Value);
            // RhythmCodes.ATRIAL_FIB, written as a plain int, comes out as its display text.
            Assert.Equal("Atrial Fib", Value(vitals, "Rhythm"));
            Assert.Equal("37.2", Value(vitals, "Temp"));
            Assert.Equal("NODATA", Value(vitals, "RESP"));

            // One alarm per segment. The same Uid and Id in all three let the status change 0 → 1
            // → 2 be followed across segments.
            XElement[] alarms = segs.Select(s => s.Element("Alarms").Element("Alarm")).ToArray();
            Assert.Equal("**FC ÉLEVÉE", alarms[0].Element("Message").Value);
            Assert.Equal("2", alarms[0].Element("Level").Value);
            Assert.Equal(T0.ToString(), alarms[0].Element("StartTimeUTC").Value);
            // Status 0 in the first segment means nothing is silenced yet, written as -1.
            Assert.Equal("-1", alarms[0].Element("SilenceTimeUTC").Value);
            Assert.Equal((T0 + 1).ToString(), alarms[1].Element("SilenceTimeUTC").Value);
            // The start time stays T0 in the last segment, while the end time takes that segment's
            // T0 + 2.
            Assert.Equal(T0.ToString(), alarms[2].Element("StartTimeUTC").Value);
            Assert.Equal((T0 + 2).ToString(), alarms[2].Element("EndTimeUTC").Value);

            XElement imported = segs[0].Element("ImportedData").Element("VitalSigns");
            Assert.Equal("70", Value(imported, "HR"));
            Assert.Equal("3200 g", Value(imported, "Birthweight"));
            // ImportedData must still exist in segs[1] even with no import object, or the Element
            // call here would throw on null.
            Assert.Null(segs[1].Element("ImportedData").Element("VitalSigns"));
        }

        [Fact]
        public void Option32WritesThe32BitSamples()
        {
            string dir = StpFiles.TempDir();
            // 40000 doesn't fit in 16 bits. With -32 it is written whole; without it, the expected
            // -25536 is 40000 − 65536, the value a signed 16-bit short keeps.
            string file = ViridiaFile(dir, 40000);
            // Reads the first sample of the last WaveformData, which is the SpO2 wave built by
            // Waves.
            Func<string[], string> spo2 = args => XDocument.Load(Converter.Run(args)).Root.Element("Segment")
                .Element("Waveforms").Elements("WaveformData").Last().Value.Split(',')[0];
            Assert.Equal("40000", spo2(new[] { file, "-p", "-32" }));
            Assert.Equal("-25536", spo2(new[] { file, "-p" }));
        }

        public static string PiicFile(string dir)
        {
            // Patient XML stored as UTF-8 text. DisplayName is expected verbatim as the patient
            // name and PrimaryId as its ID.
            string patient = "<PatientUpdateResponse><Patient><PatientInfo><DisplayName>ROE, RICHARD</DisplayName><PrimaryId>MRN200</PrimaryId></PatientInfo></Patient></PatientUpdateResponse>";
            // 128 samples of four hex digits: index 1 is "0201" and the rest are "0A00". The
            // expected 258 and 10 show each byte pair is read low byte first: 0x0102 = 258 and
            // 0x000A = 10. No scaling is applied despite the calibration attributes.
            string samples = string.Concat(Enumerable.Range(0, 128).Select(i => (i == 1 ? "0201" : "0A00")));
            // Time is the same instant as T0. PLETH has only a SamplePeriod of 32 and no samples.
            // II has period 8, the 128 samples and an unavailable range from 126 to 128.
            string physio = "<PhysioData><Time>2023-11-14T22:13:20Z</Time>" +
                "<Alerts><Alert><Label>***APNEA</Label><Code>3001</Code><Severity>0</Severity><Kind>0</Kind><IsSilenced>1</IsSilenced></Alert></Alerts>" +
                "<Waves><Wave><WaveAttributes><WaveAttribute><PhysioId>150452</PhysioId><Label>PLETH</Label></WaveAttribute></WaveAttributes>" +
                "<WaveSegments><WaveSegment><SamplePeriod>32</SamplePeriod></WaveSegment></WaveSegments></Wave>" +
                "<Wave><WaveAttributes><WaveAttribute><PhysioId>131330</PhysioId><Label>II</Label><UnitLabel>mV</UnitLabel>" +
                "<CalibrationAbsUpper>1</CalibrationAbsUpper><CalibrationAbsLower>0</CalibrationAbsLower><CalibrationScaledUpper>200</CalibrationScaledUpper><CalibrationScaledLower>0</CalibrationScaledLower>" +
                "</WaveAttribute></WaveAttributes><WaveSegments><WaveSegment><SamplePeriod>8</SamplePeriod><WaveSamples>" + samples + "</WaveSamples>" +
                "<UnavailableSamples><SampleRange><Start>126</Start><Stop>128</Stop></SampleRange></UnavailableSamples></WaveSegment></WaveSegments></Wave></Waves></PhysioData>";
            // SpO2's 8388607 equals 0x7FFFFF, the same value RESP carries in ViridiaFile, and is
            // expected as NODATA. GCS's "{0} pts" label is expected as "14 pts". The NBP entry
            // keeps its own T0 − 60.
            ViridiaParData[] vitals =
            {
                StpFiles.Vpd(E.NullParCode, 0, T0),
                StpFiles.Vpd(E.HR_PAR, 61, T0),
                StpFiles.Vpd(E.NBP_S_PAR, 118, T0 - 60),
                StpFiles.Vpd(E.RhyhtmcodeParCode, (float)ViridiaParCodes.RhythmCodes.SINUS_RHYTHM, T0),
                StpFiles.Vpd(E.GcsEmeParCode, 14, T0, "{0} pts"),
                StpFiles.Vpd(E.SPO2_PAR, 8388607, T0)
            };
            // The first segment holds each iX object kind, each written as type, length and blob.
            // The second holds only vitals at T0 + 1, which PollDbTests uses to place the second
            // patient name.
            return StpFiles.Write(Path.Combine(dir, "PICU_BED07-" + T0 + ".Stp"),
                StpFiles.Bytes(w =>
                {
                    StpFiles.Ix(w, ViridiaObjectTypes.iC_WAVETIME, Encoding.UTF8.GetBytes(patient));
                    StpFiles.Ix(w, ViridiaObjectTypes.iC_VITTIM, StpFiles.Serialize(new System.Collections.ArrayList(vitals)));
                    StpFiles.Ix(w, ViridiaObjectTypes.iC_SEGMENT, Encoding.UTF8.GetBytes(physio));
                    // The alarm-info object carries a vitals list with CVP 9, which the test
                    // expects among the imported vitals.
                    StpFiles.Ix(w, ViridiaObjectTypes.iC_ALARMINFO, StpFiles.Serialize(new System.Collections.ArrayList { StpFiles.Vpd(E.CVP_PAR, 9, T0) }));
                    // 300 zero bytes of video. Nothing asserts on it, but conversion has to get
                    // past it to reach the end of the segment.
                    StpFiles.IxVideo(w, T0, new byte[300]);
                }),
                StpFiles.Bytes(w => StpFiles.Ix(w, ViridiaObjectTypes.iC_VITTIM, StpFiles.Serialize(new System.Collections.ArrayList { StpFiles.Vpd(E.NullParCode, 0, T0 + 1), StpFiles.Vpd(E.HR_PAR, 62, T0 + 1) }))));
        }

        [Fact]
        public void PiicIxFileConvertsWithPix()
        {
            XDocument doc = XDocument.Load(Converter.Run(PiicFile(StpFiles.TempDir()), "-pix"));
            Assert.Equal("PhilipsIX", doc.Root.Element("FileInfo").Element("FamilyType").Value);
            XElement seg = doc.Root.Element("Segment");

            Assert.Equal("ROE, RICHARD", seg.Element("PatientName").Value);
            Assert.Equal("MRN200", (string)seg.Element("PatientName").Attribute("ID"));

            XElement vitals = seg.Element("VitalSigns");
            // Unlike the Viridia output, the iX output gives CollectionTimeUTC as Unix seconds.
            Assert.Equal(T0.ToString(), (string)vitals.Attribute("CollectionTimeUTC"));
            Assert.Equal("61", Value(vitals, "HR"));
            Assert.Equal((T0 - 60).ToString(), vitals.Elements("VitalSign").First(v => (string)v.Element("Parameter") == "NBPs").Element("TimeUTC").Value);
            Assert.Equal("Sinus Rhythm", Value(vitals, "Rhythm"));
            Assert.Equal("14 pts", Value(vitals, "GCS"));
            Assert.Equal("NODATA", Value(vitals, "SpO2"));

            XElement alarm = seg.Element("Alarms").Element("Alarm");
            Assert.Equal("***APNEA", alarm.Element("Message").Value);
            // Alert severity 0 is expected as Level 3 and Severity Red. IsSilenced 1 gives a
            // silence time equal to the PhysioData time, T0.
            Assert.Equal("3", alarm.Element("Level").Value);
            Assert.Equal(T0.ToString(), alarm.Element("SilenceTimeUTC").Value);
            Assert.Equal("Red", alarm.Element("Severity").Value);

            // a sample period it doesn't know leaves that wave without samples, and closes it
            Assert.Equal(new[] { "PLETH", "II" }, seg.Element("Waveforms").Elements("WaveformData").Select(d => (string)d.Attribute("Label")));
            XElement wave = seg.Element("Waveforms").Elements("WaveformData").Last();
            Assert.Equal("II", (string)wave.Attribute("Label"));
            // All 128 samples are counted, including those in the unavailable range.
            Assert.Equal("128", (string)wave.Attribute("Samples"));
            string[] samples = wave.Value.Split(',');
            Assert.Equal(new[] { "10", "258", "10" }, samples.Take(3));
            // Index 127 falls in the unavailable range 126–128 and is filled with -32768.
            Assert.Equal("-32768", samples[127]);

            // CVP came from the iC_ALARMINFO blob, not the vitals blob, yet it is expected under
            // ImportedData.
            Assert.Equal("9", Value(seg.Element("ImportedData").Element("VitalSigns"), "CVP"));
        }
    }
}
