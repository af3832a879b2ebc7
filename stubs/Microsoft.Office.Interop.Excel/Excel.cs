// Stand-in for Microsoft.Office.Interop.Excel: Excel is a host program that these
// machines lack and no package serves its interop assembly. Only the members that
// StpFileConverter.PerformCensus calls are here; SaveAs hands the cells to ClosedXML,
// which writes a real .xlsx file.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public _Worksheet ActiveSheet => Workbooks.Active;

        public void Quit()
        {
            Workbooks.Active = null;
        }
    }

    public class Workbooks
    {
        internal _Worksheet Active;

        public void Add(object template)
        {
            Active = new _Worksheet(new XLWorkbook());
        }
    }

    public class _Worksheet
    {
        private readonly XLWorkbook book;
        private readonly IXLWorksheet sheet;

        internal _Worksheet(XLWorkbook workbook)
        {
            book = workbook;
            sheet = workbook.AddWorksheet("Sheet1");
            Cells = new Range(sheet);
        }

        public Range Cells { get; }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
                           object ReadOnlyRecommended, object CreateBackup, object AddToMru,
                           object TextCodepage, object TextVisualLayout, object Local)
        {
            book.SaveAs((string)Filename);
        }
    }

    public class Range
    {
        private readonly IXLWorksheet sheet;

        internal Range(IXLWorksheet worksheet)
        {
            sheet = worksheet;
        }

        public object this[object row, object column]
        {
            set { sheet.Cell((int)row, (int)column).Value = XLCellValue.FromObject(value); }
        }
    }
}
