/*
 * Builds a spreadsheet report from the samples held by DataManager, then derives summary,
 * calibration, PCA and other statistics sheets from it in the embedded workbook view. The
 * constructor writes one column per sample, sorted by name, into the Area, RT, height and
 * Peak_Width sheets, and a samples-as-rows matrix into Garuda. Report Summary reads those sheets
 * back into Summary, folds tagged qualifier and quantifier rows into the row above them and adds
 * ISTD ratio formulas. Calibration and PCA read only from Summary, so Summary has to be built
 * first. Workbook access is wrapped in the view's GetLock/ReleaseLock, and the scatter and curve
 * windows are shown only after the lock is released, because their callbacks take it again.
 * Calibration fit values are live formulas, and edits or recalculation on that sheet queue one
 * background pass that recolours points and fit statistics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using SortKey = SpreadsheetGear.SortKey;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for Window4.xaml
    /// </summary>
    public partial class Window4 : Window
    {
        /// <summary>
        /// One output row of the per-sample sheets. CompoundIndex is the position in each sample's
        /// Data list and AreaIndex is the integrated area within that compound. AreaCount is the
        /// number of rows the compound occupies, and it is copied onto each of those rows.
        /// </summary>
        private class ReportRowInfo
        {
            public int CompoundIndex { get; set; }
            public int AreaIndex { get; set; }
            public int AreaCount { get; set; }
        }

        /// <summary>
        /// Carries Summary data into PCA and the scatter window in two forms. SampleNames,
        /// FeatureNames and Values hold the matrix PCA runs on, with observations as rows and
        /// variables as columns; these are swapped when ScoreByCompound is set. The Raw* members
        /// keep the compound-by-sample Summary values unswapped, so that a subset can be rebuilt
        /// for any compound selection.
        /// </summary>
        private class PcaInput
        {
            public List<string> SampleNames { get; set; } = new List<string>();
            public List<string> FeatureNames { get; set; } = new List<string>();
            /// <summary>
            /// Null after TryBuildPcaInput. TryBuildSelectedPcaInput fills it with preprocessed
            /// values indexed as [observation, variable].
            /// </summary>
            public double[,] Values { get; set; }
            public string QuantMode { get; set; }
            public bool ScoreByCompound { get; set; }
            public List<string> ScoreGroupNames { get; set; } = new List<string>();
            public List<string> RawSampleNames { get; set; } = new List<string>();
            public List<string> RawCompoundNames { get; set; } = new List<string>();
            /// <summary>
            /// Indexed as [compound, sample]. NaN marks a Summary cell that could not be read as a
            /// number, such as ND or a blank cell.
            /// </summary>
            public double[,] RawValuesByCompoundSample { get; set; }
            public List<string> RawSampleGroupNames { get; set; } = new List<string>();
            /// <summary>
            /// Label and description values that WritePcaResult and the scatter window show for the
            /// observations and variables.
            /// </summary>
            public string ScoreLabel { get; set; } = "Sample";
            public string FeatureLabel { get; set; } = "Compound";
            public string ScoreTargetDescription { get; set; } = "Samples";
            /// <summary>
            /// Values 0 to 3. IsPcaLogTransformEnabled and IsPcaAutoscaleEnabled read this code to
            /// decide the preprocessing.
            /// </summary>
            public int PreprocessMode { get; set; }
            /// <summary>
            /// Mode 1 replaces missing values with the variable's observed mean. Any other value
            /// leaves the replacement at 0, as done in TryScalePcaVariable.
            /// </summary>
            public int MissingValueMode { get; set; }
            public string PreprocessDescription { get; set; }
            public string MissingValueDescription { get; set; }
            public int MissingValueCount { get; set; }
            /// <summary>
            /// Number of variables that TryScalePcaVariable rejected because their spread after
            /// preprocessing fell to the tolerance or below.
            /// </summary>
            public int ExcludedZeroVarianceFeatures { get; set; }
        }

        /// <summary>
        /// Output of CalculatePca. Each array is ordered by descending eigenvalue and holds at most
        /// PcaMaxComponents entries. Scores is indexed as [observation, component] and Loadings as
        /// [variable, component].
        /// </summary>
        private class PcaResult
        {
            public double[] EigenValues { get; set; }
            public double[] ExplainedVariance { get; set; }
            public double[] CumulativeVariance { get; set; }
            public double[,] Scores { get; set; }
            public double[,] Loadings { get; set; }
            public int ComponentCount
            {
                // Returns zero when no decomposition has been stored, so callers can test for at
                // least two components without a null check.
                get { return EigenValues == null ? 0 : EigenValues.Length; }
            }
        }

        /// <summary>
        /// Summary sample values start at column 12 (sampleColumnOffset 10 + 2); this must match
        /// Button_Lipid_Index_Click.
        /// </summary>
        private const int SummaryFirstSampleColumn = 12;
        /// <summary>
        /// Upper limit on the number of components CalculatePca keeps, even if more eigenvalues are
        /// positive.
        /// </summary>
        private const int PcaMaxComponents = 10;
        /// <summary>
        /// Eigenvalues and standard deviations at or below this value are treated as zero. Such
        /// components are dropped, and such variables are excluded from the PCA.
        /// </summary>
        private const double PcaVarianceTolerance = 1e-12;

        /// <summary>
        /// Quant selection and detection-limit text used by the last completed Report Summary.
        /// Button_PCA_Click compares them with the current controls to decide whether Summary must
        /// be rebuilt; -1 means Summary has not been built in this window yet.
        /// </summary>
        private int lastReportSummaryQuantIndex = -1;
        private string lastReportSummaryDetectionLimitText;
        /// <summary>
        /// Column of the first calibration point on the Calibration sheet. Columns 0 to 3 hold the
        /// name, comment, calibration target and target row, and column 5 holds the "Conc." label,
        /// so points begin at 6.
        /// </summary>
        private const int CalibrationFirstPointColumn = 6;
        /// <summary>
        /// Re-entrancy guard. Painting cells on the Calibration sheet raises RangeChanged and
        /// Calculate again, and this flag makes those handlers ignore the events that the painting
        /// itself causes.
        /// </summary>
        private bool isRefreshingCalibrationQualityColors = false;
        /// <summary>
        /// Set while a refresh is waiting on the dispatcher, so that a burst of change events
        /// produces one repaint instead of one for each event.
        /// </summary>
        private bool calibrationQualityColorRefreshQueued = false;
        /// <summary>
        /// Scatter window opened by the last AutoPilot run. It is closed before a new one is
        /// opened, and its Closed handler clears this field.
        /// </summary>
        private PcaScatterWindow autoPilotStatisticsWindow = null;

        /// <summary>
        /// 最大値を求める関数
        /// <example>int型の場合は次のように記述します。</example>
        /// <example>Max(1,2,3,4,5);</example>
        /// </summary>
        public T Max<T>(params T[] nums) where T : IComparable
        {
            if (nums.Length == 0)
            {
                return default(T); //引数が0個だったら既定値を返す
            }
            T max = nums[0];//配列の最初の値を代入
            // The comparison is strict, so a tie moves max to the later element. Max(3, 5, 4)
            // keeps 3, then takes 5 because 3 > 5 is false, then stays at 5 because 5 > 4.
            for (int i = 1; i < nums.Length; i++)
            {
                //順番に比較して大きいほうを代入する
                max = max.CompareTo(nums[i]) > 0 ? max : nums[i];

            }
            return max;

        }
   
        ///最小値を求める関数
        /// <example>最小値はこちらのメソッドの引数に数値を入力して下さい</example>
        /// Min(1,2,3,4,5)と記述します
        public T Min<T>(params T[] nums) where T : IComparable
        {
            if (nums.Length == 0)
            {
                return default(T);//引数が0個だったら既定値を返す
            }
            T min = nums[0];//配列の最初の値を代入
            // A tie likewise takes the later element. Min(4, 2, 3) moves from 4 to 2 and keeps 2,
            // because 2 < 3.
            for (int i = 1; i < nums.Length; i++)
            {
                //順番に比較して小さいほうを代入する
                min = min.CompareTo(nums[i]) < 0 ? min : nums[i];
            }
            return min;
        }

        /// <summary>
        /// Fills the Area, RT, height and Peak_Width sheets with one column per sample, sorted by
        /// name, and one row per compound area. It also fills the Garuda sheet with samples as
        /// rows. These sheets, Summary and Calibration are created in the view's new workbook.
        /// </summary>
        public Window4()
        {
            // Handlers are attached before the workbook is filled. The RangeChanged events raised
            // while filling are ignored because no sheet named Calibration has been edited then.
            InitializeComponent();
            // After the window closes, the message key is passed with the application's main
            // window as owner, or with null when there is no current Application.
            this.Closed += (sender, args) =>
            {
                Window ownerWindow = Application.Current == null
                    ? null
                    : Application.Current.MainWindow;
                CopilotService.ShowSpreadsheetMessage("report_spread_sheet_closed", ownerWindow);
            };
            this.Loaded += (sender, args) => CopilotService.ShowSpreadsheetMessage("report_spread_sheet", this);
            // Called both at construction and on each activation, so a change to the statistics
            // setting made elsewhere enables or disables the PCA button the next time this window
            // gains focus.
            RefreshPcaButtonEnabled();
            this.Activated += (sender, args) => RefreshPcaButtonEnabled();
            // Both handlers exist only to queue a recolour of the Calibration sheet after edits or
            // recalculation.
            workbookView.RangeChanged += WorkbookView_RangeChanged;
            workbookView.Calculate += WorkbookView_Calculate;
            this.TextBox_update.IsReadOnly = true;
            this.TextBox_update.IsTabStop = false;
            this.TextBox_update.Text = "Result "+ DateTime.Now.ToString();    
            // The view's workbook; its first worksheet becomes "Area" and the other sheets are
            // added alongside it.
            IWorkbook workbook = this.workbookView.ActiveWorkbook;

            // Samples are ordered by Name. This order fixes the sample column order in every
            // sheet, and GetSamplesInReportOrder repeats it when group names are matched back to
            // samples by position.
            IEnumerable<Sample> orderedSampleList = from a in DataManager.Instance.Samples orderby a.Name select a;
            // The lock is held for the whole fill and released in the finally block, even if a
            // sample's data throws part-way through.
            this.workbookView.GetLock();
            try
            {
                workbook.Worksheets[0].Name = "Area";
                // GetOrCreateWorksheet returns a sheet that already exists under that name, so
                // each name maps to one sheet.
                foreach (string sheetName in new[] { "RT", "height", "Peak_Width", "Garuda", "Summary", "Calibration" })
                {
                    GetOrCreateWorksheet(workbook, sheetName);
                }
                IWorksheet worksheetActArea = workbook.Worksheets["Area"];
                IRange cellsActArea = worksheetActArea.Cells;
                IWorksheetWindowInfo windowActArea = worksheetActArea.WindowInfo;

                IWorksheet worksheetActRt = workbook.Worksheets["RT"];
                IRange cellsActRt = worksheetActRt.Cells;
                IWorksheetWindowInfo windowActRt = worksheetActRt.WindowInfo;


                IWorksheet worksheetActHeight = workbook.Worksheets["height"];
                IRange cellsActHeight = worksheetActHeight.Cells;
                IWorksheetWindowInfo windowActHeight = worksheetActHeight.WindowInfo;


                IWorksheet worksheetActPeakWidth = workbook.Worksheets["Peak_Width"];
                IRange cellsActPeakWidth = worksheetActPeakWidth.Cells;
                IWorksheetWindowInfo windowActPeakWidth = worksheetActPeakWidth.WindowInfo;


                IWorksheet worksheetPca = workbook.Worksheets["Garuda"];
                IRange cellsPca = worksheetPca.Cells;
                IWorksheetWindowInfo windowPca = worksheetPca.WindowInfo;

                //タイトル、サンプル名
                cellsPca[0, 0].Value = "Sample Name";
                cellsPca[0, 1].Value = "Data Name";
                // The 500-slot array is replaced by the array that Split returns on each pass;
                // only element 0 is read.
                string[] nameParts = new string[500];

                List<Sample> orderedSamples = orderedSampleList.ToList();
                // Row layout is computed once across all samples, so every sample column uses the
                // same rows: sheet row j + 1 is reportRows[j], even for samples that lack that
                // compound or area.
                List<ReportRowInfo> reportRows = BuildReportRows(orderedSamples);
                // 1-based position of the sample. Area, RT and height use column fileIndex + 1, so
                // the first sample goes to column 2. Peak_Width uses fileIndex + 5, so its first
                // sample goes to column 6, after four metadata columns. Garuda uses row fileIndex.
                int fileIndex = 1;
                foreach (Sample sample in orderedSamples)
                {
                    cellsActArea[0, 0].Value = "Compound name";
                    cellsActRt[0, 0].Value = "Compound name";
                    cellsActHeight[0, 0].Value = "Compound name";
                    cellsActPeakWidth[0, 0].Value = "Compound name";

                    cellsActArea[0, 1].Value = "Comment";
                    cellsActRt[0, 1].Value = "Comment";
                    cellsActHeight[0, 1].Value = "Comment";
                    cellsActPeakWidth[0, 1].Value = "Comment";

                    cellsActPeakWidth[0, 2].Value = "ISTD name";
                    cellsActPeakWidth[0, 3].Value = "MRM tansition";
                    cellsActPeakWidth[0, 5].Value = "Comment2";
                    cellsActPeakWidth[0, 4].Value = "Calibration target name";


                    // The report name is written as each sheet's column header and as Garuda's
                    // "Data Name".
                    string actualFileName = GetSampleReportName(sample);
                    cellsActArea[0, fileIndex + 1].Value = actualFileName;
                    cellsActRt[0, fileIndex + 1].Value = actualFileName;
                    cellsActHeight[0, fileIndex + 1].Value = actualFileName;
                    cellsActPeakWidth[0, fileIndex + 5].Value = actualFileName;

                    cellsPca[fileIndex, 1].Value = actualFileName;
                    // Garuda column 0 gets the text before the first underscore. For example,
                    // "QC_01_pos" gives "QC", and a name without '_' is kept whole.
                    nameParts = actualFileName.Split('_');
                    cellsPca[fileIndex, 0].Formula = nameParts[0];


                    //サンプル処理
                    for (int j = 0; j < reportRows.Count; j++)
                    {
                        ReportRowInfo row = reportRows[j];
                        int exportRowIndex = j + 1;

                        // A sample whose Data list is shorter than the row's compound index leaves
                        // its cells in that row blank.
                        if (sample.Data == null || row.CompoundIndex >= sample.Data.Count)
                        {
                            continue;
                        }

                        CompoundData data = sample.Data[row.CompoundIndex];
                        // Null when this sample has fewer areas than the row's AreaIndex. Every
                        // value sheet then shows "ND" for that cell.
                        AreaData area = GetReportArea(data, row.AreaIndex);
                        string comment = FormatReportComment(data, row, area);

                        // A zero or missing integral shows as "ND" on Area, but Garuda gets 0, so
                        // every cell of the Garuda matrix stays numeric.
                        if (area == null || area.Integral == 0)
                        {
                            cellsActArea[exportRowIndex, fileIndex + 1].Value = "ND";
                            cellsPca[fileIndex, j + 2].Value = 0;
                        }
                        else
                        {
                            cellsActArea[exportRowIndex, fileIndex + 1].Value = area.Integral;
                            cellsPca[fileIndex, j + 2].Value = area.Integral;
                        }

                        // The fill is chosen by the area's Ja code. A missing area passes "0",
                        // which falls to the white default.
                        SetReportCellColor(cellsActArea[exportRowIndex, fileIndex + 1], area == null ? "0" : area.Ja);

                        // RT is reported after subtracting the compound's Alignment. For example,
                        // RT 5.2 with Alignment 0.3 gives 4.9; a result of zero or below is shown
                        // as "ND".
                        if (area == null || (area.RT - data.Alignment) <= 0.0)
                        {
                            cellsActRt[exportRowIndex, fileIndex + 1].Value = "ND";
                        }
                        else
                        {
                            cellsActRt[exportRowIndex, fileIndex + 1].Value = area.RT - data.Alignment;
                        }

                        // Checked compounds get a light blue RT cell whether the value is a number
                        // or "ND".
                        if (data.IsChecked)
                        {
                            cellsActRt[exportRowIndex, fileIndex + 1].Interior.Color = SpreadsheetGear.Color.FromArgb(200, 200, 255);
                        }

                        // A zero or missing peak maximum is written as "ND" on the height sheet.
                        if (area == null || area.Maxvalue == 0)
                        {
                            cellsActHeight[exportRowIndex, fileIndex + 1].Value = "ND";
                        }
                        else
                        {
                            cellsActHeight[exportRowIndex, fileIndex + 1].Value = area.Maxvalue;
                        }

                        // Peak_Width follows the same ND rule but writes four columns further
                        // right than the other sheets.
                        if (area == null || area.Peak_Width == 0)
                        {
                            cellsActPeakWidth[exportRowIndex, fileIndex + 5].Value = "ND";
                        }
                        else
                        {
                            cellsActPeakWidth[exportRowIndex, fileIndex + 5].Value = area.Peak_Width;
                        }

                        // The name and comment columns are rewritten for every sample. The values
                        // of the last sample processed that has the compound are the ones left in
                        // place.
                        cellsActArea[exportRowIndex, 0].Formula = data.Compound.Name;
                        cellsActArea[exportRowIndex, 1].Formula = comment;

                        cellsActRt[exportRowIndex, 0].Formula = data.Compound.Name;
                        cellsActRt[exportRowIndex, 1].Formula = comment;

                        cellsActHeight[exportRowIndex, 0].Formula = data.Compound.Name;
                        cellsActHeight[exportRowIndex, 1].Formula = comment;

                        cellsActPeakWidth[exportRowIndex, 0].Formula = data.Compound.Name;
                        cellsActPeakWidth[exportRowIndex, 1].Formula = comment;

                        // Peak_Width also carries the ISTD name, MRM transition, calibration
                        // target and second comment. Report Summary later copies these into
                        // Summary columns 2, 5 and 7.
                        cellsActPeakWidth[exportRowIndex, 2].Formula = data.ISTD;
                        // The transition is written as Q1 and Q3 joined by ">", for example
                        // "760.6>184.1".
                        cellsActPeakWidth[exportRowIndex, 3].Formula = data.Q1 + ">" + data.Q3;
                        cellsActPeakWidth[exportRowIndex, 5].Formula = data.Comment2;
                        cellsActPeakWidth[exportRowIndex, 4].Formula = data.Calib;

                        // Garuda's header row holds each row's comment above column j + 2,
                        // matching the value columns written above.
                        cellsPca[0, j + 2].Formula = comment;



                    }

                    // Freezes the header row and the name and comment columns. Peak_Width freezes
                    // six columns because of its four extra metadata columns.
                    windowActArea.ScrollRow = 0;
                    windowActArea.ScrollColumn = 0;
                    windowActArea.SplitRows = 1;
                    windowActArea.SplitColumns = 2;
                    windowActArea.FreezePanes = true;

                    windowActRt.ScrollRow = 0;
                    windowActRt.ScrollColumn = 0;
                    windowActRt.SplitRows = 1;
                    windowActRt.SplitColumns = 2;
                    windowActRt.FreezePanes = true;

                    windowActHeight.ScrollRow = 0;
                    windowActHeight.ScrollColumn = 0;
                    windowActHeight.SplitRows = 1;
                    windowActHeight.SplitColumns = 2;
                    windowActHeight.FreezePanes = true;

                    windowActPeakWidth.ScrollRow = 0;
                    windowActPeakWidth.ScrollColumn = 0;
                    windowActPeakWidth.SplitRows = 1;
                    windowActPeakWidth.SplitColumns = 6;
                    windowActPeakWidth.FreezePanes = true;


                    // AutoFit covers only the label columns; the sample columns keep their default
                    // width.
                    cellsActArea["A:B"].Columns.AutoFit();
                    cellsActRt["A:B"].Columns.AutoFit();
                    cellsActHeight["A:B"].Columns.AutoFit();
                    cellsActPeakWidth["A:F"].Columns.AutoFit();
                    fileIndex++;

                }






            }
            finally
            {
                this.workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Only changes on the Calibration sheet schedule a recolour, and changes made while a
        /// recolour is running are ignored so that it does not requeue itself.
        /// </summary>
        private void WorkbookView_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            if (isRefreshingCalibrationQualityColors || e == null || e.Range == null)
            {
                return;
            }

            // Reading the worksheet of the changed range can throw while the view is updating.
            // Such an event is treated as not coming from Calibration.
            IWorksheet changedWorksheet = null;
            try
            {
                changedWorksheet = e.Range.Worksheet;
            }
            catch
            {
                changedWorksheet = null;
            }

            if (changedWorksheet == null ||
                !string.Equals(changedWorksheet.Name, "Calibration", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            QueueCalibrationQualityColorRefresh();
        }

        /// <summary>
        /// Recalculation can change formula results such as R² and slope, so a recalculation while
        /// Calibration is the visible sheet queues a recolour.
        /// </summary>
        private void WorkbookView_Calculate(object sender, CalculateEventArgs e)
        {
            if (isRefreshingCalibrationQualityColors)
            {
                return;
            }

            try
            {
                IWorksheet activeWorksheet = workbookView.ActiveWorksheet;
                if (activeWorksheet != null &&
                    string.Equals(activeWorksheet.Name, "Calibration", StringComparison.OrdinalIgnoreCase))
                {
                    QueueCalibrationQualityColorRefresh();
                }
            }
            catch
            {
                // Keep report calculation usable if the viewer does not expose
                // the active worksheet while the control is being initialized.
            }
        }

        /// <summary>
        /// Coalesces requests. Once a refresh is pending, further events return at once until the
        /// dispatcher runs it.
        /// </summary>
        private void QueueCalibrationQualityColorRefresh()
        {
            if (calibrationQualityColorRefreshQueued)
            {
                return;
            }

            calibrationQualityColorRefreshQueued = true;
            // The flag is cleared before the refresh runs, so an event raised afterwards can queue
            // the next pass. Background priority lets pending input and rendering run first.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                calibrationQualityColorRefreshQueued = false;
                RefreshCalibrationQualityColors();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Repaints the Calibration sheet under the view lock; any failure is ignored until the
        /// next change event.
        /// </summary>
        private void RefreshCalibrationQualityColors()
        {
            if (isRefreshingCalibrationQualityColors)
            {
                return;
            }

            // The flag is set before the lock is taken, so the events caused by the colour writes
            // below are dropped by both handlers.
            isRefreshingCalibrationQualityColors = true;
            // lockTaken makes sure ReleaseLock runs only after GetLock has succeeded.
            bool lockTaken = false;
            try
            {
#pragma warning disable CS0618
                workbookView.GetLock();
#pragma warning restore CS0618
                lockTaken = true;
                IWorkbook workbook = this.workbookView.ActiveWorkbook;
                // Returning here still passes through finally, which releases the lock and clears
                // the guard flag.
                if (workbook == null)
                {
                    return;
                }

                // ApplyCalibrationQualityColors returns at once if it gets a null sheet.
                IWorksheet calibrationWorksheet = workbook.Worksheets["Calibration"];
                ApplyCalibrationQualityColors(calibrationWorksheet);
            }
            catch
            {
                // Background recalculation can run while the viewer is being
                // updated. The next calculation event will retry when possible.
            }
            finally
            {
                if (lockTaken)
                {
#pragma warning disable CS0618
                    workbookView.ReleaseLock();
#pragma warning restore CS0618
                }

                isRefreshingCalibrationQualityColors = false;
            }
        }

        /// <summary>
        /// Gives each compound position as many rows as the largest number of areas any sample has
        /// for it. For example, three samples with 1, 2 and 0 areas for compound 0 give two rows,
        /// (0,0) and (0,1).
        /// </summary>
        private static List<ReportRowInfo> BuildReportRows(List<Sample> samples)
        {
            List<ReportRowInfo> rows = new List<ReportRowInfo>();
            // The longest Data list sets the number of compound positions. Null samples and null
            // data are skipped, and the count is 0 when no sample has data.
            int maxCompoundCount = samples
                .Where(sample => sample != null && sample.Data != null)
                .Select(sample => sample.Data.Count)
                .DefaultIfEmpty(0)
                .Max();

            for (int compoundIndex = 0; compoundIndex < maxCompoundCount; compoundIndex++)
            {
                // DefaultIfEmpty(1) covers a compound position that no sample reaches. Samples
                // that have the compound but report zero areas still yield 0 here.
                int areaCount = samples
                    .Where(sample => sample != null && sample.Data != null && compoundIndex < sample.Data.Count)
                    .Select(sample => GetReportAreas(sample.Data[compoundIndex]).Count)
                    .DefaultIfEmpty(1)
                    .Max();

                // Forces at least one row, so a compound with no integrated area anywhere still
                // appears, with ND values.
                if (areaCount <= 0)
                {
                    areaCount = 1;
                }

                // Rows are appended compound by compound, so a compound's area rows are adjacent
                // and in area order.
                for (int areaIndex = 0; areaIndex < areaCount; areaIndex++)
                {
                    rows.Add(new ReportRowInfo
                    {
                        CompoundIndex = compoundIndex,
                        AreaIndex = areaIndex,
                        AreaCount = areaCount
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Prefers the compound's Areas list, cut to the configured maximum. When that list is null
        /// or empty, it builds one area from the compound's own fields if its time window is not
        /// empty; otherwise it returns an empty list.
        /// </summary>
        private static List<AreaData> GetReportAreas(CompoundData data)
        {
            if (data.Areas != null && data.Areas.Count > 0)
            {
                // Read on every call, so a change to the setting affects the next report build.
                int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                if (data.Areas.Count > maxAreaCount)
                {
                    // GetRange returns a new list holding the first maxAreaCount areas; later
                    // areas are not reported.
                    return data.Areas.GetRange(0, maxAreaCount);
                }

                // Returns the compound's own list; the callers in this window only read from it.
                return data.Areas;
            }

            List<AreaData> fallback = new List<AreaData>();
            // The single-area fallback is used only when TimeTo is after TimeFrom; otherwise the
            // compound contributes no area.
            if (data.TimeTo > data.TimeFrom)
            {
                fallback.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Integral = data.Integral,
                    RT = data.RT,
                    Maxvalue = data.Maxvalue,
                    Peak_Width = data.Peak_Width,
                    Ja = data.Ja,
                    Area_value = data.Area_value,
                    Intensity_threshold = data.Intensity_threshold
                });
            }

            return fallback;
        }

        /// <summary>
        /// Returns null when the index is negative or beyond this sample's areas. The constructor
        /// writes such cells as "ND".
        /// </summary>
        private static AreaData GetReportArea(CompoundData data, int areaIndex)
        {
            List<AreaData> areas = GetReportAreas(data);
            if (areaIndex >= 0 && areaIndex < areas.Count)
            {
                return areas[areaIndex];
            }

            return null;
        }

        /// <summary>
        /// The text comes only from data.Comment: null or empty gives "", and anything else is
        /// trimmed. The row and area arguments do not change the result.
        /// </summary>
        private static string FormatReportComment(CompoundData data, ReportRowInfo row, AreaData area)
        {
            return string.IsNullOrEmpty(data.Comment) ? "" : data.Comment.Trim();
        }

        /// <summary>
        /// Codes "1" to "4" map to red, yellow, green and grey fills. Any other code, including
        /// null, resets the cell to white.
        /// </summary>
        private static void SetReportCellColor(IRange cell, string ja)
        {
            switch (ja)
            {
                case "1":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 220, 220);
                    break;
                case "2":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 210);
                    break;
                case "3":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(230, 255, 230);
                    break;
                case "4":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(200, 200, 200);
                    break;
                default:
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                    break;
            }
        }

        /// <summary>
        /// Uses the WinForms SaveFileDialog. FilterIndex is 1-based, so 2 preselects the "all file"
        /// filter.
        /// </summary>
        private void Button_save_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.FileName = "newfile.xlsx";
            dialog.InitialDirectory = Environment.CurrentDirectory;
            dialog.Filter = "Excel file|*.xlsx|all file(*.*)|*.*";
            // With the "all file" filter preselected, the dialog does not add an extension, which
            // is why the extension check below exists.
            dialog.FilterIndex = 2;
            dialog.Title = "Please select the file you wish to save to";
            dialog.RestoreDirectory = true;
            dialog.OverwritePrompt = true;
            dialog.CheckPathExists = true;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A name without an extension gets ".xlsx", so "report" becomes "report.xlsx". A
                // name such as "report.csv" is kept, and the file is still written in xlsx format.
                if (Path.GetExtension(dialog.FileName) == "")
                {
                    dialog.FileName += ".xlsx";
                }
                this.TextBox_update.Text = "Save file " + dialog.FileName.ToString() ;
                // The status text is updated before saving, so a failed save leaves "Save file
                // ..." shown and the exception goes to the caller.
                SaveWorkbookAs(dialog.FileName);
            }
        }

        /// <summary>
        /// Writes the workbook into a "Result" folder under the watch folder and returns the full
        /// path. Missing or blank folders throw before anything is written.
        /// </summary>
        public string SaveAutoPilotReport(string watchFolder, DateTime executedAt)
        {
            if (string.IsNullOrWhiteSpace(watchFolder))
            {
                throw new ArgumentException("The AutoPilot watch folder is not configured.", "watchFolder");
            }

            // GetFullPath resolves a relative watch folder against the process's current
            // directory.
            string fullWatchFolder = Path.GetFullPath(watchFolder);
            if (!Directory.Exists(fullWatchFolder))
            {
                throw new DirectoryNotFoundException("The AutoPilot watch folder was not found: " + fullWatchFolder);
            }

            // CreateDirectory does nothing if the folder already exists.
            string resultFolder = Path.Combine(fullWatchFolder, "Result");
            Directory.CreateDirectory(resultFolder);
            // default(DateTime) means the caller gave no time, so the current time names the file.
            DateTime savedAt = executedAt == default(DateTime) ? DateTime.Now : executedAt;
            // The invariant-culture timestamp down to milliseconds keeps the name free of
            // culture-specific separators.
            string fileBaseName = "AutoPilot_Result_" + savedAt.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string filePath = Path.Combine(resultFolder, fileBaseName + ".xlsx");
            int suffix = 2;
            // Adds a counter when the name is taken: base.xlsx, then base_2.xlsx, then
            // base_3.xlsx, until a free name is found.
            while (File.Exists(filePath))
            {
                filePath = Path.Combine(resultFolder, fileBaseName + "_" + suffix.ToString(CultureInfo.InvariantCulture) + ".xlsx");
                suffix++;
            }

            // Save errors propagate, so the status text is set only after a successful save.
            SaveWorkbookAs(filePath);
            this.TextBox_update.Text = "AutoPilot report saved: " + filePath;
            return filePath;
        }

        /// <summary>
        /// Saves in xlsx format whatever the extension. The lockTaken flag makes sure ReleaseLock
        /// runs only if GetLock succeeded.
        /// </summary>
        private void SaveWorkbookAs(string filePath)
        {
            bool lockTaken = false;
            try
            {
#pragma warning disable CS0618
                workbookView.GetLock();
#pragma warning restore CS0618
                lockTaken = true;
                IWorkbook workbook = this.workbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    throw new InvalidOperationException("The report workbook is not available.");
                }

                // A null workbook throws above instead of saving nothing, so callers see the
                // failure.
                workbook.SaveAs(filePath, FileFormat.OpenXMLWorkbook);
            }
            finally
            {
                if (lockTaken)
                {
#pragma warning disable CS0618
                    workbookView.ReleaseLock();
#pragma warning restore CS0618
                }
            }
        }

        /// <summary>
        /// Sorts the four value sheets in place by comment and then by compound name; the Garuda
        /// sheet is left as it is.
        /// </summary>
        private void Button_sort_Click(object sender, RoutedEventArgs e)
        {
            IWorkbook workbook = this.workbookView.ActiveWorkbook;
            this.workbookView.GetLock();
            try
            {
                IWorksheet worksheetArea = workbook.Worksheets["Area"];
                IRange cellsArea = worksheetArea.Cells;

                IWorksheet worksheetRt = workbook.Worksheets["RT"];
                IRange cellsRt = worksheetRt.Cells;

                IWorksheet worksheetHeight = workbook.Worksheets["height"];
                IRange cellsHeight = worksheetHeight.Cells;

                IWorksheet worksheetPeak_width = workbook.Worksheets["Peak_Width"];
                IRange cellsPeak_width = worksheetPeak_width.Cells;

                // Row 1 onwards, so the header row stays fixed. Rows past 5000 and columns past ZZ
                // are not moved.
                IRange areaRange = worksheetArea.Cells["A2:ZZ5000"];
                IRange rtRange = worksheetRt.Cells["A2:ZZ5000"];
                IRange heightRange = worksheetHeight.Cells["A2:ZZ5000"];
                IRange peakWidthRange = worksheetPeak_width.Cells["A2:ZZ5000"];

                // Key indexes are relative to the range, so 1 is the comment column B and 0 is the
                // name column A. TextAsNumbers makes numeric-looking text sort as numbers.
                SortKey commentSortKey = new SortKey(1, SortOrder.Ascending, SortDataOption.TextAsNumbers);
                SortKey nameSortKey = new SortKey(0, SortOrder.Ascending, SortDataOption.TextAsNumbers);

                //並び順に基づいてソートを実行
                areaRange.Sort(SortOrientation.Rows, false, new SortKey[] { commentSortKey, nameSortKey });
                // Each sheet is sorted on its own with the same keys. Because all four hold the
                // same name and comment columns, their rows get the same ordering keys.
                rtRange.Sort(SortOrientation.Rows, false, new SortKey[] { commentSortKey, nameSortKey });
                heightRange.Sort(SortOrientation.Rows, false, new SortKey[] { commentSortKey, nameSortKey });
                peakWidthRange.Sort(SortOrientation.Rows, false, new SortKey[] { commentSortKey, nameSortKey });
            }
            finally
            {
                this.workbookView.ReleaseLock();
            }

        }



        /// <summary>
        /// Reloads the configuration on every call. If loading fails, the button keeps its current
        /// state.
        /// </summary>
        private void RefreshPcaButtonEnabled()
        {
            try
            {
                AppConfig.Load();
                if (this.Button_PCA != null)
                {
                    this.Button_PCA.IsEnabled = AppConfig.GetPcaEnabled();
                }
            }
            catch
            {
                // The spreadsheet remains usable even if config could not be refreshed.
            }
        }

        /// <summary>
        /// Rebuilds Summary from the value sheets. It copies metadata from Peak_Width, adds
        /// average, SD and RSD formulas to the RT, Area and height sheets, writes quant values from
        /// column 12 with a detection limit on height, and folds tagged rows into the row above.
        /// Non-positive values become ND, ISTD ratio formulas are added to the right, and the
        /// settings used are recorded last.
        /// </summary>
        private void Button_Lipid_Index_Click(object sender, RoutedEventArgs e)
        {
            string detectionLimitText = this.TextBox_DetectionLimit.Text;
            double detectionLimit = 0;

            double parsedDetectionLimit = 0;

            // The text is parsed in the current culture. If it does not parse, the method returns
            // before anything changes, and the cached settings keep their old values, which
            // Button_PCA_Click takes as a failed Summary.
            if (double.TryParse(detectionLimitText, out parsedDetectionLimit))
            {
                detectionLimit = parsedDetectionLimit;
            }
            else
            {
                // Only the status text changes; Summary and Calibration keep their previous
                // content.
                this.TextBox_update.Text = "Detection Limit value Error " + DateTime.Now.ToString();


                return;
            }

            System.Windows.Controls.ListBoxItem selectedQuantItem = this.listbox_quan.SelectedItem as System.Windows.Controls.ListBoxItem;
            System.Windows.Controls.ListBoxItem selectedRegressionModelItem = this.listbox_regressionModel.SelectedItem as System.Windows.Controls.ListBoxItem;

            IWorkbook workbook = this.workbookView.ActiveWorkbook;
            this.workbookView.GetLock();
            try
            {
                List<Sample> DataList = DataManager.Instance.Samples;

                IWorksheet worksheetArea = workbook.Worksheets["Area"];
                IRange cellsArea = worksheetArea.Cells;
                IWorksheet worksheetRt = workbook.Worksheets["RT"];
                IRange cellsRt = worksheetRt.Cells;
                IWorksheet worksheetHeight = workbook.Worksheets["Height"];
                IRange cellsHeight = worksheetHeight.Cells;
                IRange cellsPeakWidth = workbook.Worksheets["Peak_Width"].Cells;

                IWorksheet worksheetSummary = workbook.Worksheets["Summary"];
                IRange cellsSummary = worksheetSummary.Cells;
                IWorksheet worksheetCal = workbook.Worksheets["Calibration"];
                IRange cellsCal = worksheetCal.Cells;

                // Both sheets are cleared so rows and ISTD columns from a previous run cannot
                // remain.
                worksheetSummary.Cells.Clear();
                worksheetCal.Cells.Clear();

                // Sample values in Summary start at column sampleColumnOffset + 2 = 12, which matches
                // SummaryFirstSampleColumn.
                int sampleColumnOffset = 10;

                // Only the first sample is used, to copy the MRM, ISTD and calibration-target
                // columns of every Peak_Width row. The break ends the loop after one pass.
                foreach (Sample sample in DataList)
                {
                    // Only the first sample's pass runs, because of the break below. It walks
                    // Peak_Width rows until column 0 is empty and copies columns 3, 2 and 4 (MRM,
                    // ISTD, calibration target) into Summary columns 5, 2 and 7. With no samples,
                    // these columns stay blank.
                    for (int j = 0; cellsPeakWidth[j + 1, 0].Value != null; j++)
                    {
                        cellsSummary[j + 1, 5].Formula = cellsPeakWidth[j + 1, 3].Text;
                        cellsSummary[j + 1, 2].Formula = cellsPeakWidth[j + 1, 2].Text;
                        cellsSummary[j + 1, 7].Formula = cellsPeakWidth[j + 1, 4].Text;
                    }
                    break;
                }


                // k walks compound rows from 1, after the header; m walks sample columns from 2,
                // after name and comment.
                int k = 1;
                // The header scan leaves m one past the last sample: three samples in columns 2 to
                // 4 end with m = 5.
                int m = 2;

                //データ名をヘッダーに記述
                while (cellsArea[0, m].Value != null)
                {
                    // Area column c maps to Summary column c + 10, so the first sample goes to
                    // column 12, which is SummaryFirstSampleColumn.
                    cellsSummary[0, m + sampleColumnOffset].Formula = cellsArea[0, m].Text;
                    m++;
                }
                // Saved because m is reused as a counter in the merge loops; the ISTD block later
                // needs the original end.
                int sampleColumnEnd = m;
                //分析物のデータを記述




                while (cellsArea[k, 0].Value != null)
                {
                    // The range covers this row's sample columns 2 to m - 1. The statistics go in
                    // columns m + 1 to m + 3, leaving column m blank; that blank is where the
                    // header scan above stops on a later run, so Average, SD and RSD are not read
                    // as samples.
                    IRange cellsRtRow = worksheetRt.Cells[k, 2, k, m - 1];


                    // FIXED returns text rounded to two decimals. Text cells such as "ND" are
                    // ignored by AVERAGE and STDEV.P, so only detected values count.
                    cellsRt[k, m + 1].Value = "=FIXED(Average(" + cellsRtRow + "))";

                    cellsRt[k, m + 2].Value = "=FIXED(Stdev.p(" + cellsRtRow + "))";

                    // RSD is the population SD over the mean, times 100. For example, values 10,
                    // 12 and 14 give an average of 12.00, an SD of 1.63 and an RSD of 13.61.
                    cellsRt[k, m + 3].Value = "=FIXED(Stdev.p(" + cellsRtRow + ") / Average(" + cellsRtRow + ")*100)";


                    IRange cellsAreaRow = worksheetArea.Cells[k, 2, k, m - 1];

                    cellsArea[k, m + 1].Value = "=FIXED(Average(" + cellsAreaRow + "))";

                    cellsArea[k, m + 2].Value = "=FIXED(Stdev.p(" + cellsAreaRow + "))";

                    cellsArea[k, m + 3].Value = "=FIXED(Stdev.p(" + cellsAreaRow + ") / Average(" + cellsAreaRow + ")*100)";

                    IRange cellsHeightRow = worksheetHeight.Cells[k, 2, k, m - 1];

                    cellsHeight[k, m + 1].Value = "=FIXED(Average(" + cellsHeightRow + "))";

                    cellsHeight[k, m + 2].Value = "=FIXED(Stdev.p(" + cellsHeightRow + "))";

                    cellsHeight[k, m + 3].Value = "=FIXED(Stdev.p(" + cellsHeightRow + ") / Average(" + cellsHeightRow + ")*100)";


                    // The header labels are rewritten on every row with the same text.
                    cellsRt[0, m + 1].Value = "Average";
                    cellsArea[0, m + 1].Value = "Average";
                    cellsHeight[0, m + 1].Value = "Average";
                    cellsRt[0, m + 2].Value = "SD";
                    cellsArea[0, m + 2].Value = "SD";
                    cellsHeight[0, m + 2].Value = "SD";
                    cellsRt[0, m + 3].Value = "RSD";
                    cellsArea[0, m + 3].Value = "RSD";
                    cellsHeight[0, m + 3].Value = "RSD";

                    // When every RT is ND, AVERAGE gives a #DIV/0! error; in that case the RT
                    // column of Summary is left blank. Otherwise it shows the mean and SD, for
                    // example "4.90±0.02".
                    if (!cellsRt[k, m + 1].Text.Contains("#DIV"))
                    {
                        cellsSummary[k, 4].Value = cellsRt[k, m + 1].Text + "±" + cellsRt[k, m + 2].Text;
                    }

                    // The displayed text of name and comment is copied, so Summary holds plain
                    // values, not references to Area.
                    cellsSummary[k, 0].Value = cellsArea[k, 0].Text;
                    cellsSummary[k, 1].Value = cellsArea[k, 1].Text;

                    //値を記述

                    int z = 2;

                    // Walks this row's sample cells until the first empty one. The blank column m
                    // stops the walk before the statistics columns.
                    while (cellsArea[k, z].Value != null)
                    {
                        string areaText = cellsArea[k, z].Text;
                        // ND becomes 0 so that the parse below works and the detection limit check
                        // zeroes the value.
                        if (areaText == "ND")
                        {
                            areaText = "0";
                        }

                        string heightText = cellsHeight[k, z].Text;
                        if (heightText == "ND")
                        {
                            heightText = "0";
                        }

                        double areaValue;                    
                        double heightValue;
                        // Index 0 reports area and index 1 reports height. The detection limit is
                        // always tested against height, so with a limit of 1000 a peak with height
                        // 800 and area 50000 gives 0. Any other selection writes 0 for every
                        // sample.
                        if (listbox_quan.SelectedIndex == 0)
                        {
                            areaValue = double.Parse(areaText);
                            heightValue = double.Parse(heightText);

                        }
                        else if (listbox_quan.SelectedIndex == 1)
                        {
                            // In height mode both variables hold the height, so the value written
                            // is the height and the limit test compares it with itself.
                            areaValue = double.Parse(heightText);
                            heightValue = double.Parse(heightText);

                        }
                        else
                        {
                            areaValue = 0;
                            heightValue = 0;
                        }



                        // Values at or below the limit are set to 0, and the ND pass further down
                        // turns them into "ND".
                        if (heightValue <= detectionLimit)
                        {
                            areaValue = 0;

                        }

                        // Stored as a number, so the merge loops below can parse it back from the
                        // cell text.
                        cellsSummary[k, z + sampleColumnOffset].Value = areaValue;

                        z++;
                    }

                    k++;
                }

                //Summaryの"_quan"を処理

                for (int n = 1; n <= k; n++)
                {
                    // Each tagged row is folded into the row above it and then deleted, and n--
                    // re-examines the row that moved up. The test order matters because
                    // "_qualplus" and "_qualbetween" contain "_qual", and "_quanplus", "_quanmin",
                    // "_quanmax" and "_quansubt" contain "_quan". Consecutive tagged rows all fold
                    // into the same untagged row.
                    string summaryComment = cellsSummary[n, 1].Text;
                    if (summaryComment.Contains("_qualplus"))
                    {
                        // Qualifier transitions are collected in column 6 (MRM qual) of the target
                        // row, separated by " , ".
                        if (cellsSummary[n - 1, 6].Text == "")
                        {
                            cellsSummary[n - 1, 6].Formula = cellsSummary[n, 5].Text;
                        }
                        else
                        {
                            cellsSummary[n - 1, 6].Formula = cellsSummary[n - 1, 6].Text + " , " + cellsSummary[n, 5].Text;
                        }

                        // m is reset to the first sample position. Sample j sits at column j + 10
                        // until the first empty cell.
                        m = 2;
                        while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                        {
                            // The target keeps its value only where both values are positive. For
                            // example, 500 and 20 keep 500, and 500 and 0 give 0. The qualifier's
                            // own value is dropped.
                            double qualBefore = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text);
                            double qualAfter = double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);
                            if (qualBefore <= 0 || qualAfter <= 0)
                            {
                                cellsSummary[n - 1, m + sampleColumnOffset].Value = 0;
                            }
                            else
                            {
                                cellsSummary[n - 1, m + sampleColumnOffset].Value = qualBefore ;
                            }
                            m++;
                        }

                        // Deleting the row shifts every row below it up by one, which is why n is
                        // stepped back.
                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                    else if (summaryComment.Contains("_qualbetween"))
                    {
                        // The two integers give percent bounds, so "_qualbetween20-80" means 20%
                        // and 80%. Without a match, only the MRM folding and deletion below
                        // happen.
                        Match qualBetweenTarget = Regex.Match(summaryComment, @"_qualbetween(\d+)[^0-9]+(\d+)");
                        if (qualBetweenTarget.Success)
                        {
                            // Parsed as percentages, so 20 becomes 0.2.
                            double lowerRatio = double.Parse(qualBetweenTarget.Groups[1].Value) / 100.0;
                            double upperRatio = double.Parse(qualBetweenTarget.Groups[2].Value) / 100.0;

                            m = 2;
                            while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                            {
                                double qualBefore = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text);
                                double qualAfter = double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);

                                // No colour inside [lower, upper] × quan; yellow inside the
                                // widened band [lower × 0.5, upper × 1.5]; red outside. For
                                // example, quan 1000 with bounds 20–80 and qual 150 misses 200–800
                                // but fits 100–1200, so the cell turns yellow. Values are not
                                // changed.
                                if (qualBefore * lowerRatio <= qualAfter && qualBefore * upperRatio >= qualAfter)
                                {

                                }
                                else if (qualBefore * lowerRatio * 0.5 <= qualAfter && qualBefore * upperRatio * 1.5 >= qualAfter)
                                {
                                    cellsSummary[n - 1, m + sampleColumnOffset].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 80);
                                }
                                else
                                {
                                    cellsSummary[n - 1, m + sampleColumnOffset].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 80, 80);
                                }
                                m++;
                            }
                        }

                        // As for "_qualplus", the qualifier's transition is added to column 6 of
                        // the row above before this row is deleted.
                        if (cellsSummary[n - 1, 6].Text == "")
                        {
                            cellsSummary[n - 1, 6].Formula = cellsSummary[n, 5].Text;
                        }
                        else
                        {
                            cellsSummary[n - 1, 6].Formula = cellsSummary[n - 1, 6].Text + " , " + cellsSummary[n, 5].Text;
                        }

                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                    else if (summaryComment.Contains("_qual"))
                    {
                        // A plain "_qual" row changes no values: its transition is recorded and
                        // its numbers are discarded with the row.
                        if (cellsSummary[n - 1, 6].Text == "")
                        {
                            cellsSummary[n - 1, 6].Formula = cellsSummary[n, 5].Text;
                        }
                        else
                        {
                            cellsSummary[n - 1, 6].Formula = cellsSummary[n - 1, 6].Text + " , " + cellsSummary[n, 5].Text;
                        }

                        // After deletion, n-- makes the loop look again at the row that moved into
                        // this position.
                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                    else if (summaryComment.Contains("_quanplus"))
                    {
                        //サンプルごとに値を足し算
                        m = 2;
                        // Sums the two rows for every sample, including zeros, and records the
                        // extra transition in column 5 (MRM quan).
                        while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                        {

                            // Cell text is parsed, so these columns must hold numbers at this
                            // point; the ND pass runs only after all merging.
                            cellsSummary[n - 1, m + sampleColumnOffset].Value = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text) + double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);

                            m++;
                        }

                        // Quantifier merges append the transition to column 5, not to the
                        // qualifier column 6.
                        cellsSummary[n - 1, 5].Formula = cellsSummary[n - 1, 5].Text + " , " + cellsSummary[n, 5].Text;


                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                    else if (summaryComment.Contains("_quanmin"))
                    {
                        //サンプルごとに小さいほうの値を取る
                        m = 2;
                        // Keeps the smaller of the two values for each sample through Min, where a
                        // tie keeps the later argument, which has the same value.
                        while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                        {

                            double dblBefore = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text);
                            double dblAfter = double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);
                            // For example, 300 and 120 give 120.
                            cellsSummary[n - 1, m + sampleColumnOffset].Value = Min(dblBefore, dblAfter);

                            m++;
                        }

                        cellsSummary[n - 1, 5].Formula = cellsSummary[n - 1, 5].Text + " , " + cellsSummary[n, 5].Text;

                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                    else if (summaryComment.Contains("_quanmax"))
                    {
                        //サンプルごとに大きいほうの値を取る
                        m = 2;
                        // Keeps the larger value for each sample through Max; for example, 300 and
                        // 120 give 300.
                        while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                        {
                            double dblBefore = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text);
                            double dblAfter = double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);
                            cellsSummary[n - 1, m + sampleColumnOffset].Value = Max(dblBefore, dblAfter);

                            m++;
                        }

                        cellsSummary[n - 1, 5].Formula = cellsSummary[n - 1, 5].Text + " , " + cellsSummary[n, 5].Text;

                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                    else if (summaryComment.Contains("_quansubt"))
                    {
                        //サンプルごとに値を引き算
                        m = 2;
                        // Subtracts the tagged row from the row above. A negative result is
                        // possible and becomes "ND" in the pass below.
                        while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                        {

                            double dblBefore = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text);
                            double dblAfter = double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);
                            // For example, 300 − 120 gives 180, and 100 − 150 gives −50.
                            cellsSummary[n - 1, m + sampleColumnOffset].Value = dblBefore - dblAfter;

                            m++;
                        }

                        cellsSummary[n - 1, 5].Formula = cellsSummary[n - 1, 5].Text + " , " + cellsSummary[n, 5].Text;

                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;

                    }
                    else if (summaryComment.Contains("_quan"))
                    {
                        //サンプルごとに値を足し算
                        m = 2;
                        // The plain "_quan" tag sums only when both values are positive. One zero
                        // side makes the result 0; for example, 300 and 0 give 0, and 300 and 50
                        // give 350.
                        while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                        {

                            double quanBefore = double.Parse(cellsSummary[n - 1, m + sampleColumnOffset].Text);
                            double quanAfter = double.Parse(cellsSummary[n, m + sampleColumnOffset].Text);
                            // A non-positive side zeroes the target, so a partly detected pair is
                            // reported as not detected.
                            if (quanBefore <= 0 || quanAfter <= 0)
                            {
                                cellsSummary[n - 1, m + sampleColumnOffset].Value = 0;
                            }
                            else
                            {
                                cellsSummary[n - 1, m + sampleColumnOffset].Value = quanBefore + quanAfter;
                            }

                            m++;
                        }

                        cellsSummary[n - 1, 5].Formula = cellsSummary[n - 1, 5].Text + " , " + cellsSummary[n, 5].Text;

                        cellsSummary[n, 1].EntireRow.Delete();
                        n--;
                    }
                }

                // Final pass: any value at or below zero, including the zeros left by merging and
                // the detection limit, is shown as "ND". The bound k is the row count before
                // deletions, and the empty rows it reaches stop at once.
                for (int n = 1; n <= k; n++)
                {
                    m = 2;
                    while (cellsSummary[n, m + sampleColumnOffset].Value != null)
                    {
                        // From here on, sample cells hold either a positive number or the text
                        // "ND".
                        if (double.Parse(cellsSummary[n, m + sampleColumnOffset].Text) <= 0)
                        {
                            cellsSummary[n, m + sampleColumnOffset].Formula = "ND";
                        }

                        m++;
                    }
                }


                // Fixed arrays indexed by Summary row number from 1 upwards, so Summary must have
                // fewer than 10000 rows.
                string[] calibrationTargetNames = new string[10000];
                string[] istdNames = new string[10000];
                string[] istdLookupNames = new string[10000];
                string[] compoundNames = new string[10000];
                string[] compoundComments = new string[10000];
                int[] istdRows = new int[10000];
                int[] calibrationTargetRows = new int[10000];


                k = 1;
                // First pass over the merged rows, collecting the name, comment, ISTD reference
                // and calibration target of each row.
                while (cellsSummary[k, 0].Value != null)
                {
                    compoundNames[k] = cellsSummary[k, 0].Text.Trim();
                    // When the regression list is not at index 0, Calibration's name columns are
                    // filled here. Calibration_Click clears that sheet and writes these cells
                    // again.
                    if (listbox_regressionModel.SelectedIndex != 0)
                    {
                        cellsCal[k + 1, 0].Formula = cellsSummary[k, 0].Text;
                        cellsCal[k + 1, 1].Formula = cellsSummary[k, 1].Text;
                    }

                    compoundComments[k] = cellsSummary[k, 1].Text.Trim();
                    string istdName = cellsSummary[k, 2].Text.Trim();
                    // A blank ISTD becomes "_self_" and is written back to column 2. Such rows
                    // later copy their raw values into the ISTD block.
                    if (string.IsNullOrWhiteSpace(istdName))
                    {
                        istdName = "_self_";
                        cellsSummary[k, 2].Value = istdName;
                    }
                    istdNames[k] = istdName;
                    // Calibration target names are matched against Summary rows in the pass below.
                    calibrationTargetNames[k] = cellsSummary[k, 7].Text.Trim();

                    k++;
                }

                // Counts up to the first empty Summary row. Its final value is one past the last
                // compound row and bounds the loops further down.
                int summaryRow = 1;

                // The separator used to split an ISTD reference of the form "name##factor".
                string[] istdNameSeparator = { "##" };


                while (cellsSummary[summaryRow, 0].Value != null)
                {
                    // For each ISTD reference, this finds the Summary row holding the ISTD
                    // compound (istdRows) and the calibration target (calibrationTargetRows). Both are stored 1-based
                    // as summaryRow + 1.
                    for (int n = 0; n < k + 1; n++)
                    {
                        if (istdNames[n] != null && istdNames[n] != "")
                        {
                            //"##"を含んでいたら左だけ得る
                            if (istdNames[n].Contains("##"))
                            {
                                // With "##", only the text before it is matched, so "IS_d7##0.5"
                                // looks for "IS_d7"; the factor is used later in the ratio
                                // formula.
                                istdLookupNames[n] = istdNames[n].Split(istdNameSeparator, StringSplitOptions.None)[0];
                            }
                            else if (istdNames[n].Contains("_self_") && istdNames[n].Length > 6)
                            {
                                // "_self_" is six characters, so "_self_ABC" looks for "ABC". A
                                // bare "_self_" falls to the branch below and matches only a
                                // compound with that exact name or comment.
                                istdLookupNames[n] = istdNames[n].Substring(6).Trim();
                            }
                            else
                            {
                                // Any other reference is matched as it stands.
                                istdLookupNames[n] = istdNames[n];// 置き換え
                            }
                            // A reference can name either the compound or its comment. If several
                            // rows match, the last one wins, because later rows overwrite the
                            // stored row.
                            if (istdLookupNames[n].Trim() == cellsSummary[summaryRow, 0].Text.Trim() || istdLookupNames[n].Trim() == cellsSummary[summaryRow, 1].Text.Trim())
                            {
                                // Stored as summaryRow + 1, the 1-based row number shown in the
                                // sheet. Readers subtract 1 to index the cells.
                                istdRows[n] = summaryRow + 1;
                            }

                            if (!string.IsNullOrEmpty(calibrationTargetNames[n]))
                            {
                                if (calibrationTargetNames[n].Trim() == cellsSummary[summaryRow, 0].Text.Trim() || calibrationTargetNames[n].Trim() == cellsSummary[summaryRow, 1].Text.Trim())
                                {
                                    // Also 1-based. Calibration_Click reads it back from column 8
                                    // and subtracts 1.
                                    calibrationTargetRows[n] = summaryRow + 1;
                                }
                            }
                        }
                    }
                    summaryRow++;
                }


                // Headers for the metadata columns are written now; the sample headers from column
                // 12 were written earlier.
                cellsSummary[0, 0].Value = "Compound name";
                cellsSummary[0, 1].Value = "comment";
                cellsSummary[0, 2].Value = "ISTD name";
                cellsSummary[0, 3].Value = "ISTD row";
                cellsSummary[0, 4].Value = "RT";
                cellsSummary[0, 5].Value = "MRM(quan)";
                cellsSummary[0, 6].Value = "MRM(qual)";
                cellsSummary[0, 7].Value = "Calibration target name";
                cellsSummary[0, 8].Value = "Calib row";
                // The ISTD block for sample j goes to column 10 + m + j, while its raw value is at
                // 10 + j. With three samples (m = 5), raw columns 12 to 14 map to ISTD columns 17
                // to 19.
                int istdColumnOffset = 10;



                // The ISTD-normalised block starts m columns to the right of the raw block. Each
                // of its headers is the sample name plus "_ISTD". m was reused as a counter above.
                m = sampleColumnEnd;
                // Starting at 1 reaches column 11, which has no header and is skipped by the test.
                // TryBuildPcaInput relies on the empty columns between the blocks to stop its
                // header scan at the raw block.
                for (int i = 1; i < m; i++)
                {
                    if (cellsSummary[0, sampleColumnOffset + i].Text != "")
                    {
                        // For example, the header "S1" gets "S1_ISTD" in the ISTD block.
                        cellsSummary[0, sampleColumnOffset + m + i].Value = cellsSummary[0, sampleColumnOffset + i].Value?.ToString() + "_ISTD";
                    }
                }

                // Second pass over the rows, writing the calibration row, the ISTD row and the
                // normalised values.
                k = 1;
                //行
                while (cellsSummary[k, 0].Text != "")
                {
                    // A row with a calibration target gets the target's 1-based row in column 8. A
                    // target that matched no row leaves 0.
                    if ((calibrationTargetNames[k] != null) && (calibrationTargetNames[k] != ""))
                    {
                        cellsSummary[k, 8].Value = calibrationTargetRows[k];
                    }

                    // For each row k this looks at every row i; the _self_ copy below repeats on
                    // each pass with the same result.
                    for (int i = 1; i < summaryRow; i++)
                    {
                        //もし、ISTD名だったら
                        //ISTD原の値を最初の段に記述
                        for (int j = 1; j < m; j++)//列
                        {
                            // Rows whose ISTD text contains "_self_" first get their raw text
                            // copied into the ISTD block. A ratio formula written later for the
                            // same cell replaces it.
                            if (cellsSummary[k, 2].Text.Contains("_self_"))
                            {
                                cellsSummary[k, istdColumnOffset + m + j].Value = cellsSummary[k, sampleColumnOffset + j].Text;
                            }
                        }

                        //ISTDの行を格納
                        if (cellsSummary[k, 0].Text.Trim() == compoundNames[i])
                        {
                            if (istdNames[i] != "")
                            {
                                // Column 3 shows the ISTD's 1-based row, or 0 when the reference
                                // matched nothing.
                                cellsSummary[k, 3].Value = istdRows[i];
                                for (int j2 = 1; j2 < m; j2++)
                                {
                                    // Cells are skipped when the raw value is empty or no ISTD row
                                    // was found, so those ISTD cells stay blank or keep the _self_
                                    // copy.
                                    if (cellsSummary[k, sampleColumnOffset + j2].Value != null && istdRows[i] != 0)
                                    {

                                        double rawValue;
                                        double istdValue;
                                        // The ratio is written as a live formula: raw divided by
                                        // the ISTD-row value times the "##" factor (1 if missing
                                        // or unreadable). It is written only when both numbers
                                        // parse and are non-zero. istdRows is 1-based, so the ISTD row
                                        // is istdRows[i] - 1.
                                        if (double.TryParse(cellsSummary[k, sampleColumnOffset + j2].Text, out rawValue) && double.TryParse(cellsSummary[istdRows[i] - 1, sampleColumnOffset + j2].Text, out istdValue) && (istdValue != 0) && (rawValue != 0))
                                        {
                                            // The formula is written only when both raw and ISTD
                                            // values parse and are non-zero; ND text fails the
                                            // parse.
                                            double ratioMultiplier = 1.0;
                                            if (istdNames[i].Contains("##"))
                                            {
                                                string[] ratioSeparator = { "##" };
                                                string[] ratioSplit = istdNames[i].Split(ratioSeparator, StringSplitOptions.None);
                                                try
                                                {
                                                    ratioMultiplier = Convert.ToDouble(ratioSplit[1]);
                                                }
                                                catch
                                                {
                                                    ratioMultiplier = 1.0;
                                                }
                                            }

                                            if (ratioMultiplier > 0)
                                            {
                                                rawValue = rawValue * ratioMultiplier;
                                            }
                                            // The result is a live formula, so later edits to
                                            // Summary values update it. For example, raw 2000,
                                            // ISTD 4000 and "##0.5" give 2000 / 4000 × 0.5 = 0.25.
                                            cellsSummary[k, istdColumnOffset + m + j2].Value = "=" + cellsSummary[k, sampleColumnOffset + j2].Address + "/" + cellsSummary[istdRows[i] - 1, sampleColumnOffset + j2].Address + "*" + ratioMultiplier.ToString(CultureInfo.InvariantCulture);
                                        }
                                        // A numeric raw value with a non-numeric ISTD gives "ISTD
                                        // er". A non-numeric raw value such as "ND" with a numeric
                                        // ISTD gives "ND". When neither parses, the cell is left
                                        // as it was.
                                        if ((double.TryParse(cellsSummary[k, sampleColumnOffset + j2].Text, out rawValue) && double.TryParse(cellsSummary[istdRows[i] - 1, sampleColumnOffset + j2].Text, out istdValue) == false))
                                        {
                                            cellsSummary[k, istdColumnOffset + m + j2].Value = "ISTD er";
                                        }
                                        else if ((double.TryParse(cellsSummary[k, sampleColumnOffset + j2].Text, out rawValue) == false) && double.TryParse(cellsSummary[istdRows[i] - 1, sampleColumnOffset + j2].Text, out istdValue))
                                        {
                                            cellsSummary[k, istdColumnOffset + m + j2].Value = "ND";
                                        }
                                    }
                                }
                            }
                        }
                    }
                    k++;
                }

                // Column widths are fitted to the header row and the first compound row.
                cellsSummary["A2:ZZ2"].Columns.AutoFit();
                // Recorded only when the whole build has succeeded; an exception skips these
                // lines, so PCA will not trust a partial Summary.
                lastReportSummaryQuantIndex = this.listbox_quan.SelectedIndex;
                lastReportSummaryDetectionLimitText = detectionLimitText;
            }
            finally
            {
                this.workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Checks the configuration switch, rebuilds Summary if the quant mode or limit changed
        /// since the last build, reads Summary under the lock and opens the scatter window. PCA
        /// itself runs later, when the window calls RunSelectedPcaAnalysis for a compound
        /// selection.
        /// </summary>
        private void Button_PCA_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.Load();
            this.Button_PCA.IsEnabled = AppConfig.GetPcaEnabled();
            if (!AppConfig.GetPcaEnabled())
            {
                this.TextBox_update.Text = "Statistics disabled in Config " + DateTime.Now.ToString();
                return;
            }

            // Summary is rebuilt when either setting differs from the last successful build, or
            // when there has been no build yet.
            if (this.lastReportSummaryQuantIndex != this.listbox_quan.SelectedIndex ||
                this.lastReportSummaryDetectionLimitText != this.TextBox_DetectionLimit.Text)
            {
                Button_Lipid_Index_Click(sender, e);
                // Report Summary updates the cache only on success, so a mismatch after the call
                // means it returned early, for example on an unreadable detection limit.
                if (this.lastReportSummaryQuantIndex != this.listbox_quan.SelectedIndex ||
                    this.lastReportSummaryDetectionLimitText != this.TextBox_DetectionLimit.Text)
                {
                    this.TextBox_update.Text = "Stats: Report Summary failed " + DateTime.Now.ToString();
                    return;
                }
            }

            PcaInput input = null;
            try
            {
                // The inner try releases the lock before the window is shown, because the window's
                // callbacks take the lock again.
                bool lockTaken = false;
                try
                {
#pragma warning disable CS0618
                    this.workbookView.GetLock();
#pragma warning restore CS0618
                    lockTaken = true;
                    IWorkbook workbook = this.workbookView.ActiveWorkbook;
                    IWorksheet summaryWorksheet = workbook.Worksheets["Summary"];
                    string inputError;
                    if (!TryBuildPcaInput(summaryWorksheet, out input, out inputError))
                    {
                        this.TextBox_update.Text = "Stats: " + inputError + " " + DateTime.Now.ToString();
                        return;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
#pragma warning disable CS0618
                        this.workbookView.ReleaseLock();
#pragma warning restore CS0618
                    }
                }

                // With a null result the window starts with no score points; it receives the raw
                // matrix and the callbacks that run PCA on a selection.
                ShowPcaScatter(input, null);
                this.TextBox_update.Text = "Statistics precheck shown: " + input.RawSampleNames.Count.ToString(CultureInfo.InvariantCulture) + " samples, " + input.RawCompoundNames.Count.ToString(CultureInfo.InvariantCulture) + " compounds " + DateTime.Now.ToString();
            }
            catch (Exception exception)
            {
                this.TextBox_update.Text = "Stats error: " + exception.Message + " " + DateTime.Now.ToString();
            }
        }

        /// <summary>
        /// Reads Summary into raw compound-by-sample values and sets up the orientation, labels and
        /// preprocessing settings. Values stays null; at least two samples and two compounds are
        /// required.
        /// </summary>
        private bool TryBuildPcaInput(IWorksheet summaryWorksheet, out PcaInput input, out string errorMessage)
        {
            input = new PcaInput();
            errorMessage = "";

            IRange cellsSummary = summaryWorksheet.Cells;
            var sampleNames = new List<string>();
            int sampleCol = SummaryFirstSampleColumn;
            // Scans headers from column 12 until the first empty one. The empty columns after the
            // raw block stop the scan before the "_ISTD" headers.
            while (cellsSummary[0, sampleCol].Text != "")
            {
                sampleNames.Add(cellsSummary[0, sampleCol].Text.Trim());
                sampleCol++;
            }

            // Fewer than two sample headers usually means Summary has not been built.
            if (sampleNames.Count < 2)
            {
                errorMessage = "run Report Summary first, and use at least two samples";
                return false;
            }

            var compoundNames = new List<string>();
            var rawCompoundRows = new System.Collections.Generic.List<double[]>();
            int missingValueCount = 0;

            int compoundRow = 1;
            // Reads compound rows until column 0 is empty, one value per sample header.
            while (cellsSummary[compoundRow, 0].Text != "")
            {
                var rowValues = new double[sampleNames.Count];
                for (int sampleOffset = 0; sampleOffset < sampleNames.Count; sampleOffset++)
                {
                    double parsedValue;
                    // ND, blank and error cells become NaN and are counted, so the report can show
                    // how many values were missing.
                    if (TryReadPcaCellValue(cellsSummary[compoundRow, SummaryFirstSampleColumn + sampleOffset], out parsedValue))
                    {
                        rowValues[sampleOffset] = parsedValue;
                    }
                    else
                    {
                        // ND/blank/non-numeric cells are marked as missing values.
                        rowValues[sampleOffset] = double.NaN;
                        missingValueCount++;
                    }
                }

                compoundNames.Add(BuildPcaFeatureName(cellsSummary, compoundRow));
                rawCompoundRows.Add(rowValues);
                compoundRow++;
            }

            // PCA needs at least two compounds even when samples are the observations.
            if (compoundNames.Count < 2)
            {
                errorMessage = "run Report Summary first, and use at least two compounds";
                return false;
            }

            // Score mode 1 makes compounds the observations and samples the variables; any other
            // mode scores samples.
            bool scoreByCompound = AppConfig.GetPcaScoreMode() == 1;
            var sampleRows = scoreByCompound ? compoundNames : sampleNames;
            var featureColumns = scoreByCompound ? sampleNames : compoundNames;
            string scoreLabel = scoreByCompound ? "Compound" : "Sample";
            string featureLabel = scoreByCompound ? "Sample" : "Compound";

            // Rechecks the count for the chosen orientation; both counts have already been checked
            // above.
            if (sampleRows.Count < 2)
            {
                errorMessage = "use at least two " + scoreLabel.ToLowerInvariant() + "s for PCA";
                return false;
            }

            int preprocessMode = AppConfig.GetPcaPreprocessMode();
            int missingValueMode = AppConfig.GetPcaMissingValueMode();

            input.SampleNames = sampleRows;
            input.FeatureNames = featureColumns;
            // Left null because the matrix is built per selection in TryBuildSelectedPcaInput.
            input.Values = null;
            input.QuantMode = GetSelectedQuantMode();
            input.ScoreByCompound = scoreByCompound;
            // Group names for whichever items are the observations; compounds skip the sample
            // metadata lookup.
            input.ScoreGroupNames = BuildPcaScoreGroupNames(sampleRows, scoreByCompound);
            input.RawSampleNames = sampleNames;
            input.RawCompoundNames = compoundNames;
            // Copies the jagged row list into a rectangular [compound, sample] array, padding
            // short rows with NaN.
            input.RawValuesByCompoundSample = BuildRawSummaryMatrix(rawCompoundRows, compoundNames.Count, sampleNames.Count);
            // Raw sample groups are always built in sample orientation, for the window's
            // per-sample views.
            input.RawSampleGroupNames = BuildPcaScoreGroupNames(sampleNames, false);
            input.ScoreLabel = scoreLabel;
            input.FeatureLabel = featureLabel;
            input.ScoreTargetDescription = scoreByCompound ? "Compounds" : "Samples";
            input.PreprocessMode = preprocessMode;
            input.MissingValueMode = missingValueMode;
            input.PreprocessDescription = GetPcaPreprocessDescription(preprocessMode, featureLabel.ToLowerInvariant());
            input.MissingValueDescription = GetPcaMissingValueDescription(missingValueMode, featureLabel.ToLowerInvariant());
            input.MissingValueCount = missingValueCount;
            input.ExcludedZeroVarianceFeatures = 0;

            return true;
        }

        /// <summary>
        /// Callback from the scatter window with the chosen compound indexes. It builds the
        /// preprocessed subset, runs PCA, turns the first two components into coloured score points
        /// and writes the PCA sheet. Exceptions are turned into ErrorMessage instead of reaching
        /// the window.
        /// </summary>
        private PcaExecutionResult RunSelectedPcaAnalysis(PcaInput source, IList<int> selectedCompoundIndices)
        {
            var result = new PcaExecutionResult();
            try
            {
                PcaInput subsetInput;
                string subsetError;
                if (!TryBuildSelectedPcaInput(source, selectedCompoundIndices, out subsetInput, out subsetError))
                {
                    result.ErrorMessage = subsetError;
                    return result;
                }

                // Up to ten components are kept, although the plot uses only the first two.
                PcaResult pcaResult = CalculatePca(subsetInput.Values, PcaMaxComponents);
                // The scatter needs PC1 and PC2, so fewer than two components above the tolerance
                // counts as a failure.
                if (pcaResult == null || pcaResult.ComponentCount < 2)
                {
                    result.ErrorMessage = "PCA requires at least two valid components.";
                    return result;
                }

                // The group mode is read once for all points; each group name then picks its
                // colour from the configuration.
                int groupMode = AppConfig.GetPcaGroupMode();
                for (int i = 0; i < subsetInput.SampleNames.Count; i++)
                {
                    string sampleName = subsetInput.SampleNames[i];
                    string groupName = GetPcaScoreGroupName(subsetInput, i, groupMode);
                    result.Scores.Add(new PcaScorePoint
                    {
                        SampleName = sampleName,
                        GroupName = groupName,
                        ColorHex = AppConfig.GetSampleGroupColorHex(groupName),
                        PC1 = pcaResult.Scores[i, 0],
                        PC2 = pcaResult.Scores[i, 1]
                    });
                }

                result.Pc1Variance = pcaResult.ExplainedVariance[0];
                result.Pc2Variance = pcaResult.ExplainedVariance[1];
                result.ScoreLabel = subsetInput.ScoreLabel;
                result.PreprocessDescription = subsetInput.PreprocessDescription;
                // When compounds are scored, the number of samples used comes from the raw sample
                // names, not from the observations.
                result.UsedSampleCount = subsetInput.ScoreByCompound
                    ? subsetInput.RawSampleNames.Count
                    : subsetInput.SampleNames.Count;
                result.UsedCompoundCount = subsetInput.RawCompoundNames.Count;
                result.Success = true;
                // Success is set before the sheet is written. A failure there comes back as a
                // warning while the plot still shows.
                result.ReportWarning = WriteSelectedPcaReport(subsetInput, pcaResult);
                return result;
            }
            catch (Exception exception)
            {
                result.ErrorMessage = exception.Message;
                return result;
            }
        }

        /// <summary>
        /// Writes the PCA sheet under the lock and returns "" on success or a warning text. It
        /// never throws, so a sheet problem cannot hide a finished plot.
        /// </summary>
        private string WriteSelectedPcaReport(PcaInput input, PcaResult result)
        {
            bool lockTaken = false;
            string reportWarning = "";
            try
            {
#pragma warning disable CS0618
                this.workbookView.GetLock();
#pragma warning restore CS0618
                lockTaken = true;
                IWorkbook workbook = this.workbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    reportWarning = "The PCA worksheet was not updated because the report workbook is not available.";
                }
                else
                {
                    IWorksheet worksheet = GetOrCreateWorksheet(workbook, "PCA");
                    WritePcaResult(worksheet, input, result);
                    try
                    {
                        // Switching the visible sheet is optional; a failure here does not change
                        // the warning.
                        this.workbookView.ActiveWorksheet = worksheet;
                    }
                    catch
                    {
                        // The PCA data is still available even if the embedded
                        // viewer cannot switch its visible sheet.
                    }
                }
            }
            catch (Exception exception)
            {
                reportWarning = "The PCA plot is available, but the PCA worksheet could not be updated: " + exception.Message;
            }
            finally
            {
                if (lockTaken)
                {
                    // A failure to release the lock is reported only if no earlier warning was
                    // set, so the first problem is the one shown.
                    try
                    {
#pragma warning disable CS0618
                        this.workbookView.ReleaseLock();
#pragma warning restore CS0618
                    }
                    catch (Exception exception)
                    {
                        if (string.IsNullOrWhiteSpace(reportWarning))
                        {
                            reportWarning = "The PCA plot is available, but the report workbook lock could not be released: " + exception.Message;
                        }
                    }
                }
            }

            return reportWarning;
        }

        /// <summary>
        /// Builds the matrix PCA runs on for a compound selection. It maps each cell to raw Summary
        /// data by orientation, handles missing values, applies log and scaling per variable and
        /// drops constant variables. It also cuts the raw arrays down to the selection, so the
        /// report and later subsets see only these compounds.
        /// </summary>
        private bool TryBuildSelectedPcaInput(PcaInput source, IList<int> selectedCompoundIndices, out PcaInput input, out string errorMessage)
        {
            input = new PcaInput();
            errorMessage = "";

            if (source == null || source.RawValuesByCompoundSample == null)
            {
                errorMessage = "Summary data is not available.";
                return false;
            }

            // Counts are clamped to both the name lists and the matrix dimensions, so a mismatch
            // cannot index past either.
            int compoundCount = Math.Min(source.RawCompoundNames.Count, source.RawValuesByCompoundSample.GetLength(0));
            int sampleCount = Math.Min(source.RawSampleNames.Count, source.RawValuesByCompoundSample.GetLength(1));
            // Out-of-range indexes are dropped, duplicates removed and the rest sorted. With ten
            // compounds, {5, 2, 2, 99} becomes {2, 5}.
            var selectedIndexes = (selectedCompoundIndices ?? new List<int>())
                .Where(index => index >= 0 && index < compoundCount)
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            if (selectedIndexes.Count == 0)
            {
                errorMessage = "Select at least one compound.";
                return false;
            }

            // The orientation comes from the source input, so a window opened in one mode keeps
            // that mode for every selection.
            bool scoreByCompound = source.ScoreByCompound;
            var selectedCompoundNames = selectedIndexes.Select(index => source.RawCompoundNames[index]).ToList();
            var sampleNames = scoreByCompound
                ? selectedCompoundNames
                : source.RawSampleNames.Take(sampleCount).ToList();
            var featureNames = scoreByCompound
                ? source.RawSampleNames.Take(sampleCount).ToList()
                : selectedCompoundNames;

            // With compounds as observations, selecting one compound leaves a single observation,
            // which is rejected here.
            if (sampleNames.Count < 2)
            {
                errorMessage = "Use at least two " + (scoreByCompound ? "compounds" : "samples") + " for PCA.";
                return false;
            }

            // Both flags derive from the same mode code: 1 autoscales, 2 logs, 3 does both, and 0
            // only centres.
            bool useLogTransform = IsPcaLogTransformEnabled(source.PreprocessMode);
            bool useAutoscale = IsPcaAutoscaleEnabled(source.PreprocessMode);
            var scaledFeatureNames = new List<string>();
            var scaledFeatureRows = new List<double[]>();
            int selectedMissingValueCount = 0;
            int zeroVarianceFeatureCount = 0;

            // Each variable, one column of the final matrix, is preprocessed across all
            // observations on its own.
            for (int featureIndex = 0; featureIndex < featureNames.Count; featureIndex++)
            {
                var rawValues = new double[sampleNames.Count];
                var missingFlags = new bool[sampleNames.Count];
                for (int sampleIndex = 0; sampleIndex < sampleNames.Count; sampleIndex++)
                {
                    // Maps (observation, variable) back to raw (compound, sample). Scoring by
                    // compound, the observation is a selected compound and the variable is a
                    // sample; otherwise the reverse.
                    int compoundIndex = scoreByCompound ? selectedIndexes[sampleIndex] : selectedIndexes[featureIndex];
                    int sampleSourceIndex = scoreByCompound ? featureIndex : sampleIndex;
                    double rawValue = source.RawValuesByCompoundSample[compoundIndex, sampleSourceIndex];
                    // Infinity is flagged together with NaN, so both are replaced in
                    // TryScalePcaVariable.
                    if (double.IsNaN(rawValue) || double.IsInfinity(rawValue))
                    {
                        missingFlags[sampleIndex] = true;
                        selectedMissingValueCount++;
                    }

                    rawValues[sampleIndex] = rawValue;
                }

                double[] scaledValues;
                // A variable whose spread after preprocessing is at or below the tolerance is
                // skipped and counted, for example a compound that is ND in every sample when
                // missing values become 0.
                if (!TryScalePcaVariable(rawValues, missingFlags, source.MissingValueMode, useLogTransform, useAutoscale, out scaledValues))
                {
                    zeroVarianceFeatureCount++;
                    continue;
                }

                scaledFeatureNames.Add(featureNames[featureIndex]);
                scaledFeatureRows.Add(scaledValues);
            }

            if (scaledFeatureRows.Count == 0)
            {
                errorMessage = "No valid variable remains after preprocessing.";
                return false;
            }

            // The variable rows are transposed into [observation, variable]. Dropped variables
            // leave no gap, because columns follow scaledFeatureNames.
            var values = new double[sampleNames.Count, scaledFeatureRows.Count];
            for (int featureIndex = 0; featureIndex < scaledFeatureRows.Count; featureIndex++)
            {
                for (int sampleIndex = 0; sampleIndex < sampleNames.Count; sampleIndex++)
                {
                    values[sampleIndex, featureIndex] = scaledFeatureRows[featureIndex][sampleIndex];
                }
            }

            var rawCompoundNames = selectedCompoundNames;
            // The raw subset keeps the selected compounds in sorted index order and every sample,
            // so compound position c here is selectedIndexes[c] in the source.
            var rawValuesByCompoundSample = new double[selectedIndexes.Count, sampleCount];
            for (int compoundPosition = 0; compoundPosition < selectedIndexes.Count; compoundPosition++)
            {
                for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    rawValuesByCompoundSample[compoundPosition, sampleIndex] = source.RawValuesByCompoundSample[selectedIndexes[compoundPosition], sampleIndex];
                }
            }

            var rawSampleNames = source.RawSampleNames.Take(sampleCount).ToList();
            var rawSampleGroupNames = BuildPcaScoreGroupNames(rawSampleNames, false);

            input.SampleNames = sampleNames;
            input.FeatureNames = scaledFeatureNames;
            input.Values = values;
            input.QuantMode = source.QuantMode;
            input.ScoreByCompound = scoreByCompound;
            // Compound observations get name-based groups; sample observations reuse the sample
            // groups computed just above.
            input.ScoreGroupNames = scoreByCompound
                ? BuildPcaScoreGroupNames(sampleNames, true)
                : rawSampleGroupNames.ToList();
            input.RawSampleNames = rawSampleNames;
            input.RawCompoundNames = rawCompoundNames;
            input.RawValuesByCompoundSample = rawValuesByCompoundSample;
            input.RawSampleGroupNames = rawSampleGroupNames;
            input.ScoreLabel = scoreByCompound ? "Compound" : "Sample";
            input.FeatureLabel = scoreByCompound ? "Sample" : "Compound";
            input.ScoreTargetDescription = scoreByCompound ? "Compounds" : "Samples";
            input.PreprocessMode = source.PreprocessMode;
            input.MissingValueMode = source.MissingValueMode;
            input.PreprocessDescription = GetPcaPreprocessDescription(source.PreprocessMode, input.FeatureLabel.ToLowerInvariant());
            input.MissingValueDescription = GetPcaMissingValueDescription(source.MissingValueMode, input.FeatureLabel.ToLowerInvariant());
            input.MissingValueCount = selectedMissingValueCount;
            input.ExcludedZeroVarianceFeatures = zeroVarianceFeatureCount;

            return true;
        }

        /// <summary>
        /// Fills missing values, optionally applies log10(x + 1), centres on the mean and
        /// optionally divides by the sample standard deviation. It returns false for an empty array
        /// or a variable without spread; the caller then drops that variable.
        /// </summary>
        internal static bool TryScalePcaVariable(double[] values, bool[] missingValues, int missingValueMode, bool useLogTransform, bool useAutoscale, out double[] scaledValues)
        {
            scaledValues = null;
            if (values == null || values.Length == 0)
            {
                return false;
            }

            double observedMean = 0.0;
            // Mode 1 uses the mean of the non-NaN values; otherwise observedMean stays 0, so
            // missing entries become 0. For example, [2, NaN, 4] becomes [2, 3, 4] in mode 1 and
            // [2, 0, 4] otherwise.
            if (missingValueMode == 1)
            {
                double sum = 0.0;
                int observedCount = 0;
                for (int i = 0; i < values.Length; i++)
                {
                    if (!double.IsNaN(values[i]))
                    {
                        sum += values[i];
                        observedCount++;
                    }
                }

                // If every value is missing, the mean falls back to 0, and the variable then has
                // no spread and is rejected.
                observedMean = observedCount > 0 ? sum / observedCount : 0.0;
            }

            var raw = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                double value = values[i];
                // Flagged entries are replaced even when their value is not NaN, which covers the
                // infinities flagged by the caller.
                if ((missingValues != null && missingValues[i]) || double.IsNaN(value))
                {
                    value = observedMean;
                }

                if (useLogTransform)
                {
                    // Negative values are clamped to 0 before the log, so the result is never
                    // negative. For example, 99 becomes 2 and 0 becomes 0.
                    value = Math.Log10(Math.Max(0.0, value) + 1.0);
                }

                raw[i] = value;
            }

            // The mean is taken after replacement and log, so centring matches the values that are
            // scaled.
            double mean = raw.Average();
            double variance = 0.0;
            for (int i = 0; i < raw.Length; i++)
            {
                double diff = raw[i] - mean;
                variance += diff * diff;
            }

            // Uses n − 1 with a minimum of 1. For [2, 3, 4] the squared deviations sum to 2,
            // giving an SD of 1 and scaled values [−1, 0, 1].
            double standardDeviation = Math.Sqrt(variance / Math.Max(1, raw.Length - 1));
            // A constant variable has an SD of 0, and a single observation also gives 0, so both
            // are rejected.
            if (standardDeviation <= PcaVarianceTolerance)
            {
                return false;
            }

            scaledValues = new double[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                double centered = raw[i] - mean;
                // Without autoscaling, the centred values keep their units, and large variables
                // carry more weight in the PCA.
                scaledValues[i] = useAutoscale ? centered / standardDeviation : centered;
            }

            return true;
        }

        /// <summary>
        /// Copies compound rows into a rectangular array. Missing rows and short rows are filled
        /// with NaN, which later counts as a missing value.
        /// </summary>
        private static double[,] BuildRawSummaryMatrix(List<double[]> compoundRows, int compoundCount, int sampleCount)
        {
            var values = new double[Math.Max(0, compoundCount), Math.Max(0, sampleCount)];
            for (int compoundIndex = 0; compoundIndex < compoundCount; compoundIndex++)
            {
                double[] row = compoundRows != null && compoundIndex < compoundRows.Count
                    ? compoundRows[compoundIndex]
                    : null;
                for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    // A value beyond the end of a row becomes NaN, not 0, so it is handled by the
                    // missing-value setting.
                    values[compoundIndex, sampleIndex] = row != null && sampleIndex < row.Length
                        ? row[sampleIndex]
                        : double.NaN;
                }
            }

            return values;
        }

        /// <summary>
        /// Modes 2 and 3 apply log10(x + 1) before centring.
        /// </summary>
        internal static bool IsPcaLogTransformEnabled(int preprocessMode)
        {
            return preprocessMode == 2 || preprocessMode == 3;
        }

        /// <summary>
        /// Modes 1 and 3 divide by the standard deviation after centring.
        /// </summary>
        internal static bool IsPcaAutoscaleEnabled(int preprocessMode)
        {
            return preprocessMode == 1 || preprocessMode == 3;
        }

        /// <summary>
        /// Text shown in reports and in the window for the preprocessing mode, naming the variable
        /// type, such as "compound" or "sample".
        /// </summary>
        internal static string GetPcaPreprocessDescription(int preprocessMode, string variableLabel)
        {
            if (string.IsNullOrWhiteSpace(variableLabel))
            {
                variableLabel = "compound";
            }

            switch (preprocessMode)
            {
                case 0:
                    return "Mean centered by " + variableLabel;
                case 1:
                    return "Mean centered and autoscaled (z-score) by " + variableLabel;
                case 2:
                    return "Log10(x + 1), then mean centered by " + variableLabel;
                case 3:
                    return "Log10(x + 1), then mean centered and autoscaled (z-score) by " + variableLabel;
                default:
                    return "Mean centered and autoscaled (z-score) by " + variableLabel;
            }
        }

        /// <summary>
        /// Mode 1 reports mean replacement; every other mode reports treatment as 0, matching
        /// TryScalePcaVariable.
        /// </summary>
        internal static string GetPcaMissingValueDescription(int missingValueMode, string variableLabel)
        {
            if (string.IsNullOrWhiteSpace(variableLabel))
            {
                variableLabel = "compound";
            }

            if (missingValueMode == 1)
            {
                return "Replaced by " + variableLabel + " mean";
            }

            return "Treated as 0";
        }

        /// <summary>
        /// Variable name shown in PCA output: the compound name plus its comment in brackets, such
        /// as "X [note]", so two rows that share a name but differ in comment stay apart.
        /// </summary>
        private static string BuildPcaFeatureName(IRange cells, int row)
        {
            string compoundName = cells[row, 0].Text == null ? "" : cells[row, 0].Text.Trim();
            string comment = cells[row, 1].Text == null ? "" : cells[row, 1].Text.Trim();

            if (compoundName == "")
            {
                // A blank name falls back to the 1-based sheet row; row index 4 gives "Row 5".
                compoundName = "Row " + (row + 1).ToString();
            }

            if (comment != "")
            {
                return compoundName + " [" + comment + "]";
            }

            return compoundName;
        }

        /// <summary>
        /// The quant mode label is the text of the selected list item, or "Area" when nothing is
        /// selected.
        /// </summary>
        private string GetSelectedQuantMode()
        {
            System.Windows.Controls.ListBoxItem selectedQuantItem = this.listbox_quan.SelectedItem as System.Windows.Controls.ListBoxItem;
            if (selectedQuantItem == null || selectedQuantItem.Content == null)
            {
                return "Area";
            }

            return selectedQuantItem.Content.ToString();
        }

        /// <summary>
        /// Prefers the cell's typed value. Numbers are converted, other values are parsed as text,
        /// and the displayed text is the last resort. Blank, ND and any text containing '#', such
        /// as spreadsheet error codes, count as missing.
        /// </summary>
        private static bool TryReadPcaCellValue(IRange cell, out double value)
        {
            value = 0.0;

            object rawValue = cell.Value;
            // A stored double is used directly unless it is NaN or infinite, in which case the
            // text checks below run.
            if (rawValue is double)
            {
                double parsed = (double)rawValue;
                if (!double.IsNaN(parsed) && !double.IsInfinity(parsed))
                {
                    value = parsed;
                    return true;
                }
            }
            else if (rawValue is int || rawValue is long || rawValue is float || rawValue is decimal)
            {
                value = Convert.ToDouble(rawValue, CultureInfo.InvariantCulture);
                if (!double.IsNaN(value) && !double.IsInfinity(value))
                {
                    return true;
                }
            }
            else if (rawValue != null && TryParsePcaDouble(rawValue.ToString(), out value))
            {
                return true;
            }

            // The displayed text can differ from the value, for example through number formatting,
            // so it is tried last.
            string text = cell.Text == null ? "" : cell.Text.Trim();
            if (text == "" || text.Equals("ND", StringComparison.OrdinalIgnoreCase) || text.Contains("#"))
            {
                return false;
            }

            return TryParsePcaDouble(text, out value);
        }

        /// <summary>
        /// Tries the current culture first and the invariant culture second. Thousands separators
        /// and exponents are allowed, so "1,234.5" in an English culture gives 1234.5 and "1.2E3"
        /// gives 1200. NaN and infinity are rejected.
        /// </summary>
        private static bool TryParsePcaDouble(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
            // Only a successful current-culture parse returns here; a failure falls through to the
            // invariant attempt.
            if (double.TryParse(text.Trim(), styles, CultureInfo.CurrentCulture, out value))
            {
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }

            // The invariant fallback accepts a dot decimal even when the current culture uses a
            // comma.
            return double.TryParse(text.Trim(), styles, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Runs PCA on a matrix whose columns are already centred by TryScalePcaVariable. The
        /// smaller of two symmetric matrices is decomposed: the variable covariance when there are
        /// more observations than variables, otherwise the observation Gram matrix XXᵀ / (n − 1).
        /// Both have the same non-zero eigenvalues, so the explained variance agrees.
        /// </summary>
        private static PcaResult CalculatePca(double[,] matrix, int maxComponents)
        {
            int sampleCount = matrix.GetLength(0);
            int featureCount = matrix.GetLength(1);
            // Divides by n − 1 to match the sample standard deviation used in scaling; the minimum
            // of 1 keeps a single row from dividing by zero.
            double denominator = Math.Max(1, sampleCount - 1);

            // For example, 20 observations and 5 variables decompose a 5×5 covariance. Six
            // observations and 40 variables stay on this path with a 6×6 matrix.
            if (sampleCount > featureCount)
            {
                return CalculatePcaFromVariableCovariance(matrix, maxComponents, sampleCount, featureCount, denominator);
            }

            // Entry (i, j) is the dot product of observations i and j over n − 1. Only j ≥ i is
            // computed and mirrored, because the matrix is symmetric.
            double[,] covariance = new double[sampleCount, sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                for (int j = i; j < sampleCount; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < featureCount; k++)
                    {
                        sum += matrix[i, k] * matrix[j, k];
                    }

                    double value = sum / denominator;
                    covariance[i, j] = value;
                    covariance[j, i] = value;
                }
            }

            double[] eigenValues;
            double[,] eigenVectors;
            // The Jacobi routine returns eigenvalues in no particular order, with eigenvectors as
            // columns.
            JacobiEigenDecomposition(covariance, out eigenValues, out eigenVectors);

            // Centring leaves at most n − 1 non-zero eigenvalues; values at or below the tolerance
            // are rounding noise and are dropped.
            var validIndexes = new List<int>();
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > PcaVarianceTolerance)
                {
                    validIndexes.Add(i);
                }
            }

            // Indexes are sorted by descending eigenvalue, so component 0 is PC1.
            validIndexes.Sort(delegate(int left, int right)
            {
                return eigenValues[right].CompareTo(eigenValues[left]);
            });

            // At most maxComponents are kept, and fewer when fewer eigenvalues are above the
            // tolerance.
            int componentCount = Math.Min(maxComponents, validIndexes.Count);
            var result = new PcaResult
            {
                EigenValues = new double[componentCount],
                ExplainedVariance = new double[componentCount],
                CumulativeVariance = new double[componentCount],
                Scores = new double[sampleCount, componentCount],
                Loadings = new double[featureCount, componentCount]
            };

            // The total includes positive eigenvalues beyond the cap. With eigenvalues 6, 3 and 1,
            // the explained fractions are 0.6, 0.3 and 0.1 and the cumulative ones 0.6, 0.9 and
            // 1.0; with a cap of two, the kept fractions sum to 0.9.
            double totalVariance = 0.0;
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > 0)
                {
                    totalVariance += eigenValues[i];
                }
            }

            double cumulative = 0.0;
            for (int component = 0; component < componentCount; component++)
            {
                int eigenIndex = validIndexes[component];
                double lambda = Math.Max(0.0, eigenValues[eigenIndex]);
                // λ(n − 1) is the squared singular value σ² of the matrix, so σ × u gives the same
                // scores as projecting onto the variable loadings.
                double singularLike = Math.Sqrt(lambda * denominator);

                result.EigenValues[component] = lambda;
                result.ExplainedVariance[component] = totalVariance > 0 ? lambda / totalVariance : 0.0;
                cumulative += result.ExplainedVariance[component];
                result.CumulativeVariance[component] = cumulative;

                for (int sample = 0; sample < sampleCount; sample++)
                {
                    // Score of observation s on this component: σ times the s-th entry of the unit
                    // eigenvector.
                    result.Scores[sample, component] = singularLike * eigenVectors[sample, eigenIndex];
                }

                // Guards the division below; a column whose σ is at or below the tolerance keeps
                // zero loadings.
                if (singularLike > PcaVarianceTolerance)
                {
                    for (int feature = 0; feature < featureCount; feature++)
                    {
                        double sum = 0.0;
                        for (int sample = 0; sample < sampleCount; sample++)
                        {
                            sum += matrix[sample, feature] * eigenVectors[sample, eigenIndex];
                        }

                        // The loading vector is Xᵀu / σ, which gives unit-length loadings as in
                        // the covariance path.
                        result.Loadings[feature, component] = sum / singularLike;
                    }
                }

                // Eigenvectors are fixed only up to sign, so both paths flip each component the
                // same way to give stable plots across runs.
                NormalizePcaComponentSign(result, component);
            }

            return result;
        }

        /// <summary>
        /// Decomposes the variable-by-variable covariance. Its eigenvectors are the loadings
        /// directly, and the scores are the projections of each observation onto them.
        /// </summary>
        private static PcaResult CalculatePcaFromVariableCovariance(double[,] matrix, int maxComponents, int sampleCount, int featureCount, double denominator)
        {
            // Entry (a, b) is the covariance of variables a and b over n − 1; only the upper
            // triangle is summed and then mirrored.
            var covariance = new double[featureCount, featureCount];
            for (int left = 0; left < featureCount; left++)
            {
                for (int right = left; right < featureCount; right++)
                {
                    double sum = 0.0;
                    for (int sample = 0; sample < sampleCount; sample++)
                    {
                        sum += matrix[sample, left] * matrix[sample, right];
                    }

                    double value = sum / denominator;
                    covariance[left, right] = value;
                    covariance[right, left] = value;
                }
            }

            double[] eigenValues;
            double[,] eigenVectors;
            JacobiEigenDecomposition(covariance, out eigenValues, out eigenVectors);

            var validIndexes = new List<int>();
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > PcaVarianceTolerance)
                {
                    validIndexes.Add(i);
                }
            }

            validIndexes.Sort(delegate(int left, int right)
            {
                return eigenValues[right].CompareTo(eigenValues[left]);
            });

            int componentCount = Math.Min(maxComponents, validIndexes.Count);
            var result = new PcaResult
            {
                EigenValues = new double[componentCount],
                ExplainedVariance = new double[componentCount],
                CumulativeVariance = new double[componentCount],
                Scores = new double[sampleCount, componentCount],
                Loadings = new double[featureCount, componentCount]
            };

            double totalVariance = 0.0;
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > 0)
                {
                    totalVariance += eigenValues[i];
                }
            }

            double cumulative = 0.0;
            for (int component = 0; component < componentCount; component++)
            {
                int eigenIndex = validIndexes[component];
                double lambda = Math.Max(0.0, eigenValues[eigenIndex]);
                result.EigenValues[component] = lambda;
                result.ExplainedVariance[component] = totalVariance > 0 ? lambda / totalVariance : 0.0;
                cumulative += result.ExplainedVariance[component];
                result.CumulativeVariance[component] = cumulative;

                for (int feature = 0; feature < featureCount; feature++)
                {
                    // Loadings are the unit eigenvector columns from the Jacobi routine.
                    result.Loadings[feature, component] = eigenVectors[feature, eigenIndex];
                }

                // Each score is the dot product of the observation row with the loading column.
                for (int sample = 0; sample < sampleCount; sample++)
                {
                    double sum = 0.0;
                    for (int feature = 0; feature < featureCount; feature++)
                    {
                        sum += matrix[sample, feature] * result.Loadings[feature, component];
                    }

                    result.Scores[sample, component] = sum;
                }

                NormalizePcaComponentSign(result, component);
            }

            return result;
        }

        /// <summary>
        /// Flips a component so that its largest-magnitude loading is positive, changing scores and
        /// loadings together so their product is unchanged. With equal magnitudes, the first such
        /// variable decides.
        /// </summary>
        private static void NormalizePcaComponentSign(PcaResult result, int component)
        {
            int dominantFeature = -1;
            double dominantAbs = 0.0;
            int featureCount = result.Loadings.GetLength(0);
            for (int feature = 0; feature < featureCount; feature++)
            {
                double abs = Math.Abs(result.Loadings[feature, component]);
                if (abs > dominantAbs)
                {
                    dominantAbs = abs;
                    dominantFeature = feature;
                }
            }

            // An all-zero loading column leaves dominantFeature at −1 and nothing is flipped.
            if (dominantFeature < 0 || result.Loadings[dominantFeature, component] >= 0.0)
            {
                return;
            }

            int sampleCount = result.Scores.GetLength(0);
            for (int sample = 0; sample < sampleCount; sample++)
            {
                result.Scores[sample, component] *= -1.0;
            }

            for (int feature = 0; feature < featureCount; feature++)
            {
                result.Loadings[feature, component] *= -1.0;
            }
        }

        /// <summary>
        /// Jacobi eigen-decomposition of a symmetric matrix. Each step rotates away the largest
        /// off-diagonal entry until all are below 1e-10, or stops after 100n² rotations.
        /// Eigenvalues are left on the diagonal in no particular order, and the accumulated
        /// rotations form the eigenvector columns.
        /// </summary>
        private static void JacobiEigenDecomposition(double[,] source, out double[] eigenValues, out double[,] eigenVectors)
        {
            int n = source.GetLength(0);
            // Works on a copy so the caller's covariance is not changed; the eigenvectors start as
            // the identity.
            var matrix = new double[n, n];
            eigenVectors = new double[n, n];

            for (int i = 0; i < n; i++)
            {
                eigenVectors[i, i] = 1.0;
                for (int j = 0; j < n; j++)
                {
                    matrix[i, j] = source[i, j];
                }
            }

            // A 1×1 matrix is its own eigenvalue with eigenvector [1]; an empty matrix gives no
            // eigenvalues.
            if (n <= 1)
            {
                eigenValues = new double[n];
                if (n == 1)
                {
                    eigenValues[0] = matrix[0, 0];
                }

                return;
            }

            // The rotation limit grows with n²; for a 10×10 matrix it is 10000 rotations.
            int maxIterations = Math.Max(1, 100 * n * n);
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                // The search starts from entry (0, 1) and scans the rest of the upper triangle for
                // a larger magnitude.
                int p = 0;
                int q = 1;
                double maxOffDiagonal = Math.Abs(matrix[p, q]);
                for (int i = 0; i < n; i++)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        double abs = Math.Abs(matrix[i, j]);
                        if (abs > maxOffDiagonal)
                        {
                            maxOffDiagonal = abs;
                            p = i;
                            q = j;
                        }
                    }
                }

                // All off-diagonal entries are now near zero, so the diagonal holds the
                // eigenvalues.
                if (maxOffDiagonal < 1.0e-10)
                {
                    break;
                }

                double app = matrix[p, p];
                double aqq = matrix[q, q];
                double apq = matrix[p, q];
                // This angle makes the rotated (p, q) entry zero: it solves tan 2φ = 2apq / (aqq −
                // app). Atan2 also handles aqq = app, where φ becomes ±45°.
                double phi = 0.5 * Math.Atan2(2.0 * apq, aqq - app);
                double c = Math.Cos(phi);
                double s = Math.Sin(phi);

                // A rotation changes only rows and columns p and q. Each pair is updated and
                // mirrored to keep the matrix symmetric.
                for (int k = 0; k < n; k++)
                {
                    if (k != p && k != q)
                    {
                        double akp = matrix[k, p];
                        double akq = matrix[k, q];
                        matrix[k, p] = c * akp - s * akq;
                        matrix[p, k] = matrix[k, p];
                        matrix[k, q] = s * akp + c * akq;
                        matrix[q, k] = matrix[k, q];
                    }
                }

                // New diagonal entries for p and q from the 2×2 rotation of app, aqq and apq.
                matrix[p, p] = c * c * app - 2.0 * s * c * apq + s * s * aqq;
                matrix[q, q] = s * s * app + 2.0 * s * c * apq + c * c * aqq;
                // Set exactly to zero rather than to the rounded result, which the rotation made
                // zero in exact arithmetic.
                matrix[p, q] = 0.0;
                matrix[q, p] = 0.0;

                // Applying each rotation to V accumulates the product of rotations, whose columns
                // end up as the eigenvectors.
                for (int k = 0; k < n; k++)
                {
                    double vkp = eigenVectors[k, p];
                    double vkq = eigenVectors[k, q];
                    eigenVectors[k, p] = c * vkp - s * vkq;
                    eigenVectors[k, q] = s * vkp + c * vkq;
                }
            }

            // Eigenvalue i pairs with eigenvector column i; sorting is left to the caller.
            eigenValues = new double[n];
            for (int i = 0; i < n; i++)
            {
                eigenValues[i] = matrix[i, i];
            }
        }

        /// <summary>
        /// The name match is exact and case-sensitive, so "PCA" and "pca" would be separate sheets.
        /// The sheet is created only when no existing sheet matches.
        /// </summary>
        internal static IWorksheet GetOrCreateWorksheet(IWorkbook workbook, string sheetName)
        {
            for (int i = 0; i < workbook.Worksheets.Count; i++)
            {
                IWorksheet existing = workbook.Worksheets[i];
                if (existing.Name == sheetName)
                {
                    return existing;
                }
            }

            // The new sheet is renamed right away, so a later call finds it by name.
            IWorksheet created = workbook.Worksheets.Add();
            created.Name = sheetName;
            return created;
        }

        /// <summary>
        /// Opens the window without blocking, owned by this window, and reports whether a second
        /// component was available.
        /// </summary>
        private bool ShowPcaScatter(PcaInput input, PcaResult result)
        {
            if (input == null)
            {
                return false;
            }

            bool hasPc2;
            var scatterWindow = CreatePcaScatterWindow(input, result, out hasPc2);
            scatterWindow.Owner = this;
            scatterWindow.Show();
            return hasPc2;
        }

        /// <summary>
        /// Reloads the configuration, builds PC1/PC2 points when the result has at least two
        /// components, and passes the raw data plus three callbacks: one that rebuilds sample
        /// groups, one that runs PCA on a selection of this input, and one that writes statistics
        /// sheets.
        /// </summary>
        private PcaScatterWindow CreatePcaScatterWindow(PcaInput input, PcaResult result, out bool hasPc2)
        {
            AppConfig.Load();
            int groupMode = AppConfig.GetPcaGroupMode();
            var scoreRows = new List<PcaScorePoint>();
            // A null result, as in the precheck, gives an empty point list and zero variances.
            hasPc2 = result != null && result.ComponentCount >= 2;

            if (hasPc2)
            {
                for (int i = 0; i < input.SampleNames.Count; i++)
                {
                    string sampleName = input.SampleNames[i];
                    string groupName = GetPcaScoreGroupName(input, i, groupMode);
                    scoreRows.Add(new PcaScorePoint
                    {
                        SampleName = sampleName,
                        GroupName = groupName,
                        ColorHex = AppConfig.GetSampleGroupColorHex(groupName),
                        PC1 = result.Scores[i, 0],
                        PC2 = result.Scores[i, 1]
                    });
                }
            }

            // The PCA callback keeps a reference to this input, so every later selection is cut
            // from the same Summary data.
            return new PcaScatterWindow(
                scoreRows,
                hasPc2 ? result.ExplainedVariance[0] : 0.0,
                hasPc2 ? result.ExplainedVariance[1] : 0.0,
                input.ScoreLabel,
                input.QuantMode,
                input.PreprocessDescription,
                AppConfig.GetPcaShowLabels(),
                input.RawSampleNames,
                input.RawCompoundNames,
                input.RawValuesByCompoundSample,
                input.RawSampleGroupNames,
                input.PreprocessMode,
                input.MissingValueMode,
                () => BuildPcaScoreGroupNames(input.RawSampleNames, false),
                (indexes) => RunSelectedPcaAnalysis(input, indexes),
                WriteStatisticsReport);
        }

        /// <summary>
        /// Rebuilds Summary, reads it under the lock and opens a fresh scatter window that runs the
        /// trend analysis, then writes the result to the AutoPilot sheet. If Summary cannot be
        /// read, a failure report is written and returned without opening a window.
        /// </summary>
        public async Task<AutoPilotTrendReport> ShowAutoPilotTrendAnalysisAsync(
            AutoPilotTrendOptions options,
            CancellationToken cancellationToken)
        {
            options = options ?? new AutoPilotTrendOptions();
            cancellationToken.ThrowIfCancellationRequested();
            // Summary is rebuilt without checking the cache; if it fails, TryBuildPcaInput below
            // finds too few samples or compounds.
            Button_Lipid_Index_Click(this, new RoutedEventArgs());

            bool lockTaken = false;
            PcaInput input = null;
            string error = "";
            try
            {
#pragma warning disable CS0618
                workbookView.GetLock();
#pragma warning restore CS0618
                lockTaken = true;
                IWorkbook workbook = workbookView.ActiveWorkbook;
                IWorksheet summaryWorksheet = workbook == null ? null : workbook.Worksheets["Summary"];
                // A missing workbook leaves summaryWorksheet null, which takes the failure path.
                // WriteAutoPilotTrendReportCore then returns early because the workbook is null.
                if (summaryWorksheet == null || !TryBuildPcaInput(summaryWorksheet, out input, out error))
                {
                    var failureReport = new AutoPilotTrendReport
                    {
                        ExecutedAt = DateTime.Now,
                        SourcePath = options.SourcePath ?? "",
                        StatusMessage = string.IsNullOrWhiteSpace(error)
                            ? "AutoPilot trend analysis could not build Summary data."
                            : "AutoPilot trend analysis failed: " + error
                    };
                    // Written while the lock is still held; the finally block releases it after
                    // the return value is set.
                    WriteAutoPilotTrendReportCore(workbook, failureReport);
                    return failureReport;
                }
            }
            finally
            {
                if (lockTaken)
                {
#pragma warning disable CS0618
                    workbookView.ReleaseLock();
#pragma warning restore CS0618
                }
            }

            // AutoPilot always scores samples, whatever the configured score mode.
            ForceAutoPilotSamplePcaMode(input);

            // Only one AutoPilot window is kept open; a close that throws on an already disposed
            // window is ignored.
            if (autoPilotStatisticsWindow != null)
            {
                try
                {
                    autoPilotStatisticsWindow.Close();
                }
                catch
                {
                    // A previously closed window may already be disposed.
                }
            }

            bool hasPc2;
            PcaScatterWindow scatterWindow = CreatePcaScatterWindow(input, null, out hasPc2);
            scatterWindow.Owner = this;
            // The reference check means an older window that closes later does not clear the field
            // that now points at the new one.
            scatterWindow.Closed += (sender, e) =>
            {
                if (object.ReferenceEquals(autoPilotStatisticsWindow, scatterWindow))
                {
                    autoPilotStatisticsWindow = null;
                }
            };
            autoPilotStatisticsWindow = scatterWindow;
            scatterWindow.Show();

            // Cancellation passes through to the window's analysis; an OperationCanceledException
            // skips writing the report.
            AutoPilotTrendReport report = await scatterWindow.RunAutoPilotTrendAnalysisAsync(options, cancellationToken);
            // Errors while writing are returned as text by WriteAutoPilotTrendReport and ignored
            // here, so the report is still returned.
            WriteAutoPilotTrendReport(report);
            return report;
        }

        /// <summary>
        /// Forces sample orientation: samples become the observations and compounds the variables.
        /// Names are copied from the raw lists, and groups, labels and descriptions are rebuilt to
        /// match.
        /// </summary>
        private static void ForceAutoPilotSamplePcaMode(PcaInput input)
        {
            if (input == null)
            {
                return;
            }

            input.ScoreByCompound = false;
            input.SampleNames = input.RawSampleNames.ToList();
            input.FeatureNames = input.RawCompoundNames.ToList();
            input.ScoreGroupNames = BuildPcaScoreGroupNames(input.RawSampleNames, false);
            input.ScoreLabel = "Sample";
            input.FeatureLabel = "Compound";
            input.ScoreTargetDescription = "Samples";
            input.PreprocessDescription = GetPcaPreprocessDescription(input.PreprocessMode, "compound");
            input.MissingValueDescription = GetPcaMissingValueDescription(input.MissingValueMode, "compound");
        }

        /// <summary>
        /// Takes the lock and writes the report, returning "" or an error text rather than
        /// throwing.
        /// </summary>
        private string WriteAutoPilotTrendReport(AutoPilotTrendReport report)
        {
            bool lockTaken = false;
            try
            {
#pragma warning disable CS0618
                workbookView.GetLock();
#pragma warning restore CS0618
                lockTaken = true;
                IWorkbook workbook = workbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    return "The report workbook is not available.";
                }

                WriteAutoPilotTrendReportCore(workbook, report);
                return "";
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
            finally
            {
                if (lockTaken)
                {
#pragma warning disable CS0618
                    workbookView.ReleaseLock();
#pragma warning restore CS0618
                }
            }
        }

        /// <summary>
        /// Clears and rewrites the AutoPilot sheet: a block of labelled settings, then one table of
        /// per-sample PCA distances and one of per-compound mean differences. The sheet is then
        /// activated if possible.
        /// </summary>
        private void WriteAutoPilotTrendReportCore(IWorkbook workbook, AutoPilotTrendReport report)
        {
            if (workbook == null || report == null)
            {
                return;
            }

            IWorksheet worksheet = GetOrCreateWorksheet(workbook, "AutoPilot");
            IRange cells = worksheet.Cells;
            // Cleared first so a shorter report does not leave rows from an earlier run.
            cells.Clear();
            int row = 0;

            cells[row, 0].Value = "AutoPilot trend report";
            cells[row, 0].Font.Bold = true;
            cells[row, 1].Value = report.ExecutedAt == default(DateTime) ? DateTime.Now : report.ExecutedAt;
            row++;

            cells[row, 0].Value = "Status";
            cells[row, 1].Value = report.StatusMessage ?? "";
            // Anomaly takes precedence and turns the status red; otherwise success is green and
            // any other status yellow.
            cells[row, 1].Interior.Color = report.IsAnomaly
                ? SpreadsheetGear.Color.FromArgb(255, 170, 170)
                : (report.Success ? SpreadsheetGear.Color.FromArgb(210, 245, 220) : SpreadsheetGear.Color.FromArgb(255, 240, 180));
            row++;

            cells[row, 0].Value = "Source data";
            cells[row, 1].Value = report.SourcePath ?? "";
            row++;

            cells[row, 0].Value = "Quant mode";
            cells[row, 1].Value = report.QuantMode ?? "";
            row++;

            cells[row, 0].Value = "Preprocess";
            cells[row, 1].Value = report.PreprocessDescription ?? "";
            row++;

            cells[row, 0].Value = "G1 samples (initial folder)";
            cells[row, 1].Value = string.Join(", ", report.ReferenceSampleNames);
            row++;

            cells[row, 0].Value = "G2 samples (new data)";
            cells[row, 1].Value = string.Join(", ", report.EvaluationSampleNames);
            row++;

            cells[row, 0].Value = "PCA distance threshold";
            cells[row, 1].Value = report.PcaDistanceThreshold;
            row++;

            cells[row, 0].Value = "Maximum PCA distance";
            cells[row, 1].Value = report.MaximumPcaDistance;
            row++;

            cells[row, 0].Value = "Standardized difference warning threshold";
            cells[row, 1].Value = report.CompoundZThreshold;
            row++;

            cells[row, 0].Value = "Focused PCA compounds";
            cells[row, 1].Value = report.FocusedCompoundCount;
            row++;

            cells[row, 0].Value = "Dendrogram completed";
            cells[row, 1].Value = report.DendrogramCompleted ? "Yes" : "No";
            // Leaves a blank row before the sample table.
            row += 2;

            WriteStatisticsTableHeader(cells, row, "Sample", "PC1", "PC2", "Standardized distance", "Warning");
            row++;
            foreach (AutoPilotSampleDistance distance in report.SampleDistances)
            {
                cells[row, 0].Value = distance.SampleName ?? "";
                cells[row, 1].Value = distance.PC1;
                cells[row, 2].Value = distance.PC2;
                cells[row, 3].Value = distance.StandardizedDistance;
                // A distance equal to the threshold already counts as a warning and gets the red
                // fill.
                cells[row, 4].Value = distance.StandardizedDistance >= report.PcaDistanceThreshold ? "Warning" : "Normal";
                if (distance.StandardizedDistance >= report.PcaDistanceThreshold)
                {
                    cells[row, 4].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 170, 170);
                }
                row++;
            }

            row++;
            WriteStatisticsTableHeader(cells, row, "Compound", "G1 mean", "G2 mean", "Fold change", "Standardized mean difference", "Above threshold", "Focused analysis");
            row++;
            foreach (AutoPilotCompoundDifference difference in report.CompoundDifferences)
            {
                cells[row, 0].Value = difference.CompoundName ?? "";
                cells[row, 1].Value = difference.ReferenceMean;
                cells[row, 2].Value = difference.EvaluationMean;
                // Fold change is left blank when it is NaN or infinite, for example when the
                // reference mean is zero.
                if (!double.IsNaN(difference.FoldChange) && !double.IsInfinity(difference.FoldChange))
                {
                    cells[row, 3].Value = difference.FoldChange;
                }
                cells[row, 4].Value = difference.StandardizedDifference;
                cells[row, 5].Value = difference.ExceedsThreshold ? "Yes" : "No";
                cells[row, 6].Value = difference.SelectedForFocusedAnalysis ? "Used" : "";
                if (difference.SelectedForFocusedAnalysis)
                {
                    cells[row, 6].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 220, 170);
                }
                row++;
            }

            FinishStatisticsReport(worksheet);
            try
            {
                workbookView.ActiveWorksheet = worksheet;
            }
            catch
            {
                // The report is still written even if the sheet cannot be activated.
            }

            TextBox_update.Text = "AutoPilot report updated " + DateTime.Now.ToString();
        }

        /// <summary>
        /// Uses the precomputed group name for this observation when there is one. Otherwise it
        /// derives one from the observation name, with the sample metadata lookup allowed only when
        /// samples are the observations.
        /// </summary>
        private static string GetPcaScoreGroupName(PcaInput input, int scoreIndex, int groupMode)
        {
            if (input != null &&
                input.ScoreGroupNames != null &&
                scoreIndex >= 0 &&
                scoreIndex < input.ScoreGroupNames.Count &&
                !string.IsNullOrWhiteSpace(input.ScoreGroupNames[scoreIndex]))
            {
                return input.ScoreGroupNames[scoreIndex].Trim();
            }

            // An index outside the names gives "", which the string overload maps to "All".
            string sampleName = input != null &&
                                input.SampleNames != null &&
                                scoreIndex >= 0 &&
                                scoreIndex < input.SampleNames.Count
                ? input.SampleNames[scoreIndex]
                : "";

            return GetPcaScoreGroupName(
                sampleName,
                groupMode,
                input == null || !input.ScoreByCompound);
        }

        /// <summary>
        /// Builds one group name per observation. For samples it first tries the sample at the same
        /// position in report order, then searches by name, then goes back to the positional sample
        /// even if unmatched, and takes its GroupName. Otherwise the group comes from the name;
        /// "All" is the last resort.
        /// </summary>
        private static List<string> BuildPcaScoreGroupNames(List<string> observationNames, bool scoreByCompound)
        {
            int groupMode = AppConfig.GetPcaGroupMode();
            var groupNames = new List<string>();
            // Same ordering as the constructor, so position i normally matches sample column i.
            List<Sample> reportSamples = GetSamplesInReportOrder();

            for (int index = 0; index < (observationNames == null ? 0 : observationNames.Count); index++)
            {
                string observationName = observationNames[index];
                string groupName = "";

                if (!scoreByCompound)
                {
                    // Positional lookup first, since Summary columns follow the report order.
                    Sample reportSample = index >= 0 && index < reportSamples.Count
                        ? reportSamples[index]
                        : null;
                    // If the positional sample's name does not match, it is searched by report
                    // name, which covers reordered or missing columns.
                    if (!IsSampleReportNameMatch(reportSample, observationName))
                    {
                        reportSample = FindSampleByReportName(observationName);
                    }

                    // When the name search finds nothing, the positional sample is used even
                    // though its name did not match.
                    if (reportSample == null && index >= 0 && index < reportSamples.Count)
                    {
                        reportSample = reportSamples[index];
                    }

                    if (reportSample != null && !string.IsNullOrWhiteSpace(reportSample.GroupName))
                    {
                        groupName = reportSample.GroupName.Trim();
                    }
                }

                // No sample group was found, so the name rule applies; for samples this also
                // retries the metadata lookup by name.
                if (string.IsNullOrWhiteSpace(groupName))
                {
                    groupName = GetPcaScoreGroupName(observationName, groupMode, !scoreByCompound);
                }

                // Each entry is trimmed and never empty.
                groupNames.Add(string.IsNullOrWhiteSpace(groupName) ? "All" : groupName.Trim());
            }

            return groupNames;
        }

        /// <summary>
        /// Non-null samples sorted by Name, the order in which the report columns were written; a
        /// null list gives an empty result.
        /// </summary>
        private static List<Sample> GetSamplesInReportOrder()
        {
            List<Sample> samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return new List<Sample>();
            }

            return samples
                .Where(sample => sample != null)
                .OrderBy(sample => sample.Name)
                .ToList();
        }

        /// <summary>
        /// Priority: the matched sample's GroupName when metadata is allowed, then "All" in group
        /// mode 0, then the text before the first '_', '-', space or '.'. For example, "QC-03"
        /// gives "QC". A name starting with a delimiter, such as "_x", gives "All".
        /// </summary>
        private static string GetPcaScoreGroupName(string sampleName, int groupMode, bool useSampleMetadata)
        {
            if (string.IsNullOrWhiteSpace(sampleName))
            {
                return "All";
            }

            string name = sampleName.Trim();
            // Compound observations skip this lookup, so a compound name cannot pick up a sample's
            // group.
            if (useSampleMetadata)
            {
                Sample sample = FindSampleByReportName(name);
                if (sample != null && !string.IsNullOrWhiteSpace(sample.GroupName))
                {
                    return sample.GroupName.Trim();
                }
            }

            // Group mode 0 puts every unmatched observation into one group.
            if (groupMode == 0)
            {
                return "All";
            }

            // The first delimiter of any of the four kinds ends the prefix; "A.B_C" gives "A".
            int delimiterIndex = name.IndexOfAny(new[] { '_', '-', ' ', '.' });
            if (delimiterIndex > 0)
            {
                return name.Substring(0, delimiterIndex);
            }

            return "All";
        }

        /// <summary>
        /// Empty for a null sample; otherwise the name the sample reports for column headers.
        /// </summary>
        private static string GetSampleReportName(Sample sample)
        {
            return sample == null ? "" : sample.GetReportSampleName();
        }

        /// <summary>
        /// Case-insensitive match on the sample's Name or report name, then on both names after
        /// RemoveLegacyConcentration.
        /// </summary>
        private static bool IsSampleReportNameMatch(Sample sample, string reportName)
        {
            if (sample == null || string.IsNullOrWhiteSpace(reportName))
            {
                return false;
            }

            string target = reportName.Trim();
            if (string.Equals(sample.Name, target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sample.GetReportSampleName(), target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The last check compares the names after RemoveLegacyConcentration has been applied
            // to both sides.
            return string.Equals(
                Sample.RemoveLegacyConcentration(sample.Name),
                Sample.RemoveLegacyConcentration(target),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two passes over the samples: an exact case-insensitive match on Name or report name
        /// anywhere in the list wins, and only then is a match on names after
        /// RemoveLegacyConcentration accepted. A blank name or missing list gives null.
        /// </summary>
        private static Sample FindSampleByReportName(string sampleName)
        {
            string target = (sampleName ?? "").Trim();
            if (target.Length == 0)
            {
                return null;
            }

            string targetBase = Sample.RemoveLegacyConcentration(target);
            List<Sample> samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return null;
            }

            // The exact pass runs over all samples first, so an exact match later in the list
            // beats a base-name match earlier.
            foreach (Sample sample in samples)
            {
                if (sample == null)
                {
                    continue;
                }

                if (string.Equals(sample.Name, target, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sample.GetReportSampleName(), target, StringComparison.OrdinalIgnoreCase))
                {
                    return sample;
                }
            }

            // Fallback pass: the first sample whose name matches after RemoveLegacyConcentration.
            foreach (Sample sample in samples)
            {
                if (sample != null && string.Equals(Sample.RemoveLegacyConcentration(sample.Name), targetBase, StringComparison.OrdinalIgnoreCase))
                {
                    return sample;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes the concentration from the matched sample's metadata if it has one. Otherwise it
        /// parses the text after the first "##" in the header, in the invariant culture and then
        /// the current one; for example, "Std_3##12.5" gives 12.5.
        /// </summary>
        private static bool TryGetCalibrationConcentration(string sampleHeader, out double concentration)
        {
            concentration = 0.0;
            Sample matchedSample = FindSampleByReportName(sampleHeader);
            if (matchedSample != null && matchedSample.TryGetCalibrationConcentration(out concentration))
            {
                return true;
            }

            // Legacy fallback for spreadsheet headers created before Sample.CalibrationConcentration.
            string text = (sampleHeader ?? "").Trim();
            // The test markerIndex + 2 >= length rejects a header ending in "##", which has no
            // number after it.
            int markerIndex = text.IndexOf("##", StringComparison.Ordinal);
            if (markerIndex < 0 || markerIndex + 2 >= text.Length)
            {
                return false;
            }

            string concentrationText = text.Substring(markerIndex + 2).Trim();
            // The invariant culture is tried first, so "12.5" parses as twelve and a half even
            // under a culture with a comma decimal.
            return double.TryParse(concentrationText, NumberStyles.Float, CultureInfo.InvariantCulture, out concentration) ||
                   double.TryParse(concentrationText, NumberStyles.Float, CultureInfo.CurrentCulture, out concentration);
        }

        /// <summary>
        /// Validates the report and picks its sheet before taking the lock, then writes the sheet
        /// and returns "" on success or the error text.
        /// </summary>
        private string WriteStatisticsReport(StatisticsReportData report)
        {
            string sheetName;
            string validationError;
            // Validation runs outside the lock because it touches only the report object.
            if (!TryValidateStatisticsReport(report, out sheetName, out validationError))
            {
                return validationError;
            }

            bool lockTaken = false;
            try
            {
#pragma warning disable CS0618
                workbookView.GetLock();
#pragma warning restore CS0618
                lockTaken = true;
                IWorkbook workbook = workbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    return "The report workbook is not available.";
                }

                // The sheet name comes from the report kind, so each kind overwrites its own sheet
                // on each run.
                IWorksheet worksheet = GetOrCreateWorksheet(workbook, sheetName);
                report.SheetName = sheetName;
                WriteStatisticsReportWorksheet(worksheet, report);
                try
                {
                    workbookView.ActiveWorksheet = worksheet;
                }
                catch
                {
                    // The report is still written even if the sheet cannot be activated.
                }

                TextBox_update.Text = sheetName + " report updated " + DateTime.Now.ToString();
                return "";
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
            finally
            {
                if (lockTaken)
                {
#pragma warning disable CS0618
                    workbookView.ReleaseLock();
#pragma warning restore CS0618
                }
            }
        }

        /// <summary>
        /// Maps a report kind to its sheet name and checks that the data needed by its writer is
        /// present. Unknown kinds are rejected here.
        /// </summary>
        private static bool TryValidateStatisticsReport(StatisticsReportData report, out string sheetName, out string error)
        {
            sheetName = "";
            error = "";
            if (report == null)
            {
                error = "No valid statistics result is available.";
                return false;
            }

            switch (report.Kind)
            {
                case StatisticsReportKind.OplsDa:
                    sheetName = "OPLS-DA";
                    // The two-group reports need at least one row and two different group names,
                    // compared without case.
                    if (report.OplsScores == null ||
                        report.OplsScores.Count == 0 ||
                        string.IsNullOrWhiteSpace(report.Group1) ||
                        string.IsNullOrWhiteSpace(report.Group2) ||
                        string.Equals(report.Group1, report.Group2, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The OPLS-DA result is not valid.";
                        return false;
                    }
                    return true;
                case StatisticsReportKind.Volcano:
                    sheetName = "Volcano";
                    if (report.VolcanoPoints == null ||
                        report.VolcanoPoints.Count == 0 ||
                        string.IsNullOrWhiteSpace(report.Group1) ||
                        string.IsNullOrWhiteSpace(report.Group2) ||
                        string.Equals(report.Group1, report.Group2, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The Volcano result is not valid.";
                        return false;
                    }
                    return true;
                case StatisticsReportKind.BoxPlot:
                    sheetName = "BoxPlot";
                    if (report.BoxPlotPoints == null || report.BoxPlotPoints.Count == 0)
                    {
                        error = "The Box Plot result is not valid.";
                        return false;
                    }
                    return true;
                case StatisticsReportKind.Dendrogram:
                    sheetName = "Dendrogram";
                    // A dendrogram needs at least two leaves and one merge for both the sample
                    // tree and the compound tree.
                    if (report.DendrogramLeaves == null ||
                        report.DendrogramLeaves.Count < 2 ||
                        report.DendrogramMerges == null ||
                        report.DendrogramMerges.Count == 0 ||
                        report.DendrogramCompoundLeaves == null ||
                        report.DendrogramCompoundLeaves.Count < 2 ||
                        report.DendrogramCompoundMerges == null ||
                        report.DendrogramCompoundMerges.Count == 0)
                    {
                        error = "The Dendrogram result is not valid.";
                        return false;
                    }
                    return true;
                default:
                    error = "The statistics report type is not supported.";
                    return false;
            }
        }

        /// <summary>
        /// Calls the writer for the report kind; validation has already rejected unknown kinds, so
        /// the default case is a safeguard.
        /// </summary>
        private static void WriteStatisticsReportWorksheet(IWorksheet worksheet, StatisticsReportData report)
        {
            switch (report.Kind)
            {
                case StatisticsReportKind.OplsDa:
                    WriteOplsDaReport(worksheet, report);
                    break;
                case StatisticsReportKind.Volcano:
                    WriteVolcanoReport(worksheet, report);
                    break;
                case StatisticsReportKind.BoxPlot:
                    WriteBoxPlotReport(worksheet, report);
                    break;
                case StatisticsReportKind.Dendrogram:
                    WriteDendrogramReport(worksheet, report);
                    break;
                // An unknown kind throws; WriteStatisticsReport returns the message as text.
                default:
                    throw new InvalidOperationException("The statistics report type is not supported.");
            }
        }

        /// <summary>
        /// Clears the sheet and writes eight labelled rows, 0 to 7. It returns row 9, leaving row 8
        /// blank before the writer's own content.
        /// </summary>
        private static int BeginStatisticsReport(IWorksheet worksheet, StatisticsReportData report, string title)
        {
            IRange cells = worksheet.Cells;
            cells.Clear();

            int row = 0;
            cells[row, 0].Value = title;
            cells[row, 0].Font.Bold = true;
            cells[row, 1].Value = (report.ExecutedAt == default(DateTime) ? DateTime.Now : report.ExecutedAt).ToString();
            row++;
            cells[row, 0].Value = "Source";
            cells[row, 1].Value = string.IsNullOrWhiteSpace(report.Source) ? "Summary" : report.Source;
            row++;
            cells[row, 0].Value = "Quant mode";
            cells[row, 1].Value = report.QuantMode ?? "";
            row++;
            cells[row, 0].Value = "Analysis target";
            cells[row, 1].Value = report.AnalysisTarget ?? "";
            row++;
            cells[row, 0].Value = "Preprocess";
            cells[row, 1].Value = report.PreprocessDescription ?? "";
            row++;
            cells[row, 0].Value = "ND / non numeric";
            cells[row, 1].Value = report.MissingValueDescription ?? "";
            row++;
            cells[row, 0].Value = "Used samples";
            cells[row, 1].Value = report.SampleCount;
            row++;
            cells[row, 0].Value = "Used compounds";
            cells[row, 1].Value = report.CompoundCount;

            // row is 7 at this point, so the writer starts at 9 after one blank row.
            return row + 2;
        }

        /// <summary>
        /// Writes bold headers from column 0 in the order given.
        /// </summary>
        private static void WriteStatisticsTableHeader(IRange cells, int row, params string[] headers)
        {
            for (int col = 0; col < headers.Length; col++)
            {
                cells[row, col].Value = headers[col];
                cells[row, col].Font.Bold = true;
            }
        }

        /// <summary>
        /// Fits columns A to Z and scrolls to the top-left, so a new report opens at its title.
        /// </summary>
        private static void FinishStatisticsReport(IWorksheet worksheet)
        {
            worksheet.Cells["A:Z"].Columns.AutoFit();
            worksheet.WindowInfo.ScrollRow = 0;
            worksheet.WindowInfo.ScrollColumn = 0;
        }

        /// <summary>
        /// OPLS-DA layout: group and fit rows, then one score row per sample with predictive,
        /// orthogonal and fitted-Y values.
        /// </summary>
        private static void WriteOplsDaReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "OPLS-DA");
            cells[row, 0].Value = "Group 1";
            cells[row, 1].Value = report.Group1;
            row++;
            cells[row, 0].Value = "Group 2";
            cells[row, 1].Value = report.Group2;
            row++;
            cells[row, 0].Value = "Variable count";
            cells[row, 1].Value = report.VariableCount;
            row++;
            cells[row, 0].Value = "R2X";
            cells[row, 1].Value = report.R2X;
            cells[row, 1].NumberFormat = "0.0000";
            row++;
            cells[row, 0].Value = "R2Y";
            cells[row, 1].Value = report.R2Y;
            cells[row, 1].NumberFormat = "0.0000";
            row += 2;

            cells[row, 0].Value = "Scores";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Sample", "Group", "Predictive t[1]", "Orthogonal to[1]", "Fitted Y");
            row++;
            foreach (OplsDaScorePoint score in report.OplsScores)
            {
                cells[row, 0].Value = score.SampleName;
                cells[row, 1].Value = score.GroupName;
                cells[row, 2].Value = score.PredictiveScore;
                cells[row, 3].Value = score.OrthogonalScore;
                cells[row, 4].Value = score.FittedY;
                // The three numeric columns are formatted together as one range.
                cells[row, 2, row, 4].NumberFormat = "0.000000";
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// Volcano layout: thresholds, then one row per compound with group means, log2 fold
        /// change, p-value, −log10(p) and direction.
        /// </summary>
        private static void WriteVolcanoReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "Volcano");
            cells[row, 0].Value = "Group 1";
            cells[row, 1].Value = report.Group1;
            row++;
            cells[row, 0].Value = "Group 2";
            cells[row, 1].Value = report.Group2;
            row++;
            cells[row, 0].Value = "log2FC threshold";
            cells[row, 1].Value = report.FoldThreshold;
            cells[row, 1].NumberFormat = "0.0000";
            row++;
            cells[row, 0].Value = "p-value threshold";
            cells[row, 1].Value = report.PValueThreshold;
            cells[row, 1].NumberFormat = "0.000000";
            row += 2;

            cells[row, 0].Value = "Results";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Compound", "Group 1", "Group 2", "Group 1 mean", "Group 2 mean", "log2 Fold Change", "p-value", "-log10(p)", "Direction");
            row++;
            foreach (VolcanoPoint point in report.VolcanoPoints)
            {
                cells[row, 0].Value = point.CompoundName;
                cells[row, 1].Value = point.Group1Name;
                cells[row, 2].Value = point.Group2Name;
                cells[row, 3].Value = point.Group1Mean;
                cells[row, 4].Value = point.Group2Mean;
                cells[row, 5].Value = point.Log2FoldChange;
                cells[row, 6].Value = point.PValue;
                cells[row, 7].Value = point.NegLog10P;
                cells[row, 8].Value = point.Direction;
                cells[row, 3, row, 5].NumberFormat = "0.000000";
                // p-values are written in scientific notation so that very small values stay
                // readable.
                cells[row, 6].NumberFormat = "0.000000E+00";
                cells[row, 7].NumberFormat = "0.000000";
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// Box-plot layout: one row per compound with count and five-number summary.
        /// </summary>
        private static void WriteBoxPlotReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "Box Plot");
            cells[row, 0].Value = "Statistics";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Compound", "N", "Minimum", "Q1", "Median", "Q3", "Maximum");
            row++;
            foreach (BoxPlotPoint point in report.BoxPlotPoints)
            {
                cells[row, 0].Value = point.CompoundName;
                cells[row, 1].Value = point.Count;
                cells[row, 2].Value = point.Min;
                cells[row, 3].Value = point.Q1;
                cells[row, 4].Value = point.Median;
                cells[row, 5].Value = point.Q3;
                cells[row, 6].Value = point.Max;
                cells[row, 2, row, 6].NumberFormat = "0.000000";
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// Dendrogram layout: four tables separated by blank rows, giving sample leaves, sample
        /// merges, compound leaves and compound merges.
        /// </summary>
        private static void WriteDendrogramReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "Dendrogram");
            cells[row, 0].Value = "Distance";
            cells[row, 1].Value = report.DistanceMethod;
            row++;
            cells[row, 0].Value = "Linkage";
            cells[row, 1].Value = report.LinkageMethod;
            row += 2;

            cells[row, 0].Value = "Sample leaves";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Order", "Node", "Name", "Group");
            row++;
            foreach (DendrogramLeafReportRow leaf in report.DendrogramLeaves)
            {
                cells[row, 0].Value = leaf.Order;
                cells[row, 1].Value = leaf.NodeId;
                cells[row, 2].Value = leaf.Name;
                cells[row, 3].Value = leaf.GroupName;
                row++;
            }

            // A blank row separates each table from the next.
            row++;
            cells[row, 0].Value = "Sample merges";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Merge", "Left node", "Right node", "Distance", "Leaf count");
            row++;
            foreach (DendrogramMergeReportRow merge in report.DendrogramMerges)
            {
                cells[row, 0].Value = merge.MergeId;
                cells[row, 1].Value = merge.LeftNodeId;
                cells[row, 2].Value = merge.RightNodeId;
                cells[row, 3].Value = merge.Distance;
                cells[row, 3].NumberFormat = "0.000000";
                cells[row, 4].Value = merge.LeafCount;
                row++;
            }

            row++;
            cells[row, 0].Value = "Compound leaves";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Order", "Node", "Name", "Group");
            row++;
            foreach (DendrogramLeafReportRow leaf in report.DendrogramCompoundLeaves)
            {
                cells[row, 0].Value = leaf.Order;
                cells[row, 1].Value = leaf.NodeId;
                cells[row, 2].Value = leaf.Name;
                cells[row, 3].Value = leaf.GroupName;
                row++;
            }

            row++;
            cells[row, 0].Value = "Compound merges";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(cells, row, "Merge", "Left node", "Right node", "Distance", "Leaf count");
            row++;
            foreach (DendrogramMergeReportRow merge in report.DendrogramCompoundMerges)
            {
                cells[row, 0].Value = merge.MergeId;
                cells[row, 1].Value = merge.LeftNodeId;
                cells[row, 2].Value = merge.RightNodeId;
                cells[row, 3].Value = merge.Distance;
                cells[row, 3].NumberFormat = "0.000000";
                cells[row, 4].Value = merge.LeafCount;
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// Rewrites the PCA sheet with a settings block, one explained-variance row per kept
        /// component, then the scores and loadings tables whose column count equals the number of
        /// components.
        /// </summary>
        private void WritePcaResult(IWorksheet worksheet, PcaInput input, PcaResult result)
        {
            IRange cells = worksheet.Cells;
            cells.Clear();

            int row = 0;
            cells[row, 0].Value = "PCA";
            cells[row, 1].Value = DateTime.Now.ToString();
            row++;

            cells[row, 0].Value = "Source";
            cells[row, 1].Value = "Summary";
            row++;
            cells[row, 0].Value = "Quant mode";
            cells[row, 1].Value = input.QuantMode;
            row++;
            cells[row, 0].Value = "Score target";
            cells[row, 1].Value = input.ScoreTargetDescription;
            row++;
            cells[row, 0].Value = "Preprocess";
            cells[row, 1].Value = input.PreprocessDescription;
            row++;
            cells[row, 0].Value = "ND / non numeric";
            cells[row, 1].Value = input.MissingValueDescription;
            cells[row, 2].Value = input.MissingValueCount;
            row++;
            // The label takes the variable type, for example "Excluded zero variance compound
            // variables".
            cells[row, 0].Value = "Excluded zero variance " + input.FeatureLabel.ToLowerInvariant() + " variables";
            cells[row, 1].Value = input.ExcludedZeroVarianceFeatures;
            row += 2;

            cells[row, 0].Value = "Explained variance";
            cells[row, 0].Font.Bold = true;
            row++;
            cells[row, 0].Value = "PC";
            cells[row, 1].Value = "Eigenvalue";
            cells[row, 2].Value = "Variance";
            cells[row, 3].Value = "Cumulative";
            row++;

            // The fractions are shown as percentages, so 0.6 appears as 60.00%.
            for (int component = 0; component < result.ComponentCount; component++)
            {
                cells[row, 0].Value = "PC" + (component + 1).ToString();
                cells[row, 1].Value = result.EigenValues[component];
                cells[row, 2].Value = result.ExplainedVariance[component];
                cells[row, 3].Value = result.CumulativeVariance[component];
                cells[row, 1].NumberFormat = "0.0000";
                cells[row, 2].NumberFormat = "0.00%";
                cells[row, 3].NumberFormat = "0.00%";
                row++;
            }

            row += 2;
            cells[row, 0].Value = "Scores";
            cells[row, 0].Font.Bold = true;
            row++;

            cells[row, 0].Value = input.ScoreLabel;
            for (int component = 0; component < result.ComponentCount; component++)
            {
                cells[row, component + 1].Value = "PC" + (component + 1).ToString();
            }

            row++;
            // Score rows follow SampleNames, which index the rows of result.Scores.
            for (int sample = 0; sample < input.SampleNames.Count; sample++)
            {
                cells[row, 0].Value = input.SampleNames[sample];
                for (int component = 0; component < result.ComponentCount; component++)
                {
                    cells[row, component + 1].Value = result.Scores[sample, component];
                    cells[row, component + 1].NumberFormat = "0.0000";
                }

                row++;
            }

            row += 2;
            cells[row, 0].Value = "Loadings";
            cells[row, 0].Font.Bold = true;
            row++;

            cells[row, 0].Value = input.FeatureLabel;
            for (int component = 0; component < result.ComponentCount; component++)
            {
                cells[row, component + 1].Value = "PC" + (component + 1).ToString();
            }

            row++;
            // FeatureNames holds only the variables kept after preprocessing, so it lines up with
            // the rows of Loadings.
            for (int feature = 0; feature < input.FeatureNames.Count; feature++)
            {
                cells[row, 0].Value = input.FeatureNames[feature];
                for (int component = 0; component < result.ComponentCount; component++)
                {
                    cells[row, component + 1].Value = result.Loadings[feature, component];
                    cells[row, component + 1].NumberFormat = "0.0000";
                }

                row++;
            }

            worksheet.Cells["A:Z"].Columns.AutoFit();
            worksheet.WindowInfo.ScrollRow = 0;
            worksheet.WindowInfo.ScrollColumn = 0;
        }

        /// <summary>
        /// Rebuilds Summary and brings that sheet to the front.
        /// </summary>
        public void ShowScenarioSummary()
        {
            Button_Lipid_Index_Click(this, new RoutedEventArgs());
            TryActivateWorksheet("Summary");
        }

        /// <summary>
        /// Same as ShowScenarioSummary, then scrolls across Summary's columns; cancellation ends
        /// the scroll with an exception.
        /// </summary>
        public async Task ShowScenarioSummaryAsync(CancellationToken cancellationToken)
        {
            Button_Lipid_Index_Click(this, new RoutedEventArgs());
            TryActivateWorksheet("Summary");
            await AnimateScenarioSummaryScrollAsync(cancellationToken);
        }

        /// <summary>
        /// Sets the view's ActiveWorksheet through reflection when the property exists and is
        /// writable, then updates the status. Any failure, including a missing sheet, is ignored.
        /// </summary>
        private void TryActivateWorksheet(string worksheetName)
        {
            try
            {
                IWorksheet worksheet = workbookView.ActiveWorkbook.Worksheets[worksheetName];
                // If there is no writable property, the sheet is not switched, but the status text
                // is still updated.
                PropertyInfo activeWorksheetProperty = workbookView.GetType().GetProperty("ActiveWorksheet");
                if (activeWorksheetProperty != null && activeWorksheetProperty.CanWrite)
                {
                    activeWorksheetProperty.SetValue(workbookView, worksheet, null);
                }

                TextBox_update.Text = worksheetName + " " + DateTime.Now.ToString();
            }
            catch
            {
                // The summary remains usable even if this control does not
                // expose an active-worksheet setter in the installed version.
            }
        }

        /// <summary>
        /// Steps ScrollColumn from 0 to sampleCount + 14 in about 48 steps, 45 ms apart. For
        /// example, 10 samples give target 24 and step 1 (25 steps), and 100 samples give target
        /// 114 and step 2.
        /// </summary>
        private async Task AnimateScenarioSummaryScrollAsync(CancellationToken cancellationToken)
        {
            try
            {
                IWorksheet worksheet = workbookView.ActiveWorkbook.Worksheets["Summary"];
                IWorksheetWindowInfo windowInfo = worksheet.WindowInfo;
                int sampleCount = DataManager.Instance.Samples == null ? 0 : DataManager.Instance.Samples.Count;
                // The target covers the metadata columns and then one column per sample.
                int targetColumn = Math.Max(0, sampleCount + 14);
                // Integer division sets the step size; the minimum of 1 makes sure the loop
                // advances.
                int step = Math.Max(1, targetColumn / 48);

                windowInfo.ScrollColumn = 0;
                await Task.Delay(250, cancellationToken);

                int column = 0;
                while (column <= targetColumn)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    windowInfo.ScrollColumn = column;
                    await Task.Delay(45, cancellationToken);
                    column += step;
                }

                windowInfo.ScrollColumn = targetColumn;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it; any other error only stops the
                // animation.
                throw;
            }
            catch
            {
                // Scenario remains usable even without this visual animation.
            }
        }

        /// <summary>
        /// Builds Calibration from Summary. It copies names and targets, writes concentrations from
        /// the sample headers, writes regression formulas for each compound, fills point values
        /// from the ISTD block, and moves non-standard ("X") columns to the right with
        /// back-calculation formulas. A row is then inserted and the sheet recoloured.
        /// </summary>
        private void Calibration_Click(object sender, RoutedEventArgs e)
        {
            string detectionLimitText = this.TextBox_DetectionLimit.Text;
            double detectionLimit = 0;

            double parsedDetectionLimit = 0;
            // As in Report Summary, an unreadable limit stops before any change; the parsed limit
            // is not used later in this method.
            if (double.TryParse(detectionLimitText, out parsedDetectionLimit))
            {
                detectionLimit = parsedDetectionLimit;
            }
            else
            {
                this.TextBox_update.Text = "Detection Limit value Error " + DateTime.Now.ToString();


                return;
            }

            System.Windows.Controls.ListBoxItem selectedQuantItem = this.listbox_quan.SelectedItem as System.Windows.Controls.ListBoxItem;
            System.Windows.Controls.ListBoxItem selectedRegressionModelItem = this.listbox_regressionModel.SelectedItem as System.Windows.Controls.ListBoxItem;
            // Read once, so every row gets the same weighting and the "Weighting" column names it.
            CalibrationWeightingMode calibrationWeightingMode = GetSelectedCalibrationWeightingMode();

            IWorkbook workbook = this.workbookView.ActiveWorkbook;
            this.workbookView.GetLock();
            try
            {
                List<Sample> DataList = DataManager.Instance.Samples;

                IWorksheet worksheetArea = workbook.Worksheets["Area"];
                IRange cellsArea = worksheetArea.Cells;
                IWorksheet worksheetRt = workbook.Worksheets["RT"];
                IRange cellsRt = worksheetRt.Cells;
                IWorksheet worksheetHeight = workbook.Worksheets["Height"];
                IRange cellsHeight = worksheetHeight.Cells;
                IWorksheet worksheetPeakWidth = workbook.Worksheets["Peak_Width"];
                IRange cellsPeakWidth = worksheetPeakWidth.Cells;
                IWorksheet worksheetSummary = workbook.Worksheets["Summary"];
                IRange cellsSummary = worksheetSummary.Cells;
                IWorksheet worksheetCal = workbook.Worksheets["Calibration"];
                IRange cellsCal = worksheetCal.Cells;

                // Only Calibration is cleared; Summary must already hold the merged rows and the
                // ISTD block.
                worksheetCal.Cells.Clear();

                int sampleColumnOffset = 10;

                int k = 1;
                int m = 2;
    

                // Same header scan as Report Summary. The blank column after the samples stops it,
                // so m is the number of samples + 2; four samples give m = 6.
                while (cellsArea[0, m].Value != null)
                {
                    m++;
                }


                ///データ用のシートを作る
                while (cellsSummary[k, 0].Value != null)
                {

                    // Summary columns 7 and 8 (target name and its 1-based row) become Calibration
                    // columns 2 and 3.
                    cellsCal[k + 1, 0].Formula = cellsSummary[k, 0].Text;
                    cellsCal[k + 1, 1].Formula = cellsSummary[k, 1].Text;

                    // Formula assignment stores the text; a number-like row value becomes a
                    // number.
                    cellsCal[k + 1, 2].Formula = cellsSummary[k, 7].Text;
                    cellsCal[k + 1, 3].Formula = cellsSummary[k, 8].Text;
                    k++;
                }

                // Row 0 carries the headers; row 1 is kept for concentrations, labelled in column
                // 5.
                cellsCal[0, 0].Value = "Compound name";
                cellsCal[0, 1].Value = "comment";
                // Column 5 holds the label for the concentration row.
                cellsCal[1, 5].Value = "Conc.";
                cellsCal[0, 2].Value = "Used Calibration";


                //サンプル名を記述
                int l;

                // Summary column 10 + l maps to Calibration column 4 + l. l = 1 is Summary column
                // 11, which has no header, so the first sample (l = 2) lands on column 6,
                // CalibrationFirstPointColumn.
                for (l = 1; l < m; l++)
                {
                    if (cellsSummary[0, sampleColumnOffset + l].Text != "")
                    {
                        cellsCal[0, 4 + l].Value = cellsSummary[0, sampleColumnOffset + l].Value;

                        double headerConcentration;
                        // Samples with a known concentration become standards; the others get "X"
                        // and are moved out of the point range further down.
                        if (TryGetCalibrationConcentration(cellsSummary[0, sampleColumnOffset + l].Text, out headerConcentration))
                        {
                            cellsCal[1, 4 + l].Formula = headerConcentration.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // "X" is text, so ISNUMBER in the regression formulas leaves these
                            // columns out while they are still in range.
                            cellsCal[1, 4 + l].Formula = "X";
                        }
                    }
                }
                // Fit columns begin at m + 6.
                cellsCal[0, m + 6].Value = "Slope (Intercept=0)";
                // The last point is in column m + 3, so columns m + 4 and m + 5 stay empty between
                // the points and the fit block.
                cellsCal[0, m + 7].Value = "Slope";
                cellsCal[0, m + 8].Value = "Intercept";
                cellsCal[0, m + 9].Value = "R^2 (Intercept=0)";
                cellsCal[0, m + 10].Value = "R^2";
                cellsCal[0, m + 11].Value = "Correl";
                cellsCal[0, m + 12].Value = "Weighting";

                k = 1;
                while (cellsSummary[k, 0].Text != "")
                {
                    // Both ranges span columns 6 to m + 3, using concentrations from row 1 and
                    // responses from this compound's row.
                    IRange cellsConcentration = cellsCal.Cells[1, CalibrationFirstPointColumn, 1, 3 + m];
                    IRange cellsResponse = cellsCal.Cells[k + 1, CalibrationFirstPointColumn, k + 1, 3 + m];

                    // Each fit value is a live formula, so edits to point cells update slope,
                    // intercept and R² without rerunning Calibration.
                    cellsCal[k + 1, m + 6].Value = BuildZeroInterceptSlopeFormula(cellsConcentration.Address, cellsResponse.Address, calibrationWeightingMode);
                    cellsCal[k + 1, m + 7].Value = BuildLinearSlopeFormula(cellsConcentration.Address, cellsResponse.Address, calibrationWeightingMode);
                    cellsCal[k + 1, m + 8].Value = BuildLinearInterceptFormula(cellsConcentration.Address, cellsResponse.Address, calibrationWeightingMode);
                    cellsCal[k + 1, m + 9].Value = BuildZeroInterceptRSquaredFormula(cellsConcentration.Address, cellsResponse.Address, calibrationWeightingMode);
                    cellsCal[k + 1, m + 10].Value = BuildLinearRSquaredFormula(cellsConcentration.Address, cellsResponse.Address, calibrationWeightingMode);
                    cellsCal[k + 1, m + 11].Value = BuildLinearCorrelationFormula(cellsConcentration.Address, cellsResponse.Address, calibrationWeightingMode);
                    // The weighting name written here lets GetCalibrationWeightingModeFromSheet
                    // and the curve window read it back for each row.
                    cellsCal[k + 1, m + 12].Value = CalibrationWeighting.GetDisplayName(calibrationWeightingMode);

                    //ISTD補正後の値を記述
                    for (int j = 1; j < m; j++)
                    {
                        // Without a calibration row, each point takes this compound's own
                        // ISTD-normalised value from Summary column 10 + m + j. For example, with
                        // m = 6 and j = 2 that is column 18.
                        if (cellsSummary[k, 8].Text == "")
                        {
                            cellsCal[k + 1, j + 4].Value = cellsSummary[k, sampleColumnOffset + j + m].Text;
                        }
                        else
                        {
                            // With a calibration row, standard columns take the target compound's
                            // ISTD values, so this compound is calibrated against another
                            // compound's standards. Non-standard columns keep this compound's own
                            // values.
                            double targetConcentration;
                            if (TryGetCalibrationConcentration(cellsCal[0, j + 4].Text, out targetConcentration))
                            {
                                int calibRow;
                                if (int.TryParse(cellsSummary[k, 8].Text, out calibRow))
                                {
                                    // The stored row is 1-based, so 1 is subtracted. A value that
                                    // is not an integer leaves the cell empty.
                                    cellsCal[k + 1, j + 4].Value = cellsSummary[calibRow - 1, sampleColumnOffset + j + m].Text;
                                }
                            }
                            else
                            {
                                // Non-standard samples keep their own value for the unknowns block
                                // further down.
                                cellsCal[k + 1, j + 4].Value = cellsSummary[k, sampleColumnOffset + j + m].Text;
                            }
                        }
                    }


                    // Slope and intercept are read from the formula cells just written; an empty
                    // or non-numeric result counts as 0.
                    double slope = 0;
                    double intercept = 0;
                    object fitValue = cellsCal[k + 1, m + 7].Value;
                    if (fitValue == null || !double.TryParse(fitValue.ToString(), out slope))
                    {
                        slope = 0;
                    }
                    fitValue = cellsCal[k + 1, m + 8].Value;
                    if (fitValue == null || !double.TryParse(fitValue.ToString(), out intercept))
                    {
                        intercept = 0;
                    }

                    // Colours each point by how far its back-calculated concentration b =
                    // (response − intercept) / slope lies from the nominal value. Red if the
                    // nominal is outside [0.5b, 1.5b], pink if outside [0.8b, 1.2b]. For example,
                    // b = 50 and nominal 30 gives pink. ApplyCalibrationQualityColors later
                    // repaints these cells.
                    for (int j = 2; j < m; j++)
                    {
                        double response;
                        double concentration;
                        // Non-numeric responses or concentrations are treated as 0 for the check.
                        if (cellsCal[k + 1, j + 4].Value?.ToString() != null & cellsCal[1, 4 + j].Value?.ToString() != null)
                        {
                            if (double.TryParse(cellsCal[k + 1, j + 4].Value.ToString(), out response) == false)
                            {
                                response = 0;
                                concentration = 0;
                            }
                            if (double.TryParse(cellsCal[1, 4 + j].Value.ToString(), out concentration) == false)
                            {
                                response = 0;
                                concentration = 0;
                            }
                        }
                        else
                        {
                            response = 0;
                            concentration = 0;
                        }

                        // j starts at 2, the first standard column, so only point columns 6 to m +
                        // 3 are checked.
                        if ((response - intercept) / slope * 0.5 > concentration || (response - intercept) / slope * 1.5 < concentration)
                        {
                            cellsCal[k + 1, j + 4].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 108, 108);

                        }
                        else if ((response - intercept) / slope * 0.8 > concentration || (response - intercept) / slope * 1.2 < concentration)
                        {
                            cellsCal[k + 1, j + 4].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);

                        }

                    }


                    k++;
                }

                // Walks row 1 from the first point column. Each "X" column is copied to the next
                // free column after the fit block and then deleted, so k and m step back, with all
                // later columns shifting left.
                k = CalibrationFirstPointColumn;
                int unknownCount = 0;

                // Ends at the first empty row-1 cell, which is the gap before the fit block.
                while (cellsCal[1, k].Text != "")
                {
                    if (cellsCal[1, k].Text == "X")
                    {
                        //Xを別箇所へ記述
                        cellsCal[0, m + 13 + unknownCount].Value = cellsCal[0, k].Text;
                        cellsCal[1, m + 13 + unknownCount].Value = cellsCal[1, k].Text;
                        // Copies values for each compound row down to the first empty name.
                        for (l = 2; cellsCal[l, 0].Text != ""; l++)
                        {
                            cellsCal[l, m + 13 + unknownCount].Value = cellsCal[l, k].Text;
                        }
                        // Deleting the column shifts the fit formulas and the unknown copies left
                        // by one, which is why m is reduced too.
                        cellsCal[1, k].EntireColumn.Delete();
                        // The next column has moved into k's position, so k is stepped back to
                        // check it.
                        k--;
                        // After all moves, the fit block starts at m + 6 and the unknowns start at
                        // m + 13, right after "Weighting" at m + 12.
                        m--;
                        unknownCount++;
                    }
                    k++;
                }

                // Fixed arrays indexed by Calibration row, so the sheet must stay under 10000
                // rows.
                double[] zeroInterceptSlopes = new double[10000];
                double[] slopes = new double[10000];
                double[] intercepts = new double[10000];

                l = 2;

                // Colours the fit statistics: ≥ 0.99 green, above 0.9 yellow, otherwise pink, and
                // grey when the cell is not a number. ApplyCalibrationQualityColors repaints them
                // after the row insert.
                while (cellsCal[l, 0].Text != "")
                {
                    double zeroInterceptRSquared = 0;
                    // Slope and intercept are parsed only when the zero-intercept R² is a number.
                    if (double.TryParse(cellsCal[l, m + 9].Text, out zeroInterceptRSquared))
                    {
                        zeroInterceptSlopes[l] = double.Parse(cellsCal[l, m + 6].Text);
                        if (double.TryParse(cellsCal[l, m + 7].Text, out slopes[l]) == false)
                        {
                            slopes[l] = 0;
                            intercepts[l] = 0;
                        }
                        if (double.TryParse(cellsCal[l, m + 8].Text, out intercepts[l]) == false)
                        {
                            slopes[l] = 0;
                            intercepts[l] = 0;
                        }

                        // R² is at least 0.99 here.
                        if (zeroInterceptRSquared >= 0.99)
                        {
                            cellsCal[l, m + 9].Interior.Color = SpreadsheetGear.Color.FromArgb(224, 255, 224);
                        }
                        else if (zeroInterceptRSquared > 0.9)
                        {
                            cellsCal[l, m + 9].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 175);
                        }
                        else
                        {
                            cellsCal[l, m + 9].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
                        }
                    }
                    else
                    {
                        // Grey marks a fit that gave no number, for example fewer than two valid
                        // points.
                        cellsCal[l, m + 9].Interior.Color = SpreadsheetGear.Color.FromArgb(224, 224, 224);
                    }

                    double rSquared = 0;
                    // The same scale is used for the linear R² and the correlation below.
                    if (double.TryParse(cellsCal[l, m + 10].Text, out rSquared))
                    {
                        if (rSquared >= 0.99)
                        {
                            cellsCal[l, m + 10].Interior.Color = SpreadsheetGear.Color.FromArgb(224, 255, 224);
                        }
                        else if (rSquared > 0.9)
                        {
                            cellsCal[l, m + 10].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 175);
                        }
                        else
                        {
                            cellsCal[l, m + 10].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
                        }
                    }
                    else
                    {
                        cellsCal[l, m + 10].Interior.Color = SpreadsheetGear.Color.FromArgb(224, 224, 224);
                    }

                    double correl = 0;
                    if (double.TryParse(cellsCal[l, m + 11].Text, out correl))
                    {
                        if (correl >= 0.99)
                        {
                            cellsCal[l, m + 11].Interior.Color = SpreadsheetGear.Color.FromArgb(224, 255, 224);
                        }
                        else if (correl > 0.9)
                        {
                            cellsCal[l, m + 11].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 175);
                        }
                        else
                        {
                            cellsCal[l, m + 11].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
                        }
                    }
                    else
                    {
                        cellsCal[l, m + 11].Interior.Color = SpreadsheetGear.Color.FromArgb(224, 224, 224);
                    }

                    l++;
                }

                // The unknowns now start at m + 13. Each gets a "_calc" column unknownCount + 2 to the right,
                // using (y - intercept) / slope, or y / slope for the zero-intercept choice.
                // IFERROR shows a blank on error.
                k = m + 8 + 5;
                // Walks the unknown headers from m + 13. Each "X" column gets a calc column
                // unknownCount + 2 to the right; with two unknowns at m + 13 and m + 14, the calc
                // columns are m + 17 and m + 18. Their row-1 value "calc" stops them from being
                // treated as unknowns as the scan reaches them.
                while (cellsCal[0, k].Text != "")
                {
                    // Only moved unknowns carry "X" in row 1.
                    if (cellsCal[1, k].Text == "X")
                    {
                        //Xを別箇所へ記述
                        cellsCal[0, k + unknownCount + 2].Value = cellsCal[0, k].Text + "_calc";
                        cellsCal[1, k + unknownCount + 2].Value = "calc";
                        for (l = 2; cellsCal[l, 0].Text != ""; l++)
                        {
                            double measuredValue;
                            if (double.TryParse(cellsCal[l, k].Text, out measuredValue) == true)
                            {
                                // Regression list index 0 uses slope and intercept; index 1 uses
                                // the zero-intercept slope. Any other index writes no calc
                                // formula.
                                if (listbox_regressionModel.SelectedIndex == 0)
                                {
                                    // The measured value is embedded as a constant and the fit
                                    // cells as references. For example, 120 with intercept 20 and
                                    // slope 2 gives 50.
                                    cellsCal[l, k + unknownCount + 2].Value = "=IFERROR((" + measuredValue.ToString(CultureInfo.InvariantCulture) + "-" + cellsCal[l, m + 8].Address + ")/" + cellsCal[l, m + 7].Address + ",\"\")";
                                }
                                else if (listbox_regressionModel.SelectedIndex == 1)
                                {
                                    // With the zero-intercept model, 120 with slope 2.4 gives 50.
                                    cellsCal[l, k + unknownCount + 2].Value = "=IFERROR(" + measuredValue.ToString(CultureInfo.InvariantCulture) + "/" + cellsCal[l, m + 6].Address + ",\"\")";
                                }
                            }
                        }
                    }
                    k++;
                }

                // Inserts a blank row at index 2, so compound rows start at index 3.
                // Weighting_Click later writes the original concentrations into that row.
                cellsCal["3:3"].Insert();
                // Rule-based formats keep R² and correlation colours up to date after
                // recalculation; the direct paint below sets them right away.
                ApplyCalibrationQualityConditionalFormats(worksheetCal);
                ApplyCalibrationQualityColors(worksheetCal);

                // Refits Summary's columns after the run.
                cellsSummary["A2:ZZ2"].Columns.AutoFit();
            }
            finally
            {
                this.workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// The next five builders share one pattern: they get weighted sums over a whole
        /// concentration range and response range from BuildRegressionFormulaParts, then build one
        /// statistic from them. The zero-intercept slope is ΣwXY / ΣwXX.
        /// </summary>
        private static string BuildZeroInterceptSlopeFormula(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(
                concentrationRange,
                responseRange,
                weightingMode,
                out count,
                out sumWeight,
                out sumWeightedX,
                out sumWeightedY,
                out sumWeightedXX,
                out sumWeightedYY,
                out sumWeightedXY);

            // Only the count and two sums are needed: with the line forced through zero, slope =
            // ΣwXY / ΣwXX.
            return BuildZeroInterceptSlopeFormulaFromParts(count, sumWeightedXX, sumWeightedXY);
        }

        /// <summary>
        /// Weighted least-squares slope over the full point range.
        /// </summary>
        private static string BuildLinearSlopeFormula(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(
                concentrationRange,
                responseRange,
                weightingMode,
                out count,
                out sumWeight,
                out sumWeightedX,
                out sumWeightedY,
                out sumWeightedXX,
                out sumWeightedYY,
                out sumWeightedXY);

            return BuildLinearSlopeFormulaFromParts(
                count,
                sumWeight,
                sumWeightedX,
                sumWeightedY,
                sumWeightedXX,
                sumWeightedXY);
        }

        /// <summary>
        /// Weighted least-squares intercept, (ΣwY − slope × ΣwX) / Σw.
        /// </summary>
        private static string BuildLinearInterceptFormula(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(
                concentrationRange,
                responseRange,
                weightingMode,
                out count,
                out sumWeight,
                out sumWeightedX,
                out sumWeightedY,
                out sumWeightedXX,
                out sumWeightedYY,
                out sumWeightedXY);

            return BuildLinearInterceptFormulaFromParts(
                count,
                sumWeight,
                sumWeightedX,
                sumWeightedY,
                sumWeightedXX,
                sumWeightedXY);
        }

        /// <summary>
        /// Zero-intercept R², built from uncentred sums.
        /// </summary>
        private static string BuildZeroInterceptRSquaredFormula(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(
                concentrationRange,
                responseRange,
                weightingMode,
                out count,
                out sumWeight,
                out sumWeightedX,
                out sumWeightedY,
                out sumWeightedXX,
                out sumWeightedYY,
                out sumWeightedXY);

            return BuildZeroInterceptRSquaredFormulaFromParts(
                count,
                sumWeightedXX,
                sumWeightedYY,
                sumWeightedXY);
        }

        /// <summary>
        /// Linear R², the square of the weighted correlation.
        /// </summary>
        private static string BuildLinearRSquaredFormula(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(
                concentrationRange,
                responseRange,
                weightingMode,
                out count,
                out sumWeight,
                out sumWeightedX,
                out sumWeightedY,
                out sumWeightedXX,
                out sumWeightedYY,
                out sumWeightedXY);

            return BuildLinearRSquaredFormulaFromParts(
                count,
                sumWeight,
                sumWeightedX,
                sumWeightedY,
                sumWeightedXX,
                sumWeightedYY,
                sumWeightedXY);
        }

        /// <summary>
        /// Weighted Pearson correlation between concentration and response.
        /// </summary>
        private static string BuildLinearCorrelationFormula(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(
                concentrationRange,
                responseRange,
                weightingMode,
                out count,
                out sumWeight,
                out sumWeightedX,
                out sumWeightedY,
                out sumWeightedXX,
                out sumWeightedYY,
                out sumWeightedXY);

            return BuildLinearCorrelationFormulaFromParts(
                count,
                sumWeight,
                sumWeightedX,
                sumWeightedY,
                sumWeightedXX,
                sumWeightedYY,
                sumWeightedXY);
        }

        /// <summary>
        /// Builds the same seven sums as BuildRegressionFormulaParts, but as one IF(ISNUMBER(cell),
        /// ...) term per chosen point, with constant concentration and weight. Points not chosen
        /// are left out of the formula entirely, which lets
        /// ExtractCalibrationPointColumnsFromFormula recover them later. Returns false with fewer
        /// than two usable points.
        /// </summary>
        private static bool TryBuildSubsetRegressionFormulaParts(
            IRange cells,
            List<CalibrationCurvePoint> points,
            CalibrationWeightingMode weightingMode,
            out string count,
            out string sumWeight,
            out string sumWeightedX,
            out string sumWeightedY,
            out string sumWeightedXX,
            out string sumWeightedYY,
            out string sumWeightedXY)
        {
            count = "";
            sumWeight = "";
            sumWeightedX = "";
            sumWeightedY = "";
            sumWeightedXX = "";
            sumWeightedYY = "";
            sumWeightedXY = "";

            // Two points are the minimum for a line.
            if (cells == null || points == null || points.Count < 2)
            {
                return false;
            }

            var countTerms = new List<string>();
            var sumWeightTerms = new List<string>();
            var sumWeightedXTerms = new List<string>();
            var sumWeightedYTerms = new List<string>();
            var sumWeightedXXTerms = new List<string>();
            var sumWeightedYYTerms = new List<string>();
            var sumWeightedXYTerms = new List<string>();

            foreach (CalibrationCurvePoint point in points)
            {
                double weight;
                // A point is skipped when it is null, has no source cell, has a non-finite
                // concentration, or has no weight in this weighting mode.
                if (point == null ||
                    point.SourceRow < 0 ||
                    point.SourceColumn < 0 ||
                    double.IsNaN(point.Concentration) ||
                    double.IsInfinity(point.Concentration) ||
                    !CalibrationWeighting.TryGetWeight(point.Concentration, weightingMode, out weight))
                {
                    continue;
                }

                // The response stays a cell reference, so editing a point value updates the fit.
                string responseAddress = cells[point.SourceRow, point.SourceColumn].Address;
                string concentrationValue = FormatFormulaNumber(point.Concentration);
                string weightValue = FormatFormulaNumber(weight);
                // A point whose response becomes text, such as "ND", adds 0 to every sum,
                // including the count.
                string validCondition = "ISNUMBER(" + responseAddress + ")";
                countTerms.Add("IF(" + validCondition + ",1,0)");
                sumWeightTerms.Add("IF(" + validCondition + "," + weightValue + ",0)");
                sumWeightedXTerms.Add("IF(" + validCondition + "," + weightValue + "*" + concentrationValue + ",0)");
                sumWeightedYTerms.Add("IF(" + validCondition + "," + weightValue + "*" + responseAddress + ",0)");
                sumWeightedXXTerms.Add("IF(" + validCondition + "," + weightValue + "*" + concentrationValue + "*" + concentrationValue + ",0)");
                sumWeightedYYTerms.Add("IF(" + validCondition + "," + weightValue + "*" + responseAddress + "*" + responseAddress + ",0)");
                sumWeightedXYTerms.Add("IF(" + validCondition + "," + weightValue + "*" + concentrationValue + "*" + responseAddress + ",0)");
            }

            // Fewer than two valid terms means no formula; the caller keeps the existing formulas.
            if (countTerms.Count < 2)
            {
                return false;
            }

            count = BuildFormulaSum(countTerms);
            sumWeight = BuildFormulaSum(sumWeightTerms);
            sumWeightedX = BuildFormulaSum(sumWeightedXTerms);
            sumWeightedY = BuildFormulaSum(sumWeightedYTerms);
            sumWeightedXX = BuildFormulaSum(sumWeightedXXTerms);
            sumWeightedYY = BuildFormulaSum(sumWeightedYYTerms);
            sumWeightedXY = BuildFormulaSum(sumWeightedXYTerms);
            return true;
        }

        /// <summary>
        /// Every statistic is wrapped as IF(count ≥ 2, value, "") inside IFERROR, so too few
        /// points, or all points at one concentration, show as blank instead of an error.
        /// </summary>
        private static string BuildZeroInterceptSlopeFormulaFromParts(string count, string sumWeightedXX, string sumWeightedXY)
        {
            return "=IFERROR(" +
                   "IF(" + count + ">=2," +
                   sumWeightedXY + "/" + sumWeightedXX +
                   ",\"\")" +
                   ",\"\")";
        }

        /// <summary>
        /// Uncentred R² for a line through the origin: (ΣwXY)² / (ΣwXX × ΣwYY).
        /// </summary>
        private static string BuildZeroInterceptRSquaredFormulaFromParts(
            string count,
            string sumWeightedXX,
            string sumWeightedYY,
            string sumWeightedXY)
        {
            return "=IFERROR(" +
                   "IF(" + count + ">=2," +
                   "POWER(" + sumWeightedXY + ",2)/(" + sumWeightedXX + "*" + sumWeightedYY + ")" +
                   ",\"\")" +
                   ",\"\")";
        }

        /// <summary>
        /// Slope = (Σw·ΣwXY − ΣwX·ΣwY) / (Σw·ΣwXX − (ΣwX)²).
        /// </summary>
        private static string BuildLinearSlopeFormulaFromParts(
            string count,
            string sumWeight,
            string sumWeightedX,
            string sumWeightedY,
            string sumWeightedXX,
            string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string xDenominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);

            return "=IFERROR(" +
                   "IF(" + count + ">=2," +
                   numerator + "/" + xDenominator +
                   ",\"\")" +
                   ",\"\")";
        }

        /// <summary>
        /// Intercept is computed from the same slope expression, so the two columns use the same
        /// fit.
        /// </summary>
        private static string BuildLinearInterceptFormulaFromParts(
            string count,
            string sumWeight,
            string sumWeightedX,
            string sumWeightedY,
            string sumWeightedXX,
            string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string xDenominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            // The slope is wrapped in parentheses so it multiplies as one term in the intercept.
            string slope = "(" + numerator + "/" + xDenominator + ")";

            return "=IFERROR(" +
                   "IF(" + count + ">=2," +
                   "(" + sumWeightedY + "-" + slope + "*" + sumWeightedX + ")/" + sumWeight +
                   ",\"\")" +
                   ",\"\")";
        }

        /// <summary>
        /// R² = numerator² / (x-denominator × y-denominator). For concentrations 1, 2, 4 and
        /// responses 2, 4, 8 the sums are Σw 3, ΣwX 7, ΣwY 14, ΣwXX 21, ΣwYY 84 and ΣwXY 42, which
        /// gives slope 28/14 = 2, intercept 0 and R² = 784 / (14 × 56) = 1.
        /// </summary>
        private static string BuildLinearRSquaredFormulaFromParts(
            string count,
            string sumWeight,
            string sumWeightedX,
            string sumWeightedY,
            string sumWeightedXX,
            string sumWeightedYY,
            string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string xDenominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            string yDenominator = BuildLinearYDenominator(sumWeight, sumWeightedY, sumWeightedYY);

            return "=IFERROR(" +
                   "IF(" + count + ">=2," +
                   "POWER(" + numerator + ",2)/(" + xDenominator + "*" + yDenominator + ")" +
                   ",\"\")" +
                   ",\"\")";
        }

        /// <summary>
        /// Correlation r = numerator / √(x-denominator × y-denominator), which keeps the sign that
        /// R² loses.
        /// </summary>
        private static string BuildLinearCorrelationFormulaFromParts(
            string count,
            string sumWeight,
            string sumWeightedX,
            string sumWeightedY,
            string sumWeightedXX,
            string sumWeightedYY,
            string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string xDenominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            string yDenominator = BuildLinearYDenominator(sumWeight, sumWeightedY, sumWeightedYY);

            return "=IFERROR(" +
                   "IF(" + count + ">=2," +
                   numerator + "/SQRT(" + xDenominator + "*" + yDenominator + ")" +
                   ",\"\")" +
                   ",\"\")";
        }

        /// <summary>
        /// Joins the terms into one bracketed sum, such as "(a+b+c)", so it can be dropped into
        /// larger expressions.
        /// </summary>
        private static string BuildFormulaSum(List<string> terms)
        {
            return "(" + string.Join("+", terms) + ")";
        }

        /// <summary>
        /// G17 with the invariant culture gives round-trip precision and a dot decimal, so the
        /// formula text parses the same under any culture.
        /// </summary>
        private static string FormatFormulaNumber(double value)
        {
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds SUMPRODUCT expressions for the weighted sums over whole ranges. Every sum counts
        /// only pairs where both concentration and response are numbers, which drops "X", "ND" and
        /// blank cells.
        /// </summary>
        private static void BuildRegressionFormulaParts(
            string concentrationRange,
            string responseRange,
            CalibrationWeightingMode weightingMode,
            out string count,
            out string sumWeight,
            out string sumWeightedX,
            out string sumWeightedY,
            out string sumWeightedXX,
            out string sumWeightedYY,
            out string sumWeightedXY)
        {
            // Without weighting, each weight is 1, so Σw equals the count of valid pairs.
            if (weightingMode == CalibrationWeightingMode.None)
            {
                count = BuildValidPairSumProduct(concentrationRange, responseRange);
                sumWeight = count;
                sumWeightedX = BuildValidPairSumProduct(concentrationRange, responseRange, concentrationRange);
                sumWeightedY = BuildValidPairSumProduct(concentrationRange, responseRange, responseRange);
                sumWeightedXX = BuildValidPairSumProduct(concentrationRange, responseRange, concentrationRange, concentrationRange);
                sumWeightedYY = BuildValidPairSumProduct(concentrationRange, responseRange, responseRange, responseRange);
                sumWeightedXY = BuildValidPairSumProduct(concentrationRange, responseRange, concentrationRange, responseRange);
                return;
            }

            // With weighting, the weight is an array formula over the concentration range, and
            // pairs with a concentration of 0 or below get weight 0.
            string weightRange = BuildCalibrationWeightFormula(concentrationRange, weightingMode);
            // Weighted counts include only positive concentrations, matching the pairs that get a
            // non-zero weight.
            string positiveConcentration = "--(" + concentrationRange + ">0)";
            count = BuildValidPairSumProduct(concentrationRange, responseRange, positiveConcentration);
            sumWeight = BuildValidPairSumProduct(concentrationRange, responseRange, weightRange);
            sumWeightedX = BuildValidPairSumProduct(concentrationRange, responseRange, weightRange, concentrationRange);
            sumWeightedY = BuildValidPairSumProduct(concentrationRange, responseRange, weightRange, responseRange);
            sumWeightedXX = BuildValidPairSumProduct(concentrationRange, responseRange, weightRange, concentrationRange, concentrationRange);
            sumWeightedYY = BuildValidPairSumProduct(concentrationRange, responseRange, weightRange, responseRange, responseRange);
            sumWeightedXY = BuildValidPairSumProduct(concentrationRange, responseRange, weightRange, concentrationRange, responseRange);
        }

        /// <summary>
        /// Weight formula for each cell: 1/x or 1/x² for x &gt; 0, and 0 otherwise. For x = 4 that
        /// gives 0.25 or 0.0625.
        /// </summary>
        private static string BuildCalibrationWeightFormula(string concentrationRange, CalibrationWeightingMode weightingMode)
        {
            if (weightingMode == CalibrationWeightingMode.InverseX)
            {
                // For x ≤ 0 the term adds 1 − x, making the denominator exactly 1, while the
                // numerator is 0. This avoids a division by zero at x = 0 and gives weight 0.
                return "--(" + concentrationRange + ">0)/(" + concentrationRange + "+--(" + concentrationRange + "<=0)*(1-" + concentrationRange + "))";
            }

            if (weightingMode == CalibrationWeightingMode.InverseXSquare)
            {
                // For x ≤ 0 the denominator becomes x² + 1, which is at least 1, and the numerator
                // is 0.
                return "--(" + concentrationRange + ">0)/(POWER(" + concentrationRange + ",2)+--(" + concentrationRange + "<=0))";
            }

            // Unweighted mode uses a constant weight of 1.
            return "1";
        }

        /// <summary>
        /// Combines the validity masks with any extra factors in one SUMPRODUCT. With no extra
        /// factors it counts valid pairs.
        /// </summary>
        private static string BuildValidPairSumProduct(string concentrationRange, string responseRange, params string[] terms)
        {
            // "--" turns TRUE/FALSE into 1/0, so a pair where either cell is not a number
            // contributes 0 to every product.
            var formulaTerms = new List<string>
            {
                "--ISNUMBER(" + concentrationRange + ")",
                "--ISNUMBER(" + responseRange + ")"
            };

            if (terms != null && terms.Length > 0)
            {
                formulaTerms.AddRange(terms);
            }

            return "SUMPRODUCT(" + string.Join(",", formulaTerms.ToArray()) + ")";
        }

        /// <summary>
        /// Common numerator Σw·ΣwXY − ΣwX·ΣwY, shared by slope, R² and correlation.
        /// </summary>
        private static string BuildLinearNumerator(string sumWeight, string sumWeightedX, string sumWeightedY, string sumWeightedXY)
        {
            return "(" + sumWeight + "*" + sumWeightedXY +
                   "-" + sumWeightedX + "*" + sumWeightedY + ")";
        }

        /// <summary>
        /// x-spread term Σw·ΣwXX − (ΣwX)². It is zero when all points share one concentration.
        /// </summary>
        private static string BuildLinearXDenominator(string sumWeight, string sumWeightedX, string sumWeightedXX)
        {
            return "(" + sumWeight + "*" + sumWeightedXX +
                   "-POWER(" + sumWeightedX + ",2))";
        }

        /// <summary>
        /// y-spread term Σw·ΣwYY − (ΣwY)², used by R² and correlation.
        /// </summary>
        private static string BuildLinearYDenominator(string sumWeight, string sumWeightedY, string sumWeightedYY)
        {
            return "(" + sumWeight + "*" + sumWeightedYY +
                   "-POWER(" + sumWeightedY + ",2))";
        }

        /// <summary>
        /// Paints point cells by back-calculation error and paints the zero-intercept R², R² and
        /// correlation cells by value. It finds columns by header and scans rows from 2, stopping
        /// after 100 non-data rows once data has been seen.
        /// </summary>
        private void ApplyCalibrationQualityColors(IWorksheet worksheet)
        {
            if (worksheet == null)
            {
                return;
            }

            // The linear model is assumed when the list is missing or at index 0, matching the
            // calc formulas in Calibration_Click.
            bool interceptEnabled = this.listbox_regressionModel == null || this.listbox_regressionModel.SelectedIndex == 0;
            ApplyCalibrationPointQualityColors(worksheet, interceptEnabled);

            IRange cells = worksheet.Cells;
            // Header matching is exact apart from case, so "R^2" does not match "R^2
            // (Intercept=0)".
            int zeroR2Col = FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)");
            int r2Col = FindCalibrationHeaderColumn(cells, "R^2");
            int correlCol = FindCalibrationHeaderColumn(cells, "Correl");
            bool foundCalibrationRow = false;
            int emptyRowCount = 0;

            // Rows 0 and 1 are the header and concentration rows; the gap counter lets blank rows
            // inside the data pass.
            for (int row = 2; row < 10000; row++)
            {
                if (!IsCalibrationDataRow(cells, row))
                {
                    if (foundCalibrationRow)
                    {
                        emptyRowCount++;
                        // More than 100 non-data rows after the last compound ends the scan early.
                        if (emptyRowCount > 100)
                        {
                            break;
                        }
                    }
                    continue;
                }

                foundCalibrationRow = true;
                emptyRowCount = 0;
                ApplyCalibrationQualityColor(cells, row, zeroR2Col);
                ApplyCalibrationQualityColor(cells, row, r2Col);
                ApplyCalibrationQualityColor(cells, row, correlCol);
            }
        }

        /// <summary>
        /// For each data row, back-calculates each point from the active model. The cell is white
        /// within 20% of nominal, pink beyond 20% and red beyond 50%. Points that cannot be
        /// evaluated are reset to white, so earlier colours do not linger.
        /// </summary>
        private static void ApplyCalibrationPointQualityColors(IWorksheet worksheet, bool interceptEnabled)
        {
            if (worksheet == null)
            {
                return;
            }

            IRange cells = worksheet.Cells;
            // Point columns end just left of the first fit column; the plain "Slope" header is the
            // fallback.
            int zeroInterceptSlopeCol = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
            if (zeroInterceptSlopeCol < 0)
            {
                zeroInterceptSlopeCol = FindCalibrationHeaderColumn(cells, "Slope");
            }

            // The active model's slope: "Slope" for the linear model, "Slope (Intercept=0)"
            // otherwise.
            int slopeCol = FindCalibrationHeaderColumn(cells, interceptEnabled ? "Slope" : "Slope (Intercept=0)");
            int interceptCol = FindCalibrationHeaderColumn(cells, "Intercept");
            if (zeroInterceptSlopeCol < 0 || slopeCol < 0)
            {
                return;
            }

            // After X columns have been moved out, the points run from column 6 to just before the
            // fit block.
            int lastPointColumn = zeroInterceptSlopeCol - 1;
            if (lastPointColumn < CalibrationFirstPointColumn)
            {
                return;
            }

            bool foundCalibrationRow = false;
            int emptyRowCount = 0;
            for (int row = 2; row < 10000; row++)
            {
                if (!IsCalibrationDataRow(cells, row))
                {
                    if (foundCalibrationRow)
                    {
                        emptyRowCount++;
                        if (emptyRowCount > 100)
                        {
                            break;
                        }
                    }
                    continue;
                }

                foundCalibrationRow = true;
                emptyRowCount = 0;

                double slope;
                // Slopes that are not finite or are 1e-20 or smaller in magnitude are rejected,
                // which keeps the division below from blowing up.
                bool slopeValid = TryReadCalibrationDouble(cells[row, slopeCol], out slope) &&
                                  !double.IsNaN(slope) &&
                                  !double.IsInfinity(slope) &&
                                  Math.Abs(slope) > 1e-20;
                double intercept = 0.0;
                // The zero-intercept model needs no intercept and leaves it at 0.
                bool interceptValid = !interceptEnabled ||
                                      (interceptCol >= 0 &&
                                       TryReadCalibrationDouble(cells[row, interceptCol], out intercept) &&
                                       !double.IsNaN(intercept) &&
                                       !double.IsInfinity(intercept));

                for (int col = CalibrationFirstPointColumn; col <= lastPointColumn; col++)
                {
                    IRange pointCell = cells[row, col];
                    double response;
                    double concentration;
                    // The concentration comes from row 1, or from row 2 when row 1 is not a
                    // number. After Weighting_Click scales row 1 into a formula, row 1 still gives
                    // its value.
                    if (!slopeValid ||
                        !interceptValid ||
                        !TryReadCalibrationDouble(pointCell, out response) ||
                        (!TryReadCalibrationDouble(cells[1, col], out concentration) &&
                         !TryReadCalibrationDouble(cells[2, col], out concentration)))
                    {
                        pointCell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                        continue;
                    }

                    // For example, response 120, intercept 20 and slope 10 give 10; with nominal
                    // 10 the cell stays white.
                    double backCalculated = (response - intercept) / slope;
                    if (double.IsNaN(backCalculated) || double.IsInfinity(backCalculated))
                    {
                        pointCell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                    }
                    else if (concentration * 0.5 > backCalculated || concentration * 1.5 < backCalculated)
                    {
                        // Red when the back-calculated value is below half or above 1.5 times the
                        // nominal; for nominal 10 that is outside 5 to 15.
                        pointCell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 108, 108);
                    }
                    else if (concentration * 0.8 > backCalculated || concentration * 1.2 < backCalculated)
                    {
                        pointCell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
                    }
                    else
                    {
                        pointCell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                    }
                }
            }
        }

        /// <summary>
        /// Adds value-based conditional formats to the three fit-statistic columns, so their
        /// colours follow recalculation without code running.
        /// </summary>
        private static void ApplyCalibrationQualityConditionalFormats(IWorksheet worksheet)
        {
            if (worksheet == null)
            {
                return;
            }

            IRange cells = worksheet.Cells;
            ApplyCalibrationQualityConditionalFormat(cells, FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)"));
            ApplyCalibrationQualityConditionalFormat(cells, FindCalibrationHeaderColumn(cells, "R^2"));
            ApplyCalibrationQualityConditionalFormat(cells, FindCalibrationHeaderColumn(cells, "Correl"));
        }

        private static void ApplyCalibrationQualityConditionalFormat(IRange cells, int column)
        {
            if (column < 0)
            {
                return;
            }

            IRange rule = cells[2, column, 9999, column];
            IFormatConditions formatConditions = rule.FormatConditions;
            // Existing conditions on the range are deleted first, so repeated runs do not pile up
            // rules.
            formatConditions.Delete();

            IFormatCondition excellent = formatConditions.Add(
                FormatConditionType.CellValue,
                FormatConditionOperator.GreaterEqual,
                "0.99",
                "");
            excellent.Interior.Color = SpreadsheetGear.Color.FromArgb(224, 255, 224);
            // StopIfTrue lets a value of exactly 0.99, which also meets "between", take only the
            // green rule.
            excellent.StopIfTrue = true;

            IFormatCondition acceptable = formatConditions.Add(
                FormatConditionType.CellValue,
                FormatConditionOperator.Between,
                "0.9",
                "0.99");
            acceptable.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 175);
            acceptable.StopIfTrue = true;

            IFormatCondition poor = formatConditions.Add(
                FormatConditionType.CellValue,
                FormatConditionOperator.Less,
                "0.9",
                "");
            poor.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
            poor.StopIfTrue = true;
        }

        /// <summary>
        /// Paints one statistic cell directly with the same thresholds as the conditional formats:
        /// ≥ 0.99 green, ≥ 0.9 yellow, lower pink, grey when not a number. A missing column (−1) is
        /// skipped.
        /// </summary>
        private static void ApplyCalibrationQualityColor(IRange cells, int row, int column)
        {
            if (column < 0)
            {
                return;
            }

            IRange cell = cells[row, column];
            double value;
            if (TryReadCalibrationDouble(cell, out value))
            {
                if (value >= 0.99)
                {
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(224, 255, 224);
                }
                else if (value >= 0.9)
                {
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 175);
                }
                else
                {
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
                }
            }
            else
            {
                cell.Interior.Color = SpreadsheetGear.Color.FromArgb(224, 224, 224);
            }
        }

        /// <summary>
        /// Finds the selected Calibration row, builds a curve model from its points under the lock,
        /// then shows the curve window after the lock is released, because the window's apply
        /// action takes the lock itself.
        /// </summary>
        private void CalibrationCurve_Click(object sender, RoutedEventArgs e)
        {
            CalibrationCurveModel model = null;
            string error = "";

            // The lock is released in finally, including on the early returns.
            this.workbookView.GetLock();
            try
            {
                IWorksheet calibrationWorksheet = this.workbookView.ActiveWorkbook.Worksheets["Calibration"];
                int selectedRow = GetSelectedCalibrationRow(calibrationWorksheet);
                if (!TryBuildCalibrationCurveModel(calibrationWorksheet, selectedRow, out model, out error))
                {
                    this.TextBox_update.Text = "Curve: " + error + " " + DateTime.Now.ToString();
                    return;
                }

                try
                {
                    this.workbookView.ActiveWorksheet = calibrationWorksheet;
                }
                catch
                {
                    // The graph can still be displayed from the extracted values.
                }
            }
            catch (Exception ex)
            {
                this.TextBox_update.Text = "Curve error: " + ex.Message + " " + DateTime.Now.ToString();
                return;
            }
            finally
            {
                this.workbookView.ReleaseLock();
            }

            // The window receives the model with ApplyCurveAction bound to
            // ApplyCalibrationCurveModel, so applying a curve rewrites this sheet.
            var curveWindow = new CalibrationCurveWindow(model);
            curveWindow.Owner = this;
            curveWindow.Show();
            this.TextBox_update.Text = "Curve shown: " + model.Comment + " " + DateTime.Now.ToString();
        }

        /// <summary>
        /// Uses the active cell's row when Calibration is the visible sheet and that row is a data
        /// row. Otherwise it takes the nearest data row within 50 rows, checking below before above
        /// at each distance, and finally the first data row; −1 if there is none.
        /// </summary>
        private int GetSelectedCalibrationRow(IWorksheet calibrationWorksheet)
        {
            IRange cells = calibrationWorksheet.Cells;
            int selectedRow = -1;

            try
            {
                // ActiveCell is used only when the visible sheet is Calibration, so a cell on
                // another sheet does not choose the row.
                if (this.workbookView.ActiveWorksheet != null &&
                    string.Equals(this.workbookView.ActiveWorksheet.Name, calibrationWorksheet.Name, StringComparison.OrdinalIgnoreCase) &&
                    this.workbookView.ActiveCell != null)
                {
                    selectedRow = this.workbookView.ActiveCell.Row;
                }
            }
            catch
            {
                // ActiveCell is optional; the nearest computed calibration row is used.
            }

            if (IsCalibrationDataRow(cells, selectedRow))
            {
                return selectedRow;
            }

            // A negative selectedRow, meaning no usable active cell, skips straight to the first
            // data row.
            if (selectedRow >= 0)
            {
                for (int offset = 1; offset <= 50; offset++)
                {
                    int below = selectedRow + offset;
                    if (IsCalibrationDataRow(cells, below))
                    {
                        return below;
                    }

                    int above = selectedRow - offset;
                    if (IsCalibrationDataRow(cells, above))
                    {
                        return above;
                    }
                }
            }

            // −1 when the sheet has no data rows; TryBuildCalibrationCurveModel turns that into an
            // error message.
            return FindFirstCalibrationDataRow(cells);
        }

        /// <summary>
        /// First row from 2 to 9999 that passes IsCalibrationDataRow, or −1.
        /// </summary>
        private static int FindFirstCalibrationDataRow(IRange cells)
        {
            for (int row = 2; row < 10000; row++)
            {
                if (IsCalibrationDataRow(cells, row))
                {
                    return row;
                }
            }

            return -1;
        }

        /// <summary>
        /// A data row is row 2 or later with a non-blank name other than the header text "Compound
        /// name". Rows 0 and 1 hold headers and concentrations.
        /// </summary>
        private static bool IsCalibrationDataRow(IRange cells, int row)
        {
            if (row < 2)
            {
                return false;
            }

            string compoundName = (cells[row, 0].Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(compoundName))
            {
                return false;
            }

            return !string.Equals(compoundName, "Compound name", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the positive concentration and response pairs of one row, marks points that an
        /// applied subset formula left out, fits the regression in code and adds back-calculated
        /// values. The slope column locates the end of the point range.
        /// </summary>
        private bool TryBuildCalibrationCurveModel(IWorksheet worksheet, int row, out CalibrationCurveModel model, out string errorMessage)
        {
            model = null;
            errorMessage = "";
            if (row < 0)
            {
                errorMessage = "select a Calibration row after running Calibration";
                return false;
            }

            IRange cells = worksheet.Cells;
            // The zero-intercept slope is the first fit column; when it is missing, the plain
            // "Slope" column marks the same boundary.
            int slopeCol = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
            if (slopeCol < 0)
            {
                slopeCol = FindCalibrationHeaderColumn(cells, "Slope");
            }

            if (slopeCol < 0)
            {
                errorMessage = "run Calibration first";
                return false;
            }

            // The row's own weighting label wins over the combo box, so the curve matches the
            // formulas the row holds.
            CalibrationWeightingMode weightingMode = GetCalibrationWeightingModeFromSheet(cells, row);

            // Points run from column 6 up to the column before the fit block.
            int lastPointColumn = Math.Max(CalibrationFirstPointColumn, slopeCol - 1);
            var points = new List<CalibrationCurvePoint>();
            for (int col = CalibrationFirstPointColumn; col <= lastPointColumn; col++)
            {
                double concentration;
                // Row 2 is the fallback for the concentration, as in the colouring code.
                if (!TryReadCalibrationDouble(cells[1, col], out concentration) &&
                    !TryReadCalibrationDouble(cells[2, col], out concentration))
                {
                    continue;
                }

                double response;
                // Non-positive concentrations and responses are skipped, so blanks, ND and zero
                // standards never become points.
                if (!TryReadCalibrationDouble(cells[row, col], out response) ||
                    concentration <= 0 ||
                    response <= 0)
                {
                    continue;
                }

                string sampleName = (cells[0, col].Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(sampleName))
                {
                    sampleName = "Column " + (col + 1).ToString(CultureInfo.InvariantCulture);
                }

                points.Add(new CalibrationCurvePoint
                {
                    SampleName = sampleName,
                    Concentration = concentration,
                    Response = response,
                    SourceRow = row,
                    SourceColumn = col
                });
            }

            if (points.Count < 2)
            {
                errorMessage = "no calibration points on the selected row";
                return false;
            }

            // Same model choice as the colouring code: the linear model when the list is missing
            // or at index 0.
            bool interceptEnabled = this.listbox_regressionModel == null || this.listbox_regressionModel.SelectedIndex == 0;
            // If the row's slope holds a subset formula, points it does not reference are marked
            // excluded, so the window opens with the last applied selection.
            ApplyCalibrationPointUseStateFromSlopeFormula(cells, row, interceptEnabled, points);

            double slope;
            double intercept;
            double rSquared;
            // The regression is computed in code from the point list, independent of the sheet
            // formulas.
            if (!TryCalculateRegression(points, interceptEnabled, weightingMode, out slope, out intercept, out rSquared))
            {
                errorMessage = "regression failed";
                return false;
            }

            // For example, slope 2, intercept 1, concentration 10 and response 23 give a
            // back-calculated 11, an error of +10%.
            foreach (CalibrationCurvePoint point in points)
            {
                point.CalculatedResponse = slope * point.Concentration + intercept;
                if (Math.Abs(slope) > 1e-20)
                {
                    point.BackCalculatedConcentration = (point.Response - intercept) / slope;
                    point.ErrorPercent = (point.BackCalculatedConcentration - point.Concentration) / point.Concentration * 100.0;
                }
                else
                {
                    point.BackCalculatedConcentration = double.NaN;
                    point.ErrorPercent = double.NaN;
                }
            }

            // The Adjusted* values start equal to the fit; the window can change them before
            // calling ApplyCurveAction.
            model = new CalibrationCurveModel
            {
                CompoundName = (cells[row, 0].Text ?? "").Trim(),
                Comment = (cells[row, 1].Text ?? "").Trim(),
                InterceptEnabled = interceptEnabled,
                WeightingMode = weightingMode,
                SourceRow = row,
                Slope = slope,
                Intercept = intercept,
                RSquared = rSquared,
                AdjustedSlope = slope,
                AdjustedIntercept = intercept,
                AdjustedRSquared = rSquared,
                Points = points,
                ApplyCurveAction = ApplyCalibrationCurveModel
            };

            return true;
        }

        /// <summary>
        /// Writes formulas for the used points into the row's fit columns without touching point
        /// values. It recalculates and recolours, then sets the Weighting label. Returns null on
        /// success, or an error text.
        /// </summary>
        private string ApplyCalibrationCurveModel(CalibrationCurveModel model)
        {
            if (model == null)
            {
                return "model is null";
            }

            // Excluded, non-finite and unplaced points are dropped. Ordering by concentration only
            // changes the order of terms in the formulas.
            var points = (model.Points ?? new List<CalibrationCurvePoint>())
                .Where(p => p != null &&
                            !p.IsExcluded &&
                            !double.IsNaN(p.Concentration) &&
                            !double.IsInfinity(p.Concentration) &&
                            !double.IsNaN(p.Response) &&
                            !double.IsInfinity(p.Response) &&
                            p.SourceRow >= 0 &&
                            p.SourceColumn >= 0)
                .OrderBy(p => p.Concentration)
                .ToList();

            if (points.Count < 2)
            {
                return "at least two used calibration points are required";
            }

            // The lock is taken here, which is why the curve window is shown only after
            // CalibrationCurve_Click has released it.
            bool lockTaken = false;
            try
            {
                this.workbookView.GetLock();
                lockTaken = true;
                IWorkbook workbook = this.workbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    return "workbook is not available";
                }

                IWorksheet worksheet = workbook.Worksheets["Calibration"];
                IRange cells = worksheet.Cells;
                // The model's row wins; the first point's row is the fallback when no row is set.
                int existingRow = model.SourceRow >= 0 ? model.SourceRow : points[0].SourceRow;

                string count;
                string sumWeight;
                string sumWeightedX;
                string sumWeightedY;
                string sumWeightedXX;
                string sumWeightedYY;
                string sumWeightedXY;
                // The subset formulas contain IF(ISNUMBER(...)) terms, which
                // TryBuildCalibrationCurveModel and weighting later use to recover the selection.
                if (!TryBuildSubsetRegressionFormulaParts(
                    cells,
                    points,
                    model.WeightingMode,
                    out count,
                    out sumWeight,
                    out sumWeightedX,
                    out sumWeightedY,
                    out sumWeightedXX,
                    out sumWeightedYY,
                    out sumWeightedXY))
                {
                    return "failed to build calibration formulas";
                }

                bool statisticsWritten = false;
                // The zero-intercept block and the linear block are each written only when their
                // headers exist; at least one block must be written.
                int zeroSlopeCol = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
                int zeroR2Col = FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)");
                if (zeroSlopeCol >= 0 && zeroR2Col >= 0)
                {
                    cells[existingRow, zeroSlopeCol].Value = BuildZeroInterceptSlopeFormulaFromParts(
                        count,
                        sumWeightedXX,
                        sumWeightedXY);
                    cells[existingRow, zeroR2Col].Value = BuildZeroInterceptRSquaredFormulaFromParts(
                        count,
                        sumWeightedXX,
                        sumWeightedYY,
                        sumWeightedXY);
                    statisticsWritten = true;
                }

                // Correlation is optional; slope, intercept and R² are required for the linear
                // block.
                int slopeCol = FindCalibrationHeaderColumn(cells, "Slope");
                int interceptCol = FindCalibrationHeaderColumn(cells, "Intercept");
                int r2Col = FindCalibrationHeaderColumn(cells, "R^2");
                int correlCol = FindCalibrationHeaderColumn(cells, "Correl");
                if (slopeCol >= 0 && interceptCol >= 0 && r2Col >= 0)
                {
                    cells[existingRow, slopeCol].Value = BuildLinearSlopeFormulaFromParts(
                        count,
                        sumWeight,
                        sumWeightedX,
                        sumWeightedY,
                        sumWeightedXX,
                        sumWeightedXY);
                    cells[existingRow, interceptCol].Value = BuildLinearInterceptFormulaFromParts(
                        count,
                        sumWeight,
                        sumWeightedX,
                        sumWeightedY,
                        sumWeightedXX,
                        sumWeightedXY);
                    cells[existingRow, r2Col].Value = BuildLinearRSquaredFormulaFromParts(
                        count,
                        sumWeight,
                        sumWeightedX,
                        sumWeightedY,
                        sumWeightedXX,
                        sumWeightedYY,
                        sumWeightedXY);
                    if (correlCol >= 0)
                    {
                        cells[existingRow, correlCol].Value = BuildLinearCorrelationFormulaFromParts(
                            count,
                            sumWeight,
                            sumWeightedX,
                            sumWeightedY,
                            sumWeightedXX,
                            sumWeightedYY,
                            sumWeightedXY);
                    }
                    statisticsWritten = true;
                }

                if (!statisticsWritten)
                {
                    return "Calibration statistic columns were not found";
                }

                // Forces recalculation so the colours below see the new formula results. A failure
                // is ignored and the view recalculates later.
                try
                {
                    IWorkbookSet workbookSet = this.workbookView.ActiveWorkbookSet;
                    if (workbookSet != null)
                    {
                        workbookSet.Calculate();
                    }
                }
                catch
                {
                    // Formulas are recalculated by the viewer when available.
                }

                // Colours are painted while the lock is held.
                ApplyCalibrationQualityColors(worksheet);
                int weightingCol = FindCalibrationHeaderColumn(cells, "Weighting");
                if (weightingCol >= 0)
                {
                    cells[existingRow, weightingCol].Value = CalibrationWeighting.GetDisplayName(model.WeightingMode);
                }
                this.TextBox_update.Text = "Curve applied without deleting point values: " + model.Comment + " " + DateTime.Now.ToString();
                // Null signals success to the window.
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (lockTaken)
                {
                    this.workbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Reads slope, intercept and R² of the active model from the sheet. Intercept stays 0 for
        /// the zero-intercept model. A missing R² value does not fail the read and leaves NaN when
        /// it cannot be parsed.
        /// </summary>
        private static bool TryReadRegressionFromSheet(IRange cells, int row, bool interceptEnabled, out double slope, out double intercept, out double rSquared)
        {
            slope = double.NaN;
            intercept = 0.0;
            rSquared = double.NaN;

            int slopeCol = FindCalibrationHeaderColumn(cells, interceptEnabled ? "Slope" : "Slope (Intercept=0)");
            int interceptCol = FindCalibrationHeaderColumn(cells, "Intercept");
            int r2Col = FindCalibrationHeaderColumn(cells, interceptEnabled ? "R^2" : "R^2 (Intercept=0)");
            if (slopeCol < 0 || r2Col < 0)
            {
                return false;
            }

            if (!TryReadCalibrationDouble(cells[row, slopeCol], out slope))
            {
                return false;
            }

            if (interceptEnabled)
            {
                if (interceptCol < 0 || !TryReadCalibrationDouble(cells[row, interceptCol], out intercept))
                {
                    return false;
                }
            }

            // An R² that cannot be read keeps the NaN set at the start while the method still
            // succeeds.
            TryReadCalibrationDouble(cells[row, r2Col], out rSquared);
            return true;
        }

        /// <summary>
        /// Marks as excluded the points whose column does not appear on this row in the slope
        /// formula. It acts only on subset formulas, detected by "IF(ISNUMBER("; range formulas use
        /// "--ISNUMBER(" and leave the points as they are.
        /// </summary>
        private static void ApplyCalibrationPointUseStateFromSlopeFormula(
            IRange cells,
            int row,
            bool interceptEnabled,
            List<CalibrationCurvePoint> points)
        {
            if (cells == null || points == null || points.Count == 0)
            {
                return;
            }

            int slopeCol = FindCalibrationHeaderColumn(cells, interceptEnabled ? "Slope" : "Slope (Intercept=0)");
            if (slopeCol < 0)
            {
                return;
            }

            // Formula text is needed, not the computed value, to see which cells are referenced.
            string formula = GetCellFormulaText(cells[row, slopeCol]);
            if (string.IsNullOrWhiteSpace(formula) ||
                formula.IndexOf("IF(ISNUMBER(", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Fewer than two referenced columns cannot describe a fit, so the points are left
            // unchanged.
            HashSet<int> includedColumns = ExtractCalibrationPointColumnsFromFormula(formula, row);
            if (includedColumns.Count < 2)
            {
                return;
            }

            foreach (CalibrationCurvePoint point in points)
            {
                // Every point gets a state here, so a point included before and left out now
                // becomes excluded.
                point.IsExcluded = !includedColumns.Contains(point.SourceColumn);
            }
        }

        /// <summary>
        /// Returns the cell's formula text, falling back to its value as a string, or "" when both
        /// fail.
        /// </summary>
        private static string GetCellFormulaText(IRange cell)
        {
            if (cell == null)
            {
                return "";
            }

            try
            {
                string formula = Convert.ToString(cell.Formula, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(formula))
                {
                    return formula;
                }
            }
            catch
            {
                // Fall back to Value below.
            }

            // A cell without formula text falls back to its value text.
            try
            {
                return Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds A1-style references, with an optional sheet prefix and $ signs, whose row is this
        /// row, and returns their 0-based columns. For row index 5, references "G6" and "$H$6" give
        /// columns 6 and 7; "G2" is ignored.
        /// </summary>
        private static HashSet<int> ExtractCalibrationPointColumnsFromFormula(string formula, int sourceRow)
        {
            var columns = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(formula))
            {
                return columns;
            }

            // The surrounding lookarounds stop a match in the middle of a longer token, and the
            // text is upper-cased first so lower-case references also match.
            MatchCollection matches = Regex.Matches(
                formula.ToUpperInvariant(),
                @"(?<![A-Z0-9_])(?:'[^']+'!|[A-Z0-9_]+!)?\$?([A-Z]{1,3})\$?(\d+)(?![A-Z0-9_])");
            foreach (Match match in matches)
            {
                int rowNumber;
                // Sheet rows are 1-based, so row 6 in a reference is index 5.
                if (!int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out rowNumber) ||
                    rowNumber - 1 != sourceRow)
                {
                    continue;
                }

                // An unreadable column name returns −1 and is skipped.
                int column = ExcelColumnNameToIndex(match.Groups[1].Value);
                if (column >= 0)
                {
                    columns.Add(column);
                }
            }

            return columns;
        }

        /// <summary>
        /// Converts letters to a 0-based column index in bijective base 26: "A" gives 0, "Z" 25,
        /// "AA" 26 and "AB" 27. Any non-letter gives −1.
        /// </summary>
        private static int ExcelColumnNameToIndex(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return -1;
            }

            int value = 0;
            string normalized = columnName.Trim().ToUpperInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (c < 'A' || c > 'Z')
                {
                    return -1;
                }

                // Each letter counts 1 to 26, so "AA" is 1 × 26 + 1 = 27, which becomes 26 after
                // the final −1.
                value = value * 26 + (c - 'A' + 1);
            }

            return value - 1;
        }

        /// <summary>
        /// Searches the first 500 columns of row 0 for a trimmed, case-insensitive exact match.
        /// Returns the first hit, or −1.
        /// </summary>
        private static int FindCalibrationHeaderColumn(IRange cells, string header)
        {
            for (int col = 0; col < 500; col++)
            {
                string text = (cells[0, col].Text ?? "").Trim();
                if (string.Equals(text, header, StringComparison.OrdinalIgnoreCase))
                {
                    return col;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads a finite number from a cell. Typed doubles, ints and decimals are used directly;
        /// other values and then the displayed text are parsed. ND, X and texts starting with '#'
        /// count as no number.
        /// </summary>
        private static bool TryReadCalibrationDouble(IRange cell, out double value)
        {
            value = 0.0;
            if (cell == null)
            {
                return false;
            }

            // A stored double that is NaN or infinite returns false without trying the text.
            object raw = cell.Value;
            if (raw is double)
            {
                value = (double)raw;
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            if (raw is int)
            {
                value = (int)raw;
                return true;
            }
            if (raw is decimal)
            {
                value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                return true;
            }

            // Strings such as a number stored as text go through the same parse as displayed text.
            string rawText = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (TryParseCalibrationDoubleText(rawText, out value))
            {
                return true;
            }

            // Displayed text is the last resort, for example when the value is a type not handled
            // above.
            return TryParseCalibrationDoubleText(cell.Text, out value);
        }

        /// <summary>
        /// Parses in the invariant culture first, then the current one. The markers ND and X and
        /// error texts such as "#DIV/0!" are refused so they are never taken as zero.
        /// </summary>
        private static bool TryParseCalibrationDoubleText(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            // "X" is the marker for non-standard samples on the concentration row.
            if (text.Equals("ND", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("X", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            // NumberStyles.Float allows signs, decimals and exponents but no thousands separators.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Passes the fit to CalibrationWeighting with unchanged arguments.
        /// </summary>
        private static bool TryCalculateRegression(
            List<CalibrationCurvePoint> points,
            bool interceptEnabled,
            CalibrationWeightingMode weightingMode,
            out double slope,
            out double intercept,
            out double rSquared)
        {
            return CalibrationWeighting.TryCalculateRegression(
                points,
                interceptEnabled,
                weightingMode,
                out slope,
                out intercept,
                out rSquared);
        }

        /// <summary>
        /// Combo index 1 is 1/x and index 2 is 1/x². A missing combo or any other index means no
        /// weighting.
        /// </summary>
        private CalibrationWeightingMode GetSelectedCalibrationWeightingMode()
        {
            if (this.calibrationWeightingComboBox == null)
            {
                return CalibrationWeightingMode.None;
            }

            if (this.calibrationWeightingComboBox.SelectedIndex == 1)
            {
                return CalibrationWeightingMode.InverseX;
            }

            if (this.calibrationWeightingComboBox.SelectedIndex == 2)
            {
                return CalibrationWeightingMode.InverseXSquare;
            }

            return CalibrationWeightingMode.None;
        }

        /// <summary>
        /// Reads the row's "Weighting" label and falls back to the combo box when the column is
        /// missing or the text does not parse.
        /// </summary>
        private CalibrationWeightingMode GetCalibrationWeightingModeFromSheet(IRange cells, int row)
        {
            int weightingCol = FindCalibrationHeaderColumn(cells, "Weighting");
            CalibrationWeightingMode mode;
            if (weightingCol >= 0 && CalibrationWeighting.TryParse(cells[row, weightingCol].Text, out mode))
            {
                return mode;
            }

            return GetSelectedCalibrationWeightingMode();
        }

        /// <summary>
        /// Rewrites every row's fit formulas with the combo box weighting, then recalculates and
        /// recolours. Failures go to the status text.
        /// </summary>
        private void ApplyRegressionWeighting_Click(object sender, RoutedEventArgs e)
        {
            CalibrationWeightingMode weightingMode = GetSelectedCalibrationWeightingMode();

            this.workbookView.GetLock();
            try
            {
                IWorkbook workbook = this.workbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    this.TextBox_update.Text = "Calibration workbook is not available.";
                    return;
                }

                IWorksheet worksheet = workbook.Worksheets["Calibration"];
                string error;
                if (!TryApplyRegressionWeightingToSheet(worksheet, weightingMode, out error))
                {
                    this.TextBox_update.Text = "Weighting failed: " + error;
                    return;
                }

                // Recalculates so the quality colours use the new results.
                IWorkbookSet workbookSet = this.workbookView.ActiveWorkbookSet;
                if (workbookSet != null)
                {
                    workbookSet.Calculate();
                }

                ApplyCalibrationQualityColors(worksheet);
                this.TextBox_update.Text = "Regression weighting applied: " + CalibrationWeighting.GetDisplayName(weightingMode) + " " + DateTime.Now.ToString();
            }
            catch (Exception ex)
            {
                this.TextBox_update.Text = "Weighting failed: " + ex.Message;
            }
            finally
            {
                this.workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Requires all six fit headers. Starting at the first data row and going down to the first
        /// non-data row, it replaces each row's formulas: a row that holds a subset formula keeps
        /// its chosen points with the new weighting, and other rows get full-range formulas.
        /// </summary>
        private static bool TryApplyRegressionWeightingToSheet(IWorksheet worksheet, CalibrationWeightingMode weightingMode, out string errorMessage)
        {
            errorMessage = "";
            if (worksheet == null)
            {
                errorMessage = "Calibration sheet is not available.";
                return false;
            }

            IRange cells = worksheet.Cells;
            int zeroSlopeCol = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
            int slopeCol = FindCalibrationHeaderColumn(cells, "Slope");
            int interceptCol = FindCalibrationHeaderColumn(cells, "Intercept");
            int zeroR2Col = FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)");
            int r2Col = FindCalibrationHeaderColumn(cells, "R^2");
            int correlCol = FindCalibrationHeaderColumn(cells, "Correl");
            // Any missing header means Calibration has not been built, so nothing is changed.
            if (zeroSlopeCol < 0 || slopeCol < 0 || interceptCol < 0 || zeroR2Col < 0 || r2Col < 0 || correlCol < 0)
            {
                errorMessage = "Run Calibration first.";
                return false;
            }

            // The point range ends just left of the zero-intercept slope column.
            int lastPointColumn = zeroSlopeCol - 1;
            if (lastPointColumn < CalibrationFirstPointColumn)
            {
                errorMessage = "No calibration points were found.";
                return false;
            }

            // −1 means no compound rows, which is reported as an error.
            int firstCalibrationRow = FindFirstCalibrationDataRow(cells);
            if (firstCalibrationRow < 0)
            {
                errorMessage = "No calibration rows were found.";
                return false;
            }

            // Adds the "Weighting" header right of Correl when that cell is free; −1 means no
            // label column is written.
            int weightingCol = EnsureCalibrationWeightingColumn(cells, correlCol);
            // Concentrations are read from row 1 for the whole point range, as in
            // Calibration_Click.
            string fixedConcentrationRange = cells[1, CalibrationFirstPointColumn, 1, lastPointColumn].Address;
            // The loop ends at the first non-data row, so rows after a blank gap are not
            // rewritten.
            for (int row = firstCalibrationRow; IsCalibrationDataRow(cells, row); row++)
            {
                string count;
                string sumWeight;
                string sumWeightedX;
                string sumWeightedY;
                string sumWeightedXX;
                string sumWeightedYY;
                string sumWeightedXY;
                // Non-null only when the row's current slope formula is a subset formula that
                // references at least two usable point columns.
                List<CalibrationCurvePoint> appliedPoints = TryBuildAppliedCalibrationSubset(cells, row, CalibrationFirstPointColumn, lastPointColumn, slopeCol);

                // A subset row is rebuilt from the same columns, so points excluded in the curve
                // window stay excluded under the new weighting.
                if (appliedPoints != null)
                {
                    if (!TryBuildSubsetRegressionFormulaParts(
                        cells,
                        appliedPoints,
                        weightingMode,
                        out count,
                        out sumWeight,
                        out sumWeightedX,
                        out sumWeightedY,
                        out sumWeightedXX,
                        out sumWeightedYY,
                        out sumWeightedXY))
                    {
                        // A subset that cannot be rebuilt leaves this row's formulas as they were.
                        continue;
                    }
                }
                else
                {
                    // Rows without a subset use the whole point range of their own row.
                    string responseRange = cells[row, CalibrationFirstPointColumn, row, lastPointColumn].Address;
                    BuildRegressionFormulaParts(
                        fixedConcentrationRange,
                        responseRange,
                        weightingMode,
                        out count,
                        out sumWeight,
                        out sumWeightedX,
                        out sumWeightedY,
                        out sumWeightedXX,
                        out sumWeightedYY,
                        out sumWeightedXY);
                }

                cells[row, zeroSlopeCol].Value = BuildZeroInterceptSlopeFormulaFromParts(
                    count,
                    sumWeightedXX,
                    sumWeightedXY);
                cells[row, zeroR2Col].Value = BuildZeroInterceptRSquaredFormulaFromParts(
                    count,
                    sumWeightedXX,
                    sumWeightedYY,
                    sumWeightedXY);
                cells[row, slopeCol].Value = BuildLinearSlopeFormulaFromParts(
                    count,
                    sumWeight,
                    sumWeightedX,
                    sumWeightedY,
                    sumWeightedXX,
                    sumWeightedXY);
                cells[row, interceptCol].Value = BuildLinearInterceptFormulaFromParts(
                    count,
                    sumWeight,
                    sumWeightedX,
                    sumWeightedY,
                    sumWeightedXX,
                    sumWeightedXY);
                cells[row, r2Col].Value = BuildLinearRSquaredFormulaFromParts(
                    count,
                    sumWeight,
                    sumWeightedX,
                    sumWeightedY,
                    sumWeightedXX,
                    sumWeightedYY,
                    sumWeightedXY);
                cells[row, correlCol].Value = BuildLinearCorrelationFormulaFromParts(
                    count,
                    sumWeight,
                    sumWeightedX,
                    sumWeightedY,
                    sumWeightedXX,
                    sumWeightedYY,
                    sumWeightedXY);
                // Without a label column, rows keep their old weighting text, and
                // GetCalibrationWeightingModeFromSheet may then disagree with the formulas.
                if (weightingCol >= 0)
                {
                    cells[row, weightingCol].Value = CalibrationWeighting.GetDisplayName(weightingMode);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the existing "Weighting" column, or claims the cell right of the correlation
        /// column when it is empty. Returns −1 when that cell is already used.
        /// </summary>
        private static int EnsureCalibrationWeightingColumn(IRange cells, int correlationColumn)
        {
            int existing = FindCalibrationHeaderColumn(cells, "Weighting");
            if (existing >= 0)
            {
                return existing;
            }

            // Only the header cell of the target column is checked, not the data cells below it.
            int target = correlationColumn + 1;
            if (target >= 0 && string.IsNullOrWhiteSpace(cells[0, target].Text))
            {
                cells[0, target].Value = "Weighting";
                return target;
            }

            return -1;
        }

        /// <summary>
        /// Turns a subset slope formula back into its point list. Each point holds only
        /// concentration and cell position, because the response is referenced by address in the
        /// new formula. Returns null when the formula is not a subset formula or yields fewer than
        /// two points.
        /// </summary>
        private static List<CalibrationCurvePoint> TryBuildAppliedCalibrationSubset(
            IRange cells,
            int row,
            int firstPointColumn,
            int lastPointColumn,
            int slopeColumn)
        {
            string formula = GetCellFormulaText(cells[row, slopeColumn]);
            if (string.IsNullOrWhiteSpace(formula) ||
                formula.IndexOf("IF(ISNUMBER(", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            HashSet<int> includedColumns = ExtractCalibrationPointColumnsFromFormula(formula, row);
            if (includedColumns.Count < 2)
            {
                return null;
            }

            var points = new List<CalibrationCurvePoint>();
            for (int col = firstPointColumn; col <= lastPointColumn; col++)
            {
                if (!includedColumns.Contains(col))
                {
                    continue;
                }

                double concentration;
                // A referenced column without a readable concentration in row 1 or row 2 is
                // dropped.
                if (!TryReadCalibrationDouble(cells[1, col], out concentration) &&
                    !TryReadCalibrationDouble(cells[2, col], out concentration))
                {
                    continue;
                }

                points.Add(new CalibrationCurvePoint
                {
                    Concentration = concentration,
                    SourceRow = row,
                    SourceColumn = col
                });
            }

            // Null tells the caller to fall back to full-range formulas.
            if (points.Count < 2)
            {
                return null;
            }

            return points;
        }

        /// <summary>
        /// Replaces every conditional format on the visible sheet with one data bar scaled between
        /// the two numbers entered, parsed in the current culture. On Calibration this also removes
        /// the R² colour rules.
        /// </summary>
        private void Button_Data_Bar_Click(object sender, RoutedEventArgs e)
        {
            string minText = this.TextBox_DataBarMin.Text;
            string maxText = this.TextBox_DataBarMax.Text;
            double minValue = 0;
            double maxValue = 0;
            double parsedValue = 0;

            if (double.TryParse(minText, out parsedValue))
            {
                minValue = parsedValue;
            }
            else
            {
                this.TextBox_update.Text = "Data bar Min value Error " + DateTime.Now.ToString();


                return;
            }

            if (double.TryParse(maxText, out parsedValue))
            {
                maxValue = parsedValue;
            }
            else
            {
                this.TextBox_update.Text = "Data bar Max value Error " + DateTime.Now.ToString();


                return;
            }

            this.workbookView.GetLock();
            try
            {
                // Applied to all cells of whatever sheet is visible at the time.
                IFormatConditions formatConditions = workbookView.ActiveWorksheet.Cells.FormatConditions;
                formatConditions.Delete();
                IDatabar dataBarCondition = formatConditions.AddDatabar().Databar;
                IDataBarBorder dataBarBorder = dataBarCondition.BarBorder;

                dataBarBorder.Type = DataBarBorderType.Solid;
                dataBarBorder.Color.ThemeColor = SpreadsheetGear.Themes.ColorSchemeIndex.Accent5;


                // Both ends are fixed numbers, so values outside the range show as empty or full
                // bars.
                dataBarCondition.MinPoint.Modify(ConditionValueTypes.Number, minValue);
                dataBarCondition.MaxPoint.Modify(ConditionValueTypes.Number, maxValue);

            }
            finally
            {
                this.workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Scales small standard concentrations by 10^(selected index). It keeps the original
        /// concentration in row 2, turns row 1 and the responses into "× factor" formulas, then
        /// recolours points from the fit columns next to the point block. It assumes the layout
        /// left by Calibration_Click after the row insert.
        /// </summary>
        private void Weighting_Click(object sender, RoutedEventArgs e)
        {
            this.workbookView.GetLock();
            try
            {
                IWorkbook workbook = this.workbookView.ActiveWorkbook;
                List<Sample> SampleList = DataManager.Instance.Samples;
                IRange cellsCal = workbook.Worksheets["Calibration"].Cells;

                //まずは計算行を作る

                int row = 1;
                // pointColumn walks the header row and ends at the first blank header, the gap two
                // columns left of "Slope (Intercept=0)".
                int pointColumn = CalibrationFirstPointColumn;
                double headerConcentration;

                // Index 0 gives factor 1, index 2 gives 100.
                double factor = Math.Pow(10, numberComboBox.SelectedIndex);


                // Column 5 labels the two concentration rows: row 1 is the value used in the
                // calculation, row 2 the original.
                cellsCal[1, 5].Value = "On the calculation";
                cellsCal[2, 5].Value = "Conc.";
                // Header columns that are not standards, such as the fit headers, fail the
                // concentration lookup and are skipped.
                while (cellsCal[0, pointColumn].Text != "")
                {
                    // Only columns whose header yields a concentration are treated as standards.
                    if (TryGetCalibrationConcentration(cellsCal[0, pointColumn].Text, out headerConcentration))
                    {
                        cellsCal[2, pointColumn].Value = cellsCal[1, pointColumn].Text;

                        // Only concentrations below the factor are scaled. For example, with
                        // factor 100, 0.5 becomes "=0.5*100" (50) while 250 is left as it is.
                        if (double.Parse(cellsCal[1, pointColumn].Text) < factor)
                        {
                            row = 3;
                            while (cellsCal[row, pointColumn].Text != "")
                            {
                                if (cellsCal[row, pointColumn].Text != "ND")
                                {
                                    // Responses from row 3 down are multiplied by the same factor,
                                    // and ND cells are kept.
                                    cellsCal[row, pointColumn].Value = "=" + cellsCal[row, pointColumn].Text + "*" + factor.ToString();
                                }
                                row++;
                            }

                            cellsCal[2, pointColumn].Value = cellsCal[1, pointColumn].Text;
                            // Row 1 becomes a formula, and row 2 keeps the original number copied
                            // just above.
                            cellsCal[1, pointColumn].Value = "=" + cellsCal[1, pointColumn].Text + "*" + factor.ToString();
                        }
                    }

                    pointColumn++;
                }

                // Compound rows start at index 3 after the insert; row is counted from 0, so row +
                // 3 is the sheet row.
                row = 0;
                while (cellsCal[row + 3, 0].Text != "")
                {
                    double slope = 0;
                    double intercept = 0;
                    // The column offsets from pointColumn assume the Calibration layout after moving
                    // unknowns. pointColumn + 3 is read for the intercept choice, otherwise pointColumn + 2 with
                    // intercept 0.
                    object fitValue = cellsCal[row + 3, pointColumn + 2].Value;
                    // The linear model reads slope and intercept from pointColumn + 3 and + 4.
                    // Otherwise the zero-intercept slope at pointColumn + 2 is used with intercept
                    // 0.
                    if (listbox_regressionModel.SelectedIndex == 0)
                    {
                        fitValue = cellsCal[row + 3, pointColumn + 3].Value;
                    }
                    if (fitValue == null || !double.TryParse(fitValue.ToString(), out slope))
                    {
                        slope = 0;
                    }
                    // With the zero-intercept model the intercept cell is not read and stays 0.
                    fitValue = listbox_regressionModel.SelectedIndex == 0 ? cellsCal[row + 3, pointColumn + 4].Value : null;
                    if (fitValue == null || !double.TryParse(fitValue.ToString(), out intercept))
                    {
                        intercept = 0;
                    }

                    // Same colouring as ApplyCalibrationPointQualityColors, using the possibly
                    // scaled concentration from row 1: red outside 50–150% of nominal, pink
                    // outside 80–120%, white otherwise.
                    for (int j = CalibrationFirstPointColumn; j < pointColumn; j++)
                    {
                        double response;
                        double concentration;
                        if (cellsCal[row + 3, j].Value?.ToString() != null & cellsCal[1, j].Value?.ToString() != null)
                        {
                            if (double.TryParse(cellsCal[row + 3, j].Value.ToString(), out response) == false)
                            {
                                response = 0;
                                concentration = 0;
                            }
                            if (double.TryParse(cellsCal[1, j].Value.ToString(), out concentration) == false)
                            {
                                response = 0;
                                concentration = 0;
                            }
                        }
                        else
                        {
                            response = 0;
                            concentration = 0;
                        }

                        // For example, nominal 10 and back-calculated 13 exceed 12 and give pink;
                        // 16 exceeds 15 and gives red.
                        if (concentration * 0.5 > (response - intercept) / slope || concentration * 1.5 < (response - intercept) / slope)
                        {
                            cellsCal[row + 3, j].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 108, 108);

                        }
                        else if (concentration * 0.8 > (response - intercept) / slope || concentration * 1.2 < (response - intercept) / slope)
                        {
                            cellsCal[row + 3, j].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);

                        }
                        else
                        {
                            cellsCal[row + 3, j].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                        }

                    }


                    row++;
                }
            }
            finally
            {
                this.workbookView.ReleaseLock();
            }
        }
    }
}
