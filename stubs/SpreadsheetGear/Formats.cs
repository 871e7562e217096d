// Stands in for SpreadsheetGear: conditional formats (cell-value rules and data bars). They are
// kept per worksheet, follow inserted/deleted rows and columns, and are written into the NPOI
// sheet when the workbook is saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using SpreadsheetGear.Themes;

namespace SpreadsheetGear
{
    // The conditional formats touching a range.
    internal sealed class FormatConditions : IFormatConditions
    {
        private readonly Worksheet sheet;
        private readonly Area[] areas;

        internal FormatConditions(Worksheet sheet, Area[] areas)
        {
            this.sheet = sheet;
            this.areas = areas;
        }

        public IFormatCondition Add(FormatConditionType type, FormatConditionOperator op, string formula1, string formula2)
        {
            FormatCondition condition = new FormatCondition(areas, type, op, formula1, formula2);
            sheet.Conditions.Add(condition);
            return condition;
        }

        public IFormatCondition AddDatabar()
        {
            return Add(FormatConditionType.DataBar, FormatConditionOperator.Between, null, null);
        }

        public void Delete()
        {
            FormatCondition.RemoveFrom(sheet, areas);
        }
    }

    internal sealed class FormatCondition : IFormatCondition
    {
        private readonly List<Area> areas;
        private readonly FormatConditionOperator op;
        private readonly string formula1;
        private readonly string formula2;
        private readonly ConditionInterior interior = new ConditionInterior();
        private readonly Databar databar;

        internal FormatCondition(Area[] areas, FormatConditionType type, FormatConditionOperator op, string formula1, string formula2)
        {
            this.areas = areas.ToList();
            Type = type;
            this.op = op;
            this.formula1 = formula1;
            this.formula2 = formula2;
            databar = type == FormatConditionType.DataBar ? new Databar() : null;
        }

        internal FormatConditionType Type { get; private set; }

        public IInterior Interior
        {
            get { return interior; }
        }

        public bool StopIfTrue { get; set; }

        public IDatabar Databar
        {
            get { return databar; }
        }

        // Takes the given cells out of every rule; a rule left with no cells is dropped.
        internal static void RemoveFrom(Worksheet sheet, Area[] removed)
        {
            foreach (FormatCondition condition in sheet.Conditions.ToList())
            {
                List<Area> left = condition.areas.ToList();
                foreach (Area cut in removed)
                {
                    left = left.SelectMany(area => area.Minus(cut)).ToList();
                }

                condition.areas.Clear();
                condition.areas.AddRange(left);
                if (left.Count == 0)
                {
                    sheet.Conditions.Remove(condition);
                }
            }
        }

        // False when nothing of the rule's cells is left.
        internal bool Shift(bool rows, int index, int count)
        {
            for (int i = areas.Count - 1; i >= 0; i--)
            {
                Area area = areas[i];
                int first = rows ? area.R1 : area.C1;
                int last = rows ? area.R2 : area.C2;
                int max = rows ? FormulaSupport.MaxRow : FormulaSupport.MaxColumn;
                int newFirst;
                int newLast;
                if (first == 0 && last == max)
                {
                    continue;
                }

                if (!FormulaSupport.ShiftSpan(first, last, index, count, max, out newFirst, out newLast))
                {
                    areas.RemoveAt(i);
                }
                else
                {
                    areas[i] = rows ? new Area(newFirst, area.C1, newLast, area.C2) : new Area(area.R1, newFirst, area.R2, newLast);
                }
            }

            return areas.Count > 0;
        }

