using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Two-group score model: one predictive direction from the covariance of x with centred y,
        /// then the first principal component of what x leaves unexplained as the orthogonal axis.
        /// Returns false with a message, and result null, on unusable input.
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
            // Needs at least two rows and one column, with one y value per row; a null x counts as
            // zero rows.
            if (rowCount < 2 || colCount < 1 || y == null || y.Length != rowCount)
            {
                error = "invalid input matrix.";
                return false;
            }

            double yMean = y.Average();
            double[] yCentered = new double[rowCount];
            double totalYSs = 0;
            for (int i = 0; i < rowCount; i++)
            {
                yCentered[i] = y[i] - yMean;
                totalYSs += yCentered[i] * yCentered[i];
            }

            // If every sample carries the same y value, the weight vector would be all zeros, so
            // this is rejected before any division by totalYSs.
            if (totalYSs <= 1e-12)
            {
                error = "class labels have no variance.";
                return false;
            }

            // Each weight is the dot product of column j with the centred y, so it is large for
            // columns that move with the class label. x is used as given, without centring it
            // here.
            double[] weight = new double[colCount];
            for (int j = 0; j < colCount; j++)
            {
                double xy = 0;
                for (int i = 0; i < rowCount; i++) xy += x[i, j] * yCentered[i];
                weight[j] = xy;
            }

            // A false return from NormalizeVector is treated as a direction that cannot be used,
            // so the method stops here.
            if (!NormalizeVector(weight))
            {
                error = "class separation direction could not be calculated.";
                return false;
            }

            double[] predictiveT = MultiplyMatrixVector(x, weight);
            double predictiveTss = SumSquares(predictiveT);
            if (predictiveTss <= 1e-12)
            {
                error = "predictive score has no variance.";
                return false;
            }

            // The sign of the predictive axis is otherwise arbitrary. Flipping both scores and
            // weights keeps their product unchanged and makes group2's mean score never lower than
            // group1's, so group2 always plots to the right.
            double xMean = MeanScoreForGroup(predictiveT, groupNames, group1);
            double yMeanGroup = MeanScoreForGroup(predictiveT, groupNames, group2);
            if (yMeanGroup < xMean)
            {
                for (int i = 0; i < predictiveT.Length; i++) predictiveT[i] *= -1;
                for (int j = 0; j < weight.Length; j++) weight[j] *= -1;
            }

            // Loading is the least-squares projection of each column onto the score vector, x_j·t
            // / t·t. Subtracting t times the loading below leaves a residual matrix orthogonal to
            // t.
            double[] loading = new double[colCount];
            for (int j = 0; j < colCount; j++)
            {
                double xt = 0;
                for (int i = 0; i < rowCount; i++) xt += x[i, j] * predictiveT[i];
                loading[j] = xt / predictiveTss;
            }

            // The slope of centred y on t. Because t has no intercept term, fitted values add
            // yMean back. For example, with y = {0, 0, 1, 1} the mean is 0.5, so fitted = 0.5 +
            // slope·t.
            double regressionSlope = Dot(yCentered, predictiveT) / predictiveTss;
            double residualSs = 0;
            for (int i = 0; i < rowCount; i++)
            {
                double fitted = yMean + regressionSlope * predictiveT[i];
                double residual = y[i] - fitted;
                residualSs += residual * residual;
            }

            double[,] residualX = new double[rowCount, colCount];
            double orthogonalXSs = 0;
            for (int i = 0; i < rowCount; i++)
            {
                for (int j = 0; j < colCount; j++)
                {
                    double fitted = predictiveT[i] * loading[j];
                    residualX[i, j] = x[i, j] - fitted;
                    // This sums the squares of the part of x explained by the predictive score,
                    // not of the residual. It becomes the R2X numerator despite the variable name.
                    orthogonalXSs += fitted * fitted;
                }
            }

            // The orthogonal axis is the leading component of x after the predictive part is
            // removed. Its sign is fixed afterwards so repeated runs on the same data plot the
            // same way.
            double[] orthogonalScores = CalculateFirstPrincipalComponentScores(residualX);
            StabilizeScoreSign(orthogonalScores);

            List<OplsDaScorePoint> scorePoints = new List<OplsDaScorePoint>();
            for (int i = 0; i < rowCount; i++)
            {
                double fitted = yMean + regressionSlope * predictiveT[i];
                // Names are optional. Missing or short name lists give empty strings, and a short
                // score array gives 0, so one point is still produced per row.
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
            // Both fractions are clamped to [0, 1]. A zero total x sum of squares gives R2X = 0,
            // and the 1e-300 floor keeps the R2Y division finite.
            result = new OplsDaResult
            {
                Scores = scorePoints,
                VariableCount = variableCount,
                R2X = totalXSs > 0 ? Clamp(orthogonalXSs / totalXSs, 0, 1) : 0,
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
            // Points are sorted by predictive and then orthogonal score. Each SeriesPoint keeps
            // its source point as a tag for later lookup.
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
            if (view == null || oplsXAxis == null || oplsYAxis == null) return;

            bool visible = LabelsCheck.IsChecked == true;
            foreach (OplsDaScorePoint point in oplsDaPoints)
            {
                // Labels follow their point in axis coordinates. The offset is in screen pixels
                // (12 right, 8 up), so text keeps the same distance from the marker at any zoom.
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
                // A fully transparent fill leaves only the text visible over the plot.
                annotation.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                annotation.Shadow.Visible = false;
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
            if (OplsChart == null || oplsLabelAnnotations.Count == 0) return;

            // The visibility changes are batched into one redraw. EndUpdate runs in finally so the
            // chart is not left in update mode if something throws.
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

            if (oplsDaPoints.Count == 0)
            {
                // With no points, a fixed ±1 range keeps the axes drawable.
                oplsXAxis.SetRange(-1, 1);
                oplsYAxis.SetRange(-1, 1);
                return;
            }

            // Each range is widened to include 0, so the origin and the group split are always on
            // screen.
            double xLow = Math.Min(oplsDaPoints.Min(p => p.PredictiveScore), 0);
            double xHigh = Math.Max(oplsDaPoints.Max(p => p.PredictiveScore), 0);
            double yLow = Math.Min(oplsDaPoints.Min(p => p.OrthogonalScore), 0);
            double yHigh = Math.Max(oplsDaPoints.Max(p => p.OrthogonalScore), 0);
            ExpandRange(ref xLow, ref xHigh, 0.16, 1);
            ExpandRange(ref yLow, ref yHigh, 0.16, 1);

            OplsChart.BeginUpdate();
            try
            {
                // The fitted spans are the zoom reference. UpdateOplsPointAndLabelScale compares
                // the current view against them, so they must be set before it is called.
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

            double currentXSpan = Math.Max(Math.Abs(oplsXAxis.Maximum - oplsXAxis.Minimum), 1e-12);
            double currentYSpan = Math.Max(Math.Abs(oplsYAxis.Maximum - oplsYAxis.Minimum), 1e-12);
            double initialArea = Math.Max(oplsInitialXSpan * oplsInitialYSpan, 1e-24);
            double currentArea = Math.Max(currentXSpan * currentYSpan, 1e-24);
            // Each halving of the visible width and height (area ÷4) gives −1. Zooming out by the
            // same amount gives +1. The ratio is floored at 1e-6 so the log stays finite.
            double zoomOutSteps = Math.Log(Math.Max(Math.Sqrt(initialArea / currentArea), 1e-6), 2);

            // Markers grow by about 12% of the configured size (at least 1 px) per step, within
            // 0.65× to 2× of it. For example, configured 10 zoomed in one step gives 10 − 1.2 =
            // 8.8, which stays within [6.5, 20].
            double configured = Clamp(configuredPointSize, 4, 80);
            double smallestUsefulPoint = Math.Max(1, configured * 0.12);
            double pointSize = Clamp(configured + zoomOutSteps * smallestUsefulPoint,
                Math.Max(4, configured * 0.65),
                Math.Min(100, configured * 2.0));
            double labelFont = Clamp(10 + zoomOutSteps * 0.5, 9, 12);
            // Label offsets only grow when zooming out past the fitted view. Zooming in keeps the
            // base offset of 12, −8.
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
            var groups = GetAvailableSampleGroups();
            VolcanoGroup1Combo.ItemsSource = groups;
            VolcanoGroup2Combo.ItemsSource = groups;

            // With a single group both boxes select it. PlotVolcano then rejects that pair as two
            // identical groups.
            if (groups.Count >= 1) VolcanoGroup1Combo.SelectedIndex = 0;
            if (groups.Count >= 2) VolcanoGroup2Combo.SelectedIndex = 1;
            else if (groups.Count == 1) VolcanoGroup2Combo.SelectedIndex = 0;
        }

        private void ShowVolcanoMessage(string message)
        {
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
            // Selection events fired while the controls are being filled are ignored. Any real
            // change discards the old report so a stale one cannot be written.
            if (initializingControls) return;
            currentVolcanoReport = null;
            VolcanoReportButton.IsEnabled = false;
            StatusText.Text = "Volcano conditions changed. Updating the plot...";
            if (IsLoaded && AnalysisTabs.SelectedItem == VolcanoTab && !volcanoRunInProgress)
            {
                // The run is queued only when the volcano tab is showing and no run is active. The
                // condition is checked again when the queued run fires, so it is skipped if a
                // report already exists by then.
                QueueSelectedTabAnalysis(
                    VolcanoTab,
                    () => !volcanoRunInProgress && currentVolcanoReport == null,
                    RunVolcanoAnalysis);
            }
        }

        private void PlotVolcano()
        {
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

            List<int> group1Indices = GetSampleIndicesForGroup(group1);
            List<int> group2Indices = GetSampleIndicesForGroup(group2);
            if (group1Indices.Count == 0 || group2Indices.Count == 0)
            {
                ClearChart(VolcanoChart, "Volcano plot", "log2 fold change", "-log10 p");
                ShowVolcanoMessage("The selected group has no sample.");
                StatusText.Text = "Volcano: selected group has no sample.";
                return;
            }

            // The fold threshold is taken as an absolute value in log2 units. The p threshold is
            // clamped to (0, 1] so its −log10 line is finite and not negative.
            double foldThreshold = Math.Abs(ParseTextBoxDouble(VolcanoFoldBox.Text, 1.0));
            double pThreshold = Clamp(ParseTextBoxDouble(VolcanoPBox.Text, 0.05), 1e-300, 1);
            double pLineY = -Math.Log10(pThreshold);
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
                // The title reads group2 / group1 because the fold change is group2 relative to
                // group1, so positive x means higher in group2.
                ViewXY view = ConfigureBasicChart(VolcanoChart, "Volcano plot: " + group2 + " / " + group1, "log2 fold change", "-log10 p");
                volcanoXAxis = view.XAxes[0];
                volcanoYAxis = view.YAxes[0];
                volcanoLabelAnnotations.Clear();

                AddVolcanoSeries(view, "Up", Color.FromRgb(213, 68, 59), volcanoPoints.Where(p => p.Direction == "Up"));
                AddVolcanoSeries(view, "Down", Color.FromRgb(48, 113, 186), volcanoPoints.Where(p => p.Direction == "Down"));
                AddVolcanoSeries(view, "Other", Color.FromRgb(150, 150, 150), volcanoPoints.Where(p => p.Direction == "Other"));

                // The y extent always reaches the p-value line. The x extent always covers both
                // fold lines, so all three threshold lines stay inside the plot.
                double yMax = Math.Max(pLineY, volcanoPoints.Count == 0 ? 1 : volcanoPoints.Max(p => p.NegLog10P));
                double xMin = volcanoPoints.Count == 0 ? -Math.Max(foldThreshold, 1) : Math.Min(volcanoPoints.Min(p => p.Log2FoldChange), -foldThreshold);
                double xMax = volcanoPoints.Count == 0 ? Math.Max(foldThreshold, 1) : Math.Max(volcanoPoints.Max(p => p.Log2FoldChange), foldThreshold);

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

            // Fitting runs after EndUpdate, once the series and labels exist.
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
            foreach (int compoundIndex in GetSelectedCompoundIndices())
            {
                List<double> values1 = GetRawValues(compoundIndex, group1Indices);
                List<double> values2 = GetRawValues(compoundIndex, group2Indices);
                // A compound is skipped unless both groups have at least one value.
                if (values1.Count == 0 || values2.Count == 0) continue;

                double mean1 = values1.Average();
                double mean2 = values2.Average();
                double pseudoCount = CalculatePseudoCount(values1, values2);
                // Negative means are raised to 0 and a pseudo-count is added to both, so a zero
                // mean does not give an infinite ratio. For example, means 3 and 7 with
                // pseudo-count 1 give log2(8/4) = 1.
                double log2fc = Math.Log(Math.Max((Math.Max(0, mean2) + pseudoCount) / Math.Max(Math.Max(0, mean1) + pseudoCount, 1e-300), 1e-300)) / Math.Log(2);
                double p = CalculateWelchPValue(values1, values2);
                // p is floored at 1e-300 so a p of 0 plots at 300 instead of infinity.
                double negLogP = -Math.Log10(Math.Max(p, 1e-300));
                string direction = "Other";
                // Up or Down needs both the p cut-off and the fold cut-off. Points exactly on
                // either threshold still count.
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

            // The table order is smallest p first. Ties are broken by the larger absolute fold
            // change.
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
            // Non-significant points are drawn smaller (7 px against 9 px) so the classified
            // points stand out.
            series.PointStyle.Width = title == "Other" ? 7 : 9;
            series.PointStyle.Height = title == "Other" ? 7 : 9;
            series.PointStyle.Color1 = color;
            series.PointStyle.Color2 = color;
            series.PointStyle.BorderColor = Colors.White;
            series.PointStyle.BorderWidth = 1;
            series.Points = points.Select(p => new SeriesPoint(p.Log2FoldChange, p.NegLog10P, p)).ToArray();
            view.PointLineSeries.Add(series);
        }
    }
}
