/*
 * Shows the scores of a principal component analysis (PCA) of a compound-by-sample matrix as a
 * scatter plot. On the same raw matrix it runs OPLS-DA, volcano, box-plot and dendrogram analyses,
 * each on its own tab. Tab switches, group changes and threshold edits clear the stored report of
 * the affected analysis. While its tab is showing, they queue a rerun on the dispatcher. The
 * queued rerun fires only if the tab is still selected and the analysis is neither running nor
 * already has a result. The initializingControls flag is held while controls are filled from code,
 * so that their change handlers do nothing. The statistics (Welch test, incomplete beta, average
 * linkage, pseudo-count fold change) are static helpers over plain arrays and lists. An async
 * AutoPilot entry point drives the same UI path and returns a report even when it stops early.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// The PCA scores on display. The grid is bound to this same list instance, so its contents
        /// are edited in place rather than the list being replaced.
        /// </summary>
        private readonly List<PcaScorePoint> scorePoints = new List<PcaScorePoint>();
        /// <summary>
        /// Explained-variance fractions of the two components. They are multiplied by 100 for the
        /// axis titles, so 0.423 shows as "PC1 (42.3%)".
        /// </summary>
        private double pc1Variance;
        private double pc2Variance;
        private readonly string scoreLabel;
        /// <summary>
        /// Lower-case plural of scoreLabel, built by appending "s" ("Sample" gives "samples"). It
        /// is used in the summary line.
        /// </summary>
        private readonly string scoreLabelPlural;
        private readonly string quantMode;
        private readonly string preprocessDescription;
        private readonly List<string> rawSampleNames;
        private readonly List<string> rawCompoundNames;
        /// <summary>
        /// Indexed [compound, sample]; may be null. Readers bound the sample index by both this
        /// matrix's second dimension and rawSampleNames.Count.
        /// </summary>
        private readonly double[,] rawValuesByCompoundSample;
        /// <summary>
        /// Not readonly because RefreshSampleGroupControls swaps in the provider's newer list when
        /// the groups change.
        /// </summary>
        private List<string> rawSampleGroupNames;
        private readonly int preprocessMode;
        private readonly int missingValueMode;
        /// <summary>
        /// Called to reread the current sample groups; its list is compared with
        /// rawSampleGroupNames to detect edits.
        /// </summary>
        private readonly Func<List<string>> sampleGroupNameProvider;
        /// <summary>
        /// Recomputes PCA on a list of compound indices and returns the new scores.
        /// </summary>
        private readonly Func<IList<int>, PcaExecutionResult> pcaRunner;
        /// <summary>
        /// Writes one report. An empty or whitespace return means success; any other text is the
        /// error shown in the status bar.
        /// </summary>
        private readonly Func<StatisticsReportData, string> reportWriter;

        /// <summary>
        /// Read once from AppConfig in the constructor; the zoom scaling clamps it to 4..80 before
        /// use.
        /// </summary>
        private readonly double configuredPointSize;
        /// <summary>
        /// Percentage read once from AppConfig. ApplyPointOpacity clamps it to 0..100 and turns it
        /// into an alpha byte.
        /// </summary>
        private readonly int pointOpacityPercent;
        /// <summary>
        /// A fixed ten-colour palette.
        /// </summary>
        private readonly Color[] palette =
        {
            Color.FromRgb(31, 119, 180),
            Color.FromRgb(255, 127, 14),
            Color.FromRgb(44, 160, 44),
            Color.FromRgb(214, 39, 40),
            Color.FromRgb(148, 103, 189),
            Color.FromRgb(140, 86, 75),
            Color.FromRgb(227, 119, 194),
            Color.FromRgb(127, 127, 127),
            Color.FromRgb(188, 189, 34),
            Color.FromRgb(23, 190, 207)
        };

        /// <summary>
        /// While true, control change handlers return at once, because the changes come from code
        /// filling the controls rather than from the user. It is true from the constructor until
        /// Window_Loaded ends.
        /// </summary>
        private bool initializingControls;
        /// <summary>
        /// True once scorePoints holds a valid PCA result for the current compound selection. It
        /// decides whether selecting the PCA tab reruns PCA.
        /// </summary>
        private bool pcaCalculated;
        private bool pcaRunInProgress;
        /// <summary>
        /// Set while a PCA redraw is waiting on the dispatcher, so repeated requests collapse into
        /// one render.
        /// </summary>
        private bool pcaRenderQueued;
        private bool oplsRunInProgress;
        private bool volcanoRunInProgress;
        private bool dendrogramRunInProgress;
        private bool dendrogramRenderQueued;
        private bool renderingDendrogramHeatMap;

        private AxisX xAxis;
        private AxisY yAxis;
        private readonly List<PointLineSeries> samplePointSeries = new List<PointLineSeries>();
        private readonly List<AnnotationXY> sampleLabelAnnotations = new List<AnnotationXY>();
        private AnnotationXY selectedPointLabel;
        private PointLineSeries zeroHorizontalLine;
        private PointLineSeries zeroVerticalLine;
        /// <summary>
        /// Axis spans after the last fit. They are the reference against which zooming rescales
        /// points and labels. They start at 1 so the ratio is defined before the first fit.
        /// </summary>
        private double initialXSpan = 1;
        private double initialYSpan = 1;

        private AxisX oplsXAxis;
        private AxisY oplsYAxis;
        private readonly List<PointLineSeries> oplsPointSeries = new List<PointLineSeries>();
        private readonly List<AnnotationXY> oplsLabelAnnotations = new List<AnnotationXY>();
        private List<OplsDaScorePoint> oplsDaPoints = new List<OplsDaScorePoint>();
        private double oplsInitialXSpan = 1;
        private double oplsInitialYSpan = 1;
        /// <summary>
        /// A null value means there is no valid OPLS-DA result. Selecting the OPLS tab then queues
        /// a rerun, and the report button stays off.
        /// </summary>
        private StatisticsReportData currentOplsReport;

        private AxisX volcanoXAxis;
        private AxisY volcanoYAxis;
        private readonly List<AnnotationXY> volcanoLabelAnnotations = new List<AnnotationXY>();
        /// <summary>
        /// Volcano rows on display. Each PlotVolcano call replaces this list, which is also the
        /// grid's ItemsSource.
        /// </summary>
        private List<VolcanoPoint> volcanoPoints = new List<VolcanoPoint>();
        private StatisticsReportData currentVolcanoReport;

        private AxisX boxXAxis;
        private AxisY boxYAxis;
        private List<BoxPlotPoint> boxPlotPoints = new List<BoxPlotPoint>();
        /// <summary>
        /// The series that mark the selected compound on the box plot.
        /// </summary>
        private PointLineSeries selectedBoxPlotHighlightSeries;
        private PointLineSeries selectedBoxPlotCenterLineSeries;
        private StatisticsReportData currentBoxPlotReport;

        /// <summary>
        /// A non-null heat map makes selecting the dendrogram tab redraw it instead of recomputing
        /// it.
        /// </summary>
        private DendrogramHeatMapData currentDendrogramHeatMap;
        private StatisticsReportData currentDendrogramReport;

        /// <summary>
        /// Takes the initial PCA scores (empty when none were computed) and the raw Summary data
        /// that every other analysis reads. The runner recomputes PCA on a compound subset, the
        /// provider rereads the sample groups, and the writer writes a report sheet; a null writer
        /// keeps the report buttons disabled.
        /// </summary>
        public PcaScatterWindow(
            List<PcaScorePoint> scores,
            double pc1Variance,
            double pc2Variance,
            string scoreLabel,
            string quantMode,
            string preprocessDescription,
            bool showLabels,
            List<string> rawSampleNames,
            List<string> rawCompoundNames,
            double[,] rawValuesByCompoundSample,
            List<string> rawSampleGroupNames,
            int preprocessMode,
            int missingValueMode,
            Func<List<string>> sampleGroupNameProvider,
            Func<IList<int>, PcaExecutionResult> pcaRunner,
            Func<StatisticsReportData, string> reportWriter)
        {
            // Raised before InitializeComponent, so that events fired while the XAML loads and
            // while the code below sets LabelsCheck do not reach the handlers.
            initializingControls = true;
            InitializeComponent();

            // A null scores list is treated as no scores, which leaves pcaCalculated false.
            if (scores != null)
            {
                scorePoints.AddRange(scores);
            }

            this.pc1Variance = pc1Variance;
            this.pc2Variance = pc2Variance;
            // A blank label falls back to "Sample".
            this.scoreLabel = string.IsNullOrWhiteSpace(scoreLabel) ? "Sample" : scoreLabel;
            scoreLabelPlural = this.scoreLabel.ToLowerInvariant() + "s";
            // Null texts become empty strings and null lists become empty lists, so later code can
            // use Count and string concatenation without null checks.
            this.quantMode = quantMode ?? "";
            this.preprocessDescription = preprocessDescription ?? "";
            this.rawSampleNames = rawSampleNames ?? new List<string>();
            this.rawCompoundNames = rawCompoundNames ?? new List<string>();
            this.rawValuesByCompoundSample = rawValuesByCompoundSample;
            this.rawSampleGroupNames = rawSampleGroupNames ?? new List<string>();
            this.preprocessMode = preprocessMode;
            this.missingValueMode = missingValueMode;
            this.sampleGroupNameProvider = sampleGroupNameProvider;
            this.pcaRunner = pcaRunner;
            this.reportWriter = reportWriter;
            configuredPointSize = AppConfig.GetPcaPointSize();
            pointOpacityPercent = AppConfig.GetPcaPointOpacity();
            // A window opened without scores has no PCA yet, so the first selection of the PCA tab
            // runs one.
            pcaCalculated = scorePoints.Count > 0;

            LabelsCheck.IsChecked = showLabels;
            // Binds the grid to the field's list itself, so later in-place updates of scorePoints
            // reach the grid after a refresh.
            ScoresGrid.ItemsSource = scorePoints;
            SummaryText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "PCA | {0} {1} | {2}",
                scorePoints.Count,
                scoreLabelPlural,
                this.preprocessDescription);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Already true from the constructor. The finally block below is where the change
            // handlers go live.
            initializingControls = true;
            try
            {
                // Filling the group combos and the compound table here fires their selection
                // events, which initializingControls silences.
                ConfigureOplsDaControls();
                ConfigureVolcanoControls();
                ConfigureBoxPlot();
                // Building the compound table counts as a selection change and clears
                // pcaCalculated; the scores passed in still stand for the default selection.
                pcaCalculated = scorePoints.Count > 0;
                // The first PCA drawing happens here, after layout; QueuePcaChartRender skips
                // renders requested before Loaded.
                RenderPcaChart();
                UpdateStatus(null);
            }
            finally
            {
                // Cleared in finally, so that a failure while configuring does not leave every
                // handler disabled.
                initializingControls = false;
            }
        }

        private void AnalysisTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events of the combo boxes and grids inside the tabs bubble up to here.
            if (e.OriginalSource != AnalysisTabs || initializingControls || !IsLoaded)
            {
                return;
            }

            // Each branch queues the tab's analysis only when it is not already running. The
            // lambda repeats the checks, because the state may change before the queued call runs.
            object tab = AnalysisTabs.SelectedItem;
            // A run that switches to its own tab has set its in-progress flag, and is not queued
            // again here.
            if (tab == PcaTab && !pcaRunInProgress)
            {
                // PCA reruns on tab selection only while pcaCalculated is false, for example after
                // the compound selection changed.
                QueueSelectedTabAnalysis(PcaTab, () => !pcaRunInProgress && !pcaCalculated, RunPcaAnalysis);
            }
            else if (tab == OplsTab && !oplsRunInProgress)
            {
                // OPLS-DA and volcano use a null report as their "needs a run" marker.
                QueueSelectedTabAnalysis(OplsTab, () => !oplsRunInProgress && currentOplsReport == null, RunOplsAnalysis);
            }
            else if (tab == VolcanoTab && !volcanoRunInProgress)
            {
                QueueSelectedTabAnalysis(VolcanoTab, () => !volcanoRunInProgress && currentVolcanoReport == null, RunVolcanoAnalysis);
            }
            else if (tab == DendrogramTab && !dendrogramRunInProgress)
            {
                // A dendrogram that already exists is only redrawn; it is recomputed only when no
                // heat map is stored.
                if (currentDendrogramHeatMap != null)
                {
                    // The canvas was laid out while hidden, so it is drawn again at its real size.
                    QueueDendrogramRender();
                }
                else
                {
                    QueueSelectedTabAnalysis(DendrogramTab, () => !dendrogramRunInProgress && currentDendrogramHeatMap == null, RunDendrogramAnalysis);
                }
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // Run always executes at once, even if a result exists. Any tab other than OPLS,
            // volcano and dendrogram, including the box-plot tab, runs PCA.
            object tab = AnalysisTabs.SelectedItem;
            if (tab == OplsTab)
            {
                RunOplsAnalysis();
            }
            else if (tab == VolcanoTab)
            {
                RunVolcanoAnalysis();
            }
            else if (tab == DendrogramTab)
            {
                RunDendrogramAnalysis();
            }
            else
            {
                RunPcaAnalysis();
            }
        }

        private void FitButton_Click(object sender, RoutedEventArgs e)
        {
            // Here the box plot is the fall-through case, unlike in RunButton_Click, where it
            // falls through to PCA.
            object tab = AnalysisTabs.SelectedItem;
            if (tab == PcaTab)
            {
                FitPcaToData();
            }
            else if (tab == OplsTab)
            {
                FitOplsDaToData();
            }
            else if (tab == VolcanoTab)
            {
                FitVolcanoToData();
            }
            else if (tab == DendrogramTab)
            {
                FitDendrogramToData();
            }
            else
            {
                FitBoxPlotToData();
            }
        }

        private void PcaChart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FitPcaToData();
        }

        private void LabelsCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (initializingControls)
            {
                return;
            }

            // A null (indeterminate) check state counts as hidden.
            bool visible = LabelsCheck.IsChecked == true;
            SetSampleLabelsVisible(visible);
            SetOplsDaLabelsVisible(visible);
            SetVolcanoLabelsVisible(visible);
            // The selected-point label hides while all labels show, and returns when they hide.
            UpdateSelectedPoint(ScoresGrid.SelectedItem as PcaScorePoint, false);
        }

        private void ScoresGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedPoint(ScoresGrid.SelectedItem as PcaScorePoint, false);
        }

        private void PrecheckCopilotButton_Click(object sender, RoutedEventArgs e)
        {
            ShowStatisticsPrecheckCopilotMessage();
        }

        private void OplsReportButton_Click(object sender, RoutedEventArgs e)
        {
            WriteReport(currentOplsReport);
        }

        private void VolcanoReportButton_Click(object sender, RoutedEventArgs e)
        {
            WriteReport(currentVolcanoReport);
        }

        private void BoxReportButton_Click(object sender, RoutedEventArgs e)
        {
            WriteReport(currentBoxPlotReport);
        }

        private void DendrogramReportButton_Click(object sender, RoutedEventArgs e)
        {
            WriteReport(currentDendrogramReport);
        }

        private void WriteReport(StatisticsReportData report)
        {
            // With no result yet, or no writer supplied, the click does nothing. The report
            // buttons are enabled only when both exist.
            if (report == null || reportWriter == null)
            {
                return;
            }

            // The writer's return text decides the status message: blank means written, anything
            // else is reported as the failure reason.
            string error = reportWriter(report);
            StatusText.Text = string.IsNullOrWhiteSpace(error)
                ? report.SheetName + " report was written."
                : report.SheetName + " report failed: " + error;
        }

        private void VolcanoThresholdBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies at once. Losing focus afterwards calls the same method again, but that
            // call either finds matching thresholds or is caught by the canRun check of the queued
            // run.
            if (e.Key == Key.Enter)
            {
                ApplyVolcanoThresholds();
            }
        }

        private void VolcanoThresholdBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyVolcanoThresholds();
        }

        /// <summary>
        /// Edited thresholds are handled like a group change: the old report goes and the plot is
        /// redone while the volcano tab shows. Thresholds equal to the current report's do nothing.
        /// </summary>
        private void ApplyVolcanoThresholds()
        {
            if (initializingControls)
            {
                return;
            }

            // Parsing mirrors PlotVolcano, so the equality check below compares like with like. An
            // unreadable fold falls back to 1.0 and a negative fold is made positive. The p
            // threshold is held in [1e-300, 1], so "0" becomes 1e-300 and keeps -log10 finite.
            double foldThreshold = Math.Abs(ParseTextBoxDouble(VolcanoFoldBox.Text, 1.0));
            double pThreshold = Clamp(ParseTextBoxDouble(VolcanoPBox.Text, 0.05), 1e-300, 1);
            // Exact double comparison is enough here, because both sides come from the same parse
            // and clamp of unchanged text.
            if (currentVolcanoReport != null &&
                currentVolcanoReport.FoldThreshold == foldThreshold &&
                currentVolcanoReport.PValueThreshold == pThreshold)
            {
                return;
            }

            // The report is cleared even when the volcano tab is hidden, so the next selection of
            // that tab reruns the plot with the new thresholds.
            currentVolcanoReport = null;
            VolcanoReportButton.IsEnabled = false;
            StatusText.Text = "Volcano conditions changed. Updating the plot...";
            if (IsLoaded && AnalysisTabs.SelectedItem == VolcanoTab && !volcanoRunInProgress)
            {
                QueueSelectedTabAnalysis(
                    VolcanoTab,
                    () => !volcanoRunInProgress && currentVolcanoReport == null,
                    RunVolcanoAnalysis);
            }
        }

        /// <summary>
        /// Runs the analysis once pending input is handled, and only if its tab is still shown and
        /// canRun still holds then.
        /// </summary>
        private void QueueSelectedTabAnalysis(TabItem tab, Func<bool> canRun, Action run)
        {
            // Background priority runs after pending input and rendering, so the tab switch is
            // painted before a long analysis blocks the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The checks are repeated at dispatch time, because the user may have switched
                // tabs or another path may have produced the result meanwhile.
                if (!IsLoaded || AnalysisTabs.SelectedItem != tab || (canRun != null && !canRun()))
                {
                    return;
                }

                run();
            }), DispatcherPriority.Background);
        }

        private void QueuePcaChartRender()
        {
            if (pcaRenderQueued)
            {
                return;
            }

            // The flag is set before BeginInvoke and cleared inside the callback, so any number of
            // requests before the callback runs produce one render.
            pcaRenderQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared first, so that a render requested during RenderPcaChart can queue again
                // instead of being dropped.
                pcaRenderQueued = false;
                // Before Loaded the chart is drawn by the Loaded handler.
                if (!IsLoaded)
                {
                    return;
                }

                RenderPcaChart();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Rebuilds the score plot from scorePoints: zero lines, one series per group, the sample
        /// labels and the selected-point label, then fits the view.
        /// </summary>
        private void RenderPcaChart()
        {
            // BeginUpdate and EndUpdate batch all series and annotation changes into a single
            // chart redraw. The finally block makes sure EndUpdate runs even if building a series
            // throws.
            PcaChart.BeginUpdate();
            try
            {
                ViewXY view = ConfigureBasicChart(
                    PcaChart,
                    "PCA score plot",
                    string.Format(CultureInfo.InvariantCulture, "PC1 ({0:0.0}%)", pc1Variance * 100.0),
                    string.Format(CultureInfo.InvariantCulture, "PC2 ({0:0.0}%)", pc2Variance * 100.0));
                // The axes are taken from the view that ConfigureBasicChart returns; later fits
                // and zoom handlers use these fields.
                xAxis = view.XAxes[0];
                yAxis = view.YAxes[0];
                // Unsubscribing before subscribing keeps one handler per axis even if the same
                // axis objects come back on a later render.
                xAxis.RangeChanged -= Axis_RangeChanged;
                yAxis.RangeChanged -= Axis_RangeChanged;
                xAxis.RangeChanged += Axis_RangeChanged;
                yAxis.RangeChanged += Axis_RangeChanged;
                // The tracking lists are rebuilt below, so they hold only the objects of this
                // render.
                samplePointSeries.Clear();
                sampleLabelAnnotations.Clear();
                selectedPointLabel = null;

                zeroHorizontalLine = CreateZeroAxisLine(view, "PC2 = 0");
                zeroVerticalLine = CreateZeroAxisLine(view, "PC1 = 0");

                // GroupBy keeps the order in which groups first appear in scorePoints. That gives
                // one series per group, in that order, in the legend.
                foreach (IGrouping<string, PcaScorePoint> group in scorePoints.GroupBy(p => p.GroupName))
                {
                    Color color;
                    // The colour stored on the group's first point wins. If it is blank or
                    // unreadable, the group's display colour is used.
                    if (!TryParseColor(group.First().ColorHex, out color))
                    {
                        color = GetSampleGroupDisplayColor(group.Key);
                    }

                    var series = new PointLineSeries(view, xAxis, yAxis);
                    series.ShowInLegendBox = true;
                    series.LineVisible = false;
                    series.PointsVisible = true;
                    series.PointsOptimization = PointsRenderOptimization.None;
                    // Points with a blank group name form one series titled "All".
                    series.Title.Text = string.IsNullOrWhiteSpace(group.Key) ? "All" : group.Key;
                    series.PointStyle.Shape = Shape.Circle;
                    series.PointStyle.Width = GetConfiguredScatterPointSize();
                    series.PointStyle.Height = GetConfiguredScatterPointSize();
                    series.PointStyle.Color1 = ApplyPointOpacity(color);
                    series.PointStyle.Color2 = ApplyPointOpacity(color);
                    series.PointStyle.BorderColor = Colors.White;
                    series.PointStyle.BorderWidth = 1;
                    // Each SeriesPoint carries its PcaScorePoint as its tag object.
                    series.Points = group.Select(p => new SeriesPoint(p.PC1, p.PC2, p)).ToArray();
                    view.PointLineSeries.Add(series);
                    samplePointSeries.Add(series);
                }

                CreateSampleLabels(view);
                CreateSelectedPointLabel(view);
            }
            finally
            {
                PcaChart.EndUpdate();
            }

            // Fitting runs after EndUpdate and opens its own update batch for the range changes.
            FitPcaToData();
        }

        private void FitPcaToData()
        {
            // Nothing is fitted before the first RenderPcaChart has created the axes.
            if (xAxis == null || yAxis == null)
            {
                return;
            }

            // Without scores the view shows -1..1 on both axes.
            double xLow = -1;
            double xHigh = 1;
            double yLow = -1;
            double yHigh = 1;
            if (scorePoints.Count > 0)
            {
                xLow = scorePoints.Min(p => p.PC1);
                xHigh = scorePoints.Max(p => p.PC1);
                yLow = scorePoints.Min(p => p.PC2);
                yHigh = scorePoints.Max(p => p.PC2);
                // ExpandRange widens the data range, so points at the extremes are not drawn on
                // the frame.
                ExpandRange(ref xLow, ref xHigh, 0.12, 1);
                ExpandRange(ref yLow, ref yHigh, 0.12, 1);
            }

            PcaChart.BeginUpdate();
            try
            {
                // The fitted spans are the zoom reference of UpdatePointAndLabelScale, so they are
                // set before the ranges raise RangeChanged.
                initialXSpan = Math.Max(xHigh - xLow, 1e-12);
                initialYSpan = Math.Max(yHigh - yLow, 1e-12);
                xAxis.SetRange(xLow, xHigh);
                yAxis.SetRange(yLow, yHigh);
                // Called directly as well, so sizes are right even if SetRange raised no
                // RangeChanged because the range did not change.
                UpdatePointAndLabelScale();
                UpdateZeroAxes();
            }
            finally
            {
                PcaChart.EndUpdate();
            }
        }

        /// <summary>
        /// Rereads the sample groups, which may have been edited in the main window since the
        /// window opened. On a change the group combos are refilled, keeping their selections
        /// where the group still exists, and the results that depend on groups are dropped.
        /// </summary>
        private void RefreshSampleGroupControls()
        {
            // A missing provider, or a null list from it, leaves the groups as they are.
            List<string> latest = sampleGroupNameProvider == null ? null : sampleGroupNameProvider();
            // SequenceEqual compares in order and case-sensitively, so reordering or renaming a
            // group counts as a change.
            if (latest == null || latest.SequenceEqual(rawSampleGroupNames))
            {
                return;
            }

            rawSampleGroupNames = latest.ToList();
            // The current selections are saved before the combos are refilled, because refilling
            // resets them to the first and second group.
            string opls1 = OplsGroup1Combo.SelectedItem as string;
            string opls2 = OplsGroup2Combo.SelectedItem as string;
            string volcano1 = VolcanoGroup1Combo.SelectedItem as string;
            string volcano2 = VolcanoGroup2Combo.SelectedItem as string;
            // The previous flag value is restored rather than false, so a call made while
            // initialization is still running does not end it early.
            bool wasInitializing = initializingControls;
            initializingControls = true;
            try
            {
                ConfigureOplsDaControls();
                ConfigureVolcanoControls();
                SelectComboItem(OplsGroup1Combo, opls1);
                SelectComboItem(OplsGroup2Combo, opls2);
                SelectComboItem(VolcanoGroup1Combo, volcano1);
                SelectComboItem(VolcanoGroup2Combo, volcano2);
            }
            finally
            {
                initializingControls = wasInitializing;
            }

            // Group-dependent results were computed on the old grouping; they are dropped so their
            // tabs recompute.
            InvalidateSelectedCompoundAnalyses();
            UpdatePrecheckSummary();
        }

        private static void SelectComboItem(ComboBox combo, string value)
        {
            List<string> items = combo.ItemsSource as List<string>;
            // The match is case-insensitive and selects the list's own string instance. With no
            // match, the default that Configure…Controls set stays selected.
            string match = value == null || items == null
                ? null
                : items.FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                combo.SelectedItem = match;
            }
        }

        /// <summary>
        /// Rows of x are samples and columns are variables. y holds one numeric class label per
        /// row. On success the result holds one score per sample, R2X and R2Y. On failure error
        /// holds the reason and result is null.
        /// </summary>
        private static bool TryCalculateOplsDa(
            double[,] x,
            double[] y,
            List<string> sampleNames,
            List<string> groupNames,
            string group1,
            string group2,
            int variableCount,
            out OplsDaResult result,
            out string error)
        {
            result = null;
            error = "";

            int rowCount = x == null ? 0 : x.GetLength(0);
            int colCount = x == null ? 0 : x.GetLength(1);
            // At least two samples, one variable and one label per sample are needed.
            if (rowCount < 2 || colCount < 1 || y == null || y.Length != rowCount)
            {
                error = "invalid input matrix.";
                return false;
            }

            // Labels are centred. Their total sum of squares is the R2Y denominator. For y =
            // [0,0,1,1] the mean is 0.5, yc = [-.5,-.5,.5,.5] and totalYSs = 1.
            double yMean = y.Average();
            double[] yCentered = new double[rowCount];
            double totalYSs = 0;
            for (int i = 0; i < rowCount; i++)
            {
                yCentered[i] = y[i] - yMean;
                totalYSs += yCentered[i] * yCentered[i];
            }

            // Every sample carries the same label, for example when only one group is present, so
            // there is nothing to separate.
            if (totalYSs <= 1e-12)
            {
                error = "class labels have no variance.";
                return false;
            }

            // The weight for column j is the product of that column with the centred labels, Σ
            // x[i,j]·yc[i]. Once normalized it is the predictive direction.
            double[] weight = new double[colCount];
            for (int j = 0; j < colCount; j++)
            {
                double xy = 0;
                for (int i = 0; i < rowCount; i++) xy += x[i, j] * yCentered[i];
                weight[j] = xy;
            }

            if (!NormalizeVector(weight))
            {
                error = "class separation direction could not be calculated.";
                return false;
            }

            // The predictive score of a sample is its row projected on the weight, t = X·w.
            double[] predictiveT = MultiplyMatrixVector(x, weight);
            double predictiveTss = SumSquares(predictiveT);
            if (predictiveTss <= 1e-12)
            {
                error = "predictive score has no variance.";
                return false;
            }

            double group1MeanScore = MeanScoreForGroup(predictiveT, groupNames, group1);
            double group2MeanScore = MeanScoreForGroup(predictiveT, groupNames, group2);
            // The sign is flipped so that group2 lies on the positive side of the predictive axis.
            // The weight is flipped with it, so t = X·w still holds.
            if (group2MeanScore < group1MeanScore)
            {
                for (int i = 0; i < predictiveT.Length; i++) predictiveT[i] *= -1;
                for (int j = 0; j < weight.Length; j++) weight[j] *= -1;
            }

            // The predictive loading of each column is p[j] = Σ x[i,j]·t[i] / Σ t².
            double[] loading = new double[colCount];
            for (int j = 0; j < colCount; j++)
            {
                double xt = 0;
                for (int i = 0; i < rowCount; i++) xt += x[i, j] * predictiveT[i];
                loading[j] = xt / predictiveTss;
            }

            // Least-squares slope of the centred labels on t. With t = [-1,-1,1,1] and the labels
            // above, Σ yc·t = 2 and Σ t² = 4, so the slope is 0.5. The fitted values are then 0.5
            // ± 0.5, which matches y exactly, giving residualSs = 0 and R2Y = 1.
            double regressionSlope = Dot(yCentered, predictiveT) / predictiveTss;
            double residualSs = 0;
            for (int i = 0; i < rowCount; i++)
            {
                double fitted = yMean + regressionSlope * predictiveT[i];
                double residual = y[i] - fitted;
                residualSs += residual * residual;
            }

            // Removing the predictive part t·pᵀ from x leaves the variation unrelated to the class
            // labels.
            double[,] residualX = new double[rowCount, colCount];
            double predictiveXSs = 0;
            for (int i = 0; i < rowCount; i++)
            {
                for (int j = 0; j < colCount; j++)
                {
                    double fitted = predictiveT[i] * loading[j];
                    residualX[i, j] = x[i, j] - fitted;
                    // This sums the squares of the part of x explained by the predictive score,
                    // not of the residual. It becomes the R2X numerator.
                    predictiveXSs += fitted * fitted;
                }
            }

            // The orthogonal score is the first principal component of that residual.
            // StabilizeScoreSign then fixes its arbitrary sign, so the plot does not mirror
            // between runs.
            double[] orthogonalScores = CalculateFirstPrincipalComponentScores(residualX);
            StabilizeScoreSign(orthogonalScores);

            // A local list; the field of the same name is not touched here.
            List<OplsDaScorePoint> scorePoints = new List<OplsDaScorePoint>();
            for (int i = 0; i < rowCount; i++)
            {
                double fitted = yMean + regressionSlope * predictiveT[i];
                scorePoints.Add(new OplsDaScorePoint
                {
                    SampleName = sampleNames != null && i < sampleNames.Count ? sampleNames[i] : "",
                    GroupName = groupNames != null && i < groupNames.Count ? groupNames[i] : "",
                    PredictiveScore = predictiveT[i],
                    OrthogonalScore = i < orthogonalScores.Length ? orthogonalScores[i] : 0,
                    FittedY = fitted
                });
            }

            double totalXSs = SumSquares(x);
            result = new OplsDaResult
            {
                Scores = scorePoints,
                VariableCount = variableCount,
                R2X = totalXSs > 0 ? Clamp(predictiveXSs / totalXSs, 0, 1) : 0,
                R2Y = Clamp(1 - residualSs / Math.Max(totalYSs, 1e-300), 0, 1)
            };
            return true;
        }

        private void AddOplsDaSeries(ViewXY view, string title, Color color, IEnumerable<OplsDaScorePoint> points)
        {
            var series = new PointLineSeries(view, oplsXAxis, oplsYAxis);
            series.ShowInLegendBox = true;
            series.LineVisible = false;
            series.PointsVisible = true;
            series.PointsOptimization = PointsRenderOptimization.None;
            series.Title.Text = string.IsNullOrWhiteSpace(title) ? "All" : title;
            series.PointStyle.Shape = Shape.Circle;
            series.PointStyle.Width = GetConfiguredScatterPointSize();
            series.PointStyle.Height = GetConfiguredScatterPointSize();
            series.PointStyle.Color1 = ApplyPointOpacity(color);
            series.PointStyle.Color2 = ApplyPointOpacity(color);
            series.PointStyle.BorderColor = Colors.White;
            series.PointStyle.BorderWidth = 1;
            // Points are ordered by predictive score, then by orthogonal score. Each carries its
            // OplsDaScorePoint as its tag.
            series.Points = points
                .OrderBy(p => p.PredictiveScore)
                .ThenBy(p => p.OrthogonalScore)
                .Select(p => new SeriesPoint(p.PredictiveScore, p.OrthogonalScore, p))
                .ToArray();

            view.PointLineSeries.Add(series);
            oplsPointSeries.Add(series);
        }

        private void CreateOplsDaLabels(ViewXY view)
        {
            // Labels need the axes of the current OPLS view. Before the first plot nothing is
            // created.
            if (view == null || oplsXAxis == null || oplsYAxis == null) return;

            bool visible = LabelsCheck.IsChecked == true;
            foreach (OplsDaScorePoint point in oplsDaPoints)
            {
                // The label is placed relative to its point, 12 to the right and 8 up, with its
                // anchor at the left middle. The text therefore starts just right of the dot. The
                // zoom scaling later changes this offset.
                var annotation = new AnnotationXY(view, oplsXAxis, oplsYAxis)
                {
                    Text = point.SampleName,
                    Style = AnnotationStyle.Rectangle,
                    Sizing = AnnotationXYSizing.Automatic,
                    LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                    TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                    LocationRelativeOffset = new PointDoubleXY(12, -8),
                    Anchor = new PointDoubleXY(0, 0.5),
                    AllowAnchorAdjust = false,
                    AllowResize = false,
                    AllowRotate = false,
                    Behind = false,
                    BorderVisible = false,
                    ClipInsideGraph = true,
                    KeepVisible = false,
                    Visible = visible
                };
                annotation.LocationAxisValues = new PointDoubleXY(point.PredictiveScore, point.OrthogonalScore);
                annotation.TargetAxisValues = new PointDoubleXY(point.PredictiveScore, point.OrthogonalScore);
                annotation.Fill.Style = RectFillStyle.ColorOnly;
                annotation.Fill.GradientFill = GradientFill.Linear;
                // The fill has alpha 0, so only the text shows and nearby points are not covered.
                annotation.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                annotation.Shadow.Visible = false;
                // The text takes the group's display colour, which ties each label to its cluster.
                annotation.TextStyle.Color = GetSampleGroupDisplayColor(point.GroupName);
                annotation.TextStyle.Font = new WpfFont("Segoe UI", 10);
                annotation.TextStyle.HorizAlign = AlignmentHorizontal.Left;
                annotation.TextStyle.Shadow.Style = TextShadowStyle.Off;
                view.Annotations.Add(annotation);
                oplsLabelAnnotations.Add(annotation);
            }
        }

        private void SetOplsDaLabelsVisible(bool visible)
        {
            // With no labels yet (no OPLS result) the chart is left alone.
            if (OplsChart == null || oplsLabelAnnotations.Count == 0) return;

            OplsChart.BeginUpdate();
            try
            {
                foreach (AnnotationXY annotation in oplsLabelAnnotations)
                {
                    annotation.Visible = visible;
                }
            }
            finally
            {
                OplsChart.EndUpdate();
            }
        }

        private void FitOplsDaToData()
        {
            if (oplsXAxis == null || oplsYAxis == null) return;

            // With no points, the view is reset to -1..1. The stored spans keep their earlier
            // values.
            if (oplsDaPoints.Count == 0)
            {
                oplsXAxis.SetRange(-1, 1);
                oplsYAxis.SetRange(-1, 1);
                return;
            }

            // Both ranges are stretched to include 0, so the origin lines stay in view even when
            // all scores share one sign.
            double xLow = Math.Min(oplsDaPoints.Min(p => p.PredictiveScore), 0);
            double xHigh = Math.Max(oplsDaPoints.Max(p => p.PredictiveScore), 0);
            double yLow = Math.Min(oplsDaPoints.Min(p => p.OrthogonalScore), 0);
            double yHigh = Math.Max(oplsDaPoints.Max(p => p.OrthogonalScore), 0);
            ExpandRange(ref xLow, ref xHigh, 0.16, 1);
            ExpandRange(ref yLow, ref yHigh, 0.16, 1);

            OplsChart.BeginUpdate();
            try
            {
                // As in the PCA fit, the spans are stored before SetRange so that the RangeChanged
                // handler scales against the new reference.
                oplsInitialXSpan = Math.Max(xHigh - xLow, 1e-12);
                oplsInitialYSpan = Math.Max(yHigh - yLow, 1e-12);
                oplsXAxis.SetRange(xLow, xHigh);
                oplsYAxis.SetRange(yLow, yHigh);
                UpdateOplsPointAndLabelScale();
            }
            finally
            {
                OplsChart.EndUpdate();
            }
        }

        private void OplsAxis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            UpdateOplsPointAndLabelScale();
        }

        private void UpdateOplsPointAndLabelScale()
        {
            if (oplsXAxis == null || oplsYAxis == null) return;

            // Spans are floored at 1e-12 and areas at 1e-24, so the ratio below never divides by
            // zero.
            double currentXSpan = Math.Max(Math.Abs(oplsXAxis.Maximum - oplsXAxis.Minimum), 1e-12);
            double currentYSpan = Math.Max(Math.Abs(oplsYAxis.Maximum - oplsYAxis.Minimum), 1e-12);
            double initialArea = Math.Max(oplsInitialXSpan * oplsInitialYSpan, 1e-24);
            double currentArea = Math.Max(currentXSpan * currentYSpan, 1e-24);
            // This gives one step per doubling of the linear span. Doubling both spans multiplies
            // the area by 4; its square root is 2 and log2 of that is +1. Zooming in 2× gives -1.
            // The 1e-6 floor limits how far zooming in can go, to about -20 steps.
            double zoomOutSteps = Math.Log(Math.Max(Math.Sqrt(currentArea / initialArea), 1e-6), 2);

            // With configured 10: sizeStep = max(1, 1.2) = 1.2. One step out gives 11.2 and one
            // step in gives 8.8, within the bounds [6.5, 20]. The font is 10.5 or 9.5.
            double configured = Clamp(configuredPointSize, 4, 80);
            double sizeStep = Math.Max(1, configured * 0.12);
            double pointSize = Clamp(configured + zoomOutSteps * sizeStep,
                Math.Max(4, configured * 0.65),
                Math.Min(100, configured * 2.0));
            double labelFont = Clamp(10 + zoomOutSteps * 0.5, 9, 12);
            // Offsets only grow on zoom-out, because Math.Max(0, …) ignores negative steps. At +1
            // step the offset is (14, -9).
            double labelOffsetX = Clamp(12 + Math.Max(0, zoomOutSteps) * 2.0, 10, 28);
            double labelOffsetY = -Clamp(8 + Math.Max(0, zoomOutSteps), 7, 18);

            foreach (PointLineSeries series in oplsPointSeries)
            {
                series.PointStyle.Width = pointSize;
                series.PointStyle.Height = pointSize;
            }

            foreach (AnnotationXY annotation in oplsLabelAnnotations)
            {
                annotation.LocationRelativeOffset = new PointDoubleXY(labelOffsetX, labelOffsetY);
                annotation.TextStyle.Font = new WpfFont("Segoe UI", labelFont);
            }
        }

        private void ConfigureVolcanoControls()
        {
            // Both combos share one list, so SelectComboItem can match either against the same
            // items.
            var groups = GetAvailableSampleGroups();
            VolcanoGroup1Combo.ItemsSource = groups;
            VolcanoGroup2Combo.ItemsSource = groups;

            // The defaults are the first and second groups. With only one group both combos pick
            // it, which PlotVolcano then rejects as not two different groups.
            if (groups.Count >= 1) VolcanoGroup1Combo.SelectedIndex = 0;
            if (groups.Count >= 2) VolcanoGroup2Combo.SelectedIndex = 1;
            else if (groups.Count == 1) VolcanoGroup2Combo.SelectedIndex = 0;
        }

        private void ShowVolcanoMessage(string message)
        {
            // A blank message falls back to a generic "not available" text.
            VolcanoMessageText.Text = string.IsNullOrWhiteSpace(message)
                ? "Volcano result is not available."
                : message;
            VolcanoMessagePanel.Visibility = Visibility.Visible;
        }

        private void HideVolcanoMessage()
        {
            VolcanoMessagePanel.Visibility = Visibility.Collapsed;
        }

        private void VolcanoGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedIndex in ConfigureVolcanoControls also ends up here; the
            // initializing flag keeps that from clearing the report.
            if (initializingControls) return;
            currentVolcanoReport = null;
            VolcanoReportButton.IsEnabled = false;
            StatusText.Text = "Volcano conditions changed. Updating the plot...";
            if (IsLoaded && AnalysisTabs.SelectedItem == VolcanoTab && !volcanoRunInProgress)
            {
                QueueSelectedTabAnalysis(
                    VolcanoTab,
                    () => !volcanoRunInProgress && currentVolcanoReport == null,
                    RunVolcanoAnalysis);
            }
        }

        private void PlotVolcano()
        {
            // The report is cleared first, so every early return below leaves it null and the
            // button off. The next selection of the tab then retries.
            currentVolcanoReport = null;
            VolcanoReportButton.IsEnabled = false;
            if (!HasRawMatrix())
            {
                ClearChart(VolcanoChart, "Volcano plot", "log2 fold change", "-log10 p");
                ShowVolcanoMessage("Summary data is not available.");
                StatusText.Text = "Volcano: Summary data is not available.";
                return;
            }

            string group1 = VolcanoGroup1Combo.SelectedItem as string;
            string group2 = VolcanoGroup2Combo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(group1) || string.IsNullOrWhiteSpace(group2) || group1 == group2)
            {
                ClearChart(VolcanoChart, "Volcano plot", "log2 fold change", "-log10 p");
                ShowVolcanoMessage("Select two different groups.");
                StatusText.Text = "Volcano: select two different groups.";
                return;
            }

            // Group membership is resolved per sample index of the raw matrix, case-insensitively.
            List<int> group1Indices = GetSampleIndicesForGroup(group1);
            List<int> group2Indices = GetSampleIndicesForGroup(group2);
            if (group1Indices.Count == 0 || group2Indices.Count == 0)
            {
                ClearChart(VolcanoChart, "Volcano plot", "log2 fold change", "-log10 p");
                ShowVolcanoMessage("The selected group has no sample.");
                StatusText.Text = "Volcano: selected group has no sample.";
                return;
            }

            double foldThreshold = Math.Abs(ParseTextBoxDouble(VolcanoFoldBox.Text, 1.0));
            double pThreshold = Clamp(ParseTextBoxDouble(VolcanoPBox.Text, 0.05), 1e-300, 1);
            // The horizontal significance line sits at -log10 of the p threshold, so 0.05 gives
            // about 1.301.
            double pLineY = -Math.Log10(pThreshold);
            // The grid shows the new list even when it is empty, so stale rows from an earlier run
            // do not remain.
            volcanoPoints = BuildVolcanoPoints(group1, group2, group1Indices, group2Indices, foldThreshold, pThreshold);
            VolcanoGrid.ItemsSource = volcanoPoints;

            if (volcanoPoints.Count == 0)
            {
                ClearChart(VolcanoChart, "Volcano plot", "log2 fold change", "-log10 p");
                ShowVolcanoMessage("No selected compound has valid values in both groups.");
                StatusText.Text = "Volcano: no selected compound has valid values in both groups.";
                return;
            }

            HideVolcanoMessage();
            if (volcanoPoints.Count > 0)
            {
                // The volcano works on raw Summary values; the report says so instead of copying
                // the PCA preprocessing text. Its sample count is the two groups together.
                currentVolcanoReport = CreateStatisticsReport(
                    StatisticsReportKind.Volcano,
                    "Volcano",
                    "Compounds",
                    "None (raw Summary values)",
                    "Ignored within each group",
                    group1Indices.Count + group2Indices.Count,
                    volcanoPoints.Count);
                currentVolcanoReport.Group1 = group1;
                currentVolcanoReport.Group2 = group2;
                currentVolcanoReport.FoldThreshold = foldThreshold;
                currentVolcanoReport.PValueThreshold = pThreshold;
                currentVolcanoReport.VolcanoPoints = volcanoPoints.ToList();
                VolcanoReportButton.IsEnabled = reportWriter != null;
            }

            VolcanoChart.BeginUpdate();
            try
            {
                // The title reads group2 / group1 because the fold change is group2's mean over
                // group1's.
                ViewXY view = ConfigureBasicChart(VolcanoChart, "Volcano plot: " + group2 + " / " + group1, "log2 fold change", "-log10 p");
                volcanoXAxis = view.XAxes[0];
                volcanoYAxis = view.YAxes[0];
                volcanoLabelAnnotations.Clear();

                // Points are split by their Direction text into three series, so each class gets
                // its own legend entry and colour.
                AddVolcanoSeries(view, "Up", Color.FromRgb(213, 68, 59), volcanoPoints.Where(p => p.Direction == "Up"));
                AddVolcanoSeries(view, "Down", Color.FromRgb(48, 113, 186), volcanoPoints.Where(p => p.Direction == "Down"));
                AddVolcanoSeries(view, "Other", Color.FromRgb(150, 150, 150), volcanoPoints.Where(p => p.Direction == "Other"));

                // The extents include the thresholds, so the guide lines are at least as long as
                // the threshold values. The vertical lines reach at least up to the p line, and
                // the horizontal line spans both fold lines.
                double yMax = Math.Max(pLineY, volcanoPoints.Count == 0 ? 1 : volcanoPoints.Max(p => p.NegLog10P));
                double xMin = volcanoPoints.Count == 0 ? -Math.Max(foldThreshold, 1) : Math.Min(volcanoPoints.Min(p => p.Log2FoldChange), -foldThreshold);
                double xMax = volcanoPoints.Count == 0 ? Math.Max(foldThreshold, 1) : Math.Max(volcanoPoints.Max(p => p.Log2FoldChange), foldThreshold);

                // These are the three translucent grey guides: the two vertical lines at ±fold
                // threshold and the horizontal line at the p threshold.
                AddLineSeries(view, volcanoXAxis, volcanoYAxis, Color.FromArgb(130, 120, 120, 120), 1, false,
                    new SeriesPoint(-foldThreshold, 0), new SeriesPoint(-foldThreshold, yMax));
                AddLineSeries(view, volcanoXAxis, volcanoYAxis, Color.FromArgb(130, 120, 120, 120), 1, false,
                    new SeriesPoint(foldThreshold, 0), new SeriesPoint(foldThreshold, yMax));
                AddLineSeries(view, volcanoXAxis, volcanoYAxis, Color.FromArgb(130, 120, 120, 120), 1, false,
                    new SeriesPoint(xMin, pLineY), new SeriesPoint(xMax, pLineY));

                CreateVolcanoLabels(view);
            }
            finally
            {
                VolcanoChart.EndUpdate();
            }

            FitVolcanoToData();
            StatusText.Text = "Volcano: " + group2 + " vs " + group1 + ", " + volcanoPoints.Count.ToString(CultureInfo.InvariantCulture) + " compounds.";
        }

        private List<VolcanoPoint> BuildVolcanoPoints(
            string group1,
            string group2,
            List<int> group1Indices,
            List<int> group2Indices,
            double foldThreshold,
            double pThreshold)
        {
            var result = new List<VolcanoPoint>();
            // Only the compounds currently selected in the compound table are tested.
            foreach (int compoundIndex in GetSelectedCompoundIndices())
            {
                List<double> values1 = GetRawValues(compoundIndex, group1Indices);
                List<double> values2 = GetRawValues(compoundIndex, group2Indices);
                // A compound needs at least one finite value in each group. With a single value in
                // a group, CalculateWelchPValue returns 1.
                if (values1.Count == 0 || values2.Count == 0) continue;

                double mean1 = values1.Average();
                double mean2 = values2.Average();
                double pseudoCount = CalculatePseudoCount(values1, values2);
                // Negative means are floored at 0 before the pseudo-count is added, and the 1e-300
                // floors keep the logarithm finite. Means 10 and 40 give a pseudo-count of 0 and
                // log2(40/10) = 2. Means 0 and 3, with 2 as the smallest positive value, give a
                // pseudo-count of 1 and log2(4/1) = 2.
                double log2fc = Math.Log(Math.Max((Math.Max(0, mean2) + pseudoCount) / Math.Max(Math.Max(0, mean1) + pseudoCount, 1e-300), 1e-300)) / Math.Log(2);
                double p = CalculateWelchPValue(values1, values2);
                // p is floored at 1e-300, so the height tops out at 300.
                double negLogP = -Math.Log10(Math.Max(p, 1e-300));
                string direction = "Other";
                // Both limits are inclusive. With thresholds 1 and 0.05, a compound with log2fc =
                // 1.0 and p = 0.05 is "Up".
                if (p <= pThreshold && log2fc >= foldThreshold) direction = "Up";
                else if (p <= pThreshold && log2fc <= -foldThreshold) direction = "Down";

                result.Add(new VolcanoPoint
                {
                    CompoundName = rawCompoundNames[compoundIndex],
                    Group1Name = group1,
                    Group2Name = group2,
                    Group1Mean = mean1,
                    Group2Mean = mean2,
                    Log2FoldChange = log2fc,
                    PValue = p,
                    NegLog10P = negLogP,
                    Direction = direction
                });
            }

            // The most significant compounds come first; among equal p values, the larger absolute
            // change leads.
            return result.OrderBy(p => p.PValue).ThenByDescending(p => Math.Abs(p.Log2FoldChange)).ToList();
        }

        private void AddVolcanoSeries(ViewXY view, string title, Color color, IEnumerable<VolcanoPoint> points)
        {
            var series = new PointLineSeries(view, volcanoXAxis, volcanoYAxis);
            series.ShowInLegendBox = true;
            series.LineVisible = false;
            series.PointsVisible = true;
            series.PointsOptimization = PointsRenderOptimization.None;
            series.Title.Text = title;
            series.PointStyle.Shape = Shape.Circle;
            // The "Other" class is drawn smaller (7 versus 9). The volcano series do not use the
            // configured point size or opacity.
            series.PointStyle.Width = title == "Other" ? 7 : 9;
            series.PointStyle.Height = title == "Other" ? 7 : 9;
            series.PointStyle.Color1 = color;
            series.PointStyle.Color2 = color;
            series.PointStyle.BorderColor = Colors.White;
            series.PointStyle.BorderWidth = 1;
            series.Points = points.Select(p => new SeriesPoint(p.Log2FoldChange, p.NegLog10P, p)).ToArray();
            view.PointLineSeries.Add(series);
        }

        private StatisticsReportData CreateStatisticsReport(
            StatisticsReportKind kind,
            string sheetName,
            string analysisTarget,
            string preprocessDescription,
            string missingValueDescription,
            int sampleCount,
            int compoundCount)
        {
            // QuantMode comes from the field. The preprocessDescription parameter shadows the
            // field of the same name, so each analysis supplies its own text.
            return new StatisticsReportData
            {
                Kind = kind,
                SheetName = sheetName,
                Source = "Summary",
                QuantMode = quantMode,
                AnalysisTarget = analysisTarget,
                PreprocessDescription = preprocessDescription,
                MissingValueDescription = missingValueDescription,
                SampleCount = sampleCount,
                CompoundCount = compoundCount,
                ExecutedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Euclidean distances between the rows of values (rows are the items being clustered).
        /// </summary>
        private static double[,] CalculatePairwiseDistances(double[,] values)
        {
            // A null matrix gives an empty 0×0 result.
            int rows = values == null ? 0 : values.GetLength(0);
            int columns = values == null ? 0 : values.GetLength(1);
            double[,] distances = new double[rows, rows];
            for (int i = 0; i < rows; i++)
            {
                // Only the upper triangle is computed and then mirrored; the diagonal stays 0.
                // Rows (0,0) and (3,4) are 5 apart.
                for (int j = i + 1; j < rows; j++)
                {
                    double sum = 0;
                    for (int column = 0; column < columns; column++)
                    {
                        double diff = values[i, column] - values[j, column];
                        sum += diff * diff;
                    }

                    distances[i, j] = Math.Sqrt(sum);
                    distances[j, i] = distances[i, j];
                }
            }

            return distances;
        }

        /// <summary>
        /// Average linkage (UPGMA): the mean distance over every pair of leaves, one from each
        /// cluster.
        /// </summary>
        private static double AverageLinkageDistance(ClusterNode left, ClusterNode right, double[,] distances)
        {
            double sum = 0;
            int count = 0;
            foreach (int i in left.Leaves)
            {
                foreach (int j in right.Leaves)
                {
                    sum += distances[i, j];
                    count++;
                }
            }

            // A pair where one side has no leaves gets the largest possible distance rather than a
            // division by zero.
            return count == 0 ? double.MaxValue : sum / count;
        }

        /// <summary>
        /// Two-sided Welch t-test p value, always in [0, 1]. A group with fewer than two values
        /// gives 1. With no variance in either group, different means give 0 and equal means 1.
        /// </summary>
        private static double CalculateWelchPValue(List<double> group1, List<double> group2)
        {
            int n1 = group1 == null ? 0 : group1.Count;
            int n2 = group2 == null ? 0 : group2.Count;
            if (n1 < 2 || n2 < 2)
            {
                return 1.0;
            }

            double mean1 = group1.Average();
            double mean2 = group2.Average();
            // Sample variances with n - 1 in the denominator.
            double variance1 = group1.Sum(v => (v - mean1) * (v - mean1)) / (n1 - 1);
            double variance2 = group2.Sum(v => (v - mean2) * (v - mean2)) / (n2 - 1);
            double se1 = variance1 / n1;
            double se2 = variance2 / n2;
            double standardErrorSquared = se1 + se2;
            double difference = mean2 - mean1;
            // Writing !(x > 1e-300) also catches NaN. An infinite standard error is handled the
            // same way.
            if (!(standardErrorSquared > 1e-300) || double.IsInfinity(standardErrorSquared))
            {
                // The tolerance scales with the size of the means. With means near 1e6 it is 1e-6,
                // so rounding noise in identical constant groups still counts as equal.
                double tolerance = 1e-12 * Math.Max(1, Math.Max(Math.Abs(mean1), Math.Abs(mean2)));
                return Math.Abs(difference) <= tolerance ? 1.0 : 0.0;
            }

            // For [1,2,3] against [4,5,6]: both variances are 1, so SE² = 1/3 + 1/3 = 2/3 and t =
            // 3 / 0.816 ≈ 3.674. df = (4/9) / (1/18 + 1/18) = 4, x = 4 / (4 + 13.5) ≈ 0.229, and p
            // ≈ 0.021.
            double t = difference / Math.Sqrt(standardErrorSquared);
            // Welch-Satterthwaite degrees of freedom.
            double df = standardErrorSquared * standardErrorSquared /
                (se1 * se1 / (n1 - 1) + se2 * se2 / (n2 - 1));
            // If the Welch degrees of freedom are unusable, the pooled n1 + n2 - 2 is used
            // instead.
            if (double.IsNaN(df) || double.IsInfinity(df) || df <= 0)
            {
                df = n1 + n2 - 2;
            }

            // P(|T| >= |t|) for Student's t with df degrees of freedom is I_x(df/2, 1/2) with
            // x = df / (df + t^2).
            double p = RegularizedIncompleteBeta(df / 2.0, 0.5, df / (df + t * t));
            // A NaN from the numerics is reported as no evidence (p = 1).
            return double.IsNaN(p) ? 1.0 : Clamp(p, 0, 1);
        }

        private static double RegularizedIncompleteBeta(double a, double b, double x)
        {
            // Values of x outside (0, 1) return the limits 0 and 1, which also keeps both
            // logarithms below defined.
            if (x <= 0)
            {
                return 0;
            }

            if (x >= 1)
            {
                return 1;
            }

            // The factor xᵃ(1−x)ᵇ / B(a,b) is formed in log space, so large a or b do not overflow
            // the gamma functions.
            double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
            // The continued fraction converges fast on this side; the other side uses symmetry.
            if (x < (a + 1) / (a + b + 2))
            {
                return front * BetaContinuedFraction(a, b, x) / a;
            }

            // This applies I_x(a,b) = 1 − I_{1−x}(b,a), swapping a and b.
            return 1 - front * BetaContinuedFraction(b, a, 1 - x) / b;
        }

        /// <summary>
        /// Continued fraction of the incomplete beta function (modified Lentz method).
        /// </summary>
        private static double BetaContinuedFraction(double a, double b, double x)
        {
            // Denominators closer to zero than tiny are replaced by tiny, so the recurrence never
            // divides by zero.
            const double tiny = 1e-300;
            double qab = a + b;
            double qap = a + 1;
            double qam = a - 1;
            double c = 1;
            double d = 1 - qab * x / qap;
            if (Math.Abs(d) < tiny) d = tiny;
            d = 1 / d;
            double h = d;
            // Each pass applies one even and one odd term of the fraction. The loop stops when a
            // pass changes h by less than 1e-15 relative, or after 500 passes with the current
            // estimate.
            for (int m = 1; m <= 500; m++)
            {
                int m2 = 2 * m;
                double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
                d = 1 + aa * d;
                if (Math.Abs(d) < tiny) d = tiny;
                c = 1 + aa / c;
                if (Math.Abs(c) < tiny) c = tiny;
                d = 1 / d;
                h *= d * c;
                aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
                d = 1 + aa * d;
                if (Math.Abs(d) < tiny) d = tiny;
                c = 1 + aa / c;
                if (Math.Abs(c) < tiny) c = tiny;
                d = 1 / d;
                double delta = d * c;
                h *= delta;
                if (Math.Abs(delta - 1) < 1e-15)
                {
                    break;
                }
            }

            return h;
        }

        /// <summary>
        /// ln Γ(x) for x &gt; 0 (Lanczos approximation, g = 7).
        /// </summary>
        private static double LogGamma(double x)
        {
            if (x < 0.5)
            {
                // The reflection Γ(x)Γ(1−x) = π / sin(πx) moves small arguments into the range
                // where the series below is used.
                return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - LogGamma(1 - x);
            }

            double[] coefficients =
            {
                0.99999999999980993, 676.5203681218851, -1259.1392167224028,
                771.32342877765313, -176.61502916214059, 12.507343278686905,
                -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7
            };
            // The series is written for Γ(x + 1), hence the shift; t is x + g + 0.5 with g = 7.
            // For x = 1 the result is ln Γ(1) = 0.
            x -= 1;
            double sum = coefficients[0];
            for (int i = 1; i < coefficients.Length; i++)
            {
                sum += coefficients[i] / (x + i);
            }

            double t = x + 7.5;
            return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(sum);
        }

        /// <summary>
        /// 0 when both group means are above 0, so the fold change is the plain ratio of the
        /// means. Otherwise half the smallest positive value in either group, or 1 when there is
        /// none, so the pseudo-count stays small next to the data whatever its unit.
        /// </summary>
        private static double CalculatePseudoCount(List<double> group1, List<double> group2)
        {
            // Callers pass non-empty lists; Average would throw on an empty one. For [0, 0]
            // against [2, 6], the first mean is 0, so the pseudo-count is 2 × 0.5 = 1.
            if (group1.Average() > 0 && group2.Average() > 0)
            {
                return 0;
            }
            // DefaultIfEmpty(NaN) keeps Min from throwing when no value is positive; the NaN then
            // selects the fallback of 1.
            double smallest = group1.Concat(group2)
                .Where(value => value > 0)
                .DefaultIfEmpty(double.NaN)
                .Min();
            return double.IsNaN(smallest) ? 1.0 : smallest * 0.5;
        }

        /// <summary>
        /// The finite raw values of one compound at the given samples; missing values and indices
        /// outside the data are skipped.
        /// </summary>
        private List<double> GetRawValues(int compoundIndex, List<int> sampleIndices)
        {
            var values = new List<double>();
            // An unknown compound index or a missing matrix yields an empty list, which callers
            // treat as "no valid values".
            if (rawValuesByCompoundSample == null ||
                compoundIndex < 0 ||
                compoundIndex >= rawValuesByCompoundSample.GetLength(0))
            {
                return values;
            }

            // The usable sample range is the shorter of the name list and the matrix width, so a
            // size mismatch skips samples instead of throwing.
            int sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            foreach (int sampleIndex in sampleIndices)
            {
                if (sampleIndex < 0 || sampleIndex >= sampleCount)
                {
                    continue;
                }

                double value = rawValuesByCompoundSample[compoundIndex, sampleIndex];
                // Only finite values count; NaN marks a missing value and infinities are dropped
                // too.
                if (!double.IsNaN(value) && !double.IsInfinity(value))
                {
                    values.Add(value);
                }
            }

            return values;
        }

        /// <summary>
        /// A horizontal offset within ±0.18 that depends only on the compound and the value, so a
        /// point keeps its place on every redraw and stays inside its box.
        /// </summary>
        private static double GetStableJitter(int index, double value)
        {
            // unchecked lets the 64-bit multiplications wrap. The same value bits and the same
            // index always give the same hash.
            unchecked
            {
                ulong hash = (ulong)BitConverter.DoubleToInt64Bits(value) * 0x9E3779B97F4A7C15UL;
                hash ^= (ulong)index * 0xBF58476D1CE4E5B9UL;
                hash ^= hash >> 31;
                hash *= 0x94D049BB133111EBUL;
                hash ^= hash >> 29;
                // The remainder gives 10001 evenly spaced steps of unit in [0, 1]. Centring and
                // scaling by 0.36 map these to [-0.18, 0.18].
                double unit = (hash % 10001UL) / 10000.0;
                return (unit - 0.5) * 0.36;
            }
        }

        private List<int> GetSampleIndicesForGroup(string groupName)
        {
            var indices = new List<int>();
            // Without a matrix no sample can belong to a group.
            int sampleCount = rawValuesByCompoundSample == null
                ? 0
                : Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            for (int i = 0; i < sampleCount; i++)
            {
                // The group of each sample comes from GetDendrogramGroupNameForLeaf, so volcano,
                // AutoPilot and dendrogram share one mapping. Indices are returned in ascending
                // order.
                if (string.Equals(GetDendrogramGroupNameForLeaf(i), groupName, StringComparison.OrdinalIgnoreCase))
                {
                    indices.Add(i);
                }
            }

            return indices;
        }

        /// <summary>
        /// True for the groups that have a configured colour: G1..Gn and CC.
        /// </summary>
        private static bool IsConfiguredSampleGroupName(string groupName)
        {
            // Surrounding spaces and case are ignored, so " g1 " matches "G1".
            string name = (groupName ?? "").Trim();
            return Sample.AvailableGroupNames.Any(group => string.Equals(group, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryParseColor(string colorHex, out Color color)
        {
            color = Colors.Gray;
            if (string.IsNullOrWhiteSpace(colorHex))
            {
                return false;
            }

            try
            {
                // ColorConverter accepts forms such as "#RRGGBB" and named colours. It throws on
                // other text, which the catch turns into a false return.
                object converted = ColorConverter.ConvertFromString(colorHex.Trim());
                if (converted is Color)
                {
                    color = (Color)converted;
                    return true;
                }
            }
            catch
            {
                // An unreadable colour falls back to the caller's choice.
            }

            return false;
        }

        private static double ParseTextBoxDouble(string text, double fallback)
        {
            double value;
            string trimmed = (text ?? "").Trim();
            // The current culture is tried first, then the invariant one. In a comma-decimal
            // culture both "0,05" and "0.05" read as 0.05. NumberStyles.Float allows no thousands
            // separators.
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }

            // Text such as "NaN" or "Infinity" parses successfully but is replaced by the
            // fallback.
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }

        private Color ApplyPointOpacity(Color color)
        {
            // For example, 60% gives round(153.0) = 153 as the alpha.
            byte alpha = (byte)Math.Round(255.0 * Clamp(pointOpacityPercent, 0, 100) / 100.0);
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// AutoPilot trend pass: G1 samples are the reference and G2 samples the new data. PCA on
        /// all valid compounds gives each sample's PC1/PC2 distance from the G1 centre in G1
        /// standard deviations. Each compound gets its G1 and G2 means, fold change and G2 mean
        /// standardized by the G1 SD; the compounds that differ most feed a focused PCA and the
        /// dendrogram. The report comes back whether the pass succeeds or not.
        /// </summary>
        public async Task<AutoPilotTrendReport> RunAutoPilotTrendAnalysisAsync(AutoPilotTrendOptions options, CancellationToken cancellationToken)
        {
            // A null options object runs with the default options.
            options = options ?? new AutoPilotTrendOptions();
            var report = new AutoPilotTrendReport
            {
                ExecutedAt = DateTime.Now,
                SourcePath = options.SourcePath ?? "",
                QuantMode = quantMode,
                PreprocessDescription = preprocessDescription,
                PcaDistanceThreshold = options.PcaDistanceThreshold,
                CompoundZThreshold = options.CompoundZThreshold
            };

            // MainWindow closes statistics windows when new samples are loaded, possibly mid-run.
            bool closed = false;
            // The flag is checked after every await, because the window can close while the method
            // is suspended.
            EventHandler closedHandler = (sender, e) => closed = true;
            Closed += closedHandler;
            try
            {
                if (!IsLoaded)
                {
                    // Before the first load, the method waits for either Loaded or Closed. If the
                    // window closes first, the outer closed flag turns that into the "stopped"
                    // report below. Cancellation makes the await throw OperationCanceledException
                    // to the caller, and the finally block still unhooks both handlers.
                    var loaded = new TaskCompletionSource<bool>();
                    RoutedEventHandler loadedHandler = (sender, e) => loaded.TrySetResult(true);
                    EventHandler closedBeforeLoad = (sender, e) => loaded.TrySetResult(false);
                    Loaded += loadedHandler;
                    Closed += closedBeforeLoad;
                    try
                    {
                        using (cancellationToken.Register(() => loaded.TrySetCanceled()))
                        {
                            await loaded.Task;
                        }
                    }
                    finally
                    {
                        Loaded -= loadedHandler;
                        Closed -= closedBeforeLoad;
                    }
                }

                // Lets the window finish its first layout and render.
                await Dispatcher.Yield(DispatcherPriority.Background);
                cancellationToken.ThrowIfCancellationRequested();
                if (closed)
                {
                    report.StatusMessage = "AutoPilot trend analysis stopped: the statistics window was closed.";
                    return report;
                }

                // The groups are reread first, so G1 and G2 reflect any edits made in the main
                // window since this window opened.
                RefreshSampleGroupControls();
                List<int> referenceIndices = GetSampleIndicesForGroup("G1");
                List<int> evaluationIndices = GetSampleIndicesForGroup("G2");
                report.ReferenceSampleNames = referenceIndices.Select(i => rawSampleNames[i]).ToList();
                report.EvaluationSampleNames = evaluationIndices.Select(i => rawSampleNames[i]).ToList();
                // At least two G1 samples are needed, whatever the options say, because a standard
                // deviation needs two values.
                int minimumReference = Math.Max(2, options.MinimumReferenceSamples);
                if (referenceIndices.Count < minimumReference)
                {
                    report.StatusMessage = string.Format(CultureInfo.InvariantCulture,
                        "AutoPilot trend analysis needs at least {0} G1 samples; {1} found.",
                        minimumReference, referenceIndices.Count);
                    return report;
                }

                if (evaluationIndices.Count == 0)
                {
                    report.StatusMessage = "AutoPilot trend analysis found no G2 sample to evaluate.";
                    return report;
                }

                // PCA on every compound with usable values, as the table selects by default.
                foreach (BoxPlotPoint point in boxPlotPoints)
                {
                    point.IsSelected = point.HasValues && !point.IsZeroVariance;
                }

                BoxStatsGrid.Items.Refresh();
                UpdateCompoundSelectionState();
                // RunPcaAnalysis completes before it returns here, so pcaCalculated can be read
                // right after the call.
                RunPcaAnalysis();
                if (!pcaCalculated)
                {
                    report.StatusMessage = "AutoPilot trend analysis failed. " + StatusText.Text;
                    return report;
                }

                // In sample mode the scores follow the raw sample order.
                List<PcaScorePoint> referenceScores = referenceIndices.Where(i => i < scorePoints.Count).Select(i => scorePoints[i]).ToList();
                if (referenceScores.Count < 2)
                {
                    report.StatusMessage = "AutoPilot trend analysis failed: PCA returned no scores for the G1 samples.";
                    return report;
                }

                double meanPc1 = referenceScores.Average(p => p.PC1);
                double meanPc2 = referenceScores.Average(p => p.PC2);
                // The standard deviations are floored at 1e-12, so a G1 cluster with identical
                // scores gives huge distances rather than a division by zero.
                double sdPc1 = Math.Max(StandardDeviation(referenceScores.Select(p => p.PC1).ToList()), 1e-12);
                double sdPc2 = Math.Max(StandardDeviation(referenceScores.Select(p => p.PC2).ToList()), 1e-12);
                foreach (int sampleIndex in referenceIndices.Concat(evaluationIndices))
                {
                    if (sampleIndex >= scorePoints.Count)
                    {
                        continue;
                    }

                    PcaScorePoint score = scorePoints[sampleIndex];
                    double z1 = (score.PC1 - meanPc1) / sdPc1;
                    double z2 = (score.PC2 - meanPc2) / sdPc2;
                    // The distance is measured in G1 standard deviations on each axis. z1 = 3 and
                    // z2 = 4 give 5, which is compared against PcaDistanceThreshold with ≥.
                    double distance = Math.Sqrt(z1 * z1 + z2 * z2);
                    report.SampleDistances.Add(new AutoPilotSampleDistance
                    {
                        SampleName = score.SampleName,
                        PC1 = score.PC1,
                        PC2 = score.PC2,
                        StandardizedDistance = distance
                    });

                    // The anomaly is judged on the new data only.
                    if (evaluationIndices.Contains(sampleIndex))
                    {
                        report.MaximumPcaDistance = Math.Max(report.MaximumPcaDistance, distance);
                    }
                }

                // This maps each difference row back to its compound index, because the rows are
                // re-sorted below.
                var compoundIndexOf = new Dictionary<AutoPilotCompoundDifference, int>();
                foreach (int compoundIndex in GetSelectedCompoundIndices())
                {
                    List<double> referenceValues = GetRawValues(compoundIndex, referenceIndices);
                    List<double> evaluationValues = GetRawValues(compoundIndex, evaluationIndices);
                    if (referenceValues.Count == 0 || evaluationValues.Count == 0)
                    {
                        continue;
                    }

                    double referenceMean = referenceValues.Average();
                    double evaluationMean = evaluationValues.Average();
                    // The shift is scaled by the G1 spread only. A reference mean of 10 with SD 2
                    // and an evaluation mean of 15 give z = 2.5.
                    double z = (evaluationMean - referenceMean) / Math.Max(StandardDeviation(referenceValues), 1e-12);
                    var difference = new AutoPilotCompoundDifference
                    {
                        CompoundName = rawCompoundNames[compoundIndex],
                        ReferenceMean = referenceMean,
                        EvaluationMean = evaluationMean,
                        FoldChange = evaluationMean / referenceMean,
                        StandardizedDifference = z,
                        ExceedsThreshold = Math.Abs(z) >= options.CompoundZThreshold
                    };
                    report.CompoundDifferences.Add(difference);
                    compoundIndexOf[difference] = compoundIndex;
                }

                report.CompoundDifferences = report.CompoundDifferences
                    .OrderByDescending(d => Math.Abs(d.StandardizedDifference))
                    .ToList();
                // The option is clamped to 2..500 and then capped at the number of compounds. An
                // option of 50 with 30 compounds gives 30, and an option of 1 gives 2. With no
                // compounds the result is 0.
                int focusedCount = Math.Min(Math.Max(2, Math.Min(500, options.FocusedCompoundCount)), report.CompoundDifferences.Count);
                var focusedIndices = new HashSet<int>();
                foreach (AutoPilotCompoundDifference difference in report.CompoundDifferences.Take(focusedCount))
                {
                    difference.SelectedForFocusedAnalysis = true;
                    focusedIndices.Add(compoundIndexOf[difference]);
                }

                report.FocusedCompoundCount = focusedCount;

                // Yielding lets the UI show the first PCA before the second pass; closing and
                // cancellation are checked again afterwards.
                await Dispatcher.Yield(DispatcherPriority.Background);
                cancellationToken.ThrowIfCancellationRequested();
                if (closed)
                {
                    report.StatusMessage = "AutoPilot trend analysis stopped: the statistics window was closed.";
                    return report;
                }

                // Focused PCA and dendrogram on the compounds that differ most.
                foreach (BoxPlotPoint point in boxPlotPoints)
                {
                    // Only the top-ranked compounds that also pass the usability checks stay
                    // selected for the focused pass.
                    point.IsSelected = point.HasValues && !point.IsZeroVariance && focusedIndices.Contains(point.CompoundIndex);
                }

                BoxStatsGrid.Items.Refresh();
                UpdateCompoundSelectionState();
                RunPcaAnalysis();
                await Dispatcher.Yield(DispatcherPriority.Background);
                cancellationToken.ThrowIfCancellationRequested();
                if (!closed)
                {
                    RunDendrogramAnalysis();
                }

                // The flag comes from the stored heat map, which RunDendrogramAnalysis sets when
                // it succeeds.
                report.DendrogramCompleted = currentDendrogramHeatMap != null;
                report.IsAnomaly = report.MaximumPcaDistance >= options.PcaDistanceThreshold;
                // Success means the trend pass finished; the anomaly verdict is carried separately
                // in IsAnomaly.
                report.Success = true;
                int exceedingCount = report.CompoundDifferences.Count(d => d.ExceedsThreshold);
                report.StatusMessage = string.Format(CultureInfo.InvariantCulture,
                    "{0}: maximum PCA distance {1:0.00} (threshold {2:0.00}); {3} compound(s) at or above |z| {4:0.00}.",
                    report.IsAnomaly ? "Trend warning" : "No trend anomaly",
                    report.MaximumPcaDistance,
                    options.PcaDistanceThreshold,
                    exceedingCount,
                    options.CompoundZThreshold);
                return report;
            }
            finally
            {
                // The handler is unhooked on every exit, including returns and exceptions, so the
                // closure does not outlive the call.
                Closed -= closedHandler;
            }
        }

        /// <summary>
        /// Sample standard deviation (n - 1); 0 for fewer than two values.
        /// </summary>
        private static double StandardDeviation(List<double> values)
        {
            // With fewer than two values the result is 0, which callers floor at 1e-12 before
            // dividing. For [1, 2, 3] the result is 1.
            if (values.Count < 2)
            {
                return 0;
            }

            double mean = values.Average();
            return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
        }
    }
}
