/*
 * Stand-in for Microsoft Excel and its interop assembly Microsoft.Office.Interop.Excel, which can't
 * be had here (no Excel, no COM). It holds only the members that
 * AdministracionXml.ExportDataGridToExcel calls. The cells that the code puts in are kept in memory,
 * and SaveAs writes them as a real .xlsx workbook through the MiniExcel package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiniExcelLibs;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>
        /// Quit does nothing in this stub, unlike Excel, which closes the application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Add(object Template)
        {
            return new Workbook();
        }
    }

    public class Workbook
    {
        public Sheets Worksheets { get; } = new Sheets();

        public void SaveAs(object Filename)
        {
            Range cells = ((Worksheet)Worksheets[1]).Cells;
            int lastRow = cells.Values.Keys.Select(k => k.Key).DefaultIfEmpty(0).Max();
            int lastColumn = cells.Values.Keys.Select(k => k.Value).DefaultIfEmpty(0).Max();
            var rows = new List<Dictionary<string, object>>();
            for (int row = 1; row <= lastRow; row++)
            {
                var values = new Dictionary<string, object>();
                for (int column = 1; column <= lastColumn; column++)
                {
                    object value;
                    cells.Values.TryGetValue(new KeyValuePair<int, int>(row, column), out value);
                    values[ColumnName(column)] = value;
                }
                rows.Add(values);
            }
            MiniExcel.SaveAs(Filename.ToString(), rows, printHeader: false, overwriteFile: true);
        }

        /// <summary>
        /// Close ignores SaveChanges and saves nothing, unlike Excel.
        /// </summary>
        public void Close(object SaveChanges)
        {
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }

    public class Sheets
    {
        private readonly Worksheet firstSheet = new Worksheet();

        public object this[object Index]
        {
            get
            {
                // Only sheet 1 exists in this stub, while an Excel workbook can hold more.
                if (Convert.ToInt32(Index) != 1)
                    throw new ArgumentOutOfRangeException(nameof(Index));
                return firstSheet;
            }
        }
    }

    public class Worksheet
    {
        public Range Cells { get; } = new Range();
    }

    public class Range
    {
        internal readonly Dictionary<KeyValuePair<int, int>, object> Values = new Dictionary<KeyValuePair<int, int>, object>();

        /// <summary>
        /// Reading gives the stored value itself, not a Range as in Excel.
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                object value;
                Values.TryGetValue(new KeyValuePair<int, int>(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex)), out value);
                return value;
            }
            set { Values[new KeyValuePair<int, int>(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex))] = value; }
        }
    }
}
