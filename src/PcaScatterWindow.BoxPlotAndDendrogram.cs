/*
 * Builds the box-plot tab and the clustered heat-map tab from the raw compound-by-sample matrix.
 * ConfigureBoxPlot gets per-compound statistics from BuildBoxPlotPoints and binds them to the
 * stats grid. It then draws whiskers, boxes, medians, caps, jittered samples and flagged outliers
 * as chart series, and fits the axes with FitBoxPlotToData. Grid selection redraws two highlight
 * series that ConfigureBoxPlot keeps in fields. PlotDendrogram preprocesses the selected
 * compounds, clusters samples and compounds, and stores the result in currentDendrogramHeatMap. It
 * renders at once and again after layout through QueueDendrogramRender, whose
 * dendrogramRenderQueued flag allows only one pending render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using System.Windows;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow
    {
        private void ConfigureBoxPlot()
        {
            // The report is cleared and its button disabled on every call, and nothing in this
            // method turns the button back on.
            currentBoxPlotReport = null;
            BoxReportButton.IsEnabled = false;
            if (!HasRawMatrix())
            {
                ClearChart(BoxPlotChart, "Box plot", "Compound index", quantMode);
                StatusText.Text = "Box plot: Summary data is not available.";
                return;
            }

            // boxPlotPoints must be assigned before FitBoxPlotToData runs at the end, because that
            // method reads it to size the axes.
            boxPlotPoints = BuildBoxPlotPoints();
            BoxStatsGrid.ItemsSource = boxPlotPoints;
            UpdateCompoundSelectionState();
            // The finally block pairs this with EndUpdate, so an exception while building series
            // cannot leave the chart suspended.
            BoxPlotChart.BeginUpdate();
            try
            {
                var view = ConfigureBasicChart(BoxPlotChart, "Quantitative value box plot", "Compound index", quantMode);
                boxXAxis = view.XAxes[0];
                boxYAxis = view.YAxes[0];
                if (view.LegendBoxes.Count > 0)
                {
                    view.LegendBoxes[0].Visible = false;
                }

                var points = new PointLineSeries(view, boxXAxis, boxYAxis);
                points.ShowInLegendBox = false;
                points.LineVisible = false;
                points.PointsVisible = true;
                points.PointsOptimization = PointsRenderOptimization.Default;
                points.PointStyle.Shape = Shape.Circle;
                points.PointStyle.Width = 3;
                points.PointStyle.Height = 3;
                points.PointStyle.Color1 = Color.FromArgb(90, 80, 80, 80);
                points.PointStyle.Color2 = Color.FromArgb(90, 80, 80, 80);

                var pointValues = new List<SeriesPoint>();
                var flaggedPoints = new List<SeriesPoint>();
                var whiskerSegments = new List<SeriesPoint>();
                var boxSegments = new List<SeriesPoint>();
                var medianSegments = new List<SeriesPoint>();
                var capSegments = new List<SeriesPoint>();
                var boxColor = Color.FromRgb(37, 99, 235);
                // Each compound's parts are gathered into one list per part, and each list later
                // becomes a single line series, rather than adding several series per compound.
                foreach (var point in boxPlotPoints)
                {
                    // Compounds with no finite values draw nothing but still hold their slot,
                    // because x comes from point.Index and the x range is sized from
                    // boxPlotPoints.Count.
                    if (!point.HasValues)
                    {
                        continue;
                    }

                    var x = point.Index;
                    // The box spans 0.64 of the one-unit spacing between compounds. The caps use
                    // 0.7 of the half-width, 0.224 each side, so they are 0.448 wide.
                    var boxHalfWidth = 0.32;
                    // The whisker runs over the full range of finite values, from Min to Max, so
                    // every plotted sample lies on or inside it.
                    AppendDisconnectedLine(whiskerSegments, new SeriesPoint(x, point.Min), new SeriesPoint(x, point.Max));
                    // The rectangle repeats its first corner as its fifth point, which closes the
                    // outline.
                    AppendDisconnectedLine(boxSegments,
                        new SeriesPoint(x - boxHalfWidth, point.Q1),
                        new SeriesPoint(x + boxHalfWidth, point.Q1),
                        new SeriesPoint(x + boxHalfWidth, point.Q3),
                        new SeriesPoint(x - boxHalfWidth, point.Q3),
                        new SeriesPoint(x - boxHalfWidth, point.Q1));
                    AppendDisconnectedLine(medianSegments,
                        new SeriesPoint(x - boxHalfWidth, point.Median),
                        new SeriesPoint(x + boxHalfWidth, point.Median));
                    AppendDisconnectedLine(capSegments,
                        new SeriesPoint(x - boxHalfWidth * 0.7, point.Min),
                        new SeriesPoint(x + boxHalfWidth * 0.7, point.Min));
                    AppendDisconnectedLine(capSegments,
                        new SeriesPoint(x - boxHalfWidth * 0.7, point.Max),
                        new SeriesPoint(x + boxHalfWidth * 0.7, point.Max));

                    foreach (var value in point.Values)
                    {
                        // The third argument attaches the owning BoxPlotPoint to each sample. Only
                        // x is offset by GetStableJitter; y stays the exact value.
                        var sample = new SeriesPoint(x + GetStableJitter(point.Index, value), value, point);
                        // Values that pass IsExtremeOutlier go only to the red series, so they are
                        // not drawn twice.
                        if (point.IsExtremeOutlier(value))
                        {
                            flaggedPoints.Add(sample);
                        }
                        else
                        {
                            pointValues.Add(sample);
                        }
                    }
                }

                // Whiskers and caps are thinner and more transparent (alpha 190) than the box
                // outline (alpha 210, width 2). The median is drawn in a darker opaque blue.
                AddLineSeries(view, boxXAxis, boxYAxis, Color.FromArgb(190, boxColor.R, boxColor.G, boxColor.B), 1, false, whiskerSegments.ToArray());
                AddLineSeries(view, boxXAxis, boxYAxis, Color.FromArgb(210, boxColor.R, boxColor.G, boxColor.B), 2, false, boxSegments.ToArray());
                AddLineSeries(view, boxXAxis, boxYAxis, Color.FromRgb(30, 64, 175), 2, false, medianSegments.ToArray());
                AddLineSeries(view, boxXAxis, boxYAxis, Color.FromArgb(190, boxColor.R, boxColor.G, boxColor.B), 1, false, capSegments.ToArray());

                points.Points = pointValues.ToArray();
                view.PointLineSeries.Add(points);

                var outlierPoints = new PointLineSeries(view, boxXAxis, boxYAxis);
                outlierPoints.ShowInLegendBox = false;
                outlierPoints.LineVisible = false;
                outlierPoints.PointsVisible = true;
                outlierPoints.PointsOptimization = PointsRenderOptimization.Default;
                outlierPoints.PointStyle.Shape = Shape.Circle;
                outlierPoints.PointStyle.Width = 7;
                outlierPoints.PointStyle.Height = 7;
                outlierPoints.PointStyle.Color1 = Color.FromRgb(190, 24, 24);
                outlierPoints.PointStyle.Color2 = Color.FromRgb(190, 24, 24);
                outlierPoints.PointStyle.BorderColor = Colors.White;
                outlierPoints.PointStyle.BorderWidth = 1;
                outlierPoints.Points = flaggedPoints.ToArray();
                view.PointLineSeries.Add(outlierPoints);

                // Both highlight series start empty and are kept in fields, so a grid selection
                // can refill them without rebuilding the chart.
                selectedBoxPlotHighlightSeries = AddLineSeries(view, boxXAxis, boxYAxis,
                    Color.FromRgb(245, 158, 11), 3, false, Array.Empty<SeriesPoint>());
                selectedBoxPlotCenterLineSeries = AddLineSeries(view, boxXAxis, boxYAxis,
                    Color.FromArgb(120, 245, 158, 11), 1, false, Array.Empty<SeriesPoint>());
                // false is passed because this runs inside the BeginUpdate block opened above.
                UpdateSelectedBoxPlotHighlight(false);
            }
            finally
            {
                BoxPlotChart.EndUpdate();
            }

            FitBoxPlotToData();
        }

        private void BoxStatsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateSelectedBoxPlotHighlight(true);
        }

        /// <summary>
        /// updateChart decides whether this method opens its own BeginUpdate/EndUpdate pair.
        /// Callers already inside an update pass false.
        /// </summary>
        private void UpdateSelectedBoxPlotHighlight(bool updateChart)
        {
            // Before ConfigureBoxPlot has created the series, selection changes do nothing.
            if (selectedBoxPlotHighlightSeries == null || selectedBoxPlotCenterLineSeries == null)
            {
                return;
            }

            if (updateChart && BoxPlotChart != null)
            {
                BoxPlotChart.BeginUpdate();
            }

            try
            {
                var point = BoxStatsGrid == null ? null : BoxStatsGrid.SelectedItem as BoxPlotPoint;
                // No selection, or a compound without finite values, empties both highlight
                // series. Only the second case writes a status message.
                if (point == null || !point.HasValues)
                {
                    selectedBoxPlotHighlightSeries.Points = new SeriesPoint[0];
                    selectedBoxPlotCenterLineSeries.Points = new SeriesPoint[0];
                    if (point != null)
                    {
                        StatusText.Text = "Box plot selected: " + point.CompoundName + " has no valid value.";
                    }
                    return;
                }

                // 0.44 is wider than the box half-width of 0.32, so the frame surrounds the box.
                const double halfWidth = 0.44;
                var x = point.Index;
                var minValue = point.Min;
                var maxValue = point.Max;
                // A constant compound would give a zero-height frame. For example, all values 200
                // gives padding max(10, 1) = 10, so the range becomes 190..210.
                if (Math.Abs(maxValue - minValue) < 0.000000000001)
                {
                    var fallbackPadding = Math.Max(Math.Abs(maxValue) * 0.05, 1);
                    minValue -= fallbackPadding;
                    maxValue += fallbackPadding;
                }

                // Padding is 6% of the span, but at least 0.2% of |max| or 1e-12. For 190..210, 20
                // * 0.06 = 1.2 beats 0.42, giving 188.8..211.2. For 10..60, padding 3 gives 7..63.
                var verticalPadding = Math.Max((maxValue - minValue) * 0.06, Math.Max(Math.Abs(maxValue) * 0.002, 0.000000000001));
                var highlightMin = minValue - verticalPadding;
                var highlightMax = maxValue + verticalPadding;
                selectedBoxPlotHighlightSeries.Points = new[]
                {
                    new SeriesPoint(x - halfWidth, highlightMin),
                    new SeriesPoint(x + halfWidth, highlightMin),
                    new SeriesPoint(x + halfWidth, highlightMax),
                    new SeriesPoint(x - halfWidth, highlightMax),
                    new SeriesPoint(x - halfWidth, highlightMin)
                };
                selectedBoxPlotCenterLineSeries.Points = new[]
                {
                    new SeriesPoint(x, highlightMin),
                    new SeriesPoint(x, highlightMax)
                };
                // Invariant culture keeps the decimal point fixed. The format shows a median of
                // 1500 as "1.5E+3".
                StatusText.Text = string.Format(CultureInfo.InvariantCulture,
                    "Box plot selected: #{0} {1}, median={2:0.###E+0}, n={3}",
                    point.Index,
                    point.CompoundName,
                    point.Median,
                    point.Count);
            }
            finally
            {
                if (updateChart && BoxPlotChart != null)
                {
                    BoxPlotChart.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Produces one BoxPlotPoint per compound row, in row order, with summary statistics over
        /// that row's finite sample values.
        /// </summary>
        private List<BoxPlotPoint> BuildBoxPlotPoints()
        {
            var points = new List<BoxPlotPoint>();
            // Both counts are clamped to the smaller of the name list and the matrix dimension, so
            // a size mismatch cannot index past either.
            var compoundCount = Math.Min(rawCompoundNames.Count, rawValuesByCompoundSample.GetLength(0));
            var sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            for (int i = 0; i < compoundCount; i++)
            {
                var values = new List<double>();
                for (int j = 0; j < sampleCount; j++)
                {
                    var value = rawValuesByCompoundSample[i, j];
                    // NaN and infinities are skipped here and counted as missing below.
                    if (!double.IsNaN(value) && !double.IsInfinity(value))
                    {
                        values.Add(value);
                    }
                }
                // Sorting is what makes First and Last the minimum and maximum.
                values.Sort();
                // A compound with no finite values gets all statistics set to 0, and HasValues
                // tells callers to ignore them.
                var hasValues = values.Count > 0;
                var min = hasValues ? values.First() : 0;
                var max = hasValues ? values.Last() : 0;
                var q1 = hasValues ? Window2.CalculatePercentile(values, 0.25) : 0;
                var median = hasValues ? Window2.CalculatePercentile(values, 0.5) : 0;
                var q3 = hasValues ? Window2.CalculatePercentile(values, 0.75) : 0;
                var largestMagnitude = Math.Max(Math.Abs(min), Math.Abs(max));
                // The tolerance is 1e-12 relative to the largest magnitude, with a floor of 1.
                // Values near zero therefore use an absolute 1e-12. Fewer than two values also
                // count as zero variance.
                var zeroVarianceThreshold = Math.Max(1, largestMagnitude) * 0.000000000001;
                var isZeroVariance = values.Count < 2 || Math.Abs(max - min) <= zeroVarianceThreshold;
                var interquartileRange = q3 - q1;
                // The extreme limits lie 3 IQR beyond the quartiles. With q1 = 10 and q3 = 20, the
                // IQR is 10 and the limits are -20 and 50.
                var extremeLowerLimit = q1 - 3.0 * interquartileRange;
                var extremeUpperLimit = q3 + 3.0 * interquartileRange;
                // Constant or empty compounds report no extreme outliers, even though their limits
                // are still computed.
                var extremeOutlierCount = hasValues && !isZeroVariance
                    ? values.Count(value => value < extremeLowerLimit || value > extremeUpperLimit)
                    : 0;
                // Index is 1-based and is the x position on the chart. CompoundIndex is the
                // 0-based matrix row. IsSelected starts true only for compounds with values and
                // nonzero variance.
                points.Add(new BoxPlotPoint
                {
                    Index = i + 1,
                    CompoundIndex = i,
                    CompoundName = rawCompoundNames[i],
                    Count = values.Count,
                    MissingCount = sampleCount - values.Count,
                    MissingRate = sampleCount == 0 ? 1d : (double)(sampleCount - values.Count) / sampleCount,
                    HasValues = hasValues,
                    IsZeroVariance = isZeroVariance,
                    IsSelected = hasValues && !isZeroVariance,
                    ExtremeLowerLimit = extremeLowerLimit,
                    ExtremeUpperLimit = extremeUpperLimit,
                    ExtremeOutlierCount = extremeOutlierCount,
                    Min = min,
                    Q1 = q1,
                    Median = median,
                    Q3 = q3,
                    Max = max,
                    Values = values
                });
            }
            return points;
        }

        /// <summary>
        /// Sets the axes from the data rather than from series bounds, padding y so glyphs are not
        /// clipped.
        /// </summary>
        private void FitBoxPlotToData()
        {
            // The axes are null until ConfigureBoxPlot has run with data.
            if (boxXAxis == null || boxYAxis == null)
            {
                return;
            }

            var validPoints = boxPlotPoints.Where(point => point.HasValues).ToList();
            if (validPoints.Count == 0)
            {
                // With no drawable compound, both axes fall back to 0..1.
                boxXAxis.SetRange(0, 1);
                boxYAxis.SetRange(0, 1);
                return;
            }

            var minY = validPoints.Min(p => p.Min);
            var maxY = validPoints.Max(p => p.Max);
            // A single shared value of 50 gets padding max(10, 1) = 10, giving 40..60. A spread of
            // 0..100 gets 12% padding, giving -12..112.
            if (Math.Abs(maxY - minY) < 0.000000000001)
            {
                var padding = Math.Max(Math.Abs(maxY) * 0.2, 1);
                minY -= padding;
                maxY += padding;
            }
            else
            {
                var padding = (maxY - minY) * 0.12;
                minY -= padding;
                maxY += padding;
            }

            // The x range adds 0.75 on each side of the 1-based indices. For 5 compounds this is
            // 0.25..5.75, which leaves room for the first box's left edge at 0.68.
            boxXAxis.SetRange(0.25, boxPlotPoints.Count + 0.75);
            boxYAxis.SetRange(minY, maxY);
        }

        private void DendrogramViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizes during control setup, with no heat map, or while renderingDendrogramHeatMap
            // is set do not start another render.
            if (initializingControls || currentDendrogramHeatMap == null || renderingDendrogramHeatMap)
            {
                return;
            }

            RenderDendrogramHeatMap();
        }

        /// <summary>
        /// Coalesces render requests, so only one dispatcher callback is pending at a time.
        /// </summary>
        private void QueueDendrogramRender()
        {
            if (dendrogramRenderQueued || currentDendrogramHeatMap == null)
            {
                return;
            }

            dendrogramRenderQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared first, so calls made after this point can queue a new
                // render.
                dendrogramRenderQueued = false;
                // The state is checked again when the callback runs, because the window may have
                // unloaded, the data been cleared or another tab been chosen since queuing.
                if (!IsLoaded || currentDendrogramHeatMap == null || AnalysisTabs.SelectedItem != DendrogramTab)
                {
                    return;
                }

                // Forces any pending layout, so viewport sizes are current before rendering.
                DendrogramViewport.UpdateLayout();
                RenderDendrogramHeatMap();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void PlotDendrogram()
        {
            // Both fields are cleared first, so a failed build leaves no stale heat map. The size
            // and queue handlers then see null and do nothing.
            currentDendrogramReport = null;
            currentDendrogramHeatMap = null;
            DendrogramReportButton.IsEnabled = false;

            if (!HasRawMatrix())
            {
                ShowDendrogramMessage("Summary data is not available.");
                StatusText.Text = "Dendrogram: Summary data is not available.";
                return;
            }

            DendrogramHeatMapData heatMapData;
            string error;
            if (!TryBuildDendrogramHeatMapData(out heatMapData, out error))
            {
                ShowDendrogramMessage(error);
                StatusText.Text = "Dendrogram: " + error;
                return;
            }

            // Samples are clustered over the sample-by-compound matrix and compounds over the
            // compound-by-sample matrix. Each leaf order comes from its own tree.
            heatMapData.SampleRoot = BuildDendrogram(heatMapData.SampleMatrix);
            heatMapData.CompoundRoot = BuildDendrogram(heatMapData.CompoundMatrix);
            heatMapData.SampleOrder = GetDendrogramLeafOrder(heatMapData.SampleRoot);
            heatMapData.CompoundOrder = GetDendrogramLeafOrder(heatMapData.CompoundRoot);
            currentDendrogramHeatMap = heatMapData;
            currentDendrogramReport = BuildDendrogramReportData(heatMapData);
            // The report button is enabled only when a report writer exists and the report was
            // built.
            DendrogramReportButton.IsEnabled = reportWriter != null && currentDendrogramReport != null;
            // The heat map is rendered now with the current layout, then queued to render again
            // after layout settles.
            DendrogramViewport.UpdateLayout();
            RenderDendrogramHeatMap();
            QueueDendrogramRender();
            StatusText.Text = string.Format(CultureInfo.InvariantCulture,
                "Dendrogram + Heat Map: {0} samples x {1} compounds.",
                heatMapData.SampleNames.Count, heatMapData.CompoundNames.Count);
        }

        /// <summary>
        /// Re-renders the heat map and scrolls back to the top-left corner. It does nothing when no
        /// heat map exists.
        /// </summary>
        private void FitDendrogramToData()
        {
            if (currentDendrogramHeatMap == null)
            {
                return;
            }

            RenderDendrogramHeatMap();
            DendrogramViewport.ScrollToHorizontalOffset(0);
            DendrogramViewport.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Returns false with a message when there is too little data. Otherwise it builds the
        /// scaled matrices in both orientations, plus names and groups.
        /// </summary>
        private bool TryBuildDendrogramHeatMapData(out DendrogramHeatMapData heatMapData, out string error)
        {
            heatMapData = null;
            error = "";

            var compoundCount = Math.Min(rawCompoundNames.Count, rawValuesByCompoundSample.GetLength(0));
            var sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            // Selected indices at or past the clamped compound count are dropped.
            var selectedCompoundIndices = GetSelectedCompoundIndices()
                .Where(index => index < compoundCount)
                .ToList();
            if (sampleCount < 2 || selectedCompoundIndices.Count < 2)
            {
                error = "use at least two samples and two compounds.";
                return false;
            }

            var compoundNames = new List<string>();
            var scaledRows = new List<double[]>();
            foreach (var compoundIndex in selectedCompoundIndices)
            {
                var values = new double[sampleCount];
                var missing = new bool[sampleCount];
                for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    var value = rawValuesByCompoundSample[compoundIndex, sampleIndex];
                    // Non-finite values are flagged as missing but still copied.
                    // TryScalePcaVariable receives both the values and the flags, along with
                    // missingValueMode.
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        missing[sampleIndex] = true;
                    }
                    values[sampleIndex] = value;
                }

                double[] scaled;
                // Compounds that fail scaling are skipped, so compoundNames and scaledRows stay
                // aligned. For example, 5 selected with 2 failing leaves 3 rows.
                if (Window4.TryScalePcaVariable(values, missing, missingValueMode, Window4.IsPcaLogTransformEnabled(preprocessMode), Window4.IsPcaAutoscaleEnabled(preprocessMode), out scaled))
                {
                    compoundNames.Add(rawCompoundNames[compoundIndex]);
                    scaledRows.Add(scaled);
                }
            }

            // The two-compound rule is checked again after scaling failures have removed rows.
            if (scaledRows.Count < 2)
            {
                error = "use at least two compounds with valid variance after preprocessing.";
                return false;
            }

            // values2D is compounds by samples and transposedValues is samples by compounds. They
            // are filled in the same pass from the same scaled rows.
            var values2D = new double[scaledRows.Count, sampleCount];
            var transposedValues = new double[sampleCount, scaledRows.Count];
            for (int row = 0; row < scaledRows.Count; row++)
            {
                var scaled = scaledRows[row];
                for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    values2D[row, sampleIndex] = scaled[sampleIndex];
                    transposedValues[sampleIndex, row] = scaled[sampleIndex];
                }
            }

            var sampleNames = rawSampleNames.Take(sampleCount).ToList();
            // Group names are looked up by sample position 0..sampleCount-1, matching the order of
            // sampleNames.
            var sampleGroups = Enumerable.Range(0, sampleCount).Select(GetDendrogramGroupNameForLeaf).ToList();
            heatMapData = new DendrogramHeatMapData
            {
                SampleNames = sampleNames,
                CompoundNames = compoundNames,
                SampleGroups = sampleGroups,
                ValuesByCompoundSample = values2D,
                SampleMatrix = new ClusterMatrix { Names = sampleNames.ToList(), Values = transposedValues },
                CompoundMatrix = new ClusterMatrix { Names = compoundNames, Values = values2D }
            };
            return true;
        }

        /// <summary>
        /// Replaces the canvas contents with a single message. The canvas is at least 640x420, or
        /// the viewport size minus 20 when that is larger, and the label sits at 24,24. A null
        /// message shows as empty text.
        /// </summary>
        private void ShowDendrogramMessage(string message)
        {
            DendrogramCanvas.Children.Clear();
            DendrogramCanvas.Width = Math.Max(640, DendrogramViewport.ActualWidth - 20);
            DendrogramCanvas.Height = Math.Max(420, DendrogramViewport.ActualHeight - 20);
            var label = new System.Windows.Controls.TextBlock
            {
                Text = message ?? "",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99)),
                FontSize = 13
            };
            System.Windows.Controls.Canvas.SetLeft(label, 24);
            System.Windows.Controls.Canvas.SetTop(label, 24);
            DendrogramCanvas.Children.Add(label);
        }
    }
}
