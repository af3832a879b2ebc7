/*
 * Starts a database server process from the test output directory and fills it with rows. It then
 * converts the Unity, Viridia and PIIC iX files from the other tests with -polldb and checks which
 * patient names, IDs and times end up in the XML. After the server is killed, a second Unity run
 * checks that conversion still writes every segment and reports the failed connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace StpToolkit.Tests
{
    public class PollDbTests
    {
        /// <summary>
        /// Same instant as PhilipsTests.T0, so the rows and all three files agree on times.
        /// </summary>
        const int T0 = UnityTests.T0;

        /// <summary>
        /// One "name|ID|TimeUTC" string per PatientName element. Distinct collapses the same name
        /// repeated across segments, so each change is listed once, in document order.
        /// </summary>
        static string[] Names(string xml)
        {
            return XDocument.Load(xml).Descendants("PatientName")
                .Select(n => n.Value + "|" + (string)n.Attribute("ID") + "|" + (string)n.Attribute("TimeUTC")).Distinct().ToArray();
        }

        [Fact]
        public void PollDbReadsPatientNamesFromTheDatabase()
        {
            // the program's own setting, StpToolkit.dll.config, points at the stand-in on this machine
            AppContext.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "StpToolkit.dll.config"));
            string dir = StpFiles.TempDir();
            string rows = Path.Combine(dir, "rows.sql");
            // Only the rows with 5 in the second column and 4 or 6 in the third appear in the
            // expected names. The row with 9 in the third column, and the row with 6 in the second
            // column (not the wavecycletable row's 5), are expected to be left out.
            File.WriteAllText(rows,
                "insert into wavecycletable values (" + T0 + ", " + (T0 + 100) + ", 5);" +
                "insert into eventtable values (" + T0 + ", 5, 4, 'DOE, JANE', 'MRN-A');" +
                "insert into eventtable values (" + (T0 + 2) + ", 5, 6, 'ROE, RICK', 'MRN-B');" +
                "insert into eventtable values (" + (T0 + 1) + ", 5, 9, 'NOT AN EVENT', 'X');" +
                "insert into eventtable values (" + (T0 + 1) + ", 6, 4, 'OTHER BED', 'Y');");
            // Only standard output is redirected, so the readiness line can be read from it.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // Arguments in order: the server assembly, 14330, the database file, the schema script
            // and the rows script.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "SqlServer.dll"), "14330", Path.Combine(dir, "bedmaster.db"),
                                         Path.Combine(AppContext.BaseDirectory, "BedMaster.sql"), rows })
                psi.ArgumentList.Add(a);
            string unity = UnityTests.UnityFile(dir), viridia = PhilipsTests.ViridiaFile(dir), piic = PhilipsTests.PiicFile(dir);
            // Each expected name carries the time of its event row.
            string[] expected = { "DOE, JANE|MRN-A|" + T0, "ROE, RICK|MRN-B|" + (T0 + 2) };

            using (Process server = Process.Start(psi))
            {
                try
                {
                    // Blocks until the server prints its first line, so no conversion runs before
                    // it is ready.
                    Assert.Contains("listening", server.StandardOutput.ReadLine());
                    Assert.Equal(expected, Names(Converter.Run(unity, "-polldb")));
                    Assert.Equal(expected, Names(Converter.Run(viridia, "-p", "-polldb")));
                    // PIIC iX writes the name at the vitals that match the event, within a second
                    Assert.Equal(new[] { expected[0], "ROE, RICK|MRN-B|" + (T0 + 1) }, Names(Converter.Run(piic, "-pix", "-polldb")));
                }
                finally
                {
                    // Runs even when an assertion fails, so the server never outlives the test.
                    // WaitForExit makes sure it is gone before the offline run below.
                    server.Kill();
                    server.WaitForExit();
                }
            }

            string console;
            // The same Unity file with the server gone: the console must report the failed
            // connection, and both segments must still be written.
            string xml = Converter.Run(out console, unity, "-polldb");
            Assert.Contains("Could not connect to Database", console);
            Assert.Equal(2, XDocument.Load(xml).Root.Elements("Segment").Count());
        }
    }
}
