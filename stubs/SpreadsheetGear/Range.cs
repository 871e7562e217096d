// Stands in for SpreadsheetGear: IRange over the cells of an NPOI sheet — values, formulas,
// display text, formats, clearing, row and column insert/delete, sorting and column widths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;

namespace SpreadsheetGear
{
    // A rectangle of cells, 0-based and inclusive.
    internal struct Area
    {
        internal readonly int R1;
        internal readonly int C1;
        internal readonly int R2;
        internal readonly int C2;

        internal Area(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2);
            C1 = Math.Min(c1, c2);
            R2 = Math.Max(r1, r2);
            C2 = Math.Max(c1, c2);
        }

        internal bool EntireRows
        {
            get { return C1 == 0 && C2 == FormulaSupport.MaxColumn; }
        }

        internal bool EntireColumns
        {
            get { return R1 == 0 && R2 == FormulaSupport.MaxRow; }
        }

        internal long CellCount
        {
            get { return (long)(R2 - R1 + 1) * (C2 - C1 + 1); }
        }

        internal bool Intersects(Area other)
        {
            return R1 <= other.R2 && other.R1 <= R2 && C1 <= other.C2 && other.C1 <= C2;
        }

        // The parts of this area outside another (up to four rectangles).
        internal IEnumerable<Area> Minus(Area other)
        {
            if (!Intersects(other))
            {
                yield return this;
                yield break;
            }

            if (R1 < other.R1)
            {
                yield return new Area(R1, C1, other.R1 - 1, C2);
            }

            if (other.R2 < R2)
            {
                yield return new Area(other.R2 + 1, C1, R2, C2);
            }

            int top = Math.Max(R1, other.R1);
            int bottom = Math.Min(R2, other.R2);
            if (C1 < other.C1)
            {
                yield return new Area(top, C1, bottom, other.C1 - 1);
            }

            if (other.C2 < C2)
            {
                yield return new Area(top, other.C2 + 1, bottom, C2);
            }
        }

        internal Area Union(Area other)
        {
            return new Area(Math.Min(R1, other.R1), Math.Min(C1, other.C1), Math.Max(R2, other.R2), Math.Max(C2, other.C2));
        }

        internal string Address
        {
            get
            {
                if (EntireColumns && !EntireRows)
                {
                    return "$" + ColumnName(C1) + ":$" + ColumnName(C2);
                }

                if (EntireRows && !EntireColumns)
                {
                    return "$" + (R1 + 1).ToString(CultureInfo.InvariantCulture) + ":$" + (R2 + 1).ToString(CultureInfo.InvariantCulture);
                }

                string first = "$" + ColumnName(C1) + "$" + (R1 + 1).ToString(CultureInfo.InvariantCulture);
                if (R1 == R2 && C1 == C2)
                {
                    return first;
                }

                return first + ":$" + ColumnName(C2) + "$" + (R2 + 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        internal static string ColumnName(int column)
        {
            StringBuilder name = new StringBuilder();
            for (int value = column + 1; value > 0; value = (value - 1) / 26)
            {
                name.Insert(0, (char)('A' + (value - 1) % 26));
            }

            return name.ToString();
        }

        private static readonly Regex Part = new Regex(@"^\$?([A-Za-z]{0,3})\$?([0-9]{0,7})$", RegexOptions.CultureInvariant);

        // "A1", "$G$2:$P$2", "A:B" (whole columns), "3:3" (whole rows); several joined by ','.
        internal static Area[] Parse(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new ArgumentException("An address is required.", "address");
            }

            string[] parts = address.Split(',');
            Area[] result = new Area[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string[] ends = parts[i].Trim().Split(':');
                if (ends.Length > 2)
                {
                    throw new ArgumentException("Invalid address: " + address, "address");
                }

                int row1;
                int column1;
                int row2;
                int column2;
                ParseEnd(ends[0], address, out row1, out column1);
                if (ends.Length == 1)
                {
                    row2 = row1;
                    column2 = column1;
                }
                else
                {
                    ParseEnd(ends[1], address, out row2, out column2);
                }

                if ((row1 < 0) != (row2 < 0) || (column1 < 0) != (column2 < 0) || (row1 < 0 && column1 < 0))
                {
                    throw new ArgumentException("Invalid address: " + address, "address");
                }

                if (row1 < 0)
                {
                    row1 = 0;
                    row2 = FormulaSupport.MaxRow;
                }

                if (column1 < 0)
                {
                    column1 = 0;
                    column2 = FormulaSupport.MaxColumn;
                }

                result[i] = new Area(row1, column1, row2, column2);
            }

            return result;
        }

        private static void ParseEnd(string text, string address, out int row, out int column)
        {
            Match match = Part.Match(text.Trim());
            if (!match.Success || (match.Groups[1].Length == 0 && match.Groups[2].Length == 0))
            {
                throw new ArgumentException("Invalid address: " + address, "address");
            }

            row = -1;
            column = -1;
            if (match.Groups[1].Length > 0)
            {
                column = 0;
                foreach (char letter in match.Groups[1].Value.ToUpperInvariant())
                {
                    column = column * 26 + (letter - 'A' + 1);
                }

                column--;
            }

            if (match.Groups[2].Length > 0)
            {
                row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) - 1;
            }

            if (row > FormulaSupport.MaxRow || column > FormulaSupport.MaxColumn || (match.Groups[2].Length > 0 && row < 0))
            {
                throw new ArgumentException("Invalid address: " + address, "address");
            }
        }
    }

