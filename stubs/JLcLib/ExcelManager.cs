// Stand-in for JLcLib's ExcelManager (JLcLib.Excel), a third-party library that drives Microsoft Excel.
// Neither is on this machine: this replacement does the same work on .xlsx files through ClosedXML,
// with only the members that the bench's code calls.
using ClosedXML.Excel;

namespace JLcLib.Excel
{
    public class ExcelManager
    {
        private XLWorkbook Workbook;
        private IXLWorksheet Selected_Sheet;
        private IXLWorksheet Active_Sheet;
        private IXLRange Selected_Range;

        /// <summary>
        ///  There is no Excel window: the value is only kept
        /// </summary>
        public bool Visible { get; set; }

        public FileManager File { get; }
        public SheetManager Sheet { get; }
        public CellManager Cell { get; }

        public ExcelManager()
        {
            File = new FileManager { Excel = this };
            Sheet = new SheetManager { Excel = this };
            Cell = new CellManager { Excel = this };
        }

        public class FileManager
        {
            internal ExcelManager Excel;

            public void Open(string path)
            {
                Excel.Workbook = new XLWorkbook(path);
            }
        }

        public class SheetManager
        {
            internal ExcelManager Excel;

            public void Select(string name)
            {
                Excel.Selected_Sheet = Excel.Workbook.Worksheet(name);
            }

            public void Activate()
            {
                Excel.Active_Sheet = Excel.Selected_Sheet;
            }
        }

        public class CellManager
        {
            internal ExcelManager Excel;

            public void SelectCells(string from, string to)
            {
                Excel.Selected_Range = Excel.Active_Sheet.Range(from, to);
            }

            /// <summary>
            ///  The selected range's values as text, [row, column]
            /// </summary>
            public string[,] Read()
            {
                IXLRange Range = Excel.Selected_Range;
                string[,] Values = new string[Range.RowCount(), Range.ColumnCount()];
                for (int Row = 0; Row < Values.GetLength(0); Row++)
                    for (int Column = 0; Column < Values.GetLength(1); Column++)
                        Values[Row, Column] = Range.Cell(Row + 1, Column + 1).GetString();
                return Values;
            }

            /// <summary>
            ///  Writes the value (as a number where the text is one) and saves the workbook
            /// </summary>
            public void Write(int column, int row, string value)
            {
                IXLCell Target = Excel.Active_Sheet.Cell(row, column);
                double Number;
                if (double.TryParse(value, out Number)) Target.SetValue(Number);
                else Target.SetValue(value);
                Excel.Workbook.Save();
            }
        }
    }
}
