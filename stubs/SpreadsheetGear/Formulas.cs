// Stands in for SpreadsheetGear: formula text handling on top of NPOI. Formulas are parsed and
// rendered by NPOI, references are moved here when rows or columns are inserted, deleted or sorted,
// and NPOI's evaluator is given element-wise (array) arithmetic, as Excel does inside SUMPRODUCT.
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Function;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;

namespace SpreadsheetGear
{
    internal static class FormulaSupport
    {
        internal const int MaxRow = 1048575;
        internal const int MaxColumn = 16383;

        // Functions that Excel stores with the "_xlfn." prefix in a file (added after Excel 2007).
        private static readonly Regex FutureFunction = new Regex(
            @"(?<![A-Za-z0-9_.])(STDEV\.P|STDEV\.S|VAR\.P|VAR\.S|IFNA)\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex FuturePrefix = new Regex(
            @"_xlfn\.", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly object InstallLock = new object();
        private static bool installed;

        // NPOI applies an operator to one value at a time (implicit intersection) outside array
        // formulas, and its own array mode does not cover ISNUMBER or unary minus. Excel evaluates
        // the arguments of SUMPRODUCT as arrays, so "--ISNUMBER(A1:C1)" or "(A1:C1>0)*A1:C1" work
        // there. The operators and the few scalar functions the report writes are wrapped so that a
        // multi-cell range gives an array of results.
        internal static void EnsureInstalled()
        {
            lock (InstallLock)
            {
                if (installed)
                {
                    return;
                }

                installed = true;
                // These are NPOI's static tables, so the wrapping holds for the whole process and
                // for every formula evaluated after it, not only for SUMPRODUCT arguments. A type
                // or field that a given NPOI build lacks is skipped without an error, and it is
                // not looked up again, because installed is already true. Formulas then keep
                // NPOI's one-value-at-a-time operators.
                Assembly npoi = typeof(WorkbookEvaluator).Assembly;
                Type factory = npoi.GetType("NPOI.SS.Formula.OperationEvaluatorFactory");
                if (factory != null)
                {
                    RuntimeHelpers.RunClassConstructor(factory.TypeHandle);
                    FieldInfo tableField = factory.GetField("_instancesByPtgClass", BindingFlags.NonPublic | BindingFlags.Static);
                    Hashtable table = tableField == null ? null : tableField.GetValue(null) as Hashtable;
                    if (table != null)
                    {
                        foreach (object key in new ArrayList(table.Keys))
                        {
                            Function function = table[key] as Function;
                            if (function != null && IsElementWiseOperator(key) && !(function is ElementWise))
                            {
                                table[key] = new ElementWise(function);
                            }
                        }
                    }
                }

                RuntimeHelpers.RunClassConstructor(typeof(FunctionEval).TypeHandle);
                FieldInfo functionsField = typeof(FunctionEval).GetField("functions", BindingFlags.NonPublic | BindingFlags.Static);
                Function[] functions = functionsField == null ? null : functionsField.GetValue(null) as Function[];
                if (functions != null)
                {
                    foreach (string name in new[] { "ISNUMBER", "ISTEXT", "ISBLANK", "POWER", "SQRT", "ABS" })
                    {
                        int index = FunctionMetadataRegistry.LookupIndexByName(name);
                        if (index >= 0 && index < functions.Length && functions[index] != null && !(functions[index] is ElementWise))
                        {
                            functions[index] = new ElementWise(functions[index]);
                        }
                    }

                    int sumProduct = FunctionMetadataRegistry.LookupIndexByName("SUMPRODUCT");
                    if (sumProduct >= 0 && functions[sumProduct] != null && !(functions[sumProduct] is ErrorSafe))
                    {
                        functions[sumProduct] = new ErrorSafe(functions[sumProduct]);
                    }
                }
            }
        }

        private static bool IsElementWiseOperator(object ptg)
        {
            return ptg is AddPtg || ptg is SubtractPtg || ptg is MultiplyPtg || ptg is DividePtg
                || ptg is PowerPtg || ptg is ConcatPtg || ptg is EqualPtg || ptg is NotEqualPtg
                || ptg is GreaterThanPtg || ptg is GreaterEqualPtg || ptg is LessThanPtg || ptg is LessEqualPtg
                || ptg is UnaryMinusPtg || ptg is UnaryPlusPtg || ptg is PercentPtg;
        }

        // Applies the wrapped scalar function cell by cell when an argument is a range of more than
        // one cell. A one-row or one-column argument is repeated along the other direction; a
        // position outside a smaller argument gives #N/A, as in Excel.
        private sealed class ElementWise : Function
        {
            private readonly Function inner;

            internal ElementWise(Function inner)
            {
                this.inner = inner;
            }

            public ValueEval Evaluate(ValueEval[] args, int srcRowIndex, int srcColumnIndex)
            {
                AreaEval shape = null;
                int height = 0;
                int width = 0;
                foreach (ValueEval arg in args)
                {
                    AreaEval area = arg as AreaEval;
                    if (area != null && (area.Height > 1 || area.Width > 1))
                    {
                        shape = shape ?? area;
                        height = Math.Max(height, area.Height);
                        width = Math.Max(width, area.Width);
                    }
                }

                if (shape == null)
                {
                    return inner.Evaluate(args, srcRowIndex, srcColumnIndex);
                }

                ValueEval[] results = new ValueEval[height * width];
                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        ValueEval[] scalars = new ValueEval[args.Length];
                        bool outside = false;
                        for (int k = 0; k < args.Length; k++)
                        {
                            AreaEval area = args[k] as AreaEval;
                            if (area == null)
                            {
                                scalars[k] = args[k];
                                continue;
                            }

                            int r = area.Height == 1 ? 0 : i;
                            int c = area.Width == 1 ? 0 : j;
                            if (r >= area.Height || c >= area.Width)
                            {
                                outside = true;
                                break;
                            }

                            scalars[k] = area.GetRelativeValue(r, c);
                        }

                        ValueEval result;
                        if (outside)
                        {
                            result = ErrorEval.NA;
                        }
                        else
                        {
                            try
                            {
                                result = inner.Evaluate(scalars, srcRowIndex, srcColumnIndex);
                            }
                            catch (EvaluationException e)
                            {
                                result = e.GetErrorEval();
                            }
                        }

                        results[i * width + j] = result ?? BlankEval.instance;
                    }
                }

                return new CacheAreaEval(shape.FirstRow, shape.FirstColumn, shape.FirstRow + height - 1, shape.FirstColumn + width - 1, results);
            }
        }

