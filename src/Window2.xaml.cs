/*
 * Builds an editable spreadsheet of every sample's per-compound settings and writes the edits back
 * into the shared sample model. The constructor fills ten worksheets while holding the workbook
 * view's lock, with one column per sample in name order and one row per compound. The reflect
 * button reads the same cells back at the same column offsets, normalizes the values into the
 * model, rewrites the cells from the model, and then refreshes the compound list and chart. Tool
 * buttons shown only on the IsChecked sheet set many TRUE/FALSE cells at once, and a static list
 * of open windows lets a public call push one comment2 value into every open sheet.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;

using System.Windows.Forms;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window2.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        private AiInspectorWindow aiInspectorWindow;
        /// <summary>
        /// Every constructed window is added to this list and removed when it closes.
        /// UpdateOpenComment2Cells walks the list to reach each open sheet.
        /// </summary>
        private static readonly List<Window2> ActiveWindows = new List<Window2>();

        /// <summary>
        /// Registers the window, hooks selection and lifecycle events, then fills the workbook.
        /// Sample i (1-based, name order) goes in column i of Compound name, after the ID column.
        /// On comment and comment2 it goes in column i + 1, after ID and Compound name. On every
        /// other sheet it goes in column i + 2, after ID, Compound name and comment. Compound j
        /// sits in row j + 1, under the header row. ButtonReflect_Click, UpdateComment2Cell and the
        /// IsChecked tools all depend on these offsets.
        /// </summary>
        public Window2()
        {
            InitializeComponent();
            ActiveWindows.Add(this);
            // The IsChecked tool bar is re-evaluated on every range selection change in the
            // spreadsheet.
            workbookView.RangeSelectionChanged += WorkbookView_RangeSelectionChanged;
            // Removing the window keeps the static list to open windows only. The closing message
            // is given the application's main window, or null when there is no current
            // application.
            this.Closed += (sender, args) =>
            {
                ActiveWindows.Remove(this);
                CopilotService.ShowSpreadsheetMessage("edit_spread_sheet_closed", System.Windows.Application.Current == null ? null : System.Windows.Application.Current.MainWindow);
            };
            // Visibility is also refreshed once on load, because no selection change has fired yet
            // at that point.
            this.Loaded += (sender, args) =>
            {
                CopilotService.ShowSpreadsheetMessage("edit_spread_sheet", this);
                RefreshIsCheckedToolsVisibility();
            };

            AppConfig.Load();
            RefreshAiButtonAvailability();
            RefreshAutoPickButtonAvailability();
            RefreshAutoPickRangeDisplay();

            // Sorting by name fixes the sample-to-column mapping. The constructor, reflect, the
            // bulk IsChecked tools and UpdateComment2Cell all sort by name, so their column
            // positions agree. The query is deferred and runs when the loop below enumerates it,
            // inside the lock.
            var orderedSamples = from data in DataManager.Instance.Samples
                            orderby data.Name ascending
                            select data;

            // データを書き出す 
            this.workbookView.GetLock();

            // The finally block releases the lock taken above even if writing a sample's data
            // throws.
            try
            {
                // シートを取得する 

                IWorkbook book = this.workbookView.ActiveWorkbook;
                // The ten sheets every reader and writer uses are created here, in this order; the
                // blank first sheet of the new workbook becomes the first of them.
                book.Worksheets[0].Name = "Compound name";
                foreach (string sheetName in new[] { "Compound name", "comment", "comment2", "Alignment", "Range Start - End", "ISTD", "Calibration", "Area_value", "Intensity_threshold", "IsChecked" })
                    Window4.GetOrCreateWorksheet(book, sheetName);
                // Each sheet is looked up once by name. The window-info objects receive the
                // frozen-pane settings applied inside the loop.
                IRange compoundNameCells = book.Worksheets["Compound name"].Cells;
                IWorksheet commentSheet = book.Worksheets["comment"];
                IRange commentCells = commentSheet.Cells;
                IWorksheetWindowInfo commentWindowInfo = commentSheet.WindowInfo;
                IWorksheet comment2Sheet = book.Worksheets["comment2"];
                IRange comment2Cells = comment2Sheet.Cells;
                IWorksheetWindowInfo comment2WindowInfo = comment2Sheet.WindowInfo;
                IWorksheet alignmentSheet = book.Worksheets["Alignment"];
                IRange alignmentCells = alignmentSheet.Cells;
                IWorksheetWindowInfo alignmentWindowInfo = alignmentSheet.WindowInfo;
                IWorksheet rangeSheet = book.Worksheets["Range Start - End"];
                IRange rangeCells = rangeSheet.Cells;
                IWorksheetWindowInfo rangeWindowInfo = rangeSheet.WindowInfo;
                IWorksheet istdSheet = book.Worksheets["ISTD"];
                IRange istdCells = istdSheet.Cells;
                IWorksheetWindowInfo istdWindowInfo = istdSheet.WindowInfo;
                IWorksheet calibrationSheet = book.Worksheets["Calibration"];
                IRange calibrationCells = calibrationSheet.Cells;
                IWorksheetWindowInfo calibrationWindowInfo = calibrationSheet.WindowInfo;
                IWorksheet areaValueSheet = book.Worksheets["Area_value"];
                IRange areaValueCells = areaValueSheet.Cells;
                IWorksheetWindowInfo areaValueWindowInfo = areaValueSheet.WindowInfo;
                IRange thresholdCells = book.Worksheets["Intensity_threshold"].Cells;
                IWorksheetWindowInfo infoWin9 = areaValueSheet.WindowInfo;
                IRange isCheckedCells = book.Worksheets["IsChecked"].Cells;
                IWorksheetWindowInfo infoWin10 = areaValueSheet.WindowInfo;



                // The same digit count, 3, is passed to FormatAreaRanges again when reflect
                // rewrites the range cells, so both render ranges alike.
                int rangeDigits = 3;



                // i is the 1-based position of the current sample in name order, and each sheet
                // adds its own offset to it. For example, with samples A and B, A lands in column
                // 1 of Compound name, column 2 of comment and comment2, and column 3 of the other
                // sheets.
                int i = 1;
                // This header is written outside the loop. With no samples it is the only cell
                // filled, and no panes are frozen.
                compoundNameCells[0, 0].Value = "ID";
                foreach (var sample in orderedSamples)
                {
                    compoundNameCells[0, i].Value = sample.Name;
                    // Rows follow each sample's own Data order. Every sample rewrites column 0, so
                    // the ID column ends up holding the IDs of the last sample in name order.
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        compoundNameCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        compoundNameCells[j + 1, i].Formula = sample.Data[j].Compound.Name;


                        // A name equal to the one in the column to its left is tinted. For the
                        // first sample the left column is the ID column, so its names are compared
                        // with ID text. Example: "X" in row 4 of sample 2 beside "X" in row 4 of
                        // sample 1 is tinted.
                        if (compoundNameCells[j + 1, i].Formula == compoundNameCells[j + 1, i - 1].Formula)
                        {
                            compoundNameCells[j + 1, i].Interior.Color = SpreadsheetGear.Color.FromArgb(220, 255, 255);
                        }
                    }

                    //Area
                    rangeCells[0, 0].Value = "ID";
                    rangeCells[0, 1].Value = "Compound name";
                    rangeCells[0, 2].Value = "comment";
                    //Area
                    rangeCells[0, i + 2].Value = sample.Name;
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        // The range text and its colour are derived from the compound's areas. The
                        // comment column holds the trimmed comment on this sheet but the untrimmed
                        // one on the later sheets.
                        rangeCells[j + 1, i + 2].Value = FormatAreaRanges(sample.Data[j], rangeDigits);
                        rangeCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        rangeCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        rangeCells[j + 1, 2].Formula = sample.Data[j].Comment.Trim();
                        SetRangeCellColor(rangeCells[j + 1, i + 2], GetWorstJaState(sample.Data[j]));
                    }



                    //Comment
                    commentCells[0, i + 1].Value = sample.Name;
                    commentCells[0, 0].Value = "ID";
                    commentCells[0, 1].Value = "Compound name";
                    //Comment2
                    comment2Cells[0, i + 1].Value = sample.Name;
                    comment2Cells[0, 0].Value = "ID";
                    comment2Cells[0, 1].Value = "Compound name";

                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        commentCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        // The comment is trimmed before it is written. ButtonReflect_Click reads
                        // Comment back from exactly this cell.
                        commentCells[j + 1, i + 1].Value = sample.Data[j].Comment.Trim();
                        commentCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        comment2Cells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        // Comment2 is written untrimmed, as a value. UpdateComment2Cell later
                        // rewrites single cells using this same column layout.
                        comment2Cells[j + 1, i + 1].Value = sample.Data[j].Comment2;
                        comment2Cells[j + 1, 1].Formula = sample.Data[j].Compound.Name;

                    }

                    //Alignment
                    alignmentCells[0, i + 2].Value = sample.Name;
                    alignmentCells[0, 0].Value = "ID";
                    alignmentCells[0, 1].Value = "Compound name";
                    alignmentCells[0, 2].Value = "comment";
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        alignmentCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        // Alignment is stored as a cell value. Reflect parses its text back as a
                        // double and replaces non-numeric text with 0.
                        alignmentCells[j + 1, i + 2].Value = sample.Data[j].Alignment;
                        alignmentCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        alignmentCells[j + 1, 2].Formula = sample.Data[j].Comment;
                    }

                    //ISTD
                    istdCells[0, i + 2].Value = sample.Name;
                    istdCells[0, 0].Value = "ID";
                    istdCells[0, 1].Value = "Compound name";
                    istdCells[0, 2].Value = "comment";
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        istdCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        // ISTD is written as a value but read back by reflect from Formula, so
                        // whatever text the cell then holds becomes ISTD.
                        istdCells[j + 1, i + 2].Value = sample.Data[j].ISTD;
                        istdCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        istdCells[j + 1, 2].Formula = sample.Data[j].Comment;
                    }

                    //area definition
                    areaValueCells[0, i + 2].Value = sample.Name;
                    areaValueCells[0, 0].Value = "ID";
                    areaValueCells[0, 1].Value = "Compound name";
                    areaValueCells[0, 2].Value = "comment";


                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        areaValueCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        // Area values and thresholds are rendered from the compound's areas by
                        // FormatAreaStrings with a selector. Reflect reads entries of this text
                        // back by index through GetIndexedText.
                        areaValueCells[j + 1, i + 2].Value = FormatAreaStrings(sample.Data[j], a => a.Area_value);
                        areaValueCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        areaValueCells[j + 1, 2].Formula = sample.Data[j].Comment;
                    }

                    //intensity threshold
                    thresholdCells[0, i + 2].Value = sample.Name;
                    thresholdCells[0, 0].Value = "ID";
                    thresholdCells[0, 1].Value = "Compound name";
                    thresholdCells[0, 2].Value = "comment";

                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        thresholdCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        thresholdCells[j + 1, i + 2].Value = FormatAreaStrings(sample.Data[j], a => a.Intensity_threshold);
                        thresholdCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        thresholdCells[j + 1, 2].Formula = sample.Data[j].Comment;
                    }





                    //IsChecked
                    isCheckedCells[0, i + 2].Value = sample.Name;
                    isCheckedCells[0, 0].Value = "ID";
                    isCheckedCells[0, 1].Value = "Compound name";
                    isCheckedCells[0, 2].Value = "comment";
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        isCheckedCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        // IsChecked is written as a boolean value. Reflect treats a cell whose
                        // text is exactly TRUE as checked, and any other non-empty cell as
                        // unchecked.
                        isCheckedCells[j + 1, i + 2].Value = sample.Data[j].IsChecked;
                        isCheckedCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        isCheckedCells[j + 1, 2].Formula = sample.Data[j].Comment;
                    }


                    //Calibration
                    calibrationCells[0, i + 2].Value = sample.Name;
                    calibrationCells[0, 0].Value = "ID";
                    calibrationCells[0, 1].Value = "Compound name";
                    calibrationCells[0, 2].Value = "comment";
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        calibrationCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        calibrationCells[j + 1, i + 2].Value = sample.Data[j].Calib;
                        calibrationCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        calibrationCells[j + 1, 2].Formula = sample.Data[j].Comment;
                    }

                    //これで固定出来るのですが、ソートやデータ型の変更は出来ないです。単にスクロール時に時に列名が上にへばって表示するだけです。　

                    commentWindowInfo.ScrollRow = 0;
                    commentWindowInfo.ScrollColumn = 0;
                    commentWindowInfo.SplitRows = 1;
                    commentWindowInfo.SplitColumns = 2;
                    commentWindowInfo.FreezePanes = true;

                    comment2WindowInfo.ScrollRow = 0;
                    comment2WindowInfo.ScrollColumn = 0;
                    comment2WindowInfo.SplitRows = 1;
                    comment2WindowInfo.SplitColumns = 2;
                    comment2WindowInfo.FreezePanes = true;

                    alignmentWindowInfo.ScrollRow = 0;
                    alignmentWindowInfo.ScrollColumn = 0;
                    alignmentWindowInfo.SplitRows = 1;
                    alignmentWindowInfo.SplitColumns = 3;
                    alignmentWindowInfo.FreezePanes = true;

                    rangeWindowInfo.ScrollRow = 0;
                    rangeWindowInfo.ScrollColumn = 0;
                    rangeWindowInfo.SplitRows = 1;
                    rangeWindowInfo.SplitColumns = 3;
                    rangeWindowInfo.FreezePanes = true;

                    istdWindowInfo.ScrollRow = 0;
                    istdWindowInfo.ScrollColumn = 0;
                    istdWindowInfo.SplitRows = 1;
                    istdWindowInfo.SplitColumns = 3;
                    istdWindowInfo.FreezePanes = true;

                    areaValueWindowInfo.ScrollRow = 0;
                    areaValueWindowInfo.ScrollColumn = 0;
                    areaValueWindowInfo.SplitRows = 1;
                    areaValueWindowInfo.SplitColumns = 3;
                    areaValueWindowInfo.FreezePanes = true;

                    calibrationWindowInfo.ScrollRow = 0;
                    calibrationWindowInfo.ScrollColumn = 0;
                    calibrationWindowInfo.SplitRows = 1;
                    calibrationWindowInfo.SplitColumns = 3;
                    calibrationWindowInfo.FreezePanes = true;

                    i++;
                }

            }
            finally
            {
                //ここで、SpreadsheetGearのロックを解除する 
                this.workbookView.ReleaseLock();
            }

        }

        private void WorkbookView_RangeSelectionChanged(object sender, RangeSelectionChangedEventArgs e)
        {
            RefreshIsCheckedToolsVisibility();
        }

        /// <summary>
        /// Shows the IsChecked tool bar only when the active sheet is named IsChecked, compared
        /// ignoring case. Any exception while reading the active sheet leaves the tools hidden
        /// instead of escaping the event handler. Each run also pins the spreadsheet's top margin
        /// to zero.
        /// </summary>
        private void RefreshIsCheckedToolsVisibility()
        {
            var isCheckedSheetActive = false;
            try
            {
                isCheckedSheetActive = workbookView != null
                    && workbookView.ActiveWorksheet != null
                    && string.Equals(workbookView.ActiveWorksheet.Name, "IsChecked", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                isCheckedSheetActive = false;
            }

            if (IsCheckedTools != null)
            {
                IsCheckedTools.Visibility = isCheckedSheetActive
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (workbookView != null)
            {
                var currentMargin = workbookView.Margin;
                // Both tool bars are docked above the spreadsheet, so it needs no top margin. The
                // margin is set only when it differs, so a selection change that keeps the same
                // sheet does not reassign it.
                var desiredTop = 0d;
                // Top is a double, so it is compared within a 0.1 tolerance instead of by exact
                // equality.
                if (Math.Abs(currentMargin.Top - desiredTop) > 0.1)
                {
                    workbookView.Margin = new Thickness(
                        currentMargin.Left,
                        desiredTop,
                        currentMargin.Right,
                        currentMargin.Bottom);
                }
            }
        }

        /// <summary>
        /// The six buttons each map to one scope and one value, and all the work happens in
        /// SetIsCheckedBulkValue.
        /// </summary>
        private void IsCheckedAllOn_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.All, true);
        }

        private void IsCheckedAllOff_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.All, false);
        }

        private void IsCheckedRowOn_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Rows, true);
        }

        private void IsCheckedRowOff_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Rows, false);
        }

        private void IsCheckedColumnOn_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Columns, true);
        }

        private void IsCheckedColumnOff_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Columns, false);
        }

        /// <summary>
        /// Writes TRUE or FALSE into IsChecked cells of the active sheet for the chosen scope,
        /// under the workbook lock. Only the sheet cells change here; the samples pick up the new
        /// values when ButtonReflect_Click runs. Every exit, including the early returns and caught
        /// exceptions, goes through finally. Finally releases the lock only if it was taken and
        /// then shows the message in the status box.
        /// </summary>
        private void SetIsCheckedBulkValue(IsCheckedBulkScope scope, bool value)
        {
            CommitPendingSpreadsheetEdit();
            var message = "IsChecked values were not changed.";
            // This flag is set only after GetLock returns, so finally never releases a lock this
            // call does not hold.
            var lockTaken = false;

            try
            {
                workbookView.GetLock();
                lockTaken = true;

                var worksheet = workbookView.ActiveWorksheet;
                if (worksheet == null || !string.Equals(worksheet.Name, "IsChecked", StringComparison.OrdinalIgnoreCase))
                {
                    message = "IsChecked tools are available only on the IsChecked sheet.";
                    return;
                }

                // Null samples are dropped and the rest are sorted by name, so sampleOrder k
                // matches sheet column k + 3 as written by the constructor (i + 2 with i = k + 1).
                var samples = (DataManager.Instance.Samples ?? new List<Sample>())
                    .Where(sample => sample != null)
                    .OrderBy(sample => sample.Name)
                    .ToList();
                if (samples.Count == 0)
                {
                    message = "IsChecked: no samples are available.";
                    return;
                }

                // With no range selection, the active cell is used as a one-cell selection.
                var selection = workbookView.RangeSelection ?? workbookView.ActiveCell;
                int changedCells;
                // For Rows and Columns, zero changed cells means the selection had no usable rows
                // or columns, so the method stops with a hint. All falls through and reports its
                // count even when that count is 0.
                switch (scope)
                {
                    case IsCheckedBulkScope.Rows:
                        changedCells = SetIsCheckedForSelectedRows(worksheet, samples, selection, value);
                        if (changedCells == 0)
                        {
                            message = "IsChecked: select one or more compound rows.";
                            return;
                        }
                        break;
                    case IsCheckedBulkScope.Columns:
                        changedCells = SetIsCheckedForSelectedColumns(worksheet, samples, selection, value);
                        if (changedCells == 0)
                        {
                            message = "IsChecked: select one or more sample columns.";
                            return;
                        }
                        break;
                    default:
                        changedCells = SetIsCheckedForAllSamples(worksheet, samples, value);
                        break;
                }

                var scopeLabel = scope == IsCheckedBulkScope.Rows
                    ? "selected rows"
                    : scope == IsCheckedBulkScope.All
                        ? "all cells"
                        : "selected columns";
                message = string.Format(
                    CultureInfo.InvariantCulture,
                    "IsChecked: {0} {1} set to {2}. Click reflect to apply.",
                    changedCells,
                    scopeLabel,
                    value ? "TRUE" : "FALSE");
            }
            catch (Exception ex)
            {
                message = "IsChecked update failed: " + ex.Message;
            }
            finally
            {
                if (lockTaken)
                {
                    workbookView.ReleaseLock();
                }

                TextboxUpdate.Text = message;
            }
        }

        /// <summary>
        /// Writes every compound row of every sample column and skips samples with no data.
        /// Example: three samples with 5, 0 and 4 compounds fill rows 1-5 of column 3 and rows 1-4
        /// of column 5, and the method returns 9.
        /// </summary>
        private static int SetIsCheckedForAllSamples(IWorksheet worksheet, IList<Sample> samples, bool value)
        {
            var changedCells = 0;
            for (var sampleOrder = 0; sampleOrder < samples.Count; sampleOrder++)
            {
                var peakCount = samples[sampleOrder].Data == null ? 0 : samples[sampleOrder].Data.Count;
                if (peakCount <= 0)
                {
                    continue;
                }

                var column = sampleOrder + 3;
                // The text is assigned through Formula, so the workbook parses it as it would
                // typed input.
                worksheet.Cells[1, column, peakCount, column].Formula = value ? "TRUE" : "FALSE";
                changedCells += peakCount;
            }

            return changedCells;
        }

        /// <summary>
        /// Selected rows are first clipped to rows 1 through the largest compound count. Each
        /// sample column is then written only down to its own count. Example: rows 2-6 are
        /// selected; a sample with 4 compounds gets rows 2-4 and adds 3 to the count, while a
        /// sample with 1 compound gets nothing, because its last row, 1, is before 2.
        /// </summary>
        private static int SetIsCheckedForSelectedRows(IWorksheet worksheet, IList<Sample> samples, IRange selection, bool value)
        {
            // DefaultIfEmpty keeps Max from throwing when the list is empty.
            var maxPeakCount = samples
                .Select(sample => sample.Data == null ? 0 : sample.Data.Count)
                .DefaultIfEmpty(0)
                .Max();
            // A minimum of 1 excludes the header row, and the maximum stops the selection at the
            // last compound row of any sample.
            var rowRanges = GetSelectedIndexRanges(selection, true, 1, maxPeakCount);
            if (rowRanges.Count == 0)
            {
                return 0;
            }

            var changedCells = 0;
            for (var sampleOrder = 0; sampleOrder < samples.Count; sampleOrder++)
            {
                var peakCount = samples[sampleOrder].Data == null ? 0 : samples[sampleOrder].Data.Count;
                var column = sampleOrder + 3;
                foreach (var rowRange in rowRanges)
                {
                    var lastRow = Math.Min(rowRange.Item2, peakCount);
                    if (lastRow < rowRange.Item1)
                    {
                        continue;
                    }

                    worksheet.Cells[rowRange.Item1, column, lastRow, column].Formula = value ? "TRUE" : "FALSE";
                    changedCells += lastRow - rowRange.Item1 + 1;
                }
            }

            return changedCells;
        }

        /// <summary>
        /// Selected columns are clipped to the sample columns, 3 through 3 + count - 1, so every
        /// column inside a range maps to a valid index in samples. Example: 4 samples give columns
        /// 3-6, and selecting columns 1-4 yields 3-4, which writes all compound rows of the first
        /// two samples.
        /// </summary>
        private static int SetIsCheckedForSelectedColumns(IWorksheet worksheet, IList<Sample> samples, IRange selection, bool value)
        {
            const int firstSampleColumn = 3;
            var lastSampleColumn = firstSampleColumn + samples.Count - 1;
            var columnRanges = GetSelectedIndexRanges(selection, false, firstSampleColumn, lastSampleColumn);
            if (columnRanges.Count == 0)
            {
                return 0;
            }

            var changedCells = 0;
            foreach (var columnRange in columnRanges)
            {
                for (var column = columnRange.Item1; column <= columnRange.Item2; column++)
                {
                    var sampleOrder = column - firstSampleColumn;
                    var peakCount = samples[sampleOrder].Data == null ? 0 : samples[sampleOrder].Data.Count;
                    if (peakCount <= 0)
                    {
                        continue;
                    }

                    worksheet.Cells[1, column, peakCount, column].Formula = value ? "TRUE" : "FALSE";
                    changedCells += peakCount;
                }
            }

            return changedCells;
        }

        /// <summary>
        /// Turns a selection into sorted, non-overlapping, inclusive index ranges along rows or
        /// along columns, clipped to minimum..maximum. Each area of a multi-area selection
        /// contributes at most one range. An empty result means nothing usable was selected, and
        /// the callers then report zero changed cells.
        /// </summary>
        private static List<Tuple<int, int>> GetSelectedIndexRanges(IRange selection, bool useRows, int minimum, int maximum)
        {
            var result = new List<Tuple<int, int>>();
            if (selection == null || maximum < minimum)
            {
                return result;
            }

            // When AreaCount is 0, the loop runs once on the selection itself.
            var areaCount = Math.Max(1, selection.AreaCount);
            for (var areaIndex = 0; areaIndex < areaCount; areaIndex++)
            {
                var area = selection.AreaCount > 0 ? selection.GetArea(areaIndex) : selection;
                var first = useRows ? area.Row : area.Column;
                var count = useRows ? area.RowCount : area.ColumnCount;
                // The sum is computed as long so first plus count cannot overflow int before
                // clipping, and a zero count still spans one index. Example: first 2 and count 5
                // give last 6, which a maximum of 4 clips to the range (2, 4).
                var last = (long)first + Math.Max(1, count) - 1;
                var clippedFirst = Math.Max(minimum, first);
                var clippedLast = (int)Math.Min(maximum, last);
                // Areas that lie entirely outside the limits add nothing.
                if (clippedLast >= clippedFirst)
                {
                    result.Add(Tuple.Create(clippedFirst, clippedLast));
                }
            }

            return MergeIndexRanges(result);
        }

        /// <summary>
        /// Merges ranges that overlap or touch after sorting them by start, then by end. Example:
        /// (3,5), (4,4), (6,8) and (10,12) become (3,8) and (10,12). 6 starts right after 5 so it
        /// joins, while 10 leaves a gap after 8.
        /// </summary>
        private static List<Tuple<int, int>> MergeIndexRanges(IEnumerable<Tuple<int, int>> ranges)
        {
            var merged = new List<Tuple<int, int>>();
            foreach (var range in ranges.OrderBy(item => item.Item1).ThenBy(item => item.Item2))
            {
                if (merged.Count == 0 || range.Item1 > merged[merged.Count - 1].Item2 + 1)
                {
                    merged.Add(Tuple.Create(range.Item1, range.Item2));
                    continue;
                }

                var previous = merged[merged.Count - 1];
                merged[merged.Count - 1] = Tuple.Create(previous.Item1, Math.Max(previous.Item2, range.Item2));
            }

            return merged;
        }

        /// <summary>
        /// Pushes one comment2 value into the comment2 sheet of every open window; the sample data
        /// itself is not changed here. A null sample, a negative index or no open windows makes
        /// this a no-op.
        /// </summary>
        public static void UpdateOpenComment2Cells(Sample sample, int compoundIndex, string comment2)
        {
            if (sample == null || compoundIndex < 0 || ActiveWindows.Count == 0)
            {
                return;
            }

            // The loop iterates over a copy of the list. An exception in one window is swallowed,
            // so the remaining windows are still updated.
            foreach (var window in ActiveWindows.ToArray())
            {
                try
                {
                    window.UpdateComment2Cell(sample, compoundIndex, comment2);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Finds the sample's column by walking the samples in name order from column 2, which is
        /// the comment2 layout. It then writes the header, ID, name and comment2 for one compound
        /// row. A sample matches by reference or by ordinal name equality, and if none matches
        /// nothing is written. Example: samples B, A, C sort to A, B, C, so C goes to column 4, and
        /// compound 0 goes to row 1.
        /// </summary>
        private void UpdateComment2Cell(Sample sample, int compoundIndex, string comment2)
        {
            var samples = DataManager.Instance.Samples;
            // An index at or past the sample's compound count is ignored instead of written.
            if (samples == null || sample.Data == null || compoundIndex >= sample.Data.Count)
            {
                return;
            }

            var book = workbookView.ActiveWorkbook;
            if (book == null)
            {
                return;
            }

            this.workbookView.GetLock();

            try
            {
                var comment2Sheet = book.Worksheets["comment2"];
                var comment2Cells = comment2Sheet.Cells;
                var sampleColumn = 2;
                foreach (var existingSample in samples.OrderBy(sampleData => sampleData.Name))
                {
                    if (existingSample == sample || string.Equals(existingSample.Name, sample.Name, StringComparison.Ordinal))
                    {
                        var compoundData = sample.Data[compoundIndex];
                        comment2Cells[0, sampleColumn].Value = sample.Name;
                        comment2Cells[compoundIndex + 1, 0].Formula = Convert.ToString(compoundData.Compound.Id);
                        comment2Cells[compoundIndex + 1, 1].Formula = compoundData.Compound.Name;
                        // A null comment2 is written as an empty string.
                        comment2Cells[compoundIndex + 1, sampleColumn].Value = comment2 ?? "";
                        break;
                    }

                    sampleColumn++;
                }
            }
            finally
            {
                //ここで、SpreadsheetGearのロックを解除する 
                this.workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Asks for a target path and saves the whole workbook there in Open XML workbook format,
        /// whatever extension is typed. Cancelling the dialog returns before the lock is taken.
        /// </summary>
        private void Button_save_Click(object sender, RoutedEventArgs e)
        {
            // ブックを取得する 
            var book = this.workbookView.ActiveWorkbook;
            var saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();

            saveFileDialog1.FileName = "New file.xlsx";
            // initialDirectoryプロパティに起動ディレクトリを指定する
            saveFileDialog1.InitialDirectory = @"C:\";

            // FilterプロパティとFilterIndexプロパティの設定
            saveFileDialog1.Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
            // FilterIndex is 1-based, so 2 preselects the All files entry, not the xlsx filter.
            saveFileDialog1.FilterIndex = 2;

            // タイトルを設定する
            saveFileDialog1.Title = "Select the destination file";

            // ダイアログボックスを閉じる前に現在のディレクトリを復元するようにする
            saveFileDialog1.RestoreDirectory = true;

            // 既に存在する場合、上書きの警告
            saveFileDialog1.OverwritePrompt = true;

            // 存在しないパスが指定されたとき警告を表示する
            saveFileDialog1.CheckPathExists = true;

            if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // The status text is set before saving, so it shows the path even if SaveAs throws.
            TextboxUpdate.Text = "Save file " + saveFileDialog1.FileName;



            // データを書き出す 
            this.workbookView.GetLock();

            try
            {
                book.SaveAs(saveFileDialog1.FileName, SpreadsheetGear.FileFormat.OpenXMLWorkbook);
            }
            finally
            {
                //ここで、SpreadsheetGearのロックを解除する 
                this.workbookView.ReleaseLock();
            }
        }
        //保存ボタン////////////////////////////////////////////////////////////////////////////////////////

        private void ButtonReflect_Click(object sender, RoutedEventArgs e)
        {
            // Copies every sheet's edits back into the sample model and rewrites the cells in
            // normalized form. It goes sample by sample in name order under the workbook lock, and
            // refreshes compound parameters and the chart after the lock is released. Column
            // offsets match the constructor: numbers_sample for Compound name, +1 for the comment
            // sheets, +2 for the rest, and row j + 1 for compound j.
            CommitPendingSpreadsheetEdit();
            TextboxUpdate.Text = "Update " + DateTime.Now.ToString();
            // ブックを取得する 
            var book = this.workbookView.ActiveWorkbook;

            // 追加したシートのファイル名を読み出し・書込が可能になるように並び替える

            var orderedSamples = from data in DataManager.Instance.Samples
                            orderby data.Name ascending
                            select data;



            // ロックを取得して、ロック中に処理するようにする 
            this.workbookView.GetLock();

            try
            {
                //シート名に従ってデータを格納する

                IRange rangeCells = book.Worksheets["Range Start - End"].Cells;
                IRange commentCells = book.Worksheets["comment"].Cells;
                IRange comment2Cells = book.Worksheets["comment2"].Cells;
                IRange alignmentCells = book.Worksheets["Alignment"].Cells;
                IRange compoundNameCells = book.Worksheets["Compound name"].Cells;
                IRange istdCells = book.Worksheets["ISTD"].Cells;
                IRange areaValueCells = book.Worksheets["Area_value"].Cells;



                IRange thresholdCells = book.Worksheets["Intensity_threshold"].Cells;



                IRange calibrationCells = book.Worksheets["Calibration"].Cells;


                IRange isCheckedCells = book.Worksheets["Ischecked"].Cells;




                // Read Alignment////////////

                int numbers_sample = 1;

                // Each sample visits the sheets in a fixed order. Area_value and
                // Intensity_threshold are read before the Area section, so that section's
                // fallbacks see the values just parsed.
                foreach (var sample in orderedSamples)
                {

                    compoundNameCells[0, numbers_sample].Value = sample.Name;


                    for (int j = 0; j < sample.Data.Count; j++)
                    {

                        // Non-numeric text becomes 0 in both the model and the cell, and each such
                        // cell raises its own message box naming its address. Both parses use the
                        // current culture.
                        if (double.TryParse(alignmentCells[j + 1, numbers_sample + 2].Text, out double dTest))
                        {
                            sample.Data[j].Alignment = Convert.ToDouble(alignmentCells[j + 1, numbers_sample + 2].Text);
                        }
                        else
                        {
                            sample.Data[j].Alignment = 0;
                            alignmentCells[j + 1, numbers_sample + 2].Value = 0;
                            System.Windows.Forms.MessageBox.Show("A non-numeric string is detected, so the value of the corresponding cell is changed to 0.>>>tab:" + "alignment" + "," + alignmentCells[j + 1, numbers_sample + 2].Address);
                        }

                        // Column 0 and the sample's column of Compound name are rewritten from the
                        // model, so edits on that sheet are not read back.
                        compoundNameCells[j + 1, 0].Formula = Convert.ToString(sample.Data[j].Compound.Id);
                        compoundNameCells[j + 1, numbers_sample].Formula = sample.Data[j].Compound.Name;
                    }//End read Alignment

                    //Area_value
                    areaValueCells[0, numbers_sample + 2].Value = sample.Name;

                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        areaValueCells[j + 1, 2].Formula = sample.Data[j].Comment;
                        areaValueCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        // Entry 0 of the cell text is taken, with the current value as fallback,
                        // and normalized before it is stored. The cell keeps the typed text until
                        // the Area section rewrites it.
                        sample.Data[j].Area_value = CompoundData.NormalizeAreaValueForUse(
                            GetIndexedText(areaValueCells[j + 1, numbers_sample + 2].Text, 0, sample.Data[j].Area_value));


                    }//End read Area_value ////////////

                    //intensity_threshold
                    thresholdCells[0, numbers_sample + 2].Value = sample.Name;

                    for (int j = 0; j < sample.Data.Count; j++)
                    {

                        thresholdCells[j + 1, 2].Formula = sample.Data[j].Comment;
                        thresholdCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        // Thresholds follow the same pattern as area values and are normalized
                        // with NormalizeThreshold.
                        sample.Data[j].Intensity_threshold = NormalizeThreshold(
                            GetIndexedText(thresholdCells[j + 1, numbers_sample + 2].Text, 0, sample.Data[j].Intensity_threshold));

                    }//End read Threshold ////////////


                    //IsChecked
                    isCheckedCells[0, numbers_sample + 2].Value = sample.Name;

                    for (int j = 0; j < sample.Data.Count; j++)
                    {


                        isCheckedCells[j + 1, 2].Formula = sample.Data[j].Comment;
                        isCheckedCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        // An empty cell reads as unchecked and stays empty, and text exactly equal
                        // to TRUE checks the compound. Any other value, such as 1 or yes, unchecks
                        // it and is overwritten with the text FALSE.
                        var ischeckedValue = isCheckedCells[j + 1, numbers_sample + 2].Value;
                        if (ischeckedValue == null)
                        {
                            sample.Data[j].IsChecked = false;
                        }
                        else if (isCheckedCells[j + 1, numbers_sample + 2].Text == "TRUE")
                        {
                            sample.Data[j].IsChecked = true;
                        }
                        else
                        {
                            sample.Data[j].IsChecked = false;
                            isCheckedCells[j + 1, numbers_sample + 2].Value = "FALSE";
                        }


                    }//End read IsChecked ////////////

                    //Area
                    rangeCells[0, numbers_sample + 2].Value = sample.Name;

                    // Rebuilds each compound's areas from its range cell. Area k takes entry k of
                    // the Area_value and threshold texts, falling back first to entry 0 and then
                    // to the model value. Ranges beyond the configured maximum are not added, so
                    // the cell rewrite below drops them. With no parsed range, ClearAreas receives
                    // the entry-0 threshold and value instead.
                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        CompoundData targetCompound = sample.Data[j];
                        // These texts are read before the cells are rewritten below, so they still
                        // hold what was typed.
                        string latestAreaValues = areaValueCells[j + 1, numbers_sample + 2].Text;
                        string latestThresholds = thresholdCells[j + 1, numbers_sample + 2].Text;
                        var parsedRanges = ParseAreaRanges(rangeCells[j + 1, numbers_sample + 2].Text);
                        // Areas is emptied first, so the parsed ranges replace the old ones
                        // instead of extending them.
                        targetCompound.Areas.Clear();
                        if (parsedRanges.Count == 0)
                        {
                            var thresholdForNoRange = NormalizeThreshold(
                                GetIndexedText(latestThresholds, 0, targetCompound.Intensity_threshold));
                            var valueForNoRange = GetIndexedText(latestAreaValues, 0, targetCompound.Area_value);
                            targetCompound.ClearAreas(thresholdForNoRange, valueForNoRange);
                        }
                        else
                        {
                            var maxAreas = CompoundData.GetConfiguredMaxAreaCount();
                            for (var areaIndex = 0; areaIndex < parsedRanges.Count && areaIndex < maxAreas; ++areaIndex)
                            {
                                var areaValue = GetIndexedText(latestAreaValues, areaIndex,
                                    GetIndexedText(latestAreaValues, 0, targetCompound.Area_value));
                                var threshold = NormalizeThreshold(GetIndexedText(latestThresholds, areaIndex,
                                    GetIndexedText(latestThresholds, 0, targetCompound.Intensity_threshold)));
                                targetCompound.AddArea(parsedRanges[areaIndex].Item1, parsedRanges[areaIndex].Item2,
                                    threshold, areaValue);
                            }

                            // Summary fields are derived from the areas only on this branch, where
                            // at least one range was parsed.
                            targetCompound.ApplyAreasToSummary();
                        }
                        rangeCells[j + 1, 1].Formula = targetCompound.Compound.Name;
                        rangeCells[j + 1, 2].Formula = targetCompound.Comment;

                        // All three cells are rewritten from the rebuilt areas, so they show the
                        // normalized form. The digit count 3 matches the constructor's
                        // rangeDigits.
                        rangeCells[j + 1, numbers_sample + 2].Formula = FormatAreaRanges(targetCompound, 3);
                        areaValueCells[j + 1, numbers_sample + 2].Formula = FormatAreaStrings(targetCompound, a => a.Area_value);
                        thresholdCells[j + 1, numbers_sample + 2].Formula = FormatAreaStrings(targetCompound, a => a.Intensity_threshold);



                        SetRangeCellColor(rangeCells[j + 1, numbers_sample + 2], GetWorstJaState(targetCompound));

                    }//End read Area////////////




                    commentCells[0, numbers_sample + 1].Value = sample.Name;
                    comment2Cells[0, numbers_sample + 1].Value = sample.Name;

                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        // Comment is read here, after the comment columns of Area_value,
                        // Intensity_threshold, IsChecked and Range Start - End were filled in this
                        // pass from the previous Comment. ISTD and Calibration, below, receive the
                        // new one.
                        sample.Data[j].Comment = commentCells[j + 1, numbers_sample + 1].Text;
                        commentCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        // Comment2 is read through ReadCellValueText, while Comment is read from
                        // the cell's displayed Text.
                        sample.Data[j].Comment2 = ReadCellValueText(comment2Cells[j + 1, numbers_sample + 1]);
                        comment2Cells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        SetRangeCellColor(rangeCells[j + 1, numbers_sample + 2], GetWorstJaState(sample.Data[j]));


                    }//End read Comment////////////

                    //Read ISTD////////////
                    istdCells[0, numbers_sample + 2].Value = sample.Name;

                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        istdCells[j + 1, 2].Formula = sample.Data[j].Comment;
                        istdCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        // ISTD and Calib take the cell's Formula text, so a formula is stored as
                        // typed, not as its result.
                        sample.Data[j].ISTD = istdCells[j + 1, numbers_sample + 2].Formula;
                    }//End read ISTD////////////


                    //Read Calibration////////////
                    calibrationCells[0, numbers_sample + 2].Value = sample.Name;

                    for (int j = 0; j < sample.Data.Count; j++)
                    {
                        calibrationCells[j + 1, 2].Formula = sample.Data[j].Comment;
                        calibrationCells[j + 1, 1].Formula = sample.Data[j].Compound.Name;
                        sample.Data[j].Calib = calibrationCells[j + 1, numbers_sample + 2].Formula;
                    }//End read Calibration////////////

                    numbers_sample++;
                }


            }
            finally
            {
                //ここで、SpreadsheetGearのロックを解除する 
                this.workbookView.ReleaseLock();
            }

            // Both UI refreshes run once, after every sample is updated and the lock is released.
            UIManager.Instance.UpdateCompoundListParam();
            // チャートにピークを反映
            UIManager.Instance.UpdateChartSingle();
        }
    }
}
