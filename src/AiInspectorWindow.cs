/*
 * Builds, in code, a window that runs the AI inspection for one sample and compound and shows what
 * comes back. Picking a sample refills the compound list, and picking a compound clears the
 * display, then runs Window2.BuildAiInspectionResult on a thread-pool thread. If no newer compound
 * selection was made in the meantime, the result goes to ShowResult. ShowResult keeps the result
 * in currentResult, binds both grids, writes the summary and calls DrawChart, which also runs on
 * every chart resize. The classes after the window are the result containers that the builder
 * fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Shows, read-only, what AI Pick computes for one chromatogram
    /// (Window2.BuildAiInspectionResult): the raw, processed, normalised and probability traces,
    /// the current and candidate ranges with their reasons, and the model's metadata. The data
    /// are never changed. The UI is built in code, as Window2's is.
    /// </summary>
    public class AiInspectorWindow : Window
    {
        /// <summary>
        /// The boxes show each item's Name, and for compounds the nested Compound.Name, so the
        /// lists can hold the Sample and CompoundData objects themselves.
        /// </summary>
        private readonly ComboBox sampleBox = new ComboBox { MinWidth = 160, Margin = new Thickness(2), DisplayMemberPath = "Name" };
        private readonly ComboBox compoundBox = new ComboBox { MinWidth = 220, Margin = new Thickness(2), DisplayMemberPath = "Compound.Name" };
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(6, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
        private readonly Canvas chart = new Canvas { Background = Brushes.White, ClipToBounds = true };
        private readonly TextBlock summaryText = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// With AutoGenerateColumns, each public property of the bound row type becomes a column,
        /// so changing the properties of a row class changes that grid's columns.
        /// </summary>
        private readonly DataGrid candidateGrid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Margin = new Thickness(2) };
        private readonly DataGrid metadataGrid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Margin = new Thickness(2) };
        /// <summary>
        /// Kept so that DrawChart can redraw the last result when the canvas is resized, without
        /// running the inference again.
        /// </summary>
        private AiInspectionResult currentResult;
        /// <summary>
        /// Set only by the constructor and read once by the first sample selection, so the
        /// preferred compound is picked even though the compound box is still empty at that point.
        /// </summary>
        private CompoundData pendingTarget;
        /// <summary>
        /// Each compound selection takes the next number; a finished inference is applied only if
        /// its number is still the latest one.
        /// </summary>
        private int requestNumber;

        /// <summary>
        /// Opens on the sample holding preferredTarget and on that compound; with null, on the first
        /// sample and its first compound.
        /// </summary>
        public AiInspectorWindow(CompoundData preferredTarget)
        {
            Title = "AI Inspector";
            Width = 1000;
            Height = 760;

            // The toolbar is added to the root grid without a row, so it sits in row 0.
            StackPanel toolBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            toolBar.Children.Add(new TextBlock { Text = "Sample", Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center });
            toolBar.Children.Add(sampleBox);
            toolBar.Children.Add(new TextBlock { Text = "Compound", Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center });
            toolBar.Children.Add(compoundBox);
            toolBar.Children.Add(statusText);

            TextBlock legend = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 2),
                TextWrapping = TextWrapping.Wrap,
                Text = "Grey: raw, black: processed (intensity scale); blue: normalised (0-4); red: probability (0-1). "
                    + "Upper bands: current ranges; lower bands: candidates, green accepted, red rejected."
            };

            // The candidate table gets 3/5 of the width and the metadata table 2/5.
            Grid grids = new Grid();
            grids.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grids.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            Grid.SetColumn(metadataGrid, 1);
            grids.Children.Add(candidateGrid);
            grids.Children.Add(metadataGrid);

            // The rows are the toolbar, the legend, the chart (3 star parts), the summary and the
            // two grids (2 star parts).
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            Border chartBorder = new Border { Child = chart, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(4) };
            Grid.SetRow(legend, 1);
            Grid.SetRow(chartBorder, 2);
            Grid.SetRow(summaryText, 3);
            Grid.SetRow(grids, 4);
            root.Children.Add(toolBar);
            root.Children.Add(legend);
            root.Children.Add(chartBorder);
            root.Children.Add(summaryText);
            root.Children.Add(grids);
            Content = root;

            // The chart depends on ActualWidth and ActualHeight, so it must be redrawn whenever
            // the canvas size changes, including its first layout.
            chart.SizeChanged += (sender, e) => DrawChart();
            sampleBox.SelectionChanged += SampleBox_SelectionChanged;
            compoundBox.SelectionChanged += CompoundBox_SelectionChanged;

            // A null sample list is treated as empty. Samples that are null or have no Data are
            // dropped, because the matching below calls sample.Data.Contains.
            List<Sample> samples = (DataManager.Instance.Samples ?? new List<Sample>())
                .Where(sample => sample != null && sample.Data != null)
                .OrderBy(sample => sample.Name)
                .ToList();
            // This must be set before SelectedItem is assigned, because that assignment raises
            // SampleBox_SelectionChanged at once, and that handler consumes pendingTarget.
            pendingTarget = preferredTarget;
            sampleBox.ItemsSource = samples;
            // This picks the sample whose Data holds the preferred compound, otherwise the first
            // sample by name. If there are no samples it picks null, and no compound is loaded.
            sampleBox.SelectedItem = (preferredTarget == null ? null : samples.FirstOrDefault(sample => sample.Data.Contains(preferredTarget)))
                ?? samples.FirstOrDefault();
            // With no samples no selection event fires, so this message is the only feedback the
            // user gets.
            if (samples.Count == 0)
            {
                statusText.Text = "No samples are loaded.";
            }
        }

        /// <summary>
        /// Lists the sample's compounds and keeps the same compound (by Id) when it is there.
        /// </summary>
        private void SampleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Sample sample = sampleBox.SelectedItem as Sample;
            // 'as' binds tighter than '??', so the handler uses the pending target if there is
            // one, and otherwise the compound that was selected before the list is replaced.
            CompoundData previous = pendingTarget ?? compoundBox.SelectedItem as CompoundData;
            pendingTarget = null;
            List<CompoundData> compounds = sample == null
                ? new List<CompoundData>()
                : sample.Data.Where(data => data != null && data.Compound != null).ToList();
            compoundBox.ItemsSource = compounds;
            // The match is tried three ways: first the same CompoundData object, then a compound
            // with the same Compound.Id, then the first compound. For example, a compound chosen
            // in sample A is found again in sample B by Id. Setting SelectedItem raises
            // CompoundBox_SelectionChanged, which starts the inference.
            compoundBox.SelectedItem = compounds.FirstOrDefault(data => data == previous)
                ?? compounds.FirstOrDefault(data => previous != null && previous.Compound != null && data.Compound.Id == previous.Compound.Id)
                ?? compounds.FirstOrDefault();
        }

        /// <summary>
        /// The inference runs off the UI thread; a result that arrives after another selection is
        /// dropped.
        /// </summary>
        private async void CompoundBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Sample sample = sampleBox.SelectedItem as Sample;
            CompoundData data = compoundBox.SelectedItem as CompoundData;
            // The handler captures its own request number before the await, so the check after the
            // await can tell whether a newer selection has replaced this one.
            int request = ++requestNumber;
            // The old result is cleared at once, so the previous compound's traces are not shown
            // while the new run is going.
            ShowResult(null);
            if (data == null)
            {
                statusText.Text = "Select a sample and a compound.";
                return;
            }

            statusText.Text = "Running the AI inspection...";
            // With no sample selected, an empty name is passed to the builder.
            string sampleName = sample == null ? "" : sample.Name;
            AiInspectionResult result = null;
            string error = null;
            try
            {
                // The await resumes on the UI thread, so the code after it may update controls
                // directly. Any exception from the builder is turned into a status message.
                result = await Task.Run(() => Window2.BuildAiInspectionResult(sampleName, data));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // A stale run is dropped silently, whether it produced a result or an error. The newer
            // run owns the status text and the display.
            if (request != requestNumber)
            {
                return;
            }

            if (error != null)
            {
                statusText.Text = error;
                return;
            }

            ShowResult(result);
            statusText.Text = result.ModelStatus;
        }

        private void ShowResult(AiInspectionResult result)
        {
            // Passing null clears both grids, the summary and the chart.
            // CompoundBox_SelectionChanged relies on this before each run.
            currentResult = result;
            candidateGrid.ItemsSource = result == null ? null : result.CandidateRanges;
            metadataGrid.ItemsSource = result == null ? null : result.Metadata;
            // Invariant culture keeps decimal points regardless of the system locale. G4 shows at
            // most four significant digits, and an empty ModelPath is shown as "-".
            summaryText.Text = result == null ? "" : string.Format(
                CultureInfo.InvariantCulture,
                "Model: {0}\nVersion: {1}   Input: {2}   Selection: {3}   Target length: {4}   Peaks: {5}   Peak width: {6} points / {7:G4} min   "
                + "Min. confidence: {8:G4}   Min. S/N: {9:G4}\nFinal loss: {10:G4}   Validation Dice: {11:G4}   IoU: {12:G4}   Precision: {13:G4}   "
                + "Recall: {14:G4}   Positive hit rate: {15:G4}   Negative clean rate: {16:G4}\nRecords: train {17}, positive {18}, negative {19}, validation {20}",
                string.IsNullOrEmpty(result.ModelPath) ? "-" : result.ModelPath,
                result.ModelVersion, result.InputNormalization, result.SelectionMode, result.TargetLength, result.DesiredPeakCount,
                result.PeakWidthPoints, result.PeakWidthMinutes, result.MinimumConfidence, result.MinimumSnr,
                result.FinalLoss, result.ValidationDice, result.ValidationIou, result.ValidationPrecision, result.ValidationRecall,
                result.ValidationPositiveHitRate, result.ValidationNegativeCleanRate,
                result.TrainRecords, result.PositiveRecords, result.NegativeRecords, result.ValidationRecords);
            DrawChart();
        }

        /// <summary>
        /// One time axis over the raw trace; raw and processed share the intensity scale, the
        /// normalised trace is drawn on 0..4 and the probability on 0..1.
        /// </summary>
        private void DrawChart()
        {
            chart.Children.Clear();
            AiInspectionResult result = currentResult;
            double width = chart.ActualWidth;
            double height = chart.ActualHeight;
            // Nothing is drawn before the first layout, when the size is 0, or when there is no
            // raw trace. The raw trace alone sets the time axis.
            if (result == null || result.RawPoints.Count == 0 || width <= 0 || height <= 0)
            {
                return;
            }

            double xMin = result.RawPoints.Min(point => point.X);
            double xMax = result.RawPoints.Max(point => point.X);
            // If all raw points share one time, the axis is widened by one unit to avoid dividing
            // by zero. For example, a single point at 5.0 gives the range 5..6.
            if (xMax <= xMin)
            {
                xMax = xMin + 1;
            }
            // Raw and processed values share one intensity scale. Non-finite values are left out
            // so that they cannot make the scale infinite or NaN.
            List<double> intensities = result.RawPoints.Concat(result.ProcessedPoints)
                .Select(point => point.Y)
                .Where(y => !double.IsNaN(y) && !double.IsInfinity(y))
                .ToList();
            // The scale always includes 0. With no finite values, DefaultIfEmpty gives 0..1. If
            // every value is 0, yMax equals yMin and is raised to 1 below.
            double yMin = Math.Min(0, intensities.DefaultIfEmpty(0).Min());
            double yMax = intensities.DefaultIfEmpty(1).Max();
            if (yMax <= yMin)
            {
                yMax = yMin + 1;
            }

            // Current ranges fill the upper half of the canvas. Candidates, in the loop below,
            // fill the lower half.
            foreach (AiInspectionRangeMarker range in result.CurrentRanges)
            {
                AddBand(range.TimeFrom, range.TimeTo, xMin, xMax, 0, height / 2, Color.FromArgb(60, 0, 120, 255));
            }
            foreach (AiInspectionRangeResult range in result.CandidateRanges)
            {
                AddBand(range.TimeFrom, range.TimeTo, xMin, xMax, height / 2, height,
                    range.Accepted ? Color.FromArgb(70, 0, 170, 0) : Color.FromArgb(70, 220, 0, 0));
            }

            // Bands are added before traces, so the traces are drawn on top of them. The
            // normalised and probability traces use fixed scales, and any value outside those
            // scales is clipped by the canvas.
            AddTrace(result.RawPoints, xMin, xMax, yMin, yMax, Colors.Gray);
            AddTrace(result.ProcessedPoints, xMin, xMax, yMin, yMax, Colors.Black);
            AddTrace(result.NormalizedPoints, xMin, xMax, 0, 4, Colors.Blue);
            AddTrace(result.ProbabilityPoints, xMin, xMax, 0, 1, Colors.Red);
        }

        private void AddBand(double timeFrom, double timeTo, double xMin, double xMax, double top, double bottom, Color color)
        {
            double width = chart.ActualWidth;
            // Min and Max let a range run in either direction. For example, with a 0..10 axis and
            // a width of 500, a range from 3 to 2 gives left 100 and right 150. Ranges outside the
            // axis land off the canvas and are clipped.
            double left = (Math.Min(timeFrom, timeTo) - xMin) / (xMax - xMin) * width;
            double right = (Math.Max(timeFrom, timeTo) - xMin) / (xMax - xMin) * width;
            Rectangle band = new Rectangle
            {
                Width = Math.Max(1, right - left),
                Height = bottom - top,
                Fill = new SolidColorBrush(color)
            };
            Canvas.SetLeft(band, left);
            Canvas.SetTop(band, top);
            chart.Children.Add(band);
        }

        private void AddTrace(List<AiInspectionPoint> points, double xMin, double xMax, double yMin, double yMax, Color color)
        {
            double width = chart.ActualWidth;
            double height = chart.ActualHeight;
            Polyline line = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = 1 };
            foreach (AiInspectionPoint point in points)
            {
                // Non-finite points are skipped. The polyline then joins the points on either side
                // of the gap.
                if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.X) || double.IsInfinity(point.Y))
                {
                    continue;
                }
                line.Points.Add(new Point(
                    (point.X - xMin) / (xMax - xMin) * width,
                    height - (point.Y - yMin) / (yMax - yMin) * height));
            }
            chart.Children.Add(line);
        }
    }

    /// <summary>
    /// What Window2.BuildAiInspectionResult computes for one chromatogram. The lists are created
    /// here, because the builder only adds to them.
    /// </summary>
    public class AiInspectionResult
    {
        public AiInspectionResult()
        {
            // Every list exists from construction on, and the setters are private, so readers
            // never meet a null list and callers add to these instances.
            RawPoints = new List<AiInspectionPoint>();
            ProcessedPoints = new List<AiInspectionPoint>();
            NormalizedPoints = new List<AiInspectionPoint>();
            ProbabilityPoints = new List<AiInspectionPoint>();
            CurrentRanges = new List<AiInspectionRangeMarker>();
            CandidateRanges = new List<AiInspectionRangeResult>();
            Metadata = new List<AiInspectionMetadataRow>();
        }

        public string SampleName { get; set; }
        public string CompoundName { get; set; }
        public string ModelPath { get; set; }
        public string ModelStatus { get; set; }
        public string ModelVersion { get; set; }
        public string InputNormalization { get; set; }
        public string SelectionMode { get; set; }
        public bool HasModel { get; set; }
        public double MinimumConfidence { get; set; }
        public double MinimumSnr { get; set; }
        public double PeakWidthMinutes { get; set; }
        public double FinalLoss { get; set; }
        public double ValidationDice { get; set; }
        public double ValidationIou { get; set; }
        public double ValidationPrecision { get; set; }
        public double ValidationRecall { get; set; }
        public double ValidationPositiveHitRate { get; set; }
        public double ValidationNegativeCleanRate { get; set; }
        public int TargetLength { get; set; }
        public int DesiredPeakCount { get; set; }
        public int PeakWidthPoints { get; set; }
        public int TrainRecords { get; set; }
        public int PositiveRecords { get; set; }
        public int NegativeRecords { get; set; }
        public int ValidationRecords { get; set; }
        public List<AiInspectionPoint> RawPoints { get; private set; }
        public List<AiInspectionPoint> ProcessedPoints { get; private set; }
        public List<AiInspectionPoint> NormalizedPoints { get; private set; }
        public List<AiInspectionPoint> ProbabilityPoints { get; private set; }
        public List<AiInspectionRangeMarker> CurrentRanges { get; private set; }
        public List<AiInspectionRangeResult> CandidateRanges { get; private set; }
        public List<AiInspectionMetadataRow> Metadata { get; private set; }
    }

    public class AiInspectionPoint
    {
        public AiInspectionPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// X is the time and Y the value on that trace's own scale. Both are fixed at construction.
        /// </summary>
        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public class AiInspectionRangeMarker
    {
        /// <summary>
        /// DrawChart accepts a range in either order, because AddBand sorts the two ends.
        /// </summary>
        public double TimeFrom { get; set; }
        public double TimeTo { get; set; }
    }

    /// <summary>
    /// One candidate range of the model and why it was accepted or rejected; SignalToNoise may be
    /// NaN or +Infinity.
    /// </summary>
    public class AiInspectionRangeResult
    {
        /// <summary>
        /// Each public property here becomes a column of the candidate grid, and Accepted also
        /// picks the band colour in DrawChart.
        /// </summary>
        public double TimeFrom { get; set; }
        public double TimeTo { get; set; }
        public double MaximumProbability { get; set; }
        public double MeanProbability { get; set; }
        public double SignalToNoise { get; set; }
        public double PeakHeight { get; set; }
        public double Baseline { get; set; }
        public double Noise { get; set; }
        public bool IntensityPassed { get; set; }
        public bool SnrPassed { get; set; }
        public bool Accepted { get; set; }
        public string Reason { get; set; }
    }

    public class AiInspectionMetadataRow
    {
        /// <summary>
        /// Shown as the two columns of the metadata grid.
        /// </summary>
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
