// Stand-in for Aspose.Cells, which needs a paid licence and is not served here: only the members
// that the import calls, handing the work on to ClosedXML. Rows and columns are zero-based.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    /// <summary>
    /// An .xlsx workbook read from a file.
    /// </summary>
    public class Workbook
    {
        private readonly XLWorkbook workbook;

        public Workbook(string path)
        {
            workbook = new XLWorkbook(path);
            Worksheets = new WorksheetCollection(workbook);
        }

        public WorksheetCollection Worksheets { get; private set; }

        /// <summary>
        /// Saves the workbook, with the changes made to its cells, as an .xlsx file.
        /// </summary>
        public void Save(string path)
        {
            workbook.SaveAs(path);
        }
    }

    /// <summary>
    /// The sheets of a workbook, by name.
    /// </summary>
    public class WorksheetCollection
    {
        private readonly XLWorkbook workbook;

        internal WorksheetCollection(XLWorkbook workbook)
        {
            this.workbook = workbook;
        }

        /// <summary>
        /// The sheet with that name, or null when the workbook has none.
        /// </summary>
        public Worksheet this[string name]
        {
            get
            {
                IXLWorksheet sheet;
                return workbook.TryGetWorksheet(name, out sheet) ? new Worksheet(sheet) : null;
            }
        }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet sheet)
        {
            Cells = new Cells(sheet);
        }

        public Cells Cells { get; private set; }
    }

    /// <summary>
    /// The cells of a sheet.
    /// </summary>
    public class Cells
    {
        private readonly IXLWorksheet sheet;

        internal Cells(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// The cell at that place, also when it is empty; setting its Value creates it.
        /// </summary>
        public Cell this[int row, int column]
        {
            get { return new Cell(sheet.Cell(row + 1, column + 1)); }
        }

        /// <summary>
        /// The rows that hold values, in order, taken when read, so that writing into the sheet
        /// while looping over them neither adds nor skips a row.
        /// </summary>
        public List<Row> Rows
        {
            get { return sheet.RowsUsed(XLCellsUsedOptions.Contents).Select(r => new Row(sheet, r.RowNumber() - 1)).ToList(); }
        }

        public int MaxRow
        {
            get { return MaxDataRow; }
        }

        public int MaxColumn
        {
            get { return MaxDataColumn; }
        }

        /// <summary>
        /// The last row that holds a value, or -1 for an empty sheet.
        /// </summary>
        public int MaxDataRow
        {
            get
            {
                IXLRow row = sheet.LastRowUsed(XLCellsUsedOptions.Contents);
                return row == null ? -1 : row.RowNumber() - 1;
            }
        }

        /// <summary>
        /// The last column that holds a value, or -1 for an empty sheet.
        /// </summary>
        public int MaxDataColumn
        {
            get
            {
                IXLColumn column = sheet.LastColumnUsed(XLCellsUsedOptions.Contents);
                return column == null ? -1 : column.ColumnNumber() - 1;
            }
        }

        /// <summary>
        /// The first cell of the area, row by row and after previousCell when given, whose whole
        /// text equals text; null when there is none.
        /// </summary>
        public Cell FindString(string text, Cell previousCell, CellArea area, bool matchCase)
        {
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            return sheet.CellsUsed(XLCellsUsedOptions.Contents)
                .Select(c => new Cell(c))
                .Where(c => c.Row >= area.StartRow && c.Row <= area.EndRow && c.Column >= area.StartColumn && c.Column <= area.EndColumn)
                .Where(c => previousCell == null || c.Row > previousCell.Row || (c.Row == previousCell.Row && c.Column > previousCell.Column))
                .OrderBy(c => c.Row).ThenBy(c => c.Column)
                .FirstOrDefault(c => string.Equals(c.StringValue, text, comparison));
        }

        /// <summary>
        /// A table of text columns, the first row giving the column names when asked; an empty
        /// cell gives DBNull.
        /// </summary>
        public DataTable ExportDataTableAsString(int firstRow, int firstColumn, int totalRows, int totalColumns, bool exportColumnName)
        {
            DataTable table = new DataTable();
            for (int column = 0; column < totalColumns; column++)
            {
                string name = exportColumnName ? this[firstRow, firstColumn + column].StringValue : string.Empty;
                if (name.Length == 0 || table.Columns.Contains(name))
                {
                    name = string.Format("Column{0}", column + 1);
                }
                table.Columns.Add(name, typeof(string));
            }

            for (int row = exportColumnName ? 1 : 0; row < totalRows; row++)
            {
                object[] values = new object[totalColumns];
                for (int column = 0; column < totalColumns; column++)
                {
                    Cell cell = this[firstRow + row, firstColumn + column];
                    values[column] = cell.Value == null ? DBNull.Value : (object)cell.StringValue;
                }
                table.Rows.Add(values);
            }

            return table;
        }
    }

    /// <summary>
    /// A row of a sheet; enumerating it gives the cells that hold values.
    /// </summary>
    public class Row : IEnumerable<Cell>
    {
        private readonly IXLWorksheet sheet;

        internal Row(IXLWorksheet sheet, int index)
        {
            this.sheet = sheet;
            Index = index;
        }

        public int Index { get; private set; }

        public Cell this[int column]
        {
            get { return new Cell(sheet.Cell(Index + 1, column + 1)); }
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            return sheet.Row(Index + 1).CellsUsed(XLCellsUsedOptions.Contents).Select(c => new Cell(c)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One cell; its Value is null, a string, a double, a bool or a DateTime.
    /// </summary>
    public class Cell
    {
        private readonly IXLCell cell;

        internal Cell(IXLCell cell)
        {
            this.cell = cell;
        }

        public int Row
        {
            get { return cell.Address.RowNumber - 1; }
        }

        public int Column
        {
            get { return cell.Address.ColumnNumber - 1; }
        }

        public object Value
        {
            get
            {
                XLCellValue value = cell.Value;
                if (value.IsBlank)
                    return null;
                if (value.IsNumber)
                    return value.GetNumber();
                if (value.IsBoolean)
                    return value.GetBoolean();
                if (value.IsDateTime)
                    return value.GetDateTime();
                return value.IsText ? value.GetText() : value.ToString();
            }
            set
            {
                cell.Value = value == null ? Blank.Value : XLCellValue.FromObject(value);
            }
        }

        /// <summary>
        /// The text that the cell shows, empty when it holds no value.
        /// </summary>
        public string StringValue
        {
            get { return cell.GetFormattedString(); }
        }
    }

    /// <summary>
    /// A block of cells, its bounds included.
    /// </summary>
    public struct CellArea
    {
        public int StartRow;
        public int StartColumn;
        public int EndRow;
        public int EndColumn;
    }

    public static class CellsHelper
    {
        /// <summary>
        /// The zero-based index of a column name: "A" is 0, "AA" is 26.
        /// </summary>
        public static int ColumnNameToIndex(string columnName)
        {
            return XLHelper.GetColumnNumberFromLetter(columnName) - 1;
        }
    }
}