        // NPOI's SUMPRODUCT throws instead of returning the error when an argument is an error
        // value; Excel returns the error, which IFERROR can then catch.
        private sealed class ErrorSafe : Function
        {
            private readonly Function inner;

            internal ErrorSafe(Function inner)
            {
                this.inner = inner;
            }

            public ValueEval Evaluate(ValueEval[] args, int srcRowIndex, int srcColumnIndex)
            {
                foreach (ValueEval arg in args)
                {
                    if (arg is ErrorEval)
                    {
                        return arg;
                    }
                }

                try
                {
                    return inner.Evaluate(args, srcRowIndex, srcColumnIndex);
                }
                catch (EvaluationException e)
                {
                    return e.GetErrorEval();
                }
                catch (Exception e) when (!(e is NotImplementedException))
                {
                    // Apart from NotImplementedException, any exception NPOI throws here comes
                    // back as #VALUE! instead of escaping from the evaluation.
                    return ErrorEval.VALUE_INVALID;
                }
            }
        }

        internal static Ptg[] Parse(Workbook book, string formula, int sheetIndex, int row)
        {
            return FormulaParser.Parse(formula, book.ParsingBook, FormulaType.Cell, sheetIndex, row);
        }

        // NPOI's rendering of the tokens, with the "_xlfn." prefix on newer functions so that
        // Excel recognises them in the saved file.
        internal static string Render(Workbook book, Ptg[] ptgs)
        {
            // Only the five names matched by FutureFunction receive the prefix. Excel stores it
            // before many other newer functions too, such as CONCAT, IFS or NORM.DIST, so those
            // are written here without it.
            string text = FormulaRenderer.ToFormulaString(book.ParsingBook, ptgs);
            return OutsideStrings(text, part => FutureFunction.Replace(part, m => "_xlfn." + m.Groups[1].Value.ToUpperInvariant() + "("));
        }

