/*
 * Runs the PCA, OPLS-DA, volcano and dendrogram analyses from the compounds ticked in the box-plot
 * grid, lays out volcano labels and axes, and rebuilds the pre-analysis summary and warnings. Each
 * run method blocks re-entry with its own in-progress flag, refreshes sample groups and commits
 * pending grid edits before reading the selection, checks a minimum selected count, switches to
 * its tab and lets the UI paint before doing blocking work on the UI thread. PCA calls pcaRunner
 * and stores scores and variances in shared fields, while the other three go through
 * RunWithWaitCursor. Any change to the selection goes through UpdateCompoundSelectionState, which
 * clears cached results and disables report buttons before recomputing the precheck text and the
 * box-plot report.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Printing;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Adds one text annotation for each volcano point whose Direction is "Up" or "Down" and
        /// adds nothing for any other point. Each label goes to both the view and
        /// volcanoLabelAnnotations, so SetVolcanoLabelsVisible can toggle them later without
        /// searching the view. If the view or either axis is missing, no labels are created.
        /// </summary>
        private void CreateVolcanoLabels(ViewXY view)
        {
            if (view == null || volcanoXAxis == null || volcanoYAxis == null)
            {
                return;
            }

            // Visibility is read once here; later changes of the checkbox reach existing labels
            // only through SetVolcanoLabelsVisible.
            var visible = LabelsCheck.IsChecked == true;
            foreach (var p in volcanoPoints.Where(p => p.Direction == "Up" || p.Direction == "Down"))
            {
                // Up points get reddish text and Down points bluish text.
                var color = p.Direction == "Up"
                    ? Color.FromRgb(170, 45, 40)
                    : Color.FromRgb(38, 86, 150);
                // Location is measured relative to the target point, so the (10, -8) offset keeps
                // the text beside the marker rather than covering it; with the anchor at (0, 0.5)
                // and left-aligned text, the label grows rightward from that offset.
                var label = new AnnotationXY(view, volcanoXAxis, volcanoYAxis)
                {
                    Text = p.CompoundName,
                    Style = AnnotationStyle.Rectangle,
                    Sizing = AnnotationXYSizing.Automatic,
                    LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                    TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                    LocationRelativeOffset = new PointDoubleXY(10, -8),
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
                // Location and target are both the point itself in axis values; the relative
                // offset above does the actual displacement.
                label.LocationAxisValues = new PointDoubleXY(p.Log2FoldChange, p.NegLog10P);
                label.TargetAxisValues = new PointDoubleXY(p.Log2FoldChange, p.NegLog10P);
                label.Fill.Style = RectFillStyle.ColorOnly;
                label.Fill.GradientFill = GradientFill.Solid;
                // Alpha 0 makes the rectangle fill transparent, and with the border and shadow off
                // only the coloured text is drawn.
                label.Fill.Color = Color.FromArgb(0, 255, 255, 255);
                label.Shadow.Visible = false;
                label.TextStyle.Color = color;
                label.TextStyle.Font = new WpfFont("Segoe UI", 10);
                label.TextStyle.HorizAlign = AlignmentHorizontal.Left;
                label.TextStyle.Shadow.Style = TextShadowStyle.Off;
                view.Annotations.Add(label);
                volcanoLabelAnnotations.Add(label);
            }
        }

        /// <summary>
        /// Sets every stored label to the given visibility inside one BeginUpdate/EndUpdate pair,
        /// so the chart redraws once instead of once per label. The finally block makes sure
        /// EndUpdate still runs if a setter throws. Does nothing when the chart is missing or there
        /// are no labels.
        /// </summary>
        private void SetVolcanoLabelsVisible(bool visible)
        {
            if (VolcanoChart == null || volcanoLabelAnnotations.Count == 0)
            {
                return;
            }

            VolcanoChart.BeginUpdate();
            try
            {
                foreach (var label in volcanoLabelAnnotations)
                {
                    label.Visible = visible;
                }
            }
            finally
            {
                VolcanoChart.EndUpdate();
            }
        }

        /// <summary>
        /// Sets axis ranges so that both the data and the cutoffs at ±fold and -log10(p) fall
        /// inside the plot, with 12% padding but never less than 0.5. Example: fold 1, p 0.05 gives
        /// threshold 1.301; with log2 fold changes from -3 to 2 and a largest -log10 p of 4, X
        /// spans -3 to 2, padding is 0.6, so X becomes -3.6 to 2.6; Y padding is 0.48, raised to
        /// 0.5, so Y becomes 0 to 4.5.
        /// </summary>
        private void FitVolcanoToData()
        {
            if (volcanoXAxis == null || volcanoYAxis == null)
            {
                return;
            }

            // The absolute value makes a negative fold entry act as the same symmetric cutoff.
            var fold = Math.Abs(ParseTextBoxDouble(VolcanoFoldBox.Text, 1.0));
            // Clamping p into [1e-300, 1] keeps log10 finite: 0 would give infinity, a negative
            // value NaN, and p above 1 a negative threshold.
            var threshold = -Math.Log10(Clamp(ParseTextBoxDouble(VolcanoPBox.Text, 0.05), 1e-300, 1));
            // With no points, the range falls back to ±max(fold, 1) and Y to max(threshold, 1).
            var minX = volcanoPoints.Count == 0 ? -Math.Max(fold, 1) : Math.Min(volcanoPoints.Min(p => p.Log2FoldChange), -fold);
            var maxX = volcanoPoints.Count == 0 ? Math.Max(fold, 1) : Math.Max(volcanoPoints.Max(p => p.Log2FoldChange), fold);
            var maxY = volcanoPoints.Count == 0 ? Math.Max(threshold, 1) : Math.Max(volcanoPoints.Max(p => p.NegLog10P), threshold);

            var paddingX = Math.Max((maxX - minX) * 0.12, 0.5);
            var paddingY = Math.Max(maxY * 0.12, 0.5);
            volcanoXAxis.SetRange(minX - paddingX, maxX + paddingX);
            volcanoYAxis.SetRange(0, maxY + paddingY);
        }

        /// <summary>
        /// Runs PCA synchronously on the UI thread through pcaRunner, passing the distinct sorted
        /// compound indices. Group controls are refreshed and the grid edit committed first, so a
        /// checkbox still being edited counts toward the selection.
        /// </summary>
        private void RunPcaAnalysis()
        {
            if (pcaRunInProgress)
            {
                return;
            }

            RefreshSampleGroupControls();
            CommitBoxPlotSelection();
            var indices = GetSelectedCompoundIndices();
            var minimum = GetMinimumPcaCompoundCount();
            if (indices.Count < minimum)
            {
                StatusText.Text = "PCA: select at least " + minimum.ToString(CultureInfo.InvariantCulture) + " compound(s).";
                return;
            }
            if (pcaRunner == null)
            {
                StatusText.Text = "PCA runner is not available.";
                return;
            }

            // The flag is set only after all early exits; the finally block clears it on every
            // later path, including the failure return.
            pcaRunInProgress = true;
            AnalysisTabs.SelectedItem = PcaTab;
            // UpdateLayout followed by an empty Invoke at Render priority lets queued layout and
            // render work run, so the PCA tab and status text are painted before the blocking
            // runner call.
            AnalysisTabs.UpdateLayout();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                StatusText.Text = "Running PCA with selected compounds...";
                Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

                var result = pcaRunner(indices);
                // On failure the earlier scorePoints and variances are left unchanged, and the
                // message falls back to fixed text when the runner gives no result or a blank
                // error.
                if (result == null || !result.Success)
                {
                    var error = result == null
                        ? "No result was returned."
                        : string.IsNullOrWhiteSpace(result.ErrorMessage) ? "No valid result was returned." : result.ErrorMessage;
                    StatusText.Text = "PCA failed: " + error;
                    return;
                }

                scorePoints.Clear();
                scorePoints.AddRange(result.Scores);
                pc1Variance = result.Pc1Variance;
                pc2Variance = result.Pc2Variance;
                // The same collection instance is handed back, so clearing ItemsSource first makes
                // the grid rebuild its rows from the new contents.
                ScoresGrid.ItemsSource = null;
                ScoresGrid.ItemsSource = scorePoints;
                // Marks the scores as current; any later selection change clears this again in
                // InvalidateSelectedCompoundAnalyses.
                pcaCalculated = true;
                QueuePcaChartRender();

                // The runner's preprocess description is used when present, otherwise the window's
                // own preprocessDescription.
                SummaryText.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "PCA | {0} {1} | {2} compounds | {3}",
                    scorePoints.Count,
                    scoreLabelPlural,
                    result.UsedCompoundCount,
                    result.PreprocessDescription ?? preprocessDescription);

                var status = string.Format(
                    CultureInfo.InvariantCulture,
                    "PCA completed: {0} scores, {1} selected compounds.",
                    scorePoints.Count,
                    result.UsedCompoundCount);
                // A non-blank report warning from the runner is appended to the completion
                // message.
                StatusText.Text = string.IsNullOrWhiteSpace(result.ReportWarning)
                    ? status
                    : status + " " + result.ReportWarning;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by pcaRunner, ends up in the status bar
                // instead of propagating.
                StatusText.Text = "PCA display failed: " + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                pcaRunInProgress = false;
            }
        }

        /// <summary>
        /// Requires at least one selected compound; the two-group requirement is only reported by
        /// the precheck, not enforced here.
        /// </summary>
        private void RunOplsAnalysis()
        {
            if (oplsRunInProgress)
            {
                return;
            }

            RefreshSampleGroupControls();
            CommitBoxPlotSelection();
            if (!EnsureSelectedCompounds(1, "OPLS-DA"))
            {
                return;
            }

            oplsRunInProgress = true;
            try
            {
                SelectAnalysisTab(OplsTab);
                RunWithWaitCursor("Running OPLS-DA with selected compounds...", PlotOplsDa, ShowOplsMessage);
            }
            finally
            {
                oplsRunInProgress = false;
            }
        }

        /// <summary>
        /// Same sequence as the OPLS-DA run: guard flag, refresh and commit, at least one compound,
        /// then PlotVolcano under the wait cursor.
        /// </summary>
        private void RunVolcanoAnalysis()
        {
            if (volcanoRunInProgress)
            {
                return;
            }

            RefreshSampleGroupControls();
            CommitBoxPlotSelection();
            if (!EnsureSelectedCompounds(1, "Volcano"))
            {
                return;
            }

            volcanoRunInProgress = true;
            try
            {
                SelectAnalysisTab(VolcanoTab);
                RunWithWaitCursor("Running Volcano plot with selected compounds...", PlotVolcano, ShowVolcanoMessage);
            }
            finally
            {
                volcanoRunInProgress = false;
            }
        }

        /// <summary>
        /// Needs at least two selected compounds before PlotDendrogram runs; the status message
        /// calls this run a heat map.
        /// </summary>
        private void RunDendrogramAnalysis()
        {
            if (dendrogramRunInProgress)
            {
                return;
            }

            RefreshSampleGroupControls();
            CommitBoxPlotSelection();
            if (!EnsureSelectedCompounds(2, "Dendrogram"))
            {
                return;
            }

            dendrogramRunInProgress = true;
            try
            {
                SelectAnalysisTab(DendrogramTab);
                RunWithWaitCursor("Running Heat Map with selected compounds...", PlotDendrogram, ShowDendrogramMessage);
            }
            finally
            {
                dendrogramRunInProgress = false;
            }
        }

        /// <summary>
        /// Switches to the analysis tab and pumps pending render work so the tab is visible before
        /// the long synchronous plot call.
        /// </summary>
        private void SelectAnalysisTab(TabItem tab)
        {
            AnalysisTabs.SelectedItem = tab;
            AnalysisTabs.UpdateLayout();
            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Shows the wait cursor and message, paints them, then runs the action. Exceptions are
        /// caught, written to the status bar as "Analysis failed: …" and passed to showError when
        /// one is given, so callers never see them. The cursor is restored in every case.
        /// </summary>
        private void RunWithWaitCursor(string message, Action action, Action<string> showError)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                StatusText.Text = message;
                Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                action();
            }
            catch (Exception ex)
            {
                var error = "Analysis failed: " + ex.Message;
                StatusText.Text = error;
                if (showError != null)
                {
                    showError(error);
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Counts distinct non-negative compound indices, so points with a negative CompoundIndex
        /// or sharing an index with another selected point do not help reach the minimum. Example:
        /// three ticked points with indices 4, 4 and -1 count as one.
        /// </summary>
        private bool EnsureSelectedCompounds(int minimum, string analysisName)
        {
            if (GetSelectedCompoundIndices().Count >= minimum)
            {
                return true;
            }

            StatusText.Text = analysisName + ": select at least " + minimum.ToString(CultureInfo.InvariantCulture) + " compound(s).";
            return false;
        }

        private void CheckAllCompoundsButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllCompoundSelection(true);
        }

        private void ClearAllCompoundsButton_Click(object sender, RoutedEventArgs e)
        {
            SetAllCompoundSelection(false);
        }

        /// <summary>
        /// Sets IsSelected on every box-plot point, refreshes the grid so the checkboxes redraw,
        /// then runs the shared selection update.
        /// </summary>
        private void SetAllCompoundSelection(bool selected)
        {
            foreach (var point in boxPlotPoints)
            {
                point.IsSelected = selected;
            }

            BoxStatsGrid.Items.Refresh();
            UpdateCompoundSelectionState();
        }

        /// <summary>
        /// The clicked checkbox's DataContext is expected to be a BoxPlotPoint; its checked state
        /// is copied to that point. The selection state is recomputed even when no point was found.
        /// </summary>
        private void CompoundSelectionCheck_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            var point = checkbox == null ? null : checkbox.DataContext as BoxPlotPoint;
            if (point != null)
            {
                point.IsSelected = checkbox.IsChecked == true;
            }

            UpdateCompoundSelectionState();
        }

        /// <summary>
        /// Selected indices are filtered to non-negative values, deduplicated and sorted ascending,
        /// giving the runners a stable order.
        /// </summary>
        private List<int> GetSelectedCompoundIndices()
        {
            return boxPlotPoints
                .Where(point => point.IsSelected)
                .Select(point => point.CompoundIndex)
                .Where(index => index >= 0)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
        }

        /// <summary>
        /// Score rows of type "Compound" (compared without case) need at least 3 compounds; any
        /// other score type needs 2.
        /// </summary>
        private int GetMinimumPcaCompoundCount()
        {
            return scoreLabel.Equals("Compound", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
        }

        /// <summary>
        /// Commits the cell edit and then the row edit so a checkbox change still being edited
        /// reaches its BoxPlotPoint before the selection is read. With no grid yet, nothing is
        /// committed.
        /// </summary>
        private void CommitBoxPlotSelection()
        {
            if (BoxStatsGrid == null)
            {
                return;
            }

            BoxStatsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            BoxStatsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Order matters: cached analyses are dropped before the precheck and box-plot report are
        /// rebuilt from the new selection. The "Selected n/m" text counts ticked points, not
        /// distinct indices.
        /// </summary>
        private void UpdateCompoundSelectionState()
        {
            var selectedCount = boxPlotPoints.Count(point => point.IsSelected);
            SelectedCompoundText.Text = string.Format(CultureInfo.InvariantCulture, "Selected {0}/{1}", selectedCount, boxPlotPoints.Count);
            InvalidateSelectedCompoundAnalyses();
            UpdatePrecheckSummary();
            UpdateBoxPlotReport();
        }

        /// <summary>
        /// Results computed for the old selection are discarded and their report buttons disabled
        /// until the analyses are rerun.
        /// </summary>
        private void InvalidateSelectedCompoundAnalyses()
        {
            pcaCalculated = false;
            currentOplsReport = null;
            currentVolcanoReport = null;
            currentDendrogramReport = null;
            currentDendrogramHeatMap = null;
            OplsReportButton.IsEnabled = false;
            VolcanoReportButton.IsEnabled = false;
            DendrogramReportButton.IsEnabled = false;
        }

        /// <summary>
        /// Sends the same figures the precheck computes to CopilotService under the "stats" key.
        /// possibleCellCount is at least 1, so the missing rate never divides by zero; example: 10
        /// samples, 5 compounds and 4 missing cells give 4/50 = 8.0%. excess_variables is selected
        /// compounds minus samples, floored at 0.
        /// </summary>
        private void ShowStatisticsPrecheckCopilotMessage()
        {
            var sampleCount = rawValuesByCompoundSample == null ? 0 : rawValuesByCompoundSample.GetLength(1);
            var availableSampleCount = Math.Min(rawSampleNames.Count, sampleCount);
            var compoundCount = boxPlotPoints.Count;
            var missingCount = boxPlotPoints.Sum(point => point.MissingCount);
            var possibleCellCount = Math.Max(1, availableSampleCount * Math.Max(1, compoundCount));
            // Counts samples, not groups, whose group name is blank or "All".
            var unassignedSampleCount = Enumerable.Range(0, availableSampleCount)
                .Count(index => IsUnassignedSampleGroupName(GetDendrogramGroupNameForLeaf(index)));
            // Counts assigned groups with fewer than three samples; unassigned samples are left
            // out of this check.
            var smallGroupCount = Enumerable.Range(0, availableSampleCount)
                .GroupBy(GetDendrogramGroupNameForLeaf)
                .Count(group => !IsUnassignedSampleGroupName(group.Key) && group.Count() < 3);
            var zeroVarianceCount = boxPlotPoints.Count(point => point.IsZeroVariance);
            var outlierCount = boxPlotPoints.Sum(point => point.ExtremeOutlierCount);
            var selectedCount = boxPlotPoints.Count(point => point.IsSelected);
            CopilotService.ShowMessage(
                "stats",
                this,
                "samples", availableSampleCount.ToString(CultureInfo.InvariantCulture),
                "compounds", compoundCount.ToString(CultureInfo.InvariantCulture),
                "quant", quantMode,
                "small_groups", smallGroupCount.ToString(CultureInfo.InvariantCulture),
                "unassigned_groups", unassignedSampleCount.ToString(CultureInfo.InvariantCulture),
                "missing_rate", ((double)missingCount / possibleCellCount).ToString("P1", CultureInfo.InvariantCulture),
                "missing_cells", missingCount.ToString(CultureInfo.InvariantCulture),
                "zero_variance", zeroVarianceCount.ToString(CultureInfo.InvariantCulture),
                "outliers", outlierCount.ToString(CultureInfo.InvariantCulture),
                "selected_variables", selectedCount.ToString(CultureInfo.InvariantCulture),
                "excess_variables", Math.Max(0, selectedCount - availableSampleCount).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True for null, empty or whitespace names and for "All" after trimming, compared without
        /// case.
        /// </summary>
        private static bool IsUnassignedSampleGroupName(string groupName)
        {
            return string.IsNullOrWhiteSpace(groupName) ||
                string.Equals(groupName.Trim(), "All", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds the summary line and the warning list shown before analysis. The sample count
        /// is the smaller of the name list and the matrix column count, so neither is indexed past
        /// its end.
        /// </summary>
        private void UpdatePrecheckSummary()
        {
            var sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample == null ? 0 : rawValuesByCompoundSample.GetLength(1));
            var compoundCount = boxPlotPoints.Count;
            var missingCount = boxPlotPoints.Sum(point => point.MissingCount);
            var possibleCellCount = Math.Max(1, sampleCount * Math.Max(1, compoundCount));
            var missingRate = (double)missingCount / possibleCellCount;
            // Group counts are sorted by name without case; with zero samples the string is empty
            // and the summary shows "All=0" instead.
            var groupCounts = string.Join(", ", Enumerable.Range(0, sampleCount)
                .GroupBy(GetDendrogramGroupNameForLeaf)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + "=" + group.Count().ToString(CultureInfo.InvariantCulture)));
            PrecheckGroupText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "Samples: {0} | Groups: {1} | Compounds: {2} | Missing cells: {3:P1}",
                sampleCount,
                string.IsNullOrWhiteSpace(groupCounts) ? "All=" + sampleCount.ToString(CultureInfo.InvariantCulture) : groupCounts,
                compoundCount,
                missingRate);

            // Warnings are collected in a fixed order and joined with " | " at the end.
            var warnings = new List<string>();
            if (sampleCount < 3)
            {
                warnings.Add("Insufficient total samples: n=" + sampleCount.ToString(CultureInfo.InvariantCulture) + " (at least 3 recommended)");
            }

            var smallGroups = Enumerable.Range(0, sampleCount)
                .GroupBy(GetDendrogramGroupNameForLeaf)
                .Where(group => !IsUnassignedSampleGroupName(group.Key) && group.Count() < 3)
                .Select(group => group.Key + " n=" + group.Count().ToString(CultureInfo.InvariantCulture))
                .ToList();
            if (smallGroups.Count > 0)
            {
                warnings.Add("Insufficient samples in group(s): " + string.Join(", ", smallGroups));
            }
            var unassignedCount = Enumerable.Range(0, sampleCount)
                .Count(index => IsUnassignedSampleGroupName(GetDendrogramGroupNameForLeaf(index)));
            if (unassignedCount > 0)
            {
                warnings.Add("Unassigned sample groups (All/blank): " + unassignedCount.ToString(CultureInfo.InvariantCulture));
            }

            // Distinct assigned group names are compared without case; fewer than two means the
            // group-comparison analyses cannot separate classes.
            var assignedGroupCount = Enumerable.Range(0, sampleCount)
                .Select(GetDendrogramGroupNameForLeaf)
                .Where(groupName => !IsUnassignedSampleGroupName(groupName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            if (assignedGroupCount < 2)
            {
                warnings.Add("OPLS-DA and Volcano require at least two sample groups");
            }

            var emptyCount = boxPlotPoints.Count(point => !point.HasValues);
            var zeroVarianceCount = boxPlotPoints.Count(point => point.IsZeroVariance);
            var outlierCompoundCount = boxPlotPoints.Count(point => point.ExtremeOutlierCount > 0);
            var extremeOutlierCount = boxPlotPoints.Sum(point => point.ExtremeOutlierCount);
            var missingCompoundCount = boxPlotPoints.Count(point => point.MissingCount > 0);
            // Example: 4 missing cells out of 10 samples × 5 compounds reads "Missing values: 4/50
            // (8.0%) in k compound(s)".
            if (missingCount > 0)
            {
                warnings.Add("Missing values: " + missingCount.ToString(CultureInfo.InvariantCulture) + "/" + possibleCellCount.ToString(CultureInfo.InvariantCulture) + " (" + missingRate.ToString("P1", CultureInfo.InvariantCulture) + ") in " + missingCompoundCount.ToString(CultureInfo.InvariantCulture) + " compound(s)");
            }
            if (emptyCount > 0)
            {
                warnings.Add(emptyCount.ToString(CultureInfo.InvariantCulture) + " compound(s) have no valid value");
            }
            if (zeroVarianceCount > 0)
            {
                warnings.Add(zeroVarianceCount.ToString(CultureInfo.InvariantCulture) + " compound(s) have zero variance");
            }
            if (extremeOutlierCount > 0)
            {
                warnings.Add(extremeOutlierCount.ToString(CultureInfo.InvariantCulture) + " extreme outlier(s) in " + outlierCompoundCount.ToString(CultureInfo.InvariantCulture) + " compound(s)");
            }

            // With no selection only the "none selected" warning applies; otherwise more selected
            // compounds than samples (when there are any samples) triggers the overfitting
            // warning.
            var selectedCount = boxPlotPoints.Count(point => point.IsSelected);
            if (selectedCount == 0)
            {
                warnings.Add("No compound is selected");
            }
            else if (sampleCount > 0 && selectedCount > sampleCount)
            {
                warnings.Add("Selected variables exceed samples (" + selectedCount.ToString(CultureInfo.InvariantCulture) + "/" + sampleCount.ToString(CultureInfo.InvariantCulture) + "); multivariate models may overfit");
            }

            // Text turns green when there are no warnings and red when there are any.
            PrecheckWarningText.Text = warnings.Count == 0
                ? "No major pre-analysis warning was detected."
                : "Warnings: " + string.Join(" | ", warnings);
            PrecheckWarningText.Foreground = warnings.Count == 0
                ? new SolidColorBrush(Color.FromRgb(21, 128, 61))
                : new SolidColorBrush(Color.FromRgb(180, 35, 24));
        }

        /// <summary>
        /// Builds the box-plot report only from selected compounds that have values; if none
        /// qualify, the report is cleared and its button disabled.
        /// </summary>
        private void UpdateBoxPlotReport()
        {
            var selectedPoints = boxPlotPoints.Where(point => point.IsSelected && point.HasValues).ToList();
            if (selectedPoints.Count == 0)
            {
                currentBoxPlotReport = null;
                BoxReportButton.IsEnabled = false;
                return;
            }

            // Uses the same capped sample count as the precheck.
            var sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            currentBoxPlotReport = CreateStatisticsReport(
                StatisticsReportKind.BoxPlot,
                "BoxPlot",
                "Selected compounds",
                "None (raw Summary values)",
                "Ignored for each compound",
                sampleCount,
                selectedPoints.Count);
            currentBoxPlotReport.BoxPlotPoints = selectedPoints;
            // The report exists either way, but the button is enabled only when a reportWriter is
            // available.
            BoxReportButton.IsEnabled = reportWriter != null;
        }
    }
}
