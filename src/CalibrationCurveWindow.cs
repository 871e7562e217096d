/*
 * Builds, in code, a window over one CalibrationCurveModel. The model's values are read and also
 * written back into it. The header shows the sheet fit next to the fit of the points in use, a
 * canvas plots the points and that fit, and a table lists each point. Toggling a point's Use box
 * changes IsExcluded, then Refit recomputes the Adjusted values and per-point results, and
 * ShowModel rebuilds the text, table and chart. Apply hands the model to its ApplyCurveAction and
 * reports the returned message.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Shows one Calibration row: its points, the fitted line and a point table. Unticking "Use"
    /// leaves a point out and refits into the model's Adjusted values; Apply writes the points in
    /// use back to the sheet through the model's ApplyCurveAction.
    /// </summary>
    public class CalibrationCurveWindow : Window
    {
        /// <summary>
        /// This is the caller's object. IsExcluded, the Adjusted values and the per-point results
        /// are written into it, so the caller sees the changes.
        /// </summary>
        private readonly CalibrationCurveModel model;
        private readonly TextBlock fitText = new TextBlock { Margin = new Thickness(0, 2, 0, 4) };
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly Canvas chart = new Canvas { Background = Brushes.White, ClipToBounds = true, MinHeight = 220 };
        private readonly Grid table = new Grid();

        public CalibrationCurveWindow(CalibrationCurveModel model)
        {
            this.model = model;
            Title = "Calibration Curve - " + model.CompoundName + (string.IsNullOrEmpty(model.Comment) ? "" : " (" + model.Comment + ")");
            Width = 760;
            Height = 640;

            var root = new DockPanel { Margin = new Thickness(10) };
            var header = new StackPanel();
            header.Children.Add(new TextBlock
            {
                Text = model.CompoundName + "  " + model.Comment + "    Fit: " + (model.InterceptEnabled ? "y = ax + b" : "y = ax") +
                       "    Weighting: " + CalibrationWeighting.GetDisplayName(model.WeightingMode),
                FontWeight = FontWeights.Bold
            });
            header.Children.Add(fitText);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var applyButton = new Button { Content = "Apply", Width = 90, Height = 28 };
            applyButton.Click += (sender, e) => ApplyCurve();
            var closeButton = new Button { Content = "Close", Width = 90, Height = 28, Margin = new Thickness(8, 0, 0, 0) };
            closeButton.Click += (sender, e) => Close();
            buttonPanel.Children.Add(applyButton);
            buttonPanel.Children.Add(closeButton);
            buttonPanel.Children.Add(statusText);
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            root.Children.Add(buttonPanel);

            // The table has a fixed height and scrolls, so long point lists don't squeeze the
            // chart.
            var tableViewer = new ScrollViewer { Content = table, Height = 220, Margin = new Thickness(0, 8, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel.SetDock(tableViewer, Dock.Bottom);
            root.Children.Add(tableViewer);

            // Added last, so the DockPanel's last child fills the remaining space with the chart.
            root.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = chart });
            chart.SizeChanged += (sender, e) => DrawChart();
            Content = root;

            // Refit is not run here, so the Adjusted values and point results supplied by the
            // caller are shown until the first Use box is toggled.
            ShowModel();
        }

        /// <summary>
        /// Fits the points in use and fills the Adjusted values and each point's calculated
        /// response, back-calculated concentration and error %, as Window4 does for the sheet fit.
        /// </summary>
        private void Refit()
        {
            double slope;
            double intercept;
            double rSquared;
            // On failure, the Adjusted values become NaN, which hides the fit line and the "Used
            // points" numbers, because Format blanks NaN.
            if (!CalibrationWeighting.TryCalculateRegression(model.Points, model.InterceptEnabled, model.WeightingMode, out slope, out intercept, out rSquared))
            {
                model.AdjustedSlope = double.NaN;
                model.AdjustedIntercept = double.NaN;
                model.AdjustedRSquared = double.NaN;
                statusText.Text = "At least two points with a valid weight must be used.";
                return;
            }

            model.AdjustedSlope = slope;
            model.AdjustedIntercept = intercept;
            model.AdjustedRSquared = rSquared;
            statusText.Text = "";
            foreach (CalibrationCurvePoint point in model.Points)
            {
                // The calculated values are filled for every point, including excluded ones, so
                // the table can show how a left-out point sits against the fit.
                point.CalculatedResponse = slope * point.Concentration + intercept;
                // Division is skipped for a near-zero slope. For example, with slope 2, intercept
                // 1, concentration 5 and response 12, the calculated response is 11, the
                // back-calculated concentration 5.5 and the error 10%.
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
        }

        private void ShowModel()
        {
            fitText.Text = "Sheet: slope " + Format(model.Slope) + ", intercept " + Format(model.Intercept) + ", R² " + Format(model.RSquared) +
                           "    Used points: slope " + Format(model.AdjustedSlope) + ", intercept " + Format(model.AdjustedIntercept) + ", R² " + Format(model.AdjustedRSquared);
            FillTable();
            DrawChart();
        }

        private void FillTable()
        {
            // Rebuilt in full on every refit. The rows, columns and children are cleared first so
            // that they don't pile up.
            table.Children.Clear();
            table.RowDefinitions.Clear();
            table.ColumnDefinitions.Clear();
            string[] headers = { "Use", "Sample", "Conc.", "Response", "Calc. response", "Back-calc. conc.", "Error %" };
            for (int col = 0; col < headers.Length; col++)
            {
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                AddCell(new TextBlock { Text = headers[col], FontWeight = FontWeights.Bold }, 0, col);
            }

            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < model.Points.Count; i++)
            {
                CalibrationCurvePoint point = model.Points[i];
                // Row 0 holds the headers, so point i goes in row i + 1.
                int row = i + 1;
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Both point and useBox are per-iteration locals, so each click handler changes
                // its own point.
                var useBox = new CheckBox { IsChecked = !point.IsExcluded };
                useBox.Click += (sender, e) =>
                {
                    // An indeterminate (null) state counts as unchecked, which excludes the point.
                    point.IsExcluded = useBox.IsChecked != true;
                    Refit();
                    // ShowModel rebuilds the table, replacing the check box that was just clicked.
                    ShowModel();
                };
                AddCell(useBox, row, 0);
                AddCell(new TextBlock { Text = point.SampleName }, row, 1);
                AddCell(new TextBlock { Text = Format(point.Concentration) }, row, 2);
                AddCell(new TextBlock { Text = Format(point.Response) }, row, 3);
                AddCell(new TextBlock { Text = Format(point.CalculatedResponse) }, row, 4);
                AddCell(new TextBlock { Text = Format(point.BackCalculatedConcentration) }, row, 5);
                // The error is blank when it could not be computed, and otherwise shown with one
                // decimal.
                AddCell(new TextBlock { Text = double.IsNaN(point.ErrorPercent) ? "" : point.ErrorPercent.ToString("0.0", CultureInfo.InvariantCulture) }, row, 6);
            }
        }

        private void AddCell(FrameworkElement element, int row, int col)
        {
            element.Margin = new Thickness(4, 1, 8, 1);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);
            table.Children.Add(element);
        }

        /// <summary>
        /// Concentration against response from 0: used points filled, left-out points hollow, and
        /// the line of the current fit.
        /// </summary>
        private void DrawChart()
        {
            chart.Children.Clear();
            double width = chart.ActualWidth;
            double height = chart.ActualHeight;
            // Below these sizes the 40-pixel margins leave no room to plot.
            if (width < 80 || height < 60 || model.Points.Count == 0)
            {
                return;
            }

            const double margin = 40;
            // Scales are taken from all points, including excluded ones, so toggling a point does
            // not rescale the plot. The x axis starts at 0, and the y axis includes 0.
            double xMax = model.Points.Max(p => p.Concentration);
            double yMin = Math.Min(0, model.Points.Min(p => p.Response));
            double yMax = model.Points.Max(p => p.Response);
            bool hasFit = !double.IsNaN(model.AdjustedSlope) && !double.IsNaN(model.AdjustedIntercept);
            if (hasFit)
            {
                // The scale is widened to hold both ends of the fit line, at x = 0 and at xMax.
                yMin = Math.Min(yMin, model.AdjustedIntercept);
                yMax = Math.Max(yMax, model.AdjustedSlope * xMax + model.AdjustedIntercept);
            }
            // With no positive concentration, or no spread in y, there is nothing to scale, and
            // the chart stays empty.
            if (xMax <= 0 || yMax <= yMin)
            {
                return;
            }

            // This maps x into the width minus the margins. For example, with width 480 and xMax
            // 10, x = 5 gives 40 + 0.5 × 400 = 240.
            Func<double, double> toX = x => margin + x / xMax * (width - 2 * margin);
            // Canvas y grows downward, so yMin is placed at the bottom margin and yMax at the top
            // margin.
            Func<double, double> toY = y => height - margin - (y - yMin) / (yMax - yMin) * (height - 2 * margin);

            // The x axis is drawn at yMin, which is 0 or lower, and the y axis at x = 0.
            chart.Children.Add(new Line { X1 = toX(0), Y1 = toY(yMin), X2 = toX(xMax), Y2 = toY(yMin), Stroke = Brushes.Black });
            chart.Children.Add(new Line { X1 = toX(0), Y1 = toY(yMin), X2 = toX(0), Y2 = toY(yMax), Stroke = Brushes.Black });
            AddLabel(Format(xMax), toX(xMax) - 20, toY(yMin) + 4);
            AddLabel(Format(yMax), 2, toY(yMax) - 16);
            AddLabel("Conc.", width / 2, height - 18);

            if (hasFit)
            {
                chart.Children.Add(new Line
                {
                    X1 = toX(0),
                    Y1 = toY(model.AdjustedIntercept),
                    X2 = toX(xMax),
                    Y2 = toY(model.AdjustedSlope * xMax + model.AdjustedIntercept),
                    Stroke = Brushes.Red,
                    StrokeThickness = 1.5
                });
            }

            foreach (CalibrationCurvePoint point in model.Points)
            {
                // Hollow dots are excluded points and filled dots are points in use. The sample
                // name appears as a tooltip.
                var dot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Stroke = Brushes.Blue,
                    Fill = point.IsExcluded ? Brushes.White : Brushes.Blue,
                    ToolTip = point.SampleName
                };
                // The offset of 4 centres the 8-pixel dot on its point.
                Canvas.SetLeft(dot, toX(point.Concentration) - 4);
                Canvas.SetTop(dot, toY(point.Response) - 4);
                chart.Children.Add(dot);
            }
        }

        private void AddLabel(string text, double left, double top)
        {
            var label = new TextBlock { Text = text, FontSize = 10 };
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);
            chart.Children.Add(label);
        }

        private void ApplyCurve()
        {
            // A null return means success. Any other text is shown as a warning, and the status
            // text is left as it was.
            string message = model.ApplyCurveAction(model);
            if (message != null)
            {
                MessageBox.Show(this, message, "Calibration Curve", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            statusText.Text = "Applied to the Calibration sheet.";
        }

        private static string Format(double value)
        {
            // NaN and infinite values show as blank. G6 with invariant culture gives up to six
            // significant digits and a decimal point on every system.
            return double.IsNaN(value) || double.IsInfinity(value) ? "" : value.ToString("G6", CultureInfo.InvariantCulture);
        }
    }
}