        private static readonly MethodInfo RuleXml = typeof(XSSFConditionalFormattingRule).GetMethod(
            "GetCTCfRule", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // Replaces the NPOI sheet's conditional formats by the ones kept here, in order.
        internal static void WriteAll(Worksheet sheet)
        {
            XSSFSheetConditionalFormatting target = (XSSFSheetConditionalFormatting)sheet.Sheet.SheetConditionalFormatting;
            for (int i = target.NumConditionalFormattings - 1; i >= 0; i--)
            {
                target.RemoveConditionalFormatting(i);
            }

            foreach (FormatCondition condition in sheet.Conditions)
            {
                CellRangeAddress[] regions = condition.areas.Select(a => new CellRangeAddress(a.R1, a.R2, a.C1, a.C2)).ToArray();
                IConditionalFormattingRule rule;
                if (condition.Type == FormatConditionType.DataBar)
                {
                    XSSFColor color = new XSSFColor();
                    // Unlike SpreadsheetGear, where IDataBarBorder styles only the outline of the
                    // bar, this stub never writes the border Type. When a border theme colour was
                    // set, it becomes the colour of the bar itself; otherwise the fixed default
                    // fill below is used.
                    if (condition.databar.Border.ColorFormat.IsSet)
                    {
                        color.Theme = (int)condition.databar.Border.ColorFormat.ThemeColor;
                    }
                    else
                    {
                        color.RGB = new byte[] { 0x63, 0x8E, 0xC6 };
                    }

                    XSSFConditionalFormattingRule dataBarRule = target.CreateConditionalFormattingRule(color);
                    IDataBarFormatting bar = dataBarRule.DataBarFormatting;
                    WriteThreshold(bar.MinThreshold, condition.databar.Min);
                    WriteThreshold(bar.MaxThreshold, condition.databar.Max);
                    rule = dataBarRule;
                }
                else
                {
                    rule = string.IsNullOrEmpty(condition.formula2)
                        ? target.CreateConditionalFormattingRule(Comparison(condition.op), condition.formula1)
                        : target.CreateConditionalFormattingRule(Comparison(condition.op), condition.formula1, condition.formula2);
                    if (condition.interior.IsSet)
                    {
                        Color fill = condition.interior.Color;
                        IPatternFormatting pattern = rule.CreatePatternFormatting();
                        pattern.FillBackgroundColorColor = new XSSFColor(new[] { fill.R, fill.G, fill.B });
                        pattern.FillPattern = FillPattern.SolidForeground;
                    }
                }

                // If the NPOI build has no GetCTCfRule method, or it does not return a CT_CfRule,
                // StopIfTrue is left out of the saved file without an error, whereas
                // SpreadsheetGear keeps it.
                if (condition.StopIfTrue && RuleXml != null)
                {
                    CT_CfRule xml = RuleXml.Invoke(rule, null) as CT_CfRule;
                    if (xml != null)
                    {
                        xml.stopIfTrue = true;
                    }
                }

                target.AddConditionalFormatting(regions, rule);
            }
        }

        private static void WriteThreshold(IConditionalFormattingThreshold threshold, ConditionValue point)
        {
            if (point.Type == ConditionValueTypes.Number)
            {
                threshold.RangeType = RangeType.NUMBER;
                threshold.Value = Convert.ToDouble(point.Value, CultureInfo.InvariantCulture);
            }
            else
            {
                threshold.RangeType = point.Type == ConditionValueTypes.LowestValue ? RangeType.MIN : RangeType.MAX;
            }
        }

        private static ComparisonOperator Comparison(FormatConditionOperator op)
        {
            switch (op)
            {
                case FormatConditionOperator.Between:
                    return ComparisonOperator.Between;
                case FormatConditionOperator.NotBetween:
                    return ComparisonOperator.NotBetween;
                case FormatConditionOperator.Equal:
                    return ComparisonOperator.Equal;
                case FormatConditionOperator.NotEqual:
                    return ComparisonOperator.NotEqual;
                case FormatConditionOperator.Greater:
                    return ComparisonOperator.GreaterThan;
                case FormatConditionOperator.Less:
                    return ComparisonOperator.LessThan;
                case FormatConditionOperator.GreaterEqual:
                    return ComparisonOperator.GreaterThanOrEqual;
                default:
                    return ComparisonOperator.LessThanOrEqual;
            }
        }
    }

    internal sealed class ConditionInterior : IInterior
    {
        private Color color = Color.FromArgb(255, 255, 255);

        internal bool IsSet { get; private set; }

        public Color Color
        {
            get
            {
                return color;
            }

            set
            {
                color = value;
                IsSet = true;
            }
        }
    }

    internal sealed class Databar : IDatabar
    {
        private readonly DataBarBorder border = new DataBarBorder();
        private readonly ConditionValue min = new ConditionValue(ConditionValueTypes.LowestValue);
        private readonly ConditionValue max = new ConditionValue(ConditionValueTypes.HighestValue);

        public IDataBarBorder BarBorder
        {
            get { return border; }
        }

        public IConditionValue MinPoint
        {
            get { return min; }
        }

        public IConditionValue MaxPoint
        {
            get { return max; }
        }

        internal ConditionValue Min
        {
            get { return min; }
        }

        internal ConditionValue Max
        {
            get { return max; }
        }

        internal DataBarBorder Border
        {
            get { return border; }
        }
    }

    internal sealed class DataBarBorder : IDataBarBorder
    {
        private readonly ColorFormat color = new ColorFormat();

        public DataBarBorderType Type { get; set; }

        public IColorFormat Color
        {
            get { return color; }
        }

        internal ColorFormat ColorFormat
        {
            get { return color; }
        }
    }

    internal sealed class ColorFormat : IColorFormat
    {
        private ColorSchemeIndex theme = ColorSchemeIndex.Accent1;

        internal bool IsSet { get; private set; }

        public ColorSchemeIndex ThemeColor
        {
            get
            {
                return theme;
            }

            set
            {
                theme = value;
                IsSet = true;
            }
        }
    }

    internal sealed class ConditionValue : IConditionValue
    {
        internal ConditionValue(ConditionValueTypes type)
        {
            Type = type;
        }

        internal ConditionValueTypes Type { get; private set; }

        internal object Value { get; private set; }

        public void Modify(ConditionValueTypes type, object value)
        {
            Type = type;
            Value = value;
        }
    }
}