    internal sealed class Range : IRange
    {
        private const long LargeRange = 1000000;
        private readonly Worksheet sheet;
        private readonly Area[] areas;

        internal Range(Worksheet sheet, params Area[] areas)
        {
            this.sheet = sheet;
            this.areas = areas;
        }

        private Area First
        {
            get { return areas[0]; }
        }

        private Workbook Book
        {
            get { return sheet.Owner; }
        }

        // Indexes are relative to the top-left cell of this range.
        public IRange this[int row, int column]
        {
            get { return Offset(row, column, row, column); }
        }

        public IRange this[int row1, int column1, int row2, int column2]
        {
            get { return Offset(row1, column1, row2, column2); }
        }

        public IRange this[string address]
        {
            get
            {
                Area[] parsed = Area.Parse(address);
                for (int i = 0; i < parsed.Length; i++)
                {
                    Area a = parsed[i];
                    parsed[i] = new Area(
                        Math.Min(FormulaSupport.MaxRow, First.R1 + a.R1),
                        Math.Min(FormulaSupport.MaxColumn, First.C1 + a.C1),
                        Math.Min(FormulaSupport.MaxRow, First.R1 + a.R2),
                        Math.Min(FormulaSupport.MaxColumn, First.C1 + a.C2));
                }

                return new Range(sheet, parsed);
            }
        }

        private Range Offset(int row1, int column1, int row2, int column2)
        {
            int r1 = First.R1 + row1;
            int c1 = First.C1 + column1;
            int r2 = First.R1 + row2;
            int c2 = First.C1 + column2;
            if (Math.Min(r1, r2) < 0 || Math.Min(c1, c2) < 0 || Math.Max(r1, r2) > FormulaSupport.MaxRow || Math.Max(c1, c2) > FormulaSupport.MaxColumn)
            {
                throw new ArgumentOutOfRangeException("row", "The cell lies outside the worksheet.");
            }

            return new Range(sheet, new Area(r1, c1, r2, c2));
        }

        public IRange Cells
        {
            get { return this; }
        }

        public IRange Columns
        {
            get { return this; }
        }

        public IRange EntireRow
        {
            get { return new Range(sheet, areas.Select(a => new Area(a.R1, 0, a.R2, FormulaSupport.MaxColumn)).ToArray()); }
        }

        public IRange EntireColumn
        {
            get { return new Range(sheet, areas.Select(a => new Area(0, a.C1, FormulaSupport.MaxRow, a.C2)).ToArray()); }
        }

        public IWorksheet Worksheet
        {
            get { return sheet; }
        }

        public int Row
        {
            get { return First.R1; }
        }

        public int Column
        {
            get { return First.C1; }
        }

        public int RowCount
        {
            get { return First.R2 - First.R1 + 1; }
        }

        public int ColumnCount
        {
            get { return First.C2 - First.C1 + 1; }
        }

        public int AreaCount
        {
            get { return areas.Length; }
        }

        public IRange GetArea(int index)
        {
            return new Range(sheet, areas[index]);
        }

        public string Address
        {
            get { return string.Join(",", areas.Select(a => a.Address)); }
        }

