/*
 * Loads peak-integration settings saved in an .xls or .xlsx workbook back into samples that are
 * already in memory. Each sheet is matched to a sample by the text in its cell A1, and each
 * following row to a compound by the id in column 0. The row's cells then overwrite that
 * compound's ranges, comments, thresholds and flags. The compound's baseline and peak figures are
 * then recalculated, and its integration areas are rebuilt either from the per-area column blocks
 * or from the recalculated result. Deprecated area values are counted while reading and reported
 * in one warning after every sheet is done. Any exception that reaches ReadArea ends the load with
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ComponentAnalysisEditor
{
    public class SimpleAreaReader : IAreaReader
    {
        /// <summary>
        /// Column of the first per-area block; column 23, just before it, holds the area count.
        /// Must stay equal to the writer's start column.
        /// </summary>
        private const int AreaDetailStartColumn = 24;
        /// <summary>
        /// Width of one area block in the three-column layout, of which only the first two cells,
        /// start and end, are read. Area 2 then starts at 24 + 1*3 = 27.
        /// </summary>
        private const int LegacyAreaDetailColumnCount = 3;
        /// <summary>
        /// Width of one area block in the current layout: start, end, integral, height, RT, peak
        /// start, peak end, width, baseline, judgement, area value and threshold. Area 2 starts at
        /// 24 + 1*12 = 36.
        /// </summary>
        private const int AreaDetailColumnCount = 12;

        /// <summary>
        /// The samples list is only searched and never reassigned, so ref has no effect on the
        /// caller's list; the Sample objects inside it are changed in place. On false, compounds
        /// handled before the failure keep the values already written to them.
        /// </summary>
        public bool ReadArea(ref List<Sample> samples, string filePath)
        {
            IWorkbook workbook;
            // Case is ignored, so "DATA.XLSX" opens as .xlsx.
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            // Counts every 'above_baseline' value met, at compound level and at area level, so one
            // row can add more than one.
            int areaValueMigrationCount = 0;

            try
            {
                // FileShare.ReadWrite lets the workbook be opened while another program still
                // holds it open for writing.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (extension == ".xls")
                    {
                        workbook = new HSSFWorkbook(stream);
                    }
                    else if (extension == ".xlsx")
                    {
                        workbook = new XSSFWorkbook(stream);
                    }
                    else
                    {
                        // Caught below, so an unknown extension makes ReadArea return false rather
                        // than throw.
                        throw new ApplicationException("CreateNewBook: invalid extension");
                    }
                    // Sheet order does not matter, since each sheet finds its sample by name. A
                    // sheet with no matching sample is skipped, and if two sheets carry the same
                    // name the later one's values win.
                    for (var i = 0; i < workbook.NumberOfSheets; ++i)
                    {
                        ISheet sheet = workbook.GetSheetAt(i);

                        // サンプルを探す
                        Sample sample = null;
                        foreach (Sample s in samples)
                        {
                            // Compares against cell A1 as the writer stores it, and the first
                            // sample with that name is used. A sheet whose A1 cell is absent
                            // throws, which ends the whole read with false.
                            if (s.Name == sheet.GetRow(0).GetCell(0).StringCellValue)
                            {
                                sample = s;
                                break;
                            }
                        }

                        if (sample != null)
                        {
                            // Decided once per sheet from the header row, so every row on a sheet
                            // uses the same block width.
                            bool readDetailedAreaColumns = HasDetailedAreaColumns(sheet);
                            // 各成分
                            for (var j = 0; j < sample.Data.Count; ++j)
                            {
                                // Rows are walked by the sample's compound count, not by the
                                // sheet's row count: row j+1 for slot j. NPOI returns null for an
                                // absent row, so a sheet shorter than the sample's list ends in
                                // the catch.
                                IRow row = sheet.GetRow(j + 1);
                                // The id is truncated from the numeric cell; a string cell here
                                // throws.
                                int id = (int)row.GetCell(0).NumericCellValue;

                                // The compound is looked up by id rather than by slot, so rows may
                                // come in any order; an unknown id skips the row.
                                CompoundData compoundData = sample.GetCompoundData(id);
                                if (compoundData != null)
                                {
                                    compoundData.Samplename = sheet.GetRow(0).GetCell(0).StringCellValue;

                                    
                                    ICell cellTimeFrom = row.GetCell(1);
                                    ICell cellTimeTo = row.GetCell(2);
                                    ICell cellArea = row.GetCell(3);
                                    ICell cellName = row.GetCell(9);
                                    ICell cellComment = row.GetCell(10);
                                    ICell cellColor = row.GetCell(11);
                                    ICell cellQS = row.GetCell(9);
                                    ICell cellQ1 = row.GetCell(12);
                                    ICell cellQ2 = row.GetCell(13);
                                    ICell cellQ3 = row.GetCell(14);
                                    ICell cellAlign = row.GetCell(15);
                                    ICell cellJA = row.GetCell(16);
                                    ICell cellISTD = row.GetCell(17);
                                    ICell cellComment2 = row.GetCell(18);
                                    ICell cellArea_value = row.GetCell(19);
                                    ICell cellIntensity_threshold = row.GetCell(20);
                                    ICell cellCalib = row.GetCell(21);
                                    ICell cellIsChecked = row.GetCell(22);

                                    // A missing cell gives an empty area value, which is then
                                    // normalised like any other.
                                    if (cellArea_value != null)
                                    {
                                        compoundData.Area_value = cellArea_value.StringCellValue;
                                    }
                                    else
                                    {
                                        compoundData.Area_value = "";
                                    }
                                    // Counted on the text as stored in the file, before
                                    // NormalizeAreaValueForUse sees it; the warning at the end
                                    // reports this count.
                                    if (CompoundData.IsDeprecatedAboveBaselineAreaValue(compoundData.Area_value))
                                    {
                                        areaValueMigrationCount++;
                                    }
                                    compoundData.Area_value = CompoundData.NormalizeAreaValueForUse(compoundData.Area_value);



                                    // A missing cell leaves IsChecked as it was.
                                    if (cellIsChecked != null)
                                    {
                                        
                                        if (cellIsChecked.BooleanCellValue)
                                        {
                                            compoundData.IsChecked = true;
                                        }
                                        else
                                        {
                                            compoundData.IsChecked = false;
                                        }
                                    }
                                    if (cellIntensity_threshold != null)
                                    {
                                        
                                        compoundData.Intensity_threshold = cellIntensity_threshold.StringCellValue;
                                    }
                                    else
                                    {
                                        // A missing cell means a threshold of 0.
                                        compoundData.Intensity_threshold = "0";
                                    }
                                    // Column 9 holds the ID text, which the writer fills with the
                                    // compound name. It is used below for the comment fallback and
                                    // the Q-value tokens; a missing column 9 throws.
                                    string qs = cellName.StringCellValue;
                                    
                                    
                                    if (cellComment != null)
                                    {
                                        compoundData.Comment = cellComment.StringCellValue;
                                    }
                                    else
                                    {
                                        compoundData.Comment = "";
                                    }
                                    
                                    // When the comment cell is empty, the text before "##" in the
                                    // ID becomes the comment: "Note A ## X" gives "Note A".
                                    // IndexOf must be above 0, so a "##" at position 0, or none at
                                    // all, does not count.
                                    if(qs.IndexOf("##") > 0 && compoundData.Comment == "")
                                    {
                                        compoundData.Comment = qs.Substring(0, qs.IndexOf("##")).Trim();

                                    }
                                    if (cellComment2 != null)
                                    {
                                        compoundData.Comment2 = cellComment2.StringCellValue;
                                    }
                                    else
                                    {
                                        compoundData.Comment2 = "";
                                    }
                                    if (cellColor != null)
                                    {
                                        compoundData.Chromato_color = cellColor.StringCellValue;
                                    }
                                    else
                                    {
                                        compoundData.Chromato_color = "Yellow";
                                    }
                                    // Splits the ID text on spaces and picks up tokens carrying
                                    // Q1=, Q3= and CE=, with CE= filling Q2. With "X Q1=100.5
                                    // Q3=50.2", Q1 becomes "100.5" and Q3 "50.2"; a field whose
                                    // token is absent keeps its previous value.
                                    string[] idTokens = cellQS.StringCellValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string token in idTokens)
                                    {
                                        if (token.Contains("Q1="))
                                            compoundData.Q1 = token.Substring(token.IndexOf("Q1=") + 3);
                                        if (token.Contains("Q3="))
                                            compoundData.Q3 = token.Substring(3);
                                        if (token.Contains("CE="))
                                            compoundData.Q2 = token.Substring(3);
                                    }
                                    
                                    if (compoundData.Alignment != 0)
                                    {
                                        compoundData.Alignment = 0;

                                        // グラフを更新
                                        UIManager.Instance.UpdateChartSingle();
                                        UIManager.Instance.UpdateCompoundListParam();
                                    }



                                    // Any cell type other than Numeric or String leaves Alignment
                                    // at 0. A string without "#" is parsed as a number.
                                    switch (cellAlign.CellType)
                                    {
                                        case CellType.Numeric:
                                            compoundData.Alignment = cellAlign.NumericCellValue;
                                            break;
                                        case CellType.String:
                                            if (cellAlign.StringCellValue.Contains("#"))
                                            {
                                                compoundData.Alignment = 0;
                                            }
                                            else
                                            {
                                                compoundData.Alignment = double.Parse(cellAlign.StringCellValue);
                                            }
                                            break;
                                    }

                                    // Error text containing "#" maps to 0, other text is parsed as
                                    // a number. Other cell types keep the previous TimeFrom.
                                    switch (cellTimeFrom.CellType)
                                    {
                                        case CellType.Numeric:
                                            compoundData.TimeFrom = cellTimeFrom.NumericCellValue;
                                            break;
                                        case CellType.String:
                                            if (cellTimeFrom.StringCellValue.Contains("#"))
                                            {
                                                compoundData.TimeFrom = 0;
                                            }
                                            else
                                            {
                                                compoundData.TimeFrom = double.Parse(cellTimeFrom.StringCellValue);
                                            }
                                            break;
                                    }
                                    // Same rules as TimeFrom. Both times must be set before the
                                    // baseline and peak figures are computed from them.
                                    switch (cellTimeTo.CellType)
                                    {
                                        case CellType.Numeric:
                                            compoundData.TimeTo = cellTimeTo.NumericCellValue;
                                            break;
                                        case CellType.String:
                                            if (cellTimeTo.StringCellValue.Contains("#"))
                                            {
                                                compoundData.TimeTo = 0;
                                            }
                                            else
                                            {
                                                compoundData.TimeTo = double.Parse(cellTimeTo.StringCellValue);
                                            }
                                            break;
                                    }
                                    // Missing ISTD or calibration cells keep the compound's
                                    // previous values, unlike the comment cells, which reset to
                                    // empty.
                                    if (cellISTD != null)
                                    {
                                        compoundData.ISTD = cellISTD.StringCellValue;

                                    }
                                    if (cellCalib != null)
                                    {
                                        
                                        compoundData.Calib = cellCalib.StringCellValue;
                                    }

                                    // Uses the times and area value just read, so it must follow
                                    // them; the result feeds both the threshold test and the area
                                    // calculation.
                                    compoundData.Baseline = compoundData.CalculateBaseline(compoundData.TimeFrom, compoundData.TimeTo, compoundData.Area_value);

                                    
                                    // Eleven slots filled by CalculateAll. If the threshold test
                                    // below fails they stay 0, so RT, peak range, width, integral
                                    // and the y values all become 0.
                                    double[] dblOutput = new double[11];
                                    // Parsed as the ranges parse it: invariant culture first, then
                                    // the current culture; an empty text counts as 0.
                                    double intensityThreshold = CompoundData.ParseThreshold(compoundData.Intensity_threshold);
                                    if (compoundData.PassesIntensityThreshold(compoundData.TimeFrom, compoundData.TimeTo, intensityThreshold, compoundData.Baseline))
                                    {
                                        compoundData.CalculateAll(
                                            compoundData.TimeFrom,
                                            compoundData.TimeTo,
                                            CompoundData.GetAreaCalculationThreshold(compoundData.Area_value, compoundData.Baseline),
                                            dblOutput,
                                            compoundData.Area_value,
                                            compoundData.Baseline);
                                    }

                                    // エクセルで調整したピーク区間をグラフへ戻す。
                                    compoundData.RT_From = dblOutput[3];
                                    compoundData.RT_To = dblOutput[5];
                                    compoundData.Peak_Width = dblOutput[7];

                                    // The three fixed-level modes give both ends the same y: slot
                                    // 9 for the end point, slot 8 for the start point, slot 10 for
                                    // the minimum intensity. Any other value, such as above_zero,
                                    // pairs slot 8 with slot 9.
                                    if (compoundData.Area_value == "above_end_point")
                                    {
                                        compoundData.RT_From_y = dblOutput[9];
                                        compoundData.RT_To_y = dblOutput[9];
                                    }
                                    else if (compoundData.Area_value == "above_start_point")
                                    {
                                        compoundData.RT_From_y = dblOutput[8];
                                        compoundData.RT_To_y = dblOutput[8];
                                    }
                                    else if (compoundData.Area_value == "above_min_intensity")
                                    {
                                        compoundData.RT_From_y = dblOutput[10];
                                        compoundData.RT_To_y = dblOutput[10];
                                    }
                                    else
                                    {
                                        compoundData.RT_From_y = dblOutput[8];
                                        compoundData.RT_To_y = dblOutput[9];
                                    }

                                    compoundData.RT = dblOutput[0];
                                    // Height is CalculateHeightValue of slot 1 and the baseline
                                    // rather than slot 1 itself.
                                    compoundData.Maxvalue = CompoundData.CalculateHeightValue(dblOutput[1], compoundData.Baseline);
                                    compoundData.Integral = dblOutput[2];


                                    // Column 23 holds the number of saved areas. An absent or
                                    // unreadable cell returns -1 and takes the else branch, which
                                    // builds the areas from the result just calculated.
                                    int rangeCount = ReadIntCell(row.GetCell(23), -1);
                                    if (rangeCount >= 0)
                                    {
                                        // A count of 0 clears every area and applies the empty
                                        // list to the summary.
                                        compoundData.Areas.Clear();
                                        int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                                        // Stops at the configured maximum even if the file holds
                                        // more: a count of 5 with a maximum of 3 reads areas 1 to
                                        // 3.
                                        for (int areaIndex = 0; areaIndex < rangeCount && areaIndex < maxAreaCount; ++areaIndex)
                                        {
                                            // Third area (index 2): 24 + 2*12 = 48 in the current
                                            // layout, 24 + 2*3 = 30 in the three-column one.
                                            int col = AreaDetailStartColumn + areaIndex * (readDetailedAreaColumns ? AreaDetailColumnCount : LegacyAreaDetailColumnCount);
                                            // An area is skipped when its start or end can't be
                                            // read as a number or the end does not lie after the
                                            // start, so 2.0 to 2.0 is dropped; later areas are
                                            // still read.
                                            if (TryReadDoubleCell(row.GetCell(col), out double timeFrom)
                                                && TryReadDoubleCell(row.GetCell(col + 1), out double timeTo)
                                                && timeTo > timeFrom)
                                            {
                                                // Three-column blocks carry no per-area mode, and a
                                                // blank or missing cell in a current block also
                                                // falls back to the compound's value.
                                                string areaValue = readDetailedAreaColumns
                                                    ? ReadStringCell(row.GetCell(col + 10), compoundData.Area_value)
                                                    : compoundData.Area_value;
                                                if (CompoundData.IsDeprecatedAboveBaselineAreaValue(areaValue))
                                                {
                                                    areaValueMigrationCount++;
                                                }
                                                areaValue = CompoundData.NormalizeAreaValueForUse(areaValue);
                                                // Same fallback rule as the area value, using the
                                                // compound's threshold.
                                                string threshold = readDetailedAreaColumns
                                                    ? ReadStringCell(row.GetCell(col + 11), compoundData.Intensity_threshold)
                                                    : compoundData.Intensity_threshold;
                                                // AddArea gets the normalised mode. The block below
                                                // then takes the last area in the list as the one
                                                // just added and lays the stored figures over it.
                                                compoundData.AddArea(timeFrom, timeTo, threshold, areaValue);
                                                if (readDetailedAreaColumns)
                                                {
                                                    AreaData area = compoundData.Areas[compoundData.Areas.Count - 1];
                                                    TryApplyDoubleCell(row.GetCell(col + 2), value => area.Integral = value);
                                                    TryApplyDoubleCell(row.GetCell(col + 3), value => area.Maxvalue = value);
                                                    TryApplyDoubleCell(row.GetCell(col + 4), value => area.RT = value);
                                                    TryApplyDoubleCell(row.GetCell(col + 5), value => area.RT_From = value);
                                                    TryApplyDoubleCell(row.GetCell(col + 6), value => area.RT_To = value);
                                                    TryApplyDoubleCell(row.GetCell(col + 7), value => area.Peak_Width = value);
                                                    TryApplyDoubleCell(row.GetCell(col + 8), value => area.Baseline = value);
                                                    area.Ja = ReadStringCell(row.GetCell(col + 9), area.Ja);
                                                    // Set after the cells so the area holds the
                                                    // normalised mode and the threshold read for this
                                                    // block.
                                                    area.Area_value = areaValue;
                                                    area.Intensity_threshold = threshold;
                                                }
                                            }
                                        }
                                        // Runs once, after every area of the row has been added.
                                        compoundData.ApplyAreasToSummary();
                                    }
                                    else
                                    {
                                        compoundData.ReplaceAreasWithCurrentResult();
                                    }

                                    // Judgement comes from the first area when any exist,
                                    // otherwise from column 16, and is "0" when that cell is
                                    // missing.
                                    if (compoundData.Areas != null && compoundData.Areas.Count > 0)
                                    {
                                        compoundData.Ja = compoundData.Areas[0].Ja;
                                    }
                                    else
                                    {
                                        compoundData.Ja = cellJA != null ? cellJA.StringCellValue : "0";
                                    }
                                }
                            }

                        }
                    }

                    // Chart and compound list are refreshed once, after every sheet, rather than
                    // once per row.
                    UIManager.Instance.UpdateChartSingle();
                    UIManager.Instance.UpdateCompoundListParam();
                }
                // Shown only when the whole load succeeded, since an exception jumps straight to
                // the catch.
                if (areaValueMigrationCount > 0)
                {
                    MessageBox.Show(
                        "The imported area file contains deprecated Area value 'above_baseline'. It was changed to 'above_zero'. Count: " + areaValueMigrationCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "Area value changed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return true;
            }
            catch
            {
                // Any failure, such as an unknown extension, a missing row or an unparsable
                // number, returns false without a message.
                return false;
            }
        }

        /// <summary>
        /// Reads an optional integer: a numeric cell is truncated toward zero (3.9 gives 3), and a
        /// string cell goes through int.TryParse. Anything else, including a blank cell or text
        /// that fails to parse, gives fallback.
        /// </summary>
        private static int ReadIntCell(ICell cell, int fallback)
        {
            if (cell == null)
            {
                return fallback;
            }
            try
            {
                if (cell.CellType == CellType.Numeric)
                {
                    return (int)cell.NumericCellValue;
                }
                if (cell.CellType == CellType.String && int.TryParse(cell.StringCellValue, out int parsed))
                {
                    return parsed;
                }
            }
            catch
            {
                // Old files may have an unreadable optional cell; fall back to compatibility mode.
            }
            return fallback;
        }

        /// <summary>
        /// Recognises the current layout by its header. Column 27 is 24 + 3, the fourth cell of the
        /// first block, which the writer labels "Height1"; in the three-column layout that column
        /// starts the second area's block. A missing header row or cell reads as "" and gives
        /// false.
        /// </summary>
        private static bool HasDetailedAreaColumns(ISheet sheet)
        {
            try
            {
                IRow headerRow = sheet.GetRow(0);
                return ReadStringCell(headerRow?.GetCell(27), "").StartsWith("Height", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts a cell to text. Numbers and booleans use ToString in the current culture, so
        /// 1.5 may come back as "1,5" and true as "True". Blank, formula and error cells and a null
        /// cell give fallback.
        /// </summary>
        private static string ReadStringCell(ICell cell, string fallback)
        {
            if (cell == null)
            {
                return fallback;
            }
            try
            {
                if (cell.CellType == CellType.String)
                {
                    return cell.StringCellValue;
                }
                if (cell.CellType == CellType.Numeric)
                {
                    return cell.NumericCellValue.ToString();
                }
                if (cell.CellType == CellType.Boolean)
                {
                    return cell.BooleanCellValue.ToString();
                }
            }
            catch
            {
                // Keep the old row value if the optional cell is unreadable.
            }
            return fallback;
        }

        /// <summary>
        /// Calls apply only on a successful read, so the target keeps its current value when the
        /// cell is missing or not numeric.
        /// </summary>
        private static void TryApplyDoubleCell(ICell cell, Action<double> apply)
        {
            if (TryReadDoubleCell(cell, out double value))
            {
                apply(value);
            }
        }

        /// <summary>
        /// Reads a number from a numeric cell, or from text via double.TryParse in the current
        /// culture. value is 0 whenever false is returned.
        /// </summary>
        private static bool TryReadDoubleCell(ICell cell, out double value)
        {
            value = 0;
            if (cell == null)
            {
                return false;
            }
            try
            {
                if (cell.CellType == CellType.Numeric)
                {
                    value = cell.NumericCellValue;
                    return true;
                }
                if (cell.CellType == CellType.String)
                {
                    return double.TryParse(cell.StringCellValue, out value);
                }
            }
            catch
            {
                // Treat an unreadable optional cell as empty.
            }
            return false;
        }
    }
}
