/*
 * Tests the census mode, which reads a directory of recordings and writes one report row per file
 * with patient, start date, unit and bed. Census builds the argument list as "-census" plus the
 * test's arguments, lets LoadArguments set StpFileConverter's static fields, then calls
 * PerformCensus with those fields while the console is captured. CensusDir builds a directory
 * holding one file that is not a recording, one Unity recording at the top level and one in a
 * "sub" folder. The tests read each report by the type its -o extension asks for: CSV, plain text
 * or xlsx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.VisualBasic.FileIO;
using Xunit;

namespace StpToolkit.Tests
{
    public class CensusTests
    {
        static string CensusDir()
        {
            string dir = StpFiles.TempDir();
            // The name has the unit_bed-time form but the content is no recording. Its lack of a
            // row in every report shows the census skips it and goes on to the next file.
            File.WriteAllText(Path.Combine(dir, "BAD_BED03-" + UnityTests.T0 + ".Stp"), "not a recording");   // read before sub's files
            UnityTests.UnityFile(dir);
            // The second recording sits one level down under unit SICU. It shows up only when
            // subdirectories are searched.
            UnityTests.UnityFile(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, 34, "SICU");
            return dir;
        }

        // Runs the census as Main does; returns what it printed.
        static string Census(params string[] args)
        {
            return Converter.Printed(() =>
            {
                Converter.Load(new[] { "-census" }.Concat(args).ToArray());
                // The arguments follow PerformCensus's parameter order, and each field is looked
                // up by name at run time. Renaming a field or reordering the parameters fails only
                // when this test runs.
                Converter.Call("PerformCensus", Converter.Get("CensusPath"), Converter.Get("IsUnity"), Converter.Get("IsCarescape"),
                    Converter.Get("NoSubDir"), Converter.Get("CensusOutputFile"), Converter.Get("PollDatabase"), Converter.Get("IsPiicIX"));
            });
        }

        static string[][] Csv(string path)
        {
            var rows = new List<string[]>();
            // TextFieldParser keeps a quoted field whole, so a comma inside a patient name stays
            // in one column; a plain split on commas would not.
            using (TextFieldParser parser = new TextFieldParser(path) { TextFieldType = FieldType.Delimited, Delimiters = new[] { "," } })
                while (!parser.EndOfData)
                    rows.Add(parser.ReadFields());
            return rows.ToArray();
        }

        [Fact]
        public void CensusListsEachFileAndWritesCsvAndText()
        {
            string dir = CensusDir(), csv = Path.Combine(StpFiles.TempDir(), "report.csv");
            string printed = Census(dir, "-o", csv);
            Assert.Contains("Patient ID: MRN1", printed);
            string[][] rows = Csv(csv);
            Assert.Equal("File,Patient Name,Start Date,Last Modified,Unit,Bed", string.Join(",", rows[0]));
            // The expected start is the recording's Unix start time in local time, in the current
            // culture's default format.
            string start = DateTimeOffset.FromUnixTimeSeconds(UnityTests.T0).LocalDateTime.ToString();
            // Column 3 (Last Modified) is left out because it is the file's write time, which
            // changes on every run. The check covers name and start from the first row, and unit
            // and bed from both rows.
            Assert.Equal(new[] { "DOE^JOHN," + start, "CCU,BED02", "SICU,BED02" },
                new[] { string.Join(",", rows[1].Skip(1).Take(2)), string.Join(",", rows[1].Skip(4)), string.Join(",", rows[2].Skip(4)) });
            // There is a header and two rows: the unreadable file adds none.
            Assert.Equal(3, rows.Length);

            // a Philips name is written LAST, FIRST: its comma stays inside the Patient Name column
            string philips = StpFiles.TempDir();
            PhilipsTests.ViridiaFile(philips);
            Census(philips, "-p", "-o", csv);
            rows = Csv(csv);
            Assert.Equal(new[] { "Doe, Jane", "ICU", "BED01" }, new[] { rows[1][1], rows[1][4], rows[1][5] });
            // Every row has exactly six fields, so the comma in "Doe, Jane" was written quoted.
            Assert.All(rows, r => Assert.Equal(6, r.Length));

            string txt = Path.Combine(StpFiles.TempDir(), "report.txt");
            // With -xsubdir only the top-level recording is reported, so the SICU one in "sub" is
            // absent.
            Census(dir, "-xsubdir", "-o", txt);
            string text = File.ReadAllText(txt);
            Assert.Contains("Unit: CCU", text);
            Assert.Contains("Bed: BED02", text);
            Assert.DoesNotContain("SICU", text);
        }

        [Fact]
        public void CensusWritesAnXlsxWorkbook()
        {
            string xlsx = Path.Combine(StpFiles.TempDir(), "report.xlsx");
            Census(CensusDir(), "-o", xlsx);
            using (XLWorkbook book = new XLWorkbook(xlsx))
            {
                IXLWorksheet sheet = book.Worksheets.First();
                // The workbook has seven columns, including PatientID, which the CSV header does
                // not have.
                Assert.Equal(new[] { "FileName", "PatientName", "PatientID", "StartDate", "FileLastModified", "Unit", "Bed" },
                    Enumerable.Range(1, 7).Select(c => sheet.Cell(1, c).GetString()));
                Assert.Equal(new[] { "DOE^JOHN", "MRN1", "CCU", "BED02" },
                    new[] { 2, 3, 6, 7 }.Select(c => sheet.Cell(2, c).GetString()));
                Assert.Equal("SICU", sheet.Cell(3, 6).GetString());
                // Row 4 is empty: two recordings give two data rows under the header.
                Assert.True(sheet.Cell(4, 1).IsEmpty());
            }
        }
    }
}
