/*
 * Tests the converter's command-line options on small recordings built for each test. Most runs go
 * in-process through Converter.Run, which returns the output path. Runs that need Main itself go
 * through RunProgram, which starts the built program and checks its exit code, or RunInTerminal,
 * which starts it inside a tmux session because Main's progress line needs a real console. Results
 * are mostly compared by the N attribute of the output's Segment elements, so a test names exactly
 * which segments an option kept.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using WDeviceData;
using Xunit;

namespace StpToolkit.Tests
{
    public class OptionTests
    {
        /// <summary>
        /// T0 is shared with the Philips recordings, so expected times and file names line up with
        /// how those files were built.
        /// </summary>
        const int T0 = PhilipsTests.T0;

        static string[] SegmentNumbers(string xml)
        {
            return XDocument.Load(xml).Root.Elements("Segment").Select(s => (string)s.Attribute("N")).ToArray();
        }

        static string Local(int t)
        {
            // -stime and -etime take local time in the current culture's default format, so the
            // expected strings are built the same way.
            return DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString();
        }

        [Fact]
        public void JsonIsValidFromTheFirstSegmentAndFromALaterOne()
        {
            string file = PhilipsTests.ViridiaFile(StpFiles.TempDir());
            // The JSON mirrors the XML: attributes appear as "@"-prefixed properties, element text
            // as "#text", and repeated elements as arrays.
            string json = Converter.Run(file, "-p", "-json");
            Assert.EndsWith(".json", json);
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(json)))
            {
                JsonElement root = doc.RootElement.GetProperty("BedMasterEx");
                Assert.Equal("Philips", root.GetProperty("FileInfo").GetProperty("FamilyType").GetString());
                Assert.Equal(new[] { "0", "1", "2" }, root.GetProperty("Segment").EnumerateArray().Select(s => s.GetProperty("@N").GetString()));
                Assert.Equal("80", root.GetProperty("Segment")[2].GetProperty("VitalSigns")[0].GetProperty("VitalSign")[0].GetProperty("Value").GetProperty("#text").GetString());
            }
            // Starting at segment 1 still has to give parseable JSON with just that segment.
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Converter.Run(file, "-p", "-json", "-s", "1", "-e", "1"))))
                Assert.Equal(new[] { "1" }, doc.RootElement.GetProperty("BedMasterEx").GetProperty("Segment").EnumerateArray()
                    .Select(s => s.GetProperty("@N").GetString()));
        }

        [Fact]
        public void SegmentAndByteRangesConvertJustThoseSegments()
        {
            string file = PhilipsTests.ViridiaFile(StpFiles.TempDir());
            // -s and -e are inclusive, so "-s 1 -e 1" converts one segment.
            Assert.Equal(new[] { "1" }, SegmentNumbers(Converter.Run(file, "-p", "-s", "1", "-e", "1")));

            string whole = Converter.Run(file, "-p");
            // -byte starts at a byte offset. Given the last segment's Offset, only that segment is
            // converted; its collection time of T0 + 2 confirms which one it is.
            string offset = (string)XDocument.Load(whole).Root.Elements("Segment").Last().Attribute("Offset");
            XElement[] segs = XDocument.Load(Converter.Run(file, "-p", "-byte", offset)).Root.Elements("Segment").ToArray();
            Assert.Single(segs);
            Assert.Equal(offset, (string)segs[0].Attribute("Offset"));
            Assert.Equal((T0 + 2).ToString(), (string)segs[0].Element("VitalSigns").Attribute("CollectionTimeUTC"));
        }

        /// <summary>
        /// step is how far past T0 segment 1's time lies in that family's test file, so a range of
        /// exactly that instant must select segment 1 alone.
        /// </summary>
        [Theory]
        [InlineData("-p", 1)]
        [InlineData("-pix", 1)]
        [InlineData("-u", 4)]
        public void TimeRangeFindsTheSegmentThroughEachFamily(string family, int step)
        {
            string dir = StpFiles.TempDir();
            string file = family == "-p" ? PhilipsTests.ViridiaFile(dir) : family == "-pix" ? PhilipsTests.PiicFile(dir) : UnityTests.UnityFile(dir);
            string when = Local(T0 + step);
            Assert.Equal(new[] { "1" }, SegmentNumbers(Converter.Run(file, family, "-stime", when, "-etime", when)));
        }

        [Fact]
        public void TimeRangeSkipsSegmentsThatHoldNoTime()
        {
            string dir = StpFiles.TempDir();
            // This run uses the terminal. With no -o, the XML is written next to the input with
            // its extension changed, which the next line reads.
            string file = PhilipsTests.ViridiaFile2(Path.Combine(dir, "ICU_BED02-" + T0 + ".Stp"));
            string when = Local(T0 + 1);
            Assert.Contains("Processed", RunInTerminal(file, "-p", "-stime", when, "-etime", when));
            Assert.Equal(new[] { "2" }, SegmentNumbers(Path.ChangeExtension(file, ".xml")));

            // a PIIC iX vitals block with no parameters
            Func<ViridiaParData[], byte[]> vitals = pars => StpFiles.Bytes(w => StpFiles.Ix(w, ViridiaObjectTypes.iC_VITTIM, StpFiles.Serialize(new ArrayList(pars))));
            // There are three PIIC iX vitals blocks, the middle one with no parameters. With a
            // range from T0 to T0 + 1, the empty segment between the two timed ones is still
            // written.
            string piic = StpFiles.Write(Path.Combine(dir, "PICU_BED07-" + T0 + ".Stp"), vitals(new[] { StpFiles.Vpd(ViridiaParCodes.EmeParCode.NullParCode, 0, T0) }),
                vitals(new ViridiaParData[0]), vitals(new[] { StpFiles.Vpd(ViridiaParCodes.EmeParCode.NullParCode, 0, T0 + 1) }));
            Assert.Equal(new[] { "0", "1", "2" }, SegmentNumbers(Converter.Run(piic, "-pix", "-stime", Local(T0), "-etime", Local(T0 + 1))));
        }

        [Fact]
        public void DirWithATimeRangeConvertsEveryFileInItsOwnRange()
        {
            string dir = StpFiles.TempDir(), outDir = StpFiles.TempDir();
            string first = PhilipsTests.ViridiaFile(StpFiles.TempDir()), second = PhilipsTests.ViridiaFile2(Path.Combine(StpFiles.TempDir(), "second.Stp"));
            // Odd numbers copy the first recording and even numbers the second. Each file must
            // then give its own segment for the same instant: "1" for odd files and "2" for even
            // ones.
            for (int i = 1; i <= 23; i++)   // more files than run at once
                File.Copy(i % 2 == 1 ? first : second, Path.Combine(dir, "ICU_BED" + i.ToString("00") + "-" + T0 + ".Stp"));
            string when = Local(T0 + 1);
            RunInTerminal("-dir", dir, "-p", "-stime", when, "-etime", when, "-o", outDir);
            string[] outputs = Directory.GetFiles(outDir).OrderBy(n => n).ToArray();
            Assert.Equal(Enumerable.Range(1, 23).Select(i => "ICU_BED" + i.ToString("00") + "-" + T0 + ".xml"), outputs.Select(Path.GetFileName));
            Assert.Equal(Enumerable.Range(1, 23).Select(i => i % 2 == 1 ? "1" : "2"), outputs.Select(o => string.Join(",", SegmentNumbers(o))));
        }

        [Fact]
        public void DirConvertsEveryStpFileToItsOwnOutput()
        {
            string dir = StpFiles.TempDir(), outDir = StpFiles.TempDir();
            PhilipsTests.ViridiaFile(dir);
            // The second recording gets a different bed name, so the two outputs cannot collide.
            File.Move(PhilipsTests.ViridiaFile(StpFiles.TempDir()), Path.Combine(dir, "ICU_BED09-" + T0 + ".Stp"));
            string screen = RunInTerminal("-dir", dir, "-p", "-json", "-o", outDir);
            Assert.Contains("Processed", screen);
            string[] outputs = Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "ICU_BED01-" + T0 + ".json", "ICU_BED09-" + T0 + ".json" }, outputs);
            // Parsing fails if the JSON is invalid; the document is disposed at once.
            JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, outputs[1]))).Dispose();
        }

        [Fact]
        public async Task NetSendsEachSegmentFramedToTheListener()
        {
            string file = PhilipsTests.ViridiaFile(StpFiles.TempDir());
            // Port 0 lets the system pick a free port. The accept task reads until the converter
            // closes the connection, so every segment must arrive on that one connection.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> received = Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                using (StreamReader r = new StreamReader(c.GetStream(), Encoding.ASCII))
                    return r.ReadToEnd();
            });
            Converter.Run(file, "-p", "-net", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            // The time limit makes a converter that never closes the socket fail the test instead
            // of hanging it.
            string text = await received.WaitAsync(TimeSpan.FromSeconds(10));
            listener.Stop();

            // The messages arrive back to back, so splitting on the XML declaration and adding it
            // back gives one document per segment.
            string[] messages = text.Split("<?xml", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, messages.Length);
            XDocument[] docs = messages.Select(m => XDocument.Parse("<?xml" + m)).ToArray();
            Assert.All(docs, d => Assert.Single(d.Root.Elements("Segment")));
            long[] ends = docs.Select(d => long.Parse(d.Root.Element("FileInfo").Element("EndByte").Value)).ToArray();
            Assert.Equal(new FileInfo(file).Length, ends[2]);
            Assert.True(ends[0] < ends[1] && ends[1] < ends[2]);
            // Each message's EndByte is where its segment ends. The next segment's Offset is one
            // byte past it, and the last EndByte equals the file length.
            Assert.Equal(ends[0] + 1, long.Parse((string)docs[1].Root.Element("Segment").Attribute("Offset")));
        }

        [Fact]
        public void OutputOptionsDoWhatUsageSays()
        {
            string file = PhilipsTests.ViridiaFile(StpFiles.TempDir());
            string output = Path.Combine(StpFiles.TempDir(), "out.xml");
            string console;
            Assert.Equal(output, Converter.Run(out console, file, "-p", "-o", output, "-v"));
            XElement seg = XDocument.Load(output).Root.Element("Segment");
            Assert.NotNull(seg.Element("VitalSigns"));
            Assert.Equal("7,7", string.Join(",", seg.Element("Waveforms").Elements().Last().Value.Split(',').Take(2)));
            // -v prints a line for each segment as it is processed.
            Assert.Contains("Processing Segment 2", console);

            // With these flags, FileInfo has no Unit, and each segment keeps only an empty
            // ImportedData element.
            XDocument bare = XDocument.Load(Converter.Run(file, "-p", "-xp", "-xw", "-xalrm", "-blnk"));
            Assert.Null(bare.Root.Element("FileInfo").Element("Unit"));
            seg = bare.Root.Element("Segment");
            Assert.Equal(new[] { "ImportedData" }, seg.Elements().Select(e => e.Name.LocalName).Distinct());
            Assert.Empty(seg.Element("ImportedData").Elements());
        }

        static ProcessStartInfo Program(string exe, params string[] args)
        {
            // Both streams are redirected so the test can read the program's messages and errors.
            ProcessStartInfo psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            return psi;
        }

        static string RunProgram(params string[] args)
        {
            using (Process p = Process.Start(Program("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "StpToolkit.dll") }.Concat(args).ToArray())))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the test and shows everything the program printed.
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }

        // Main's progress line needs a real console: runs the built program in a tmux terminal.
        public static string RunInTerminal(params string[] args)
        {
            // A unique session name keeps concurrent or leftover sessions apart; it also names the
            // wait-for channel.
            string session = "stp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Each argument is single-quoted, with any embedded quote written as '\'', so the
            // shell passes it through unchanged. After the program ends, the command signals the
            // channel, then sleeps so the pane stays open long enough to be captured.
            string command = string.Join(" ", new[] { "dotnet", Path.Combine(AppContext.BaseDirectory, "StpToolkit.dll") }.Concat(args)
                .Select(a => "'" + a.Replace("'", "'\\''") + "'")) + "; tmux wait-for -S " + session + "; sleep 60";
            Action<string[]> tmux = a => { using (Process p = Process.Start(Program("tmux", a))) p.WaitForExit(60000); };
            tmux(new[] { "new-session", "-d", "-s", session, "-x", "200", "-y", "60", command });
            // This blocks until the program has finished and signalled.
            tmux(new[] { "wait-for", session });
            // capture-pane prints the pane (-p), joins wrapped lines (-J) and starts 500 lines
            // back in history (-S -500), so long output is not cut to the visible screen.
            using (Process p = Process.Start(Program("tmux", "capture-pane", "-p", "-J", "-S", "-500", "-t", session)))
            {
                string screen = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Killing the session ends the trailing sleep.
                tmux(new[] { "kill-session", "-t", session });
                return screen;
            }
        }

        [Fact]
        public void UsageAndErrorsPrintTheirMessageAndExit()
        {
            string file = PhilipsTests.ViridiaFile(StpFiles.TempDir());
            Assert.Contains("Usage: StpToolkit filename", RunProgram());
            Assert.Contains("does not exist!", RunProgram(Path.Combine(StpFiles.TempDir(), "NONE_BED-1.Stp")));
            Assert.Contains("Usage: StpToolkit filename", RunProgram(file, "-bogus"));
            // A second family option is rejected; only one may be set.
            Assert.Contains("may only be set once", RunProgram(file, "-p", "-u"));
            // The segment-order error is checked in the terminal run.
            Assert.Contains("EndSegment is less than StartSegment!", RunInTerminal(file, "-p", "-s", "2", "-e", "1"));
            // None of the error runs may leave an XML output behind.
            Assert.False(File.Exists(Path.ChangeExtension(file, ".xml")));
        }
    }
}
