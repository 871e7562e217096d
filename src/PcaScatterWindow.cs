/*
 * Part of a WPF window class that draws PCA and OPLS-DA score plots with the Arction charting
 * library and keeps the chart readable during zoom and pan. Axis range changes first move the gray
 * zero reference lines, then resize the points, sample labels and selected-point label from the
 * ratio of the initial visible area to the current one. Static helpers run a power iteration for
 * the first principal component, fix its sign and pad axis ranges. For OPLS-DA, a change in group
 * selection discards the cached report and may queue a new run. PlotOplsDa checks its inputs,
 * builds a sample-by-variable matrix with ±1 class codes through TryBuildOplsDaResult, then fills
 * the grid, the report and the chart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Builds a gray, 1 px reference line bound to the shared xAxis and yAxis fields, so both
        /// must be assigned before this is called. The line is kept out of the legend and out of
        /// cursor tracking, and its points are left empty until UpdateZeroAxes sets them.
        /// </summary>
        private PointLineSeries CreateZeroAxisLine(Arction.Wpf.Charting.Views.ViewXY.ViewXY view, string title)
        {
            PointLineSeries line = new PointLineSeries(view, xAxis, yAxis);
            line.ShowInLegendBox = false;
            line.LineVisible = true;
            line.PointsVisible = false;
            line.Title.Text = title;
            line.LineStyle.Color = Color.FromRgb(150, 150, 150);
            line.LineStyle.Width = 1;
            line.CursorTrackEnabled = false;
            view.PointLineSeries.Add(line);
            return line;
        }
        /// <summary>
        /// Handles range changes on either axis. Both called methods read the current ranges of
        /// both axes, so a single handler covers zoom and pan.
        /// </summary>
        private void Axis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            UpdateZeroAxes();
            UpdatePointAndLabelScale();
        }
        private void UpdateZeroAxes()
        {
            // Range events can arrive while the chart is still being built, before the reference
            // lines or axes exist.
            if (zeroHorizontalLine == null || zeroVerticalLine == null || xAxis == null || yAxis == null)
            {
                return;
            }

            double minX = xAxis.Minimum;
            double maxX = xAxis.Maximum;
            double minY = yAxis.Minimum;
            double maxY = yAxis.Maximum;
            // A non-finite range leaves both lines with their previous points and visibility.
            if (double.IsNaN(minX) || double.IsNaN(maxX) || double.IsNaN(minY) || double.IsNaN(maxY) ||
                double.IsInfinity(minX) || double.IsInfinity(maxX) || double.IsInfinity(minY) || double.IsInfinity(maxY))
            {
                return;
            }

            // The line is shown only when Y = 0 lies inside the visible range; a Y range of 2..5
            // hides it. Its endpoints are rebuilt on every change so it always reaches from edge
            // to edge of the current X range.
            zeroHorizontalLine.Visible = (minY <= 0 && maxY >= 0);
            zeroHorizontalLine.Points = new[]
            {
                new SeriesPoint { X = minX, Y = 0 },
                new SeriesPoint { X = maxX, Y = 0 }
            };

            // Same rule for the vertical line: it is hidden unless X = 0 is visible, and it spans
            // the full current Y range.
            zeroVerticalLine.Visible = (minX <= 0 && maxX >= 0);
            zeroVerticalLine.Points = new[]
            {
                new SeriesPoint { X = 0, Y = minY },
                new SeriesPoint { X = 0, Y = maxY }
            };
        }
        private void UpdatePointAndLabelScale()
        {
            if (xAxis == null || yAxis == null)
            {
                return;
            }

            // Abs accepts reversed axes, and the 1e-12 floor keeps the area ratio below from
            // dividing by zero.
            double xSpan = Math.Max(Math.Abs(xAxis.Maximum - xAxis.Minimum), 1e-12);
            double ySpan = Math.Max(Math.Abs(yAxis.Maximum - yAxis.Minimum), 1e-12);
            // initialXSpan and initialYSpan are the reference spans that zoomRadiusScale is
            // measured against; at equal areas the scale is 0.
            double initialArea = Math.Max(initialXSpan * initialYSpan, 1e-24);
            double currentArea = Math.Max(xSpan * ySpan, 1e-24);

            // 画面を 2 倍拡大すると線形では 2 倍、面積では 4 倍になるため、
            // 点の「半径」は面積比の平方根に比例させます。これを log2 領域で
            // 増減させることで、極端な拡大・縮小でも見た目を安定化します。
            double zoomRadiusScale = Math.Log(Math.Max(Math.Sqrt(initialArea / currentArea), 1e-6), 2);
            // Worked example for base size 10: step 1.2, bounds 6.5..20. Zooming in 2x on both
            // axes quarters the area, which gives scale 1 and size 11.2; scale 3 gives 13.6; scale
            // -5 would give 4, which is raised to 6.5.
            double baseSize = Clamp(configuredPointSize, 4, 80);
            double sizeStep = Math.Max(1, baseSize * 0.12);
            double minSize = Math.Max(4, baseSize * 0.65);
            double maxSize = Math.Min(100, baseSize * 2.0);
            double adaptivePointSize = Clamp(baseSize + (zoomRadiusScale * sizeStep), minSize, maxSize);

            // The font moves 0.5 pt per doubling and stays within 9..12. The offsets only grow
            // when zooming in, because Max(0, …) ignores negative scales; the X offset is 22 at
            // scale 0 and 24 at scale 1.
            double adaptiveFontSize = Clamp(10 + zoomRadiusScale * 0.5, 9, 12);
            double sampleLabelOffsetX = Clamp(22 + Math.Max(0, zoomRadiusScale) * 2.0, 18, 34);
            double sampleLabelOffsetY = -Clamp(12 + Math.Max(0, zoomRadiusScale), 10, 20);

            // Width and height are set together, so points stay square at every zoom level.
            foreach (PointLineSeries series in samplePointSeries)
            {
                series.PointStyle.Width = adaptivePointSize;
                series.PointStyle.Height = adaptivePointSize;
            }

            foreach (AnnotationXY annotation in sampleLabelAnnotations)
            {
                annotation.LocationRelativeOffset = new PointDoubleXY(sampleLabelOffsetX, sampleLabelOffsetY);
                annotation.TextStyle.Font = new WpfFont("Segoe UI", adaptiveFontSize);
            }

            // The selected label sits 8 and 4 units further out than ordinary labels and uses a
            // font 2 pt larger (within 11..15) so it stands apart from them.
            if (selectedPointLabel != null)
            {
                selectedPointLabel.LocationRelativeOffset = new PointDoubleXY(sampleLabelOffsetX + 8, sampleLabelOffsetY - 4);
                selectedPointLabel.TextStyle.Font = new WpfFont("Segoe UI Semibold", Clamp(adaptiveFontSize + 2, 11, 15));
            }
        }
        /// <summary>
        /// Returns min when value is below it and max when value is above it. A NaN value is
        /// returned unchanged because both comparisons are false. The caller must pass min ≤ max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
        /// <summary>
        /// Applies the same 4..80 bounds that UpdatePointAndLabelScale uses for its base size.
        /// </summary>
        private double GetConfiguredScatterPointSize()
        {
            return Clamp(configuredPointSize, 4, 80);
        }
        /// <summary>
        /// Pads a range in place. A non-finite bound turns the range into ±fallbackHalfWidth. A
        /// zero span such as 3..3 with fallback 1 is widened by max(0.6, 1), giving 2..4.
        /// Otherwise, 0..10 with ratio 0.1 becomes -1..11. The margin is at least 1e-6.
        /// </summary>
        private static void ExpandRange(ref double minimum, ref double maximum, double marginRatio, double fallbackHalfWidth)
        {
            if (double.IsNaN(minimum) || double.IsInfinity(minimum) || double.IsNaN(maximum) || double.IsInfinity(maximum))
            {
                minimum = -fallbackHalfWidth;
                maximum = fallbackHalfWidth;
                return;
            }

            double span = maximum - minimum;
            if (Math.Abs(span) < 1e-12)
            {
                double widening = Math.Max(Math.Abs(maximum) * 0.20, fallbackHalfWidth);
                minimum -= widening;
                maximum += widening;
            }
            else
            {
                double margin = Math.Max(Math.Abs(span) * marginRatio, 1e-6);
                minimum -= margin;
                maximum += margin;
            }
        }
        /// <summary>
        /// Scales the array in place to unit Euclidean length. It returns false and leaves the
        /// array unchanged for null or empty input, for a norm at or below 1e-12, and for a
        /// non-finite norm.
        /// </summary>
        private static bool NormalizeVector(double[] values)
        {
            if (values == null || values.Length == 0)
            {
                return false;
            }

            double norm = Math.Sqrt(SumSquares(values));
            if (norm <= 1e-12 || double.IsNaN(norm) || double.IsInfinity(norm))
            {
                return false;
            }

            for (int i = 0; i < values.Length; i++)
            {
                values[i] /= norm;
            }

            return true;
        }
        /// <summary>
        /// Computes a rows×columns matrix times a vector, giving an array of length rows. The
        /// vector must have at least `columns` elements.
        /// </summary>
        private static double[] MultiplyMatrixVector(double[,] matrix, double[] vector)
        {
            int rows = matrix.GetLength(0);
            int columns = matrix.GetLength(1);
            double[] result = new double[rows];
            for (int row = 0; row < rows; row++)
            {
                double sum = 0;
                for (int col = 0; col < columns; col++)
                {
                    sum += matrix[row, col] * vector[col];
                }
                result[row] = sum;
            }
            return result;
        }
        private static double Dot(double[] left, double[] right)
        {
            // Only the overlapping length is summed, and a null array counts as empty, so a null
            // operand yields 0.
            int count = Math.Min(left == null ? 0 : left.Length, right == null ? 0 : right.Length);
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += left[i] * right[i];
            }
            return sum;
        }
        private static double SumSquares(double[] values)
        {
            double sum = 0;
            // Null input counts as an empty array and yields 0.
            if (values == null)
            {
                return sum;
            }

            for (int i = 0; i < values.Length; i++)
            {
                sum += values[i] * values[i];
            }
            return sum;
        }
        private static double SumSquares(double[,] values)
        {
            double sum = 0;
            // Returns the squared Frobenius norm; null input yields 0.
            if (values == null)
            {
                return sum;
            }

            int rows = values.GetLength(0);
            int columns = values.GetLength(1);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    sum += values[row, column] * values[row, column];
                }
            }
            return sum;
        }
        /// <summary>
        /// Averages the scores whose parallel group name matches groupName, ignoring case. The loop
        /// stops at the shorter of the two lists, and the result is 0 when nothing matches.
        /// </summary>
        private static double MeanScoreForGroup(double[] scores, List<string> groups, string groupName)
        {
            double sum = 0;
            int count = 0;
            for (int i = 0; i < scores.Length && i < groups.Count; i++)
            {
                if (!string.Equals(groups[i], groupName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                sum += scores[i];
                count++;
            }

            return count <= 0 ? 0 : sum / count;
        }
        /// <summary>
        /// Finds the dominant direction of XᵀX by power iteration. Each pass computes t = X·p, then
        /// p' = Xᵀ·t, then normalizes p'. The loop stops when the squared change in p falls below
        /// 1e-20 or after 100 passes, and the method returns X·p. Empty input, all-zero input or a
        /// failed normalization returns zeros. Example: for [[1,0],[0,2]], p starts at (0,1), t =
        /// (0,2), p' = (0,1), the change is 0, and the scores are (0,2).
        /// </summary>
        private static double[] CalculateFirstPrincipalComponentScores(double[,] matrix)
        {
            int rows = matrix == null ? 0 : matrix.GetLength(0);
            int columns = matrix == null ? 0 : matrix.GetLength(1);
            double[] scores = new double[rows];
            if (rows == 0 || columns == 0 || SumSquares(matrix) <= 1e-12)
            {
                return scores;
            }

            double[] loading = new double[columns];
            // The start vector is the unit vector of the column with the largest sum of squares.
            // This avoids starting at a column that is all zero.
            int bestColumn = 0;
            double bestNorm = 0;
            for (int column = 0; column < columns; column++)
            {
                double sum = 0;
                for (int row = 0; row < rows; row++)
                {
                    sum += matrix[row, column] * matrix[row, column];
                }
                if (sum > bestNorm)
                {
                    bestNorm = sum;
                    bestColumn = column;
                }
            }

            if (bestNorm <= 1e-12)
            {
                return scores;
            }

            loading[bestColumn] = 1.0;
            for (int iteration = 0; iteration < 100; iteration++)
            {
                double[] nextScores = MultiplyMatrixVector(matrix, loading);
                double[] nextLoading = new double[columns];
                for (int column = 0; column < columns; column++)
                {
                    double sum = 0;
                    for (int row = 0; row < rows; row++)
                    {
                        sum += matrix[row, column] * nextScores[row];
                    }
                    nextLoading[column] = sum;
                }

                // If the new loading cannot be normalized, for example when X·p vanished, the
                // zero-filled scores array is returned instead of a partial result.
                if (!NormalizeVector(nextLoading))
                {
                    return scores;
                }

                double delta = 0;
                for (int column = 0; column < columns; column++)
                {
                    double diff = nextLoading[column] - loading[column];
                    delta += diff * diff;
                }

                loading = nextLoading;
                // The loading is updated before the convergence test, so the final scores always
                // use the latest normalized vector.
                if (delta < 1e-20)
                {
                    break;
                }
            }

            return MultiplyMatrixVector(matrix, loading);
        }
        /// <summary>
        /// Power iteration can return either sign, so all scores are flipped when needed to make
        /// the largest-magnitude score non-negative. The strict &gt; keeps the first index on ties.
        /// Example: [1, -3, 2] becomes [-1, 3, -2]. All zeros stay unchanged because index 0 holds
        /// 0.
        /// </summary>
        private static void StabilizeScoreSign(double[] scores)
        {
            if (scores == null || scores.Length == 0)
            {
                return;
            }

            int index = 0;
            double maxAbs = 0;
            for (int i = 0; i < scores.Length; i++)
            {
                double abs = Math.Abs(scores[i]);
                if (abs > maxAbs)
                {
                    maxAbs = abs;
                    index = i;
                }
            }

            if (scores[index] >= 0)
            {
                return;
            }

            for (int i = 0; i < scores.Length; i++)
            {
                scores[i] *= -1;
            }
        }
        /// <summary>
        /// Creates one label per score point, targeted at (PC1, PC2) in axis values and placed
        /// relative to that target. Each label goes into the view and into sampleLabelAnnotations,
        /// the list that UpdatePointAndLabelScale and SetSampleLabelsVisible walk. Starting
        /// visibility follows LabelsCheck.
        /// </summary>
        private void CreateSampleLabels(Arction.Wpf.Charting.Views.ViewXY.ViewXY view)
        {
            if (view == null || xAxis == null || yAxis == null)
            {
                return;
            }

            bool visible = LabelsCheck.IsChecked == true;
            foreach (PcaScorePoint point in scorePoints)
            {
                // The offset (22, -12) and the 10 pt font match what UpdatePointAndLabelScale
                // computes at zoom scale 0.
                AnnotationXY annotation = new AnnotationXY(view, xAxis, yAxis)
                {
                    Text = point.SampleName,
                    Style = AnnotationStyle.Rectangle,
                    Sizing = AnnotationXYSizing.Automatic,
                    LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                    TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                    LocationRelativeOffset = new PointDoubleXY(22, -12),
                    Anchor = new PointDoubleXY(0.35, 0.5),
                    AllowAnchorAdjust = false,
                    AllowResize = false,
                    AllowRotate = false,
                    AllowTargetMove = false,
                    Behind = false,
                    BorderVisible = false,
                    ClipInsideGraph = true,
                    KeepVisible = false,
                    Visible = visible
                };

                annotation.LocationAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                annotation.TargetAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                annotation.Fill.Style = RectFillStyle.ColorOnly;
                annotation.Fill.GradientFill = GradientFill.Solid;
                // Alpha 0 makes the label background fully transparent, so only the text is drawn
                // over the points.
                annotation.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                annotation.Shadow.Visible = false;
                annotation.ArrowStyleBegin = ArrowStyle.None;
                annotation.ArrowStyleEnd = ArrowStyle.None;
                annotation.ArrowLineStyle.Color = Color.FromArgb(120, 90, 90, 90);
                annotation.ArrowLineStyle.Width = 1;
                annotation.TextStyle.Color = Colors.Black;
                annotation.TextStyle.Font = new WpfFont("Segoe UI", 10);
                annotation.TextStyle.HorizAlign = AlignmentHorizontal.Left;
                annotation.TextStyle.Shadow.Style = TextShadowStyle.Off;

                view.Annotations.Add(annotation);
                sampleLabelAnnotations.Add(annotation);
            }
        }
        /// <summary>
        /// Creates the single hidden label that UpdateSelectedPoint fills in. Its offset (30, -16)
        /// and 12 pt font match the scale-0 values in UpdatePointAndLabelScale (22+8, -12-4, 10+2).
        /// </summary>
        private void CreateSelectedPointLabel(Arction.Wpf.Charting.Views.ViewXY.ViewXY view)
        {
            if (view == null || xAxis == null || yAxis == null)
            {
                return;
            }

            selectedPointLabel = new AnnotationXY(view, xAxis, yAxis)
            {
                Text = "",
                Style = AnnotationStyle.Rectangle,
                Sizing = AnnotationXYSizing.Automatic,
                LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                LocationRelativeOffset = new PointDoubleXY(30, -16),
                Anchor = new PointDoubleXY(0.25, 0.5),
                AllowAnchorAdjust = false,
                AllowResize = false,
                AllowRotate = false,
                AllowTargetMove = false,
                Behind = false,
                BorderVisible = false,
                ClipInsideGraph = true,
                KeepVisible = false,
                Visible = false
            };

            selectedPointLabel.Fill.Style = RectFillStyle.ColorOnly;
            selectedPointLabel.Fill.GradientFill = GradientFill.Solid;
            selectedPointLabel.Fill.Color = Color.FromArgb(0, 255, 255, 255);
            selectedPointLabel.Shadow.Visible = false;
            selectedPointLabel.ArrowStyleBegin = ArrowStyle.None;
            selectedPointLabel.ArrowStyleEnd = ArrowStyle.None;
            selectedPointLabel.ArrowLineStyle.Color = Color.FromArgb(180, 40, 40, 40);
            selectedPointLabel.ArrowLineStyle.Width = 2;
            selectedPointLabel.TextStyle.Color = Colors.Black;
            selectedPointLabel.TextStyle.Font = new WpfFont("Segoe UI Semibold", 12);
            selectedPointLabel.TextStyle.HorizAlign = AlignmentHorizontal.Left;
            selectedPointLabel.TextStyle.Shadow.Style = TextShadowStyle.Off;
            view.Annotations.Add(selectedPointLabel);
        }
        /// <summary>
        /// The status text is updated on every path, including when the selected-point label was
        /// never created.
        /// </summary>
        private void UpdateSelectedPoint(PcaScorePoint point, bool scrollIntoView)
        {
            if (selectedPointLabel == null)
            {
                UpdateStatus(point);
                return;
            }

            // Changes are batched between BeginUpdate and EndUpdate, and the finally block makes
            // sure EndUpdate runs even if a property setter throws.
            PcaChart.BeginUpdate();
            try
            {
                if (point == null)
                {
                    selectedPointLabel.Visible = false;
                }
                else if (LabelsCheck.IsChecked == true)
                {
                    selectedPointLabel.Visible = false;
                }
                else
                {
                    selectedPointLabel.Text = point.SampleName;
                    selectedPointLabel.LocationAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                    selectedPointLabel.TargetAxisValues = new PointDoubleXY(point.PC1, point.PC2);
                    selectedPointLabel.Visible = true;
                }
            }
            finally
            {
                PcaChart.EndUpdate();
            }

            // Scrolling the grid is optional, so a selection made in the grid itself does not have
            // to move it.
            if (scrollIntoView && point != null)
            {
                ScoresGrid.ScrollIntoView(point);
            }

            UpdateStatus(point);
        }
        /// <summary>
        /// Toggles every sample label inside one chart update so the change is redrawn once.
        /// </summary>
        private void SetSampleLabelsVisible(bool visible)
        {
            PcaChart.BeginUpdate();
            try
            {
                foreach (AnnotationXY annotation in sampleLabelAnnotations)
                {
                    annotation.Visible = visible;
                }
            }
            finally
            {
                PcaChart.EndUpdate();
            }
        }
        private void UpdateStatus(PcaScorePoint point)
        {
            if (point == null)
            {
                StatusText.Text = "Double-click or Fit to reset view. Mouse wheel zooms; drag pans/zooms according to LightningChart interaction.";
                return;
            }

            // Invariant culture keeps '.' as the decimal separator, and scores show four decimals,
            // for example PC1=1.2346.
            StatusText.Text = string.Format(CultureInfo.InvariantCulture,
                "{0} | {1} | PC1={2:0.0000}, PC2={3:0.0000}",
                point.SampleName, point.GroupName, point.PC1, point.PC2);
        }
        /// <summary>
        /// Both combos share the same group list. They default to the first two groups. With a
        /// single group both combos pick it, which PlotOplsDa rejects as not two different groups.
        /// With no groups, neither combo gets a selection.
        /// </summary>
        private void ConfigureOplsDaControls()
        {
            List<string> groups = GetAvailableSampleGroups();
            OplsGroup1Combo.ItemsSource = groups;
            OplsGroup2Combo.ItemsSource = groups;

            if (groups.Count >= 1)
            {
                OplsGroup1Combo.SelectedIndex = 0;
            }
            if (groups.Count >= 2)
            {
                OplsGroup2Combo.SelectedIndex = 1;
            }
            else if (groups.Count == 1)
            {
                OplsGroup2Combo.SelectedIndex = 0;
            }
        }
        private void ShowOplsMessage(string message)
        {
            // A null or blank message falls back to a generic text, so the panel never shows
            // empty.
            OplsMessageText.Text = string.IsNullOrWhiteSpace(message) ? "OPLS-DA result is not available." : message;
            OplsMessagePanel.Visibility = Visibility.Visible;
        }
        private void HideOplsMessage()
        {
            OplsMessagePanel.Visibility = Visibility.Collapsed;
        }
        private void OplsGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made while the controls are being initialized do not trigger an analysis.
            if (initializingControls)
            {
                return;
            }

            // The cached report is dropped right away so a result from the old groups cannot be
            // written after the selection changes.
            currentOplsReport = null;
            OplsReportButton.IsEnabled = false;
            StatusText.Text = "OPLS-DA conditions changed. Updating the plot...";

            if (IsLoaded && AnalysisTabs.SelectedItem == OplsTab && !oplsRunInProgress)
            {
                // A run is queued only when the window is loaded, the OPLS tab is active and no
                // run is in progress. The condition passed along becomes false once a run starts
                // or a report exists.
                QueueSelectedTabAnalysis(OplsTab, () => !oplsRunInProgress && currentOplsReport == null, RunOplsAnalysis);
            }
        }
        /// <summary>
        /// Each failed check clears the chart and shows the reason in the message panel and in the
        /// status bar, and the report stays unavailable.
        /// </summary>
        private void PlotOplsDa()
        {
            currentOplsReport = null;
            OplsReportButton.IsEnabled = false;

            if (!HasRawMatrix())
            {
                ClearChart(OplsChart, "OPLS-DA score plot", "Predictive score t[1]", "Orthogonal score to[1]");
                ShowOplsMessage("Summary data is not available.");
                StatusText.Text = "OPLS-DA: Summary data is not available.";
                return;
            }

            string group1 = OplsGroup1Combo.SelectedItem as string;
            string group2 = OplsGroup2Combo.SelectedItem as string;
            // A plain == comparison means names that differ only in case count as different groups
            // here.
            if (string.IsNullOrWhiteSpace(group1) ||
                string.IsNullOrWhiteSpace(group2) ||
                group1 == group2)
            {
                ClearChart(OplsChart, "OPLS-DA score plot", "Predictive score t[1]", "Orthogonal score to[1]");
                ShowOplsMessage("Select two different groups.");
                StatusText.Text = "OPLS-DA: select two different groups.";
                return;
            }

            OplsDaResult result;
            string error;
            if (!TryBuildOplsDaResult(group1, group2, out result, out error))
            {
                ClearChart(OplsChart, "OPLS-DA score plot", "Predictive score t[1]", "Orthogonal score to[1]");
                ShowOplsMessage(error);
                StatusText.Text = "OPLS-DA: " + error;
                return;
            }

            oplsDaPoints = result.Scores;
            OplsScoresGrid.ItemsSource = oplsDaPoints;
            // The report takes the same preprocessing and missing-value descriptions that the
            // matrix builder applied.
            currentOplsReport = CreateStatisticsReport(
                StatisticsReportKind.OplsDa,
                "OPLS-DA",
                "Samples",
                Window4.GetPcaPreprocessDescription(preprocessMode, "compound"),
                Window4.GetPcaMissingValueDescription(missingValueMode, "compound"),
                result.Scores.Count,
                result.VariableCount);
            currentOplsReport.Group1 = group1;
            currentOplsReport.Group2 = group2;
            currentOplsReport.R2X = result.R2X;
            currentOplsReport.R2Y = result.R2Y;
            currentOplsReport.VariableCount = result.VariableCount;
            currentOplsReport.OplsScores = result.Scores.ToList();
            // The report button is enabled only when a writer exists, even after a successful run.
            OplsReportButton.IsEnabled = reportWriter != null;
            HideOplsMessage();

            OplsChart.BeginUpdate();
            try
            {
                Arction.Wpf.Charting.Views.ViewXY.ViewXY view = ConfigureBasicChart(OplsChart, "OPLS-DA score plot: " + group2 + " / " + group1, "Predictive score t[1]", "Orthogonal score to[1]");
                oplsXAxis = view.XAxes[0];
                oplsYAxis = view.YAxes[0];
                // Each handler is removed before it is added, so redrawing onto the same axis
                // objects never attaches it twice. Removing a handler that was never attached does
                // nothing.
                oplsXAxis.RangeChanged -= OplsAxis_RangeChanged;
                oplsYAxis.RangeChanged -= OplsAxis_RangeChanged;
                oplsXAxis.RangeChanged += OplsAxis_RangeChanged;
                oplsYAxis.RangeChanged += OplsAxis_RangeChanged;
                // Both lists are emptied before the per-group series and labels for this plot are
                // created.
                oplsPointSeries.Clear();
                oplsLabelAnnotations.Clear();

                // One series is drawn per group name, in the order the groups first appear, with
                // the shared group display color.
                foreach (IGrouping<string, OplsDaScorePoint> group in oplsDaPoints.GroupBy(p => p.GroupName))
                {
                    Color color = GetSampleGroupDisplayColor(group.Key);
                    AddOplsDaSeries(view, group.Key, color, group);
                }

                CreateOplsDaLabels(view);
            }
            finally
            {
                OplsChart.EndUpdate();
            }

            // The view is fitted after EndUpdate, once all series and labels for this plot exist.
            FitOplsDaToData();
            StatusText.Text = string.Format(CultureInfo.InvariantCulture,
                "OPLS-DA: {0} vs {1}, n={2}, variables={3}, R2Y={4:0.000}",
                group2,
                group1,
                oplsDaPoints.Count,
                result.VariableCount,
                result.R2Y);
        }
        /// <summary>
        /// Rows are all group1 samples followed by all group2 samples. The ±1 class codes are
        /// derived from that position, so the two lists must stay concatenated in this order.
        /// </summary>
        private bool TryBuildOplsDaResult(string group1, string group2, out OplsDaResult result, out string error)
        {
            result = null;
            error = "";

            List<int> group1Indices = GetSampleIndicesForGroup(group1);
            List<int> group2Indices = GetSampleIndicesForGroup(group2);
            if (group1Indices.Count == 0 || group2Indices.Count == 0)
            {
                error = "selected group has no sample.";
                return false;
            }

            List<int> sampleIndices = group1Indices.Concat(group2Indices).ToList();
            int sampleCount = sampleIndices.Count;
            List<int> compoundIndices = GetSelectedCompoundIndices();
            // Only sample indices below both the name count and the matrix width are read; any
            // other index becomes NaN and is marked missing.
            int rawSampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            if (sampleCount < 2 || compoundIndices.Count < 1)
            {
                error = "use at least two samples and one compound.";
                return false;
            }

            List<double[]> processedVariables = new List<double[]>();
            foreach (int compoundIndex in compoundIndices)
            {
                double[] variable = new double[sampleCount];
                bool[] missing = new bool[sampleCount];
                for (int local = 0; local < sampleCount; local++)
                {
                    int sampleIndex = sampleIndices[local];
                    double value = sampleIndex >= 0 && sampleIndex < rawSampleCount
                        ? rawValuesByCompoundSample[compoundIndex, sampleIndex]
                        : double.NaN;
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        missing[local] = true;
                    }
                    variable[local] = value;
                }

                double[] transformed;
                // Variables that the scaler rejects are dropped. The matrix can therefore have
                // fewer columns than the selected compounds, and VariableCount reports only the
                // kept ones.
                if (Window4.TryScalePcaVariable(variable, missing, missingValueMode, Window4.IsPcaLogTransformEnabled(preprocessMode), Window4.IsPcaAutoscaleEnabled(preprocessMode), out transformed))
                {
                    processedVariables.Add(transformed);
                }
            }

            if (processedVariables.Count == 0)
            {
                error = "no valid compound variable after preprocessing.";
                return false;
            }

            // The per-compound vectors are transposed into a samples × variables matrix.
            double[,] matrix = new double[sampleCount, processedVariables.Count];
            for (int variableIndex = 0; variableIndex < processedVariables.Count; variableIndex++)
            {
                double[] variable = processedVariables[variableIndex];
                for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    matrix[sampleIndex, variableIndex] = variable[sampleIndex];
                }
            }

            double[] groupCodes = new double[sampleCount];
            List<string> sampleNames = new List<string>();
            List<string> groups = new List<string>();
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                int rawSampleIndex = sampleIndices[sampleIndex];
                // Example: 3 samples in group1 and 2 in group2 give codes [-1, -1, -1, +1, +1].
                bool isGroup2 = sampleIndex >= group1Indices.Count;
                groupCodes[sampleIndex] = isGroup2 ? 1.0 : -1.0;
                // A sample index outside the name list gets an empty name instead of failing.
                sampleNames.Add(rawSampleIndex >= 0 && rawSampleIndex < rawSampleNames.Count ? rawSampleNames[rawSampleIndex] : "");
                groups.Add(isGroup2 ? group2 : group1);
            }

            return TryCalculateOplsDa(matrix, groupCodes, sampleNames, groups, group1, group2, processedVariables.Count, out result, out error);
        }
    }
}