        // Lets "=AVERAGE(" + range + ")" build formula text, as the report does.
        public override string ToString()
        {
            return Address;
        }

        private ICell TopLeft
        {
            get { return sheet.GetCell(First.R1, First.C1, false); }
        }

        public object Value
        {
            get { return Book.GetValue(TopLeft); }
            set { Write(value, false); }
        }

        public string Formula
        {
            get
            {
                ICell cell = TopLeft;
                if (cell == null)
                {
                    return "";
                }

                switch (cell.CellType)
                {
                    case CellType.Formula:
                        return "=" + FormulaSupport.ForDisplay(cell.CellFormula);
                    case CellType.Numeric:
                        return cell.NumericCellValue.ToString("R", CultureInfo.CurrentCulture);
                    case CellType.String:
                        return cell.StringCellValue ?? "";
                    case CellType.Boolean:
                        return cell.BooleanCellValue ? "TRUE" : "FALSE";
                    case CellType.Error:
                        return Workbook.ErrorText(cell.ErrorCellValue);
                    default:
                        return "";
                }
            }

            set
            {
                Write(value, true);
            }
        }

        public string Text
        {
            get { return Book.GetText(TopLeft); }
        }

        public string NumberFormat
        {
            get { return Book.KeyOf(TopLeft).Format; }
            set { ApplyStyle(key => key.WithFormat(value)); }
        }

        public IInterior Interior
        {
            get { return new RangeInterior(this); }
        }

        public IFont Font
        {
            get { return new RangeFont(this); }
        }

        public IFormatConditions FormatConditions
        {
            get { return new FormatConditions(sheet, areas); }
        }

        private IEnumerable<ICell> CellsOf(Area area, bool create)
        {
            int lastRow = create ? area.R2 : Math.Min(area.R2, sheet.Sheet.LastRowNum);
            for (int r = area.R1; r <= lastRow; r++)
            {
                IRow row = sheet.Sheet.GetRow(r);
                if (row == null && !create)
                {
                    continue;
                }

                int lastColumn = create ? area.C2 : Math.Min(area.C2, row.LastCellNum - 1);
                for (int c = area.C1; c <= lastColumn; c++)
                {
                    ICell cell = create ? sheet.GetCell(r, c, true) : row.GetCell(c);
                    if (cell != null)
                    {
                        yield return cell;
                    }
                }
            }
        }

