// Stands in for SpreadsheetGear: the public types (interfaces, enums, Color, SortKey) that the
// program's windows use. Written from the callers only; the work is done on NPOI (see Workbook.cs).
using System;
using SpreadsheetGear.Themes;

namespace SpreadsheetGear
{
    /// <summary>
    /// This stub lists only the Open XML workbook format, whereas SpreadsheetGear's FileFormat also
    /// offers other formats, such as Excel8 and CSV, so nothing else can be asked for here.
    /// </summary>
    public enum FileFormat
    {
        OpenXMLWorkbook
    }

    public enum SortOrientation
    {
        Rows,
        Columns
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public enum SortDataOption
    {
        Normal,
        TextAsNumbers
    }

    public enum FormatConditionType
    {
        CellValue,
        DataBar
    }

    public enum FormatConditionOperator
    {
        Between,
        NotBetween,
        Equal,
        NotEqual,
        Greater,
        Less,
        GreaterEqual,
        LessEqual
    }

    public enum ConditionValueTypes
    {
        LowestValue,
        HighestValue,
        Number
    }

    public enum DataBarBorderType
    {
        None,
        Solid
    }

    public struct Color : IEquatable<Color>
    {
        private readonly int argb;

        private Color(int argb)
        {
            this.argb = argb;
        }

        public byte A { get { return (byte)(argb >> 24); } }
        public byte R { get { return (byte)(argb >> 16); } }
        public byte G { get { return (byte)(argb >> 8); } }
        public byte B { get { return (byte)argb; } }

        public static Color FromArgb(int red, int green, int blue)
        {
            return FromArgb(255, red, green, blue);
        }

        public static Color FromArgb(int alpha, int red, int green, int blue)
        {
            return new Color(((alpha & 255) << 24) | ((red & 255) << 16) | ((green & 255) << 8) | (blue & 255));
        }

        internal static Color FromValue(int argb)
        {
            return new Color(argb);
        }

        public int ToArgb()
        {
            return argb;
        }

        public bool Equals(Color other)
        {
            return argb == other.argb;
        }

        public override bool Equals(object obj)
        {
            return obj is Color && Equals((Color)obj);
        }

        public override int GetHashCode()
        {
            return argb;
        }

        public static bool operator ==(Color left, Color right)
        {
            return left.argb == right.argb;
        }

        public static bool operator !=(Color left, Color right)
        {
            return left.argb != right.argb;
        }

        public override string ToString()
        {
            return "#" + argb.ToString("X8");
        }
    }

    public class SortKey
    {
        public SortKey(int key, SortOrder order, SortDataOption dataOption)
        {
            Key = key;
            Order = order;
            DataOption = dataOption;
        }

        public int Key { get; private set; }
        public SortOrder Order { get; private set; }
        public SortDataOption DataOption { get; private set; }
    }

    public interface IWorkbookSet
    {
        void Calculate();
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        void SaveAs(string filename, FileFormat fileFormat);
    }

    public interface IWorksheets
    {
        int Count { get; }
        IWorksheet this[int index] { get; }
        IWorksheet this[string name] { get; }
        IWorksheet Add();
    }

    public interface IWorksheet
    {
        string Name { get; set; }
        IRange Cells { get; }
        IWorksheetWindowInfo WindowInfo { get; }
    }

    public interface IWorksheetWindowInfo
    {
        int ScrollRow { get; set; }
        int ScrollColumn { get; set; }
        int SplitRows { get; set; }
        int SplitColumns { get; set; }
        bool FreezePanes { get; set; }
    }

    public interface IRange
    {
        IRange this[int row, int column] { get; }
        IRange this[int row1, int column1, int row2, int column2] { get; }
        IRange this[string address] { get; }
        IRange Cells { get; }
        IRange Columns { get; }
        IRange EntireRow { get; }
        IRange EntireColumn { get; }
        IWorksheet Worksheet { get; }
        object Value { get; set; }
        string Formula { get; set; }
        string Text { get; }
        string Address { get; }
        string NumberFormat { get; set; }
        int Row { get; }
        int Column { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        int AreaCount { get; }
        IRange GetArea(int index);
        IInterior Interior { get; }
        IFont Font { get; }
        IFormatConditions FormatConditions { get; }
        void Clear();
        void Delete();
        void Insert();
        void AutoFit();
        void Sort(SortOrientation orientation, bool matchCase, params SortKey[] keys);
    }

    public interface IInterior
    {
        Color Color { get; set; }
    }

    public interface IFont
    {
        bool Bold { get; set; }
    }

    public interface IFormatConditions
    {
        IFormatCondition Add(FormatConditionType type, FormatConditionOperator op, string formula1, string formula2);
        IFormatCondition AddDatabar();
        void Delete();
    }

    public interface IFormatCondition
    {
        IInterior Interior { get; }
        bool StopIfTrue { get; set; }
        IDatabar Databar { get; }
    }

    public interface IDatabar
    {
        IDataBarBorder BarBorder { get; }
        IConditionValue MinPoint { get; }
        IConditionValue MaxPoint { get; }
    }

    public interface IDataBarBorder
    {
        DataBarBorderType Type { get; set; }
        IColorFormat Color { get; }
    }

    public interface IColorFormat
    {
        ColorSchemeIndex ThemeColor { get; set; }
    }

    public interface IConditionValue
    {
        void Modify(ConditionValueTypes type, object value);
    }
}

namespace SpreadsheetGear.Themes
{
    // The numbers are the theme colour slots of an .xlsx theme (accent1 is slot 4).
    public enum ColorSchemeIndex
    {
        Accent1 = 4,
        Accent2 = 5,
        Accent3 = 6,
        Accent4 = 7,
        Accent5 = 8,
        Accent6 = 9
    }
}
