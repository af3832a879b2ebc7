/*
 * Builds GE Unity recordings from parameter packets, serialized blocks and wave frames, converts
 * them with several options and checks patient, vitals, alarms, imported data and waveforms in the
 * XML. UnityFile is shared with PollDbTests. Chans and Pars fix the wave and parameter content, so
 * each expected count and value below can be traced back to them. Foreign and its test check that
 * serialized blocks of an unexpected type are not turned into objects.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using StpToXml;
using WDeviceData;
using Xunit;
using C = WDeviceData.UnityParCodes.EmeParCode;

namespace StpToolkit.Tests
{
    public class UnityTests
    {
        public const int T0 = 1700000000;

        /// <summary>
        /// The channels are expected to come out in this order. Each rate maps to samples per frame
        /// through Chan.PerFrame.
        /// </summary>
        static readonly StpFiles.Chan[] Chans =
        {
            new StpFiles.Chan { ParId = 8, Rate = 11, Sample = i => (short)(i % 100) },   // II, 240/s
            new StpFiles.Chan { ParId = 7, Rate = 13, Sample = i => 5 },                   // I, 960/s
            new StpFiles.Chan { ParId = 10, Rate = 12, Sample = i => 3 },                  // V, 480/s
            new StpFiles.Chan { ParId = 27, Rate = 10, Sample = i => 500 },                // BP1, 120/s
            new StpFiles.Chan { ParId = 39, Rate = 9, Sample = i => 1000 },                // SpO2, 60/s
            new StpFiles.Chan { ParId = 23, Rate = 9, Sample = i => 10 },                  // RESP
            new StpFiles.Chan { ParId = 42, Rate = 9, Sample = i => 40 }                   // CO2
        };

        /// <summary>
        /// Ten records, all at the packet time unless Time is set; ST1 is 10 s older. Status 2
        /// &lt;&lt; 5 is 64 and is expected as SpO2 quality 2. TEMP_1 is expected as NODATA, and CO
        /// is expected to be left out.
        /// </summary>
        static StpFiles.URec[] Pars(int t)
        {
            return new[]
            {
                new StpFiles.URec { Code = C.ECG_HR, Value = 72, Lo = 50, Hi = 120 },
                new StpFiles.URec { Code = C.ART_S, Channel = 1, Value = 120, Lo = 90, Hi = 160 },
                new StpFiles.URec { Code = C.ART_D, Channel = 1, Value = 80, Lo = 60 },
                new StpFiles.URec { Code = C.SPO2_PCT, Value = 97, Status = 2 << 5, Lo = 90, Hi = 100 },
                new StpFiles.URec { Code = C.RESP_RATE, Value = 16 },
                new StpFiles.URec { Code = C.CO2_EXP, Channel = 1, Value = 35 },
                new StpFiles.URec { Code = C.ECG_1_ST, Value = 1.2f, Time = t - 10 },
                new StpFiles.URec { Code = C.ECG_V1_ST, Value = -0.5f, Lo = -20 },
                new StpFiles.URec { Code = C.TEMP_1, Value = 8388607 },
                new StpFiles.URec { Code = C.CO, Value = -32768 }
            };
        }

        // Two segments of two parameter packets, each followed by 2 s of wave frames (60 a second).
        public static string UnityFile(string dir, int dispConfigSize = 34, string unit = "CCU")
        {
            // Both segments share seq, so sequence numbers keep counting across them and only the
            // deliberate skip leaves a gap.
            int seq = 0;
            Func<int, string, byte[]> segment = (t, secondPid) => StpFiles.Bytes(w =>
            {
                for (int p = 0; p < 2; p++)
                {
                    // Packets at t and t + 2, each followed by 120 frames.
                    int time = t + 2 * p;
                    StpFiles.ParPacket(w, time, 1234, "DOE^JOHN", Pars(time));
                    // Only the first packet of the first segment carries the import and alarm
                    // blocks.
                    if (time == T0)
                    {
                        StpFiles.UnityBlock(w, 0x55, new ArrayList { new UnityParData { Par = C.CVP_M, ParValue = 8, ParTime = T0 } });
                        StpFiles.UnityBlock(w, 86, new AlarmObject { AlarmLevel = 7, AlarmMessage = "HR HI", AlarmParcode = 15, AlarmStart = T0 - 4, CurrentTime = T0 });
                    }
                    // The first packet of each segment gives MRN1 and the second gives secondPid.
                    // The second segment therefore switches to MRN2 at T0 + 6, the expected
                    // PatientUpdate time.
                    StpFiles.UnityBlock(w, 0x57, new UnityPidObject { pid = p == 0 ? "MRN1" : secondPid, agecode = 1 });
                    for (int n = 0; n < 120; n++)
                    {
                        if (t != T0 && p == 0 && n == 60)
                            seq++;                                  // a lost wave packet
                        // Adding 120 per packet keeps sample indices running across the two
                        // packets. Only each packet's first frame carries the display-config
                        // block.
                        StpFiles.Frame(w, (byte)(seq++), n + 120 * p, Chans, n == 0 ? dispConfigSize : 0);
                    }
                }
            });
            // Segments at T0 and T0 + 4.
            return StpFiles.Write(Path.Combine(dir, unit + "_BED02-" + T0 + ".Stp"), segment(T0, "MRN1"), segment(T0 + 4, "MRN2"));
        }

        static XElement Vital(XElement seg, string par)
        {
            return seg.Element("VitalSigns").Elements("VitalSign").First(v => (string)v.Element("Parameter") == par);
        }

        [Theory]
        [InlineData("-d")]
        [InlineData("-u", "-d")]
        public void UnityFileConverts(params string[] options)
        {
            string file = UnityFile(StpFiles.TempDir());
            // Options follow the file path.
            XDocument doc = XDocument.Load(Converter.Run(new[] { file }.Concat(options).ToArray()));
            Assert.Equal("GEMarquette", doc.Root.Element("FileInfo").Element("FamilyType").Value);
            XElement[] segs = doc.Root.Elements("Segment").ToArray();
            Assert.Equal(2, segs.Length);

            XElement name = segs[0].Element("PatientName");
            Assert.Equal("DOE^JOHN", name.Value);
            Assert.Equal("MRN1", (string)name.Attribute("ID"));
            Assert.Equal("1", (string)name.Attribute("AgeCode"));
            Assert.Equal(T0.ToString(), (string)name.Attribute("TimeUTC"));
            XElement update = segs[1].Element("PatientUpdate");
            Assert.Equal("MRN2", (string)update.Attribute("NewPatientID"));
            Assert.Equal((T0 + 6).ToString(), (string)update.Attribute("TimeUTC"));

            XElement[] vitals = segs[0].Elements("VitalSigns").ToArray();
            Assert.Equal(new[] { T0.ToString(), (T0 + 2).ToString() }, vitals.Select(v => (string)v.Attribute("CollectionTimeUTC")));
            XElement hr = Vital(segs[0], "HR");
            Assert.Equal("72", hr.Element("Value").Value);
            Assert.Equal("50", hr.Element("AlarmLimitLow").Value);
            // The HR HI alarm's message appears as the label of HR's high limit.
            Assert.Equal("HR HI", (string)hr.Element("AlarmLimitHigh").Attribute("Label"));
            Assert.Equal("120", hr.Element("AlarmLimitHigh").Value);
            Assert.Equal("1", Vital(segs[0], "ART-S").Element("BpChannel").Value);
            Assert.Equal("160", Vital(segs[0], "ART-S").Element("AlarmLimitHigh").Value);
            Assert.Equal("2", (string)Vital(segs[0], "SPO2-%").Element("Value").Attribute("Q"));
            // The low limit -20 is expected as -2.0, while the value -0.5 is shown as is.
            Assert.Equal("-2.0", Vital(segs[0], "ST-V1").Element("AlarmLimitLow").Value);
            Assert.Equal("-0.5", Vital(segs[0], "ST-V1").Element("Value").Value);
            Assert.Equal((T0 - 10).ToString(), Vital(segs[0], "ST1").Element("TimeUTC").Value);
            // a high limit of -32768 is no limit, whatever the low one
            Assert.Equal(new[] { "60", "", "-2.0", "" }, new[] { "ART-D", "ST-V1" }.SelectMany(p =>
                new[] { Vital(segs[0], p).Element("AlarmLimitLow").Value, Vital(segs[0], p).Element("AlarmLimitHigh").Value }));
            // The default Lo of -1 gives an empty low limit.
            Assert.Equal("", Vital(segs[0], "RESP").Element("AlarmLimitLow").Value);
            Assert.Equal("NODATA", Vital(segs[0], "TMP-1").Element("Value").Value);
            // CO's -32768 keeps it out of the vitals entirely.
            Assert.DoesNotContain(vitals[0].Elements("VitalSign"), v => (string)v.Element("Parameter") == "CO");

            XElement alarm = segs[0].Element("Alarms").Element("Alarm");
            Assert.Equal("HR HI", alarm.Element("Message").Value);
            // AlarmLevel 7 is expected as Crisis, and the start time is the block's AlarmStart, T0
            // − 4.
            Assert.Equal("Crisis", alarm.Element("Level").Value);
            Assert.Equal((T0 - 4).ToString(), alarm.Element("StartTimeUTC").Value);
            Assert.Equal("8", Vital(segs[0].Element("ImportedData"), "CVP-M").Element("Value").Value);

            XElement waves = segs[0].Element("Waveforms");
            Assert.Equal("1234", (string)waves.Attribute("TTX"));
            XElement[] data = waves.Elements("WaveformData").ToArray();
            Assert.Equal(new[] { "II", "I", "V", "ART", "SPO2", "RR", "CO2" }, data.Select(d => (string)d.Attribute("Label")));
            // Each count is one packet's 120 frames times samples per frame: II 4 → 480, I 16 →
            // 1920, V 8 → 960, BP1 2 → 240, and 1 → 120 for the 60/s channels.
            Assert.Equal(new[] { "480", "1920", "960", "240", "120", "120", "120" }, data.Select(d => (string)d.Attribute("Samples")));
            Assert.Equal("mmHg", (string)data[3].Attribute("UOM"));
            // Raw 500 on BP1 is expected as 100.0 mmHg, and raw 40 on CO2 as 10.
            Assert.All(data[3].Value.Split(','), v => Assert.Equal("100.0", v));
            Assert.All(data[6].Value.Split(','), v => Assert.Equal("10", v));
            Assert.Equal(480, data[0].Value.Split(',').Length);

            // The fifth wave, SpO2, of the second segment spans the skipped sequence number. The
            // test expects -1277.952 somewhere in it.
            string[] spo2Gap = segs[1].Element("Waveforms").Elements("WaveformData").ElementAt(4).Value.Split(',');
            Assert.Contains("-1277.952", spo2Gap);
        }

        [Serializable]
        public class Foreign
        {
            /// <summary>
            /// Static, so the test can tell whether any instance was deserialized; only Done sets
            /// it.
            /// </summary>
            public static bool Made;

            [OnDeserialized]
            void Done(StreamingContext context)
            {
                Made = true;
            }
        }

        [Fact]
        public void BlocksOfAForeignTypeAreNotReadBack()
        {
            // Three segments, each a parameter packet followed by one block tagged 0x55, 86 or
            // 0x57 that holds a Foreign object. For 0x55 the object sits inside an ArrayList, as
            // that tag carried a list in UnityFile.
            string file = StpFiles.Write(Path.Combine(StpFiles.TempDir(), "CCU_BED02-" + T0 + ".Stp"),
                new byte[] { 0x55, 86, 0x57 }.Select(tag => StpFiles.Bytes(w =>
                {
                    StpFiles.ParPacket(w, T0, 1234, "DOE^JOHN", Pars(T0));
                    StpFiles.UnityBlock(w, tag, tag == 0x55 ? new ArrayList { new Foreign() } : new Foreign());
                })).ToArray());
            // Reset right before conversion, so only this run can set it.
            Foreign.Made = false;
            // All three segments must still come out even though none of their blocks is read
            // back.
            Assert.Equal(3, XDocument.Load(Converter.Run(file)).Root.Elements("Segment").Count());
            Assert.False(Foreign.Made);
        }

        [Fact]
        public void BlnkLeavesNoPatientNameOrIdButKeepsTheUpdate()
        {
            // Read as text, so a leftover name or ID anywhere in the file, attributes included,
            // fails the check.
            string xml = File.ReadAllText(Converter.Run(UnityFile(StpFiles.TempDir()), "-blnk"));
            Assert.DoesNotContain("DOE^JOHN", xml);
            Assert.DoesNotContain("MRN", xml);
            XElement update = XDocument.Parse(xml).Root.Elements("Segment").ElementAt(1).Element("PatientUpdate");
            Assert.Equal((T0 + 6).ToString(), (string)update.Attribute("TimeUTC"));
        }

        [Fact]
        public void CarescapeFileConvertsWithCs()
        {
            // A 50-byte display-config block instead of the default 34.
            string file = UnityFile(StpFiles.TempDir(), 50);
            XElement seg = XDocument.Load(Converter.Run(file, "-cs")).Root.Element("Segment");
            XElement[] data = seg.Element("Waveforms").Elements("WaveformData").ToArray();
            Assert.Equal(7, data.Length);
            // II's sample i % 100 gives 0, 1, 2, 3 in the first frame, so with -cs the larger
            // block still parses and the waves start at sample 0.
            Assert.Equal("0,1,2,3", string.Join(",", data[0].Value.Split(',').Take(4)));
            Assert.Equal("72", Vital(seg, "HR").Element("Value").Value);
        }
    }
}