        // A value or an entry typed into the cells: "=..." makes a formula, number text a number,
        // TRUE/FALSE (Formula only) a logical value, a leading apostrophe (Formula only) text.
        private void Write(object value, bool typed)
        {
            string text = value as string;
            bool clear = value == null || (text != null && text.Length == 0);
            string formula = null;
            object constant = null;
            string dateFormat = null;
            if (!clear)
            {
                if (text != null)
                {
                    double number;
                    if (text.Length > 1 && text[0] == '=')
                    {
                        formula = FormulaSupport.Normalize(Book, text.Substring(1), sheet.Owner.Book.GetSheetIndex(sheet.Sheet), First.R1);
                    }
                    else if (typed && text[0] == '\'')
                    {
                        constant = text.Substring(1);
                    }
                    else if (TryParseNumber(text, out number))
                    {
                        constant = number;
                    }
                    else if (typed && (string.Equals(text.Trim(), "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(text.Trim(), "FALSE", StringComparison.OrdinalIgnoreCase)))
                    {
                        constant = string.Equals(text.Trim(), "TRUE", StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        constant = text;
                    }
                }
                else if (value is bool)
                {
                    constant = value;
                }
                else if (value is DateTime)
                {
                    constant = ((DateTime)value).ToOADate();
                    dateFormat = "yyyy/mm/dd hh:mm:ss";
                }
                else if (value is IConvertible && !(value is char))
                {
                    constant = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    constant = value.ToString();
                }
            }

            foreach (Area area in areas)
            {
                bool create = !clear && area.CellCount <= LargeRange;
                foreach (ICell cell in CellsOf(area, create).ToList())
                {
                    if (cell.CellType == CellType.Formula)
                    {
                        cell.SetCellType(CellType.Blank);
                    }

                    if (clear)
                    {
                        cell.SetCellType(CellType.Blank);
                    }
                    else if (formula != null)
                    {
                        cell.SetCellFormula(Book.TranslateFormula(sheet, formula, First.R1, cell.RowIndex - First.R1, cell.ColumnIndex - First.C1));
                    }
                    else if (constant is double)
                    {
                        double number = (double)constant;
                        if (double.IsNaN(number) || double.IsInfinity(number))
                        {
                            cell.SetCellErrorValue(FormulaError.NUM.Code);
                        }
                        else
                        {
                            cell.SetCellValue(number);
                        }
                    }
                    else if (constant is bool)
                    {
                        cell.SetCellValue((bool)constant);
                    }
                    else
                    {
                        cell.SetCellValue((string)constant);
                    }

                    if (dateFormat != null && Book.KeyOf(cell).Format == "General")
                    {
                        Book.SetStyle(cell, Book.KeyOf(cell).WithFormat(dateFormat));
                    }

                    Book.CellWritten(cell);
                }

                Book.RaiseChanged(sheet, area);
            }
        }

        internal static bool TryParseNumber(string text, out double number)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return !double.IsNaN(number) && !double.IsInfinity(number);
            }

            return false;
        }

        internal StyleKey StyleOfTopLeft()
        {
            return Book.KeyOf(TopLeft);
        }

        internal void ApplyStyle(Func<StyleKey, StyleKey> change)
        {
            foreach (Area area in areas)
            {
                foreach (ICell cell in CellsOf(area, area.CellCount <= LargeRange).ToList())
                {
                    Book.SetStyle(cell, change(Book.KeyOf(cell)));
                }
            }
        }

        // Removes contents and formats (and conditional formats lying wholly inside).
        public void Clear()
        {
            foreach (Area area in areas)
            {
                foreach (int number in sheet.RowNumbers())
                {
                    if (number < area.R1 || number > area.R2)
                    {
                        continue;
                    }

                    IRow row = sheet.Sheet.GetRow(number);
                    if (area.EntireRows)
                    {
                        sheet.Sheet.RemoveRow(row);
                        continue;
                    }

                    foreach (ICell cell in row.Where(c => c.ColumnIndex >= area.C1 && c.ColumnIndex <= area.C2).ToList())
                    {
                        row.RemoveCell(cell);
                    }
                }

            }

            FormatCondition.RemoveFrom(sheet, areas);

            Book.StructureChanged();
            foreach (Area area in areas)
            {
                Book.RaiseChanged(sheet, area);
            }
        }

        // Whole columns delete columns; any other range deletes its whole rows.
        public void Delete()
        {
            // SpreadsheetGear's Delete() removes only the range's own cells and shifts the cells
            // below it up or those to its right left, depending on the range's shape. Here, any
            // range other than whole columns removes whole rows, so cells outside the range in
            // those rows go as well. Areas are handled from the last row or column back, so
            // earlier shifts do not move areas still waiting.
            foreach (Area area in areas.OrderByDescending(a => a.EntireColumns && !a.EntireRows ? a.C1 : a.R1))
            {
                if (area.EntireColumns && !area.EntireRows)
                {
                    sheet.Shift(false, area.C1, -(area.C2 - area.C1 + 1));
                }
                else
                {
                    sheet.Shift(true, area.R1, -(area.R2 - area.R1 + 1));
                }
            }
        }

        // Whole columns insert columns; any other range inserts whole rows above it.
        public void Insert()
        {
            // SpreadsheetGear's Insert() shifts only the cells at the range down or right,
            // depending on the range's shape. Here, any range other than whole columns inserts as
            // many whole rows as it spans, above its first row. Areas are handled from the last
            // row or column back.
            foreach (Area area in areas.OrderByDescending(a => a.EntireColumns && !a.EntireRows ? a.C1 : a.R1))
            {
                if (area.EntireColumns && !area.EntireRows)
                {
                    sheet.Shift(false, area.C1, area.C2 - area.C1 + 1);
                }
                else
                {
                    sheet.Shift(true, area.R1, area.R2 - area.R1 + 1);
                }
            }
        }

        // Sets each column's width from the longest text in this range's cells of that column.
        public void AutoFit()
        {
            foreach (Area area in areas)
            {
                Dictionary<int, int> longest = new Dictionary<int, int>();
                foreach (ICell cell in CellsOf(area, false))
                {
                    int length = Book.GetText(cell).Length;
                    int known;
                    if (!longest.TryGetValue(cell.ColumnIndex, out known) || length > known)
                    {
                        longest[cell.ColumnIndex] = length;
                    }
                }

                foreach (KeyValuePair<int, int> pair in longest)
                {
                    if (pair.Value > 0)
                    {
                        // Widths here come from the character count of the display text plus two,
                        // capped at 255 characters and multiplied by 256 for the sheet's width
                        // unit. SpreadsheetGear instead measures the rendered text in the cell's
                        // font. Columns whose cells all show empty text keep their width.
                        sheet.Sheet.SetColumnWidth(pair.Key, Math.Min(255, pair.Value + 2) * 256);
                    }
                }
            }
        }

        // Reorders the rows (or columns) of the first area by the keys, whose Key is an offset from
        // the area's first column (or row). Order: numbers, text, logical values, blanks last; the
        // sort is stable. Cells move with their formats; relative references in moved formulas
        // move with them.
        public void Sort(SortOrientation orientation, bool matchCase, params SortKey[] keys)
        {
            bool byRows = orientation == SortOrientation.Rows;
            Area area = First;
            int lastRow = Math.Min(area.R2, sheet.Sheet.LastRowNum);
            int lastColumn = Math.Min(area.C2, sheet.LastUsedColumn());
            if (lastRow < area.R1 || lastColumn < area.C1)
            {
                return;
            }

            keys = keys ?? new SortKey[0];
            int lineStart = byRows ? area.R1 : area.C1;
            int lineEnd = byRows ? lastRow : lastColumn;
            int crossStart = byRows ? area.C1 : area.R1;
            int crossEnd = byRows ? lastColumn : lastRow;
            List<SortLine> lines = new List<SortLine>();
            for (int line = lineStart; line <= lineEnd; line++)
            {
                SortLine item = new SortLine { Origin = line, Keys = new SortValue[keys.Length] };
                for (int cross = crossStart; cross <= crossEnd; cross++)
                {
                    ICell cell = byRows ? sheet.GetCell(line, cross, false) : sheet.GetCell(cross, line, false);
                    if (cell != null)
                    {
                        item.Cells.Add(new KeyValuePair<int, CellSnapshot>(cross, CellSnapshot.Take(cell)));
                    }
                }

                for (int k = 0; k < keys.Length; k++)
                {
                    int cross = crossStart + keys[k].Key;
                    ICell cell = byRows ? sheet.GetCell(line, cross, false) : sheet.GetCell(cross, line, false);
                    item.Keys[k] = SortValue.Of(Book.GetValue(cell), keys[k].DataOption);
                }

                lines.Add(item);
            }

            List<SortLine> sorted = lines.OrderBy(line => line, new SortComparer(keys, matchCase)).ToList();
            foreach (SortLine line in lines)
            {
                foreach (KeyValuePair<int, CellSnapshot> pair in line.Cells)
                {
                    ICell cell = byRows ? sheet.GetCell(line.Origin, pair.Key, false) : sheet.GetCell(pair.Key, line.Origin, false);
                    cell.Row.RemoveCell(cell);
                }
            }

            for (int i = 0; i < sorted.Count; i++)
            {
                int target = lineStart + i;
                int delta = target - sorted[i].Origin;
                foreach (KeyValuePair<int, CellSnapshot> pair in sorted[i].Cells)
                {
                    int row = byRows ? target : pair.Key;
                    int column = byRows ? pair.Key : target;
                    string formula = pair.Value.Formula == null
                        ? null
                        : Book.TranslateFormula(sheet, pair.Value.Formula, byRows ? sorted[i].Origin : row, byRows ? delta : 0, byRows ? 0 : delta);
                    pair.Value.Restore(sheet.GetCell(row, column, true), formula);
                }
            }

            Book.StructureChanged();
            Book.RaiseChanged(sheet, area);
        }

        private sealed class SortLine
        {
            internal int Origin;
            internal SortValue[] Keys;
            internal readonly List<KeyValuePair<int, CellSnapshot>> Cells = new List<KeyValuePair<int, CellSnapshot>>();
        }

        private struct SortValue
        {
            internal int Rank;
            internal double Number;
            internal string Text;

            internal static SortValue Of(object value, SortDataOption option)
            {
                SortValue result = new SortValue();
                string text = value as string;
                double number;
                if (value == null || (text != null && text.Length == 0))
                {
                    result.Rank = 3;
                }
                else if (value is double)
                {
                    result.Number = (double)value;
                }
                else if (text != null && option == SortDataOption.TextAsNumbers && TryParseNumber(text, out number))
                {
                    result.Number = number;
                }
                else if (value is bool)
                {
                    result.Rank = 2;
                    result.Number = (bool)value ? 1 : 0;
                }
                else
                {
                    result.Rank = 1;
                    result.Text = Convert.ToString(value, CultureInfo.CurrentCulture);
                }

                return result;
            }
        }

        private sealed class SortComparer : IComparer<SortLine>
        {
            private readonly SortKey[] keys;
            private readonly StringComparer texts;

            internal SortComparer(SortKey[] keys, bool matchCase)
            {
                this.keys = keys;
                texts = matchCase ? StringComparer.CurrentCulture : StringComparer.CurrentCultureIgnoreCase;
            }

            public int Compare(SortLine x, SortLine y)
            {
                for (int k = 0; k < keys.Length; k++)
                {
                    SortValue a = x.Keys[k];
                    SortValue b = y.Keys[k];
                    if (a.Rank == 3 || b.Rank == 3)
                    {
                        int blanks = (a.Rank == 3 ? 1 : 0) - (b.Rank == 3 ? 1 : 0);
                        if (blanks != 0)
                        {
                            return blanks;
                        }

                        continue;
                    }

                    int result = a.Rank != b.Rank
                        ? a.Rank.CompareTo(b.Rank)
                        : (a.Rank == 1 ? texts.Compare(a.Text, b.Text) : a.Number.CompareTo(b.Number));
                    if (result != 0)
                    {
                        return keys[k].Order == SortOrder.Descending ? -result : result;
                    }
                }

                return 0;
            }
        }
    }

    // The contents and style of one cell, to move it elsewhere.
    internal sealed class CellSnapshot
    {
        private CellType type;
        private double number;
        private string text;
        private bool flag;
        private byte error;
        private ICellStyle style;

        internal string Formula { get; private set; }

        internal static CellSnapshot Take(ICell cell)
        {
            CellSnapshot snapshot = new CellSnapshot { type = cell.CellType, style = cell.CellStyle };
            switch (cell.CellType)
            {
                case CellType.Numeric:
                    snapshot.number = cell.NumericCellValue;
                    break;
                case CellType.String:
                    snapshot.text = cell.StringCellValue;
                    break;
                case CellType.Boolean:
                    snapshot.flag = cell.BooleanCellValue;
                    break;
                case CellType.Error:
                    snapshot.error = cell.ErrorCellValue;
                    break;
                case CellType.Formula:
                    snapshot.Formula = cell.CellFormula;
                    break;
            }

            return snapshot;
        }

        internal void Restore(ICell cell)
        {
            Restore(cell, Formula);
        }

        internal void Restore(ICell cell, string formula)
        {
            if (style != null)
            {
                cell.CellStyle = style;
            }

            switch (type)
            {
                case CellType.Numeric:
                    cell.SetCellValue(number);
                    break;
                case CellType.String:
                    cell.SetCellValue(text);
                    break;
                case CellType.Boolean:
                    cell.SetCellValue(flag);
                    break;
                case CellType.Error:
                    cell.SetCellErrorValue(error);
                    break;
                case CellType.Formula:
                    cell.SetCellFormula(formula);
                    break;
            }
        }
    }

    internal sealed class RangeInterior : IInterior
    {
        private readonly Range range;

        internal RangeInterior(Range range)
        {
            this.range = range;
        }

        // A cell without a fill reads as white.
        public Color Color
        {
            get
            {
                StyleKey key = range.StyleOfTopLeft();
                return key.HasFill ? Color.FromValue(key.Fill) : Color.FromArgb(255, 255, 255);
            }

            set
            {
                range.ApplyStyle(key => key.WithFill(value));
            }
        }
    }

    internal sealed class RangeFont : IFont
    {
        private readonly Range range;

        internal RangeFont(Range range)
        {
            this.range = range;
        }

        public bool Bold
        {
            get { return range.StyleOfTopLeft().Bold; }
            set { range.ApplyStyle(key => key.WithBold(value)); }
        }
    }
}