        internal static string Normalize(Workbook book, string formula, int sheetIndex, int row)
        {
            return Render(book, Parse(book, formula, sheetIndex, row));
        }

        // The formula as the program sees it: without the file prefixes.
        internal static string ForDisplay(string storedFormula)
        {
            return OutsideStrings(storedFormula ?? "", part => FuturePrefix.Replace(part, ""));
        }

        private static string OutsideStrings(string text, Func<string, string> map)
        {
            if (text.IndexOf('"') < 0)
            {
                return map(text);
            }

            StringBuilder result = new StringBuilder();
            int start = 0;
            bool inString = false;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '"')
                {
                    string part = text.Substring(start, i - start);
                    result.Append(inString ? part : map(part));
                    if (i < text.Length)
                    {
                        result.Append('"');
                    }

                    inString = !inString;
                    start = i + 1;
                }
            }

            return result.ToString();
        }

        // Moves references for rows (or columns) inserted or deleted on one sheet: count > 0
        // inserts that many before index, count < 0 deletes -count starting at index. A reference
        // to a deleted cell becomes #REF!; a range losing some of its cells shrinks. References
        // spanning the whole sheet in that direction are left alone.
        internal static bool ShiftReferences(Ptg[] ptgs, bool hostIsTarget, string targetSheet, bool rows, int index, int count)
        {
            bool changed = false;
            for (int i = 0; i < ptgs.Length; i++)
            {
                Ptg ptg = ptgs[i];
                string sheetName;
                if (!RefersTo(ptg, hostIsTarget, targetSheet, out sheetName))
                {
                    continue;
                }

                RefPtgBase reference = ptg as RefPtgBase;
                if (reference != null)
                {
                    int value = rows ? reference.Row : reference.Column;
                    int moved;
                    if (!ShiftIndex(value, index, count, rows ? MaxRow : MaxColumn, out moved))
                    {
                        ptgs[i] = ErrorFor(ptg, sheetName);
                        changed = true;
                    }
                    else if (moved != value)
                    {
                        SetRefIndex(reference, rows, moved);
                        changed = true;
                    }

                    continue;
                }

                AreaPtgBase area = ptg as AreaPtgBase;
                if (area != null)
                {
                    int first = rows ? area.FirstRow : area.FirstColumn;
                    int last = rows ? area.LastRow : area.LastColumn;
                    int max = rows ? MaxRow : MaxColumn;
                    if (first == 0 && last == max)
                    {
                        continue;
                    }

                    int newFirst;
                    int newLast;
                    if (!ShiftSpan(first, last, index, count, max, out newFirst, out newLast))
                    {
                        ptgs[i] = ErrorFor(ptg, sheetName);
                        changed = true;
                    }
                    else if (newFirst != first || newLast != last)
                    {
                        SetAreaSpan(area, rows, newFirst, newLast);
                        changed = true;
                    }
                }
            }

            return changed;
        }

        // Moves the relative parts of every reference, as when a formula is copied dRow rows down
        // and dColumn columns right (used for sorting and for one formula written to many cells).
        internal static bool TranslateRelative(Ptg[] ptgs, int dRow, int dColumn)
        {
            bool changed = false;
            for (int i = 0; i < ptgs.Length; i++)
            {
                RefPtgBase reference = ptgs[i] as RefPtgBase;
                if (reference != null)
                {
                    int row = reference.Row + (reference.IsRowRelative ? dRow : 0);
                    int column = reference.Column + (reference.IsColRelative ? dColumn : 0);
                    if (row < 0 || row > MaxRow || column < 0 || column > MaxColumn)
                    {
                        ptgs[i] = ErrorFor(reference, SheetOf(reference));
                    }
                    else
                    {
                        reference.Row = row;
                        reference.Column = column;
                    }

                    changed = true;
                    continue;
                }

                AreaPtgBase area = ptgs[i] as AreaPtgBase;
                if (area != null)
                {
                    int firstRow = area.FirstRow + (area.IsFirstRowRelative ? dRow : 0);
                    int lastRow = area.LastRow + (area.IsLastRowRelative ? dRow : 0);
                    int firstColumn = area.FirstColumn + (area.IsFirstColRelative ? dColumn : 0);
                    int lastColumn = area.LastColumn + (area.IsLastColRelative ? dColumn : 0);
                    if (firstRow < 0 || lastRow > MaxRow || firstColumn < 0 || lastColumn > MaxColumn)
                    {
                        ptgs[i] = ErrorFor(area, SheetOf(area));
                    }
                    else
                    {
                        SetAreaSpan(area, true, firstRow, lastRow);
                        SetAreaSpan(area, false, firstColumn, lastColumn);
                    }

                    changed = true;
                }
            }

            return changed;
        }

        internal static bool ShiftIndex(int value, int index, int count, int max, out int moved)
        {
            moved = value;
            if (count > 0)
            {
                if (value >= index)
                {
                    moved = value + count;
                }

                return moved <= max;
            }

            int removed = -count;
            if (value < index)
            {
                return true;
            }

            if (value >= index + removed)
            {
                moved = value - removed;
                return true;
            }

            return false;
        }

        internal static bool ShiftSpan(int first, int last, int index, int count, int max, out int newFirst, out int newLast)
        {
            newFirst = first;
            newLast = last;
            if (count > 0)
            {
                if (first >= index)
                {
                    newFirst = first + count;
                }

                if (last >= index)
                {
                    newLast = Math.Min(max, last + count);
                }

                return newFirst <= max;
            }

            int removed = -count;
            int end = index + removed - 1;
            newFirst = first < index ? first : (first > end ? first - removed : index);
            newLast = last < index ? last : (last > end ? last - removed : index - 1);
            return newLast >= newFirst;
        }

        private static bool RefersTo(Ptg ptg, bool hostIsTarget, string targetSheet, out string sheetName)
        {
            sheetName = SheetOf(ptg);
            if (sheetName == null)
            {
                return hostIsTarget && (ptg is RefPtgBase || ptg is AreaPtgBase);
            }

            return string.Equals(sheetName, targetSheet, StringComparison.OrdinalIgnoreCase);
        }

        private static string SheetOf(Ptg ptg)
        {
            Ref3DPxg ref3D = ptg as Ref3DPxg;
            if (ref3D != null)
            {
                return ref3D.ExternalWorkbookNumber > 0 ? "\u0000external" : ref3D.SheetName;
            }

            Area3DPxg area3D = ptg as Area3DPxg;
            if (area3D != null)
            {
                return area3D.ExternalWorkbookNumber > 0 ? "\u0000external" : area3D.SheetName;
            }

            return null;
        }

        private static Ptg ErrorFor(Ptg ptg, string sheetName)
        {
            if (sheetName != null)
            {
                return new Deleted3DPxg(sheetName);
            }

            return ptg is AreaPtgBase ? (Ptg)new AreaErrPtg() : new RefErrorPtg();
        }

        private static void SetRefIndex(RefPtgBase reference, bool rows, int value)
        {
            if (rows)
            {
                reference.Row = value;
            }
            else
            {
                reference.Column = value;
            }
        }

        private static void SetAreaSpan(AreaPtgBase area, bool rows, int first, int last)
        {
            if (rows)
            {
                area.FirstRow = first;
                area.LastRow = last;
            }
            else
            {
                area.FirstColumn = first;
                area.LastColumn = last;
            }
        }
    }
}
