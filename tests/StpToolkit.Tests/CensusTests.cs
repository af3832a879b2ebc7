using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace StpToolkit.Tests
{
    public class CensusTests
    {
        static string CensusDir()
        {
            string dir = StpFiles.TempDir();
            UnityTests.UnityFile(dir);
            UnityTests.UnityFile(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, 34, "SICU");
            return dir;
        }

        // Runs the census as Main does; returns what it printed.
        static string Census(params string[] args)
        {
            return Converter.Printed(() =>
            {
                Converter.Load(new[] { "-census" }.Concat(args).ToArray());
                Converter.Call("PerformCensus", Converter.Get("CensusPath"), Converter.Get("IsUnity"), Converter.Get("IsCarescape"),
                    Converter.Get("NoSubDir"), Converter.Get("CensusOutputFile"), Converter.Get("PollDatabase"), Converter.Get("IsPiicIX"));
            });
        }

        [Fact]
        public void CensusListsEachFileAndWritesCsvAndText()
        {
            string dir = CensusDir(), csv = Path.Combine(StpFiles.TempDir(), "report.csv");
            string printed = Census(dir, "-o", csv);
            Assert.Contains("Patient ID: MRN1", printed);
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("File,Patient Name,Start Date,Last Modified,Unit,Bed", lines[0]);
            string start = DateTimeOffset.FromUnixTimeSeconds(UnityTests.T0).LocalDateTime.ToString();
            Assert.Equal(new[] { "DOE^JOHN," + start, "CCU,BED02", "SICU,BED02" },
                new[] { lines[1].Split(',')[1] + "," + lines[1].Split(',')[2], string.Join(",", lines[1].Split(',').Skip(4)), string.Join(",", lines[2].Split(',').Skip(4)) });
            Assert.Equal(3, lines.Length);

            string txt = Path.Combine(StpFiles.TempDir(), "report.txt");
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
                Assert.Equal(new[] { "FileName", "PatientName", "PatientID", "StartDate", "FileLastModified", "Unit", "Bed" },
                    Enumerable.Range(1, 7).Select(c => sheet.Cell(1, c).GetString()));
                Assert.Equal(new[] { "DOE^JOHN", "MRN1", "CCU", "BED02" },
                    new[] { 2, 3, 6, 7 }.Select(c => sheet.Cell(2, c).GetString()));
                Assert.Equal("SICU", sheet.Cell(3, 6).GetString());
                Assert.True(sheet.Cell(4, 1).IsEmpty());
            }
        }
    }
}
