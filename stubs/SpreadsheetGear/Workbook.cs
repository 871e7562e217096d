// Stands in for SpreadsheetGear: workbook set, workbook, worksheets and window settings. Each
// workbook is an NPOI XSSFWorkbook; NPOI's evaluator computes the formulas and NPOI writes the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NPOI.SS.Formula.PTG;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace SpreadsheetGear
{
    internal sealed class WorkbookSet : IWorkbookSet
    {
        internal readonly object SyncRoot = new object();
        private readonly List<Workbook> books = new List<Workbook>();

        internal event EventHandler Calculated;

        internal Workbook AddWorkbook()
        {
            Workbook book = new Workbook();
            books.Add(book);
            return book;
        }

        public void Calculate()
        {
            lock (SyncRoot)
            {
                foreach (Workbook book in books)
                {
                    book.CalculateAll();
                }
            }

            EventHandler handler = Calculated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    internal sealed class Workbook : IWorkbook
    {
        internal readonly XSSFWorkbook Book;
        internal readonly XSSFEvaluationWorkbook ParsingBook;
        private readonly Worksheets sheets;
        private readonly XSSFFormulaEvaluator evaluator;
        private readonly DataFormatter formatter = new DataFormatter(CultureInfo.CurrentCulture);
        private readonly Dictionary<StyleKey, ICellStyle> styles = new Dictionary<StyleKey, ICellStyle>();
        private readonly Dictionary<short, StyleKey> keysByIndex = new Dictionary<short, StyleKey>();
        private NPOI.SS.UserModel.IFont boldFont;

        // Raised after cell contents change, with the changed cells.
        internal event Action<Worksheet, Area> Changed;

        internal Workbook()
        {
            FormulaSupport.EnsureInstalled();
            Book = new XSSFWorkbook();
            ParsingBook = XSSFEvaluationWorkbook.Create(Book);
            evaluator = new XSSFFormulaEvaluator(Book);
            sheets = new Worksheets(this);
            sheets.Add();
        }

        public IWorksheets Worksheets
        {
            get { return sheets; }
        }

        internal IEnumerable<Worksheet> Sheets
        {
            get { return sheets.List; }
        }

        public void SaveAs(string filename, FileFormat fileFormat)
        {
            // Any format other than OpenXMLWorkbook throws NotSupportedException in this stub,
            // unlike SpreadsheetGear, whose SaveAs also writes other formats such as Excel8 (.xls)
            // workbooks.
            if (fileFormat != FileFormat.OpenXMLWorkbook)
            {
                throw new NotSupportedException("Only OpenXMLWorkbook files are written.");
            }

            CalculateAll();
            foreach (Worksheet sheet in sheets.List)
            {
                sheet.WriteViewAndFormats();
            }

            using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                Book.Write(stream, true);
            }
        }

        // Recomputes every formula and keeps the results in the cells (they are saved with them).
        internal void CalculateAll()
        {
            evaluator.ClearAllCachedResultValues();
            foreach (Worksheet sheet in sheets.List)
            {
                foreach (IRow row in sheet.Sheet)
                {
                    foreach (ICell cell in row)
                    {
                        if (cell.CellType == CellType.Formula)
                        {
                            try
                            {
                                evaluator.EvaluateFormulaCell(cell);
                            }
                            catch (Exception)
                            {
                                // The cell keeps its last result; reading it reports the error.
                            }
                        }
                    }
                }
            }
        }

        internal void RaiseChanged(Worksheet sheet, Area area)
        {
            Action<Worksheet, Area> handler = Changed;
            if (handler != null)
            {
                handler(sheet, area);
            }
        }

        internal void CellWritten(ICell cell)
        {
            try
            {
                evaluator.NotifyUpdateCell(cell);
            }
            catch (Exception)
            {
                evaluator.ClearAllCachedResultValues();
            }
        }

        internal void StructureChanged()
        {
            evaluator.ClearAllCachedResultValues();
        }

        internal object GetValue(ICell cell)
        {
            if (cell == null)
            {
                return null;
            }

            switch (cell.CellType)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Error:
                    return ErrorText(cell.ErrorCellValue);
                case CellType.Formula:
                    CellValue result = Evaluate(cell);
                    switch (result.CellType)
                    {
                        case CellType.Numeric:
                            return result.NumberValue;
                        case CellType.String:
                            return result.StringValue;
                        case CellType.Boolean:
                            return result.BooleanValue;
                        case CellType.Error:
                            return ErrorText(unchecked((byte)result.ErrorValue));
                        default:
                            return null;
                    }

                default:
                    return null;
            }
        }

        // The displayed text: numbers through the cell's number format, errors as "#DIV/0!" etc.
        internal string GetText(ICell cell)
        {
            if (cell == null)
            {
                return "";
            }

            switch (cell.CellType)
            {
                case CellType.Numeric:
                    return FormatNumber(cell.NumericCellValue, cell);
                case CellType.String:
                    return cell.StringCellValue ?? "";
                case CellType.Boolean:
                    return cell.BooleanCellValue ? "TRUE" : "FALSE";
                case CellType.Error:
                    return ErrorText(cell.ErrorCellValue);
                case CellType.Formula:
                    CellValue result = Evaluate(cell);
                    switch (result.CellType)
                    {
                        case CellType.Numeric:
                            return FormatNumber(result.NumberValue, cell);
                        case CellType.String:
                            return result.StringValue ?? "";
                        case CellType.Boolean:
                            return result.BooleanValue ? "TRUE" : "FALSE";
                        case CellType.Error:
                            return ErrorText(unchecked((byte)result.ErrorValue));
                        default:
                            return "";
                    }

                default:
                    return "";
            }
        }

        private CellValue Evaluate(ICell cell)
        {
            try
            {
                return evaluator.Evaluate(cell) ?? CellValue.GetError(FormulaError.VALUE.Code);
            }
            catch (NotImplementedException)
            {
                return CellValue.GetError(FormulaError.NAME.Code);
            }
            catch (Exception)
            {
                return CellValue.GetError(FormulaError.VALUE.Code);
            }
        }

        private string FormatNumber(double value, ICell cell)
        {
            ICellStyle style = cell.CellStyle;
            string format = style == null ? "General" : style.GetDataFormatString();
            if (string.IsNullOrEmpty(format) || string.Equals(format, "General", StringComparison.OrdinalIgnoreCase))
            {
                return FormatGeneral(value);
            }

            return formatter.FormatRawCellContents(value, style.DataFormat, format);
        }

        // "General": up to 15 significant digits, exponent form for very large or small numbers.
        private static string FormatGeneral(double value)
        {
            if (value == 0)
            {
                return "0";
            }

            double magnitude = Math.Abs(value);
            if (magnitude >= 1e15 || magnitude < 1e-9)
            {
                return value.ToString("0.##############E+00", CultureInfo.CurrentCulture);
            }

            return double.Parse(value.ToString("G15", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
                .ToString("0.##############", CultureInfo.CurrentCulture);
        }

        internal static string ErrorText(byte code)
        {
            try
            {
                return FormulaError.ForInt(code).String;
            }
            catch (Exception)
            {
                return "#VALUE!";
            }
        }

        internal StyleKey KeyOf(ICell cell)
        {
            StyleKey key;
            if (cell != null && cell.CellStyle != null && keysByIndex.TryGetValue(cell.CellStyle.Index, out key))
            {
                return key;
            }

            return StyleKey.Default;
        }

        internal void SetStyle(ICell cell, StyleKey key)
        {
            if (KeyOf(cell).Equals(key))
            {
                return;
            }

            ICellStyle style;
            if (!styles.TryGetValue(key, out style))
            {
                if (key.Equals(StyleKey.Default))
                {
                    style = Book.GetCellStyleAt(0);
                }
                else
                {
                    XSSFCellStyle created = (XSSFCellStyle)Book.CreateCellStyle();
                    if (key.HasFill)
                    {
                        Color color = Color.FromValue(key.Fill);
                        created.SetFillForegroundColor(new XSSFColor(new[] { color.R, color.G, color.B }));
                        created.FillPattern = FillPattern.SolidForeground;
                    }

                    if (key.Bold)
                    {
                        if (boldFont == null)
                        {
                            boldFont = Book.CreateFont();
                            boldFont.IsBold = true;
                        }

                        created.SetFont(boldFont);
                    }

                    if (key.Format != "General")
                    {
                        created.DataFormat = Book.CreateDataFormat().GetFormat(key.Format);
                    }

                    style = created;
                }

                styles[key] = style;
                keysByIndex[style.Index] = key;
            }

            cell.CellStyle = style;
        }

        // Moves references in every formula of the workbook for rows or columns inserted into or
        // deleted from one sheet (see FormulaSupport.ShiftReferences).
        internal void ShiftFormulas(Worksheet target, bool rows, int index, int count)
        {
            foreach (Worksheet sheet in sheets.List)
            {
                bool sameSheet = sheet == target;
                int sheetIndex = Book.GetSheetIndex(sheet.Sheet);
                foreach (IRow row in sheet.Sheet)
                {
                    foreach (ICell cell in row)
                    {
                        if (cell.CellType != CellType.Formula)
                        {
                            continue;
                        }

                        string formula = cell.CellFormula;
                        if (!sameSheet && formula.IndexOf(target.Name, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        try
                        {
                            Ptg[] ptgs = FormulaSupport.Parse(this, formula, sheetIndex, row.RowNum);
                            if (FormulaSupport.ShiftReferences(ptgs, sameSheet, target.Name, rows, index, count))
                            {
                                cell.SetCellFormula(FormulaSupport.Render(this, ptgs));
                            }
                        }
                        catch (Exception)
                        {
                            // A formula NPOI cannot read back is left as it is.
                        }
                    }
                }
            }
        }

        // The stored formula moved by (dRow, dColumn) for its relative references.
        internal string TranslateFormula(Worksheet sheet, string formula, int row, int dRow, int dColumn)
        {
            if (dRow == 0 && dColumn == 0)
            {
                return formula;
            }

            Ptg[] ptgs = FormulaSupport.Parse(this, formula, Book.GetSheetIndex(sheet.Sheet), row);
            return FormulaSupport.TranslateRelative(ptgs, dRow, dColumn) ? FormulaSupport.Render(this, ptgs) : formula;
        }
    }

    // The formatting the program sets on a cell: fill colour, bold, number format.
    internal struct StyleKey : IEquatable<StyleKey>
    {
        internal static readonly StyleKey Default = new StyleKey(false, 0, false, "General");

        internal readonly bool HasFill;
        internal readonly int Fill;
        internal readonly bool Bold;
        internal readonly string Format;

        internal StyleKey(bool hasFill, int fill, bool bold, string format)
        {
            HasFill = hasFill;
            Fill = hasFill ? fill : 0;
            Bold = bold;
            Format = string.IsNullOrEmpty(format) ? "General" : format;
        }

        internal StyleKey WithFill(Color color)
        {
            return new StyleKey(true, color.ToArgb(), Bold, Format);
        }

        internal StyleKey WithBold(bool bold)
        {
            return new StyleKey(HasFill, Fill, bold, Format);
        }

        internal StyleKey WithFormat(string format)
        {
            return new StyleKey(HasFill, Fill, Bold, format);
        }

        public bool Equals(StyleKey other)
        {
            return HasFill == other.HasFill && Fill == other.Fill && Bold == other.Bold && Format == other.Format;
        }

        public override bool Equals(object obj)
        {
            return obj is StyleKey && Equals((StyleKey)obj);
        }

        public override int GetHashCode()
        {
            return (Fill * 31 + (HasFill ? 1 : 0) * 7 + (Bold ? 1 : 0)) ^ Format.GetHashCode();
        }
    }

    internal sealed class Worksheets : IWorksheets
    {
        private readonly Workbook owner;
        internal readonly List<Worksheet> List = new List<Worksheet>();

        internal Worksheets(Workbook owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return List.Count; }
        }

        public IWorksheet this[int index]
        {
            get { return List[index]; }
        }

        // Names match without regard to case, as in Excel; null when there is no such sheet.
        public IWorksheet this[string name]
        {
            get
            {
                foreach (Worksheet sheet in List)
                {
                    if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return sheet;
                    }
                }

                return null;
            }
        }

        public IWorksheet Add()
        {
            int number = List.Count + 1;
            while (this["Sheet" + number.ToString(CultureInfo.InvariantCulture)] != null)
            {
                number++;
            }

            Worksheet sheet = new Worksheet(owner, (XSSFSheet)owner.Book.CreateSheet("Sheet" + number.ToString(CultureInfo.InvariantCulture)));
            List.Add(sheet);
            return sheet;
        }
    }

    internal sealed class Worksheet : IWorksheet
    {
        internal readonly Workbook Owner;
        internal readonly XSSFSheet Sheet;
        internal readonly List<FormatCondition> Conditions = new List<FormatCondition>();
        private readonly WindowInfo windowInfo = new WindowInfo();

        internal Worksheet(Workbook owner, XSSFSheet sheet)
        {
            Owner = owner;
            Sheet = sheet;
        }

        public string Name
        {
            get
            {
                return Sheet.SheetName;
            }

            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("A sheet name cannot be empty.");
                }

                IWorksheet other = Owner.Worksheets[value];
                if (other != null && other != this)
                {
                    throw new ArgumentException("A sheet named \"" + value + "\" already exists.");
                }

                Owner.Book.SetSheetName(Owner.Book.GetSheetIndex(Sheet), value);
            }
        }

        public IRange Cells
        {
            get { return new Range(this, new Area(0, 0, FormulaSupport.MaxRow, FormulaSupport.MaxColumn)); }
        }

        public IWorksheetWindowInfo WindowInfo
        {
            get { return windowInfo; }
        }

        internal ICell GetCell(int row, int column, bool create)
        {
            IRow line = Sheet.GetRow(row);
            if (line == null)
            {
                if (!create)
                {
                    return null;
                }

                line = Sheet.CreateRow(row);
            }

            ICell cell = line.GetCell(column);
            if (cell == null && create)
            {
                cell = line.CreateCell(column);
            }

            return cell;
        }

        internal int LastUsedColumn()
        {
            int last = -1;
            foreach (IRow row in Sheet)
            {
                last = Math.Max(last, row.LastCellNum - 1);
            }

            return last;
        }

        internal List<int> RowNumbers()
        {
            List<int> numbers = new List<int>();
            foreach (IRow row in Sheet)
            {
                numbers.Add(row.RowNum);
            }

            numbers.Sort();
            return numbers;
        }

        // Inserts (count > 0) or deletes (count < 0) whole rows or columns at index: formulas in the
        // workbook and conditional formats follow the cells.
        internal void Shift(bool rows, int index, int count)
        {
            Owner.ShiftFormulas(this, rows, index, count);
            if (rows)
            {
                ShiftRows(index, count);
            }
            else
            {
                ShiftColumns(index, count);
            }

            for (int i = Conditions.Count - 1; i >= 0; i--)
            {
                if (!Conditions[i].Shift(rows, index, count))
                {
                    Conditions.RemoveAt(i);
                }
            }

            Owner.StructureChanged();
            Owner.RaiseChanged(this, rows
                ? new Area(index, 0, FormulaSupport.MaxRow, FormulaSupport.MaxColumn)
                : new Area(0, index, FormulaSupport.MaxRow, FormulaSupport.MaxColumn));
        }

        private void ShiftRows(int index, int count)
        {
            List<int> numbers = RowNumbers();
            if (count < 0)
            {
                int end = index - count - 1;
                foreach (int number in numbers)
                {
                    if (number >= index && number <= end)
                    {
                        Sheet.RemoveRow(Sheet.GetRow(number));
                    }
                    else if (number > end)
                    {
                        MoveRow(number, number + count);
                    }
                }

                return;
            }

            for (int i = numbers.Count - 1; i >= 0 && numbers[i] >= index; i--)
            {
                if (numbers[i] + count > FormulaSupport.MaxRow)
                {
                    Sheet.RemoveRow(Sheet.GetRow(numbers[i]));
                }
                else
                {
                    MoveRow(numbers[i], numbers[i] + count);
                }
            }
        }

        private void MoveRow(int from, int to)
        {
            IRow source = Sheet.GetRow(from);
            List<KeyValuePair<int, CellSnapshot>> cells = new List<KeyValuePair<int, CellSnapshot>>();
            foreach (ICell cell in source)
            {
                cells.Add(new KeyValuePair<int, CellSnapshot>(cell.ColumnIndex, CellSnapshot.Take(cell)));
            }

            short height = source.Height;
            bool customHeight = height != Sheet.DefaultRowHeight;
            Sheet.RemoveRow(source);
            IRow target = Sheet.CreateRow(to);
            if (customHeight)
            {
                target.Height = height;
            }

            foreach (KeyValuePair<int, CellSnapshot> pair in cells)
            {
                pair.Value.Restore(target.CreateCell(pair.Key));
            }
        }

        private void ShiftColumns(int index, int count)
        {
            int lastColumn = LastUsedColumn();
            foreach (IRow row in Sheet)
            {
                List<ICell> cells = new List<ICell>();
                foreach (ICell cell in row)
                {
                    if (cell.ColumnIndex >= index)
                    {
                        cells.Add(cell);
                    }
                }

                cells.Sort((a, b) => a.ColumnIndex.CompareTo(b.ColumnIndex));
                if (count > 0)
                {
                    cells.Reverse();
                }

                foreach (ICell cell in cells)
                {
                    int column = cell.ColumnIndex;
                    int moved;
                    CellSnapshot snapshot = CellSnapshot.Take(cell);
                    row.RemoveCell(cell);
                    if (FormulaSupport.ShiftIndex(column, index, count, FormulaSupport.MaxColumn, out moved))
                    {
                        snapshot.Restore(row.CreateCell(moved));
                    }
                }
            }

            // Column widths move with the columns.
            if (count < 0)
            {
                for (int column = index; column <= lastColumn; column++)
                {
                    Sheet.SetColumnWidth(column, Sheet.GetColumnWidth(Math.Min(FormulaSupport.MaxColumn, column - count)));
                }
            }
            else
            {
                for (int column = Math.Min(FormulaSupport.MaxColumn, lastColumn + count); column >= index + count; column--)
                {
                    Sheet.SetColumnWidth(column, Sheet.GetColumnWidth(column - count));
                }

                for (int column = index; column < index + count && column <= FormulaSupport.MaxColumn; column++)
                {
                    Sheet.SetColumnWidth(column, Sheet.DefaultColumnWidth * 256);
                }
            }
        }

        // Puts the frozen panes and the conditional formats into the NPOI sheet before saving.
        internal void WriteViewAndFormats()
        {
            if (windowInfo.FreezePanes && (windowInfo.SplitRows > 0 || windowInfo.SplitColumns > 0))
            {
                Sheet.CreateFreezePane(
                    windowInfo.SplitColumns,
                    windowInfo.SplitRows,
                    Math.Max(windowInfo.SplitColumns, windowInfo.ScrollColumn),
                    Math.Max(windowInfo.SplitRows, windowInfo.ScrollRow));
            }

            FormatCondition.WriteAll(this);
        }
    }

    internal sealed class WindowInfo : IWorksheetWindowInfo
    {
        public int ScrollRow { get; set; }
        public int ScrollColumn { get; set; }
        public int SplitRows { get; set; }
        public int SplitColumns { get; set; }
        public bool FreezePanes { get; set; }
    }
}
