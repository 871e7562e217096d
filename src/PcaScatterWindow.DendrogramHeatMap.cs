/*
 * Draws a clustered heat map of samples against compounds on a WPF canvas, builds the
 * average-linkage cluster trees behind it, and turns those trees into report rows; it also holds
 * small chart and group helpers. BuildDendrogram merges rows into a ClusterNode tree.
 * RenderDendrogramHeatMap reads currentDendrogramHeatMap and works out a cell layout. It maps each
 * original index to a pixel centre, draws both trees recursively against those centres, and then
 * adds the heat bitmap, labels, group bands and legend. The mouse handler maps pointer positions
 * back to cells using the same order lists. Tree colouring reads rawSampleGroupNames and palette,
 * while labels and bands use data.SampleGroups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Fills;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole canvas from scratch on each call. Each leaf index in both trees must
        /// appear in SampleOrder or CompoundOrder, because the recursive draw looks leaves up in
        /// the centre dictionaries built from those lists.
        /// </summary>
        private void RenderDendrogramHeatMap()
        {
            DendrogramHeatMapData data = currentDendrogramHeatMap;
            if (data == null || data.SampleRoot == null || data.CompoundRoot == null)
            {
                return;
            }

            // The flag is cleared in finally, so it cannot stay set if drawing throws partway.
            renderingDendrogramHeatMap = true;
            try
            {
                DendrogramCanvas.Children.Clear();
                int sampleCount = data.SampleOrder.Count;
                int compoundCount = data.CompoundOrder.Count;
                // The fixed margins are a 170 px left strip for the compound tree, 220 + 28 px on
                // the right for compound labels and legend, 138 px above for the sample tree and
                // group band, and 150 + 24 px below for the rotated sample labels.
                double viewportWidth = Math.Max(760, DendrogramViewport.ActualWidth - 20);
                double viewportHeight = Math.Max(500, DendrogramViewport.ActualHeight - 20);
                double available = Math.Max(180, viewportWidth - 170 - 220 - 28);
                double availableY = Math.Max(180, viewportHeight - 138 - 150 - 24);
                // Cells are clamped between 12 and 64 px wide and 12 and 34 px tall, and
                // Math.Max(1, count) avoids dividing by zero when a list is empty. For example, a
                // 1000 px viewport gives 980 - 418 = 562 px; with 20 samples each column is 28.1
                // px. With 100 samples the 5.62 px result is raised to 12, so the heat map is 1200
                // px wide and the canvas grows to 1618 px.
                double cell = Math.Max(12, Math.Min(64, available / Math.Max(1, sampleCount)));
                double cellY = Math.Max(12, Math.Min(34, availableY / Math.Max(1, compoundCount)));
                double heatWidth = cell * sampleCount;
                double heatHeight = cellY * compoundCount;
                double heatLeft = 170;
                double heatTop = 138;
                // The canvas is at least the viewport size and grows past it when minimum cell
                // sizes make the content larger.
                double canvasWidth = Math.Max(viewportWidth, heatLeft + heatWidth + 220 + 28);
                double canvasHeight = Math.Max(viewportHeight, heatTop + heatHeight + 150 + 24);
                DendrogramCanvas.Width = canvasWidth;
                DendrogramCanvas.Height = canvasHeight;

                // Keyed by original sample index, so the tree code can find a leaf's column
                // centre. Column 0 with 28 px cells sits at 170 + 14 = 184.
                Dictionary<int, double> sampleCenters = new Dictionary<int, double>();
                for (int i = 0; i < sampleCount; i++)
                {
                    sampleCenters[data.SampleOrder[i]] = heatLeft + (i + 0.5) * cell;
                }

                Dictionary<int, double> compoundCenters = new Dictionary<int, double>();
                for (int i = 0; i < compoundCount; i++)
                {
                    compoundCenters[data.CompoundOrder[i]] = heatTop + (i + 0.5) * cellY;
                }

                // The sample tree hangs above the map: leaves sit at y = 128, just over the group
                // band, and the tallest merge reaches y = 24. The 1e-12 floor keeps the height
                // division finite when every merge height is 0, for example with one leaf.
                DrawSampleDendrogramNode(
                    data.SampleRoot,
                    sampleCenters,
                    128,
                    24,
                    Math.Max(data.SampleRoot.Height, 1e-12));
                // The compound tree is drawn sideways to the left, with leaves at x = 164 and the
                // root reaching toward x = 28.
                DrawCompoundDendrogramNode(
                    data.CompoundRoot,
                    compoundCenters,
                    164,
                    28,
                    Math.Max(data.CompoundRoot.Height, 1e-12));

                // The scale is stored back on the data so anything that reads ColorScale later
                // sees the value this render used.
                double colorScale = GetDendrogramHeatMapColorScale(data.ValuesByCompoundSample);
                data.ColorScale = colorScale;
                // The bitmap holds one pixel per cell and is stretched to the layout size.
                // Nearest-neighbour scaling keeps the cell edges hard instead of blurring
                // neighbouring values together.
                Image heatImage = new Image
                {
                    Source = CreateDendrogramHeatMapBitmap(data, colorScale),
                    Width = heatWidth,
                    Height = heatHeight,
                    Stretch = Stretch.Fill,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(heatImage, BitmapScalingMode.NearestNeighbor);
                // The tooltip text is rewritten on every mouse move for the cell under the
                // pointer, and it stays visible for up to 60 seconds.
                heatImage.MouseMove += DendrogramHeatMapImage_MouseMove;
                ToolTipService.SetShowDuration(heatImage, 60000);
                Canvas.SetLeft(heatImage, heatLeft);
                Canvas.SetTop(heatImage, heatTop);
                DendrogramCanvas.Children.Add(heatImage);

                // The outline is not hit-testable, so mouse moves over the map still reach the
                // image beneath it.
                Rectangle border = new Rectangle
                {
                    Width = heatWidth,
                    Height = heatHeight,
                    Fill = Brushes.Transparent,
                    Stroke = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(border, heatLeft);
                Canvas.SetTop(border, heatTop);
                DendrogramCanvas.Children.Add(border);

                // Each column gets a 7 px group colour band in the 8 px gap above the map and a
                // label below the map. The label is rotated 58° about its top-left corner and
                // placed just right of the column centre.
                for (int column = 0; column < sampleCount; column++)
                {
                    int sampleIndex = data.SampleOrder[column];
                    string group = data.SampleGroups[sampleIndex];
                    Color groupColor = GetSampleGroupDisplayColor(group);
                    Rectangle colorBand = new Rectangle
                    {
                        Width = cell,
                        Height = 7,
                        Fill = new SolidColorBrush(groupColor),
                        ToolTip = string.IsNullOrWhiteSpace(group) ? "All" : group
                    };
                    Canvas.SetLeft(colorBand, heatLeft + column * cell);
                    Canvas.SetTop(colorBand, heatTop - 8);
                    DendrogramCanvas.Children.Add(colorBand);

                    TextBlock sampleLabel = new TextBlock
                    {
                        Text = data.SampleNames[sampleIndex],
                        Foreground = new SolidColorBrush(groupColor),
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        MaxWidth = 145,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = data.SampleNames[sampleIndex] + " | " + group,
                        RenderTransform = new RotateTransform(58)
                    };
                    Canvas.SetLeft(sampleLabel, heatLeft + (column + 0.5) * cell + 3);
                    Canvas.SetTop(sampleLabel, heatTop + heatHeight + 6);
                    DendrogramCanvas.Children.Add(sampleLabel);
                }

                for (int row = 0; row < compoundCount; row++)
                {
                    int compoundIndex = data.CompoundOrder[row];
                    TextBlock compoundLabel = new TextBlock
                    {
                        Text = data.CompoundNames[compoundIndex],
                        Foreground = Brushes.Black,
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = cellY < 14 ? 9 : 10,
                        Width = 208,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = data.CompoundNames[compoundIndex]
                    };
                    Canvas.SetLeft(compoundLabel, heatLeft + heatWidth + 8);
                    // This roughly centres a line about 13 px tall in its row: a 34 px row offsets
                    // by 10.5 px, and rows of 13 px or less start at the row top.
                    Canvas.SetTop(compoundLabel, heatTop + row * cellY + Math.Max(0, (cellY - 13) * 0.5));
                    DendrogramCanvas.Children.Add(compoundLabel);
                }

                // The legend sits at the right-hand label column, near the top of the canvas above
                // the heat map.
                AddDendrogramHeatMapLegend(heatLeft + heatWidth + 8, 26, colorScale);
                TextBlock sampleTitle = new TextBlock
                {
                    Text = "Sample clustering",
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11
                };
                // Measuring first gives the desired width before layout, so the title can be
                // centred over the map. A title wider than the map starts at the map's left edge.
                sampleTitle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(sampleTitle, heatLeft + Math.Max(0, (heatWidth - sampleTitle.DesiredSize.Width) * 0.5));
                Canvas.SetTop(sampleTitle, 4);
                DendrogramCanvas.Children.Add(sampleTitle);

                TextBlock compoundTitle = new TextBlock
                {
                    Text = "Compound clustering",
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    RenderTransform = new RotateTransform(-90)
                };
                Canvas.SetLeft(compoundTitle, 4);
                // A −90° rotation about the top-left corner makes the text run upward from this
                // anchor. For a 400 px map the anchor is at 138 + 255 = 393, and it is never above
                // heatTop + 120, which leaves room for the text above it.
                Canvas.SetTop(compoundTitle, heatTop + Math.Max(120, heatHeight * 0.5 + 55));
                DendrogramCanvas.Children.Add(compoundTitle);
            }
            finally
            {
                renderingDendrogramHeatMap = false;
            }
        }

        /// <summary>
        /// Rows follow CompoundOrder and columns follow SampleOrder, so the pixel layout matches
        /// the tree leaves and labels. Each cell is packed as opaque 0xAARRGGBB in an int; stored
        /// little-endian, that gives the B, G, R, A byte order Bgra32 expects, with a stride of
        /// width × 4 bytes. Freezing makes the bitmap read-only once it is handed to the Image.
        /// </summary>
        private WriteableBitmap CreateDendrogramHeatMapBitmap(
            DendrogramHeatMapData data,
            double colorScale)
        {
            int width = data.SampleOrder.Count;
            int height = data.CompoundOrder.Count;
            int[] pixels = new int[width * height];
            for (int row = 0; row < height; row++)
            {
                int compoundIndex = data.CompoundOrder[row];
                for (int column = 0; column < width; column++)
                {
                    int sampleIndex = data.SampleOrder[column];
                    Color color = GetDendrogramHeatMapColor(
                        data.ValuesByCompoundSample[compoundIndex, sampleIndex],
                        colorScale);
                    // unchecked is needed because 0xff000000 is larger than int.MaxValue and would
                    // not cast to int in a checked context.
                    pixels[row * width + column] = unchecked(
                        (int)0xff000000 |
                        (color.R << 16) |
                        (color.G << 8) |
                        color.B);
                }
            }

            WriteableBitmap bitmap = new WriteableBitmap(
                width,
                height,
                96,
                96,
                PixelFormats.Bgra32,
                null);
            bitmap.WritePixels(
                new Int32Rect(0, 0, width, height),
                pixels,
                width * 4,
                0);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Maps the pointer position proportionally onto cell indices through the image's rendered
        /// size. For example, X = 100 on a 560 px image with 20 samples gives 100 × 20 / 560 =
        /// 3.57, so column 3. Clamping handles a position on the far edge, which would otherwise
        /// give index = count.
        /// </summary>
        private void DendrogramHeatMapImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Image image = sender as Image;
            DendrogramHeatMapData data = currentDendrogramHeatMap;
            if (image == null || data == null || image.ActualWidth <= 0 || image.ActualHeight <= 0)
            {
                return;
            }

            Point position = e.GetPosition(image);
            int column = Math.Max(
                0,
                Math.Min(data.SampleOrder.Count - 1, (int)(position.X * data.SampleOrder.Count / image.ActualWidth)));
            int row = Math.Max(
                0,
                Math.Min(data.CompoundOrder.Count - 1, (int)(position.Y * data.CompoundOrder.Count / image.ActualHeight)));
            int sampleIndex = data.SampleOrder[column];
            int compoundIndex = data.CompoundOrder[row];

            image.ToolTip =
                "Compound: " + data.CompoundNames[compoundIndex] +
                "\nSample: " + data.SampleNames[sampleIndex] +
                "\nGroup: " + data.SampleGroups[sampleIndex] +
                "\nProcessed value: " +
                data.ValuesByCompoundSample[compoundIndex, sampleIndex].ToString("G6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The 150 px bar uses the same three colours as GetDendrogramHeatMapColor: blue at −scale,
        /// near-white at 0 and red at +scale. The minimum label is left-aligned, the "0" sits at
        /// the bar centre shifted 3 px for a single glyph, and the maximum label is measured so it
        /// can be right-aligned.
        /// </summary>
        private void AddDendrogramHeatMapLegend(double left, double top, double colorScale)
        {
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(33, 102, 172), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(247, 247, 247), 0.5));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(178, 24, 43), 1.0));

            Border colorBar = new Border
            {
                Width = 150,
                Height = 12,
                Background = brush,
                BorderBrush = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                BorderThickness = new Thickness(1)
            };
            Canvas.SetLeft(colorBar, left);
            Canvas.SetTop(colorBar, top);
            DendrogramCanvas.Children.Add(colorBar);

            TextBlock minLabel = new TextBlock
            {
                Text = (-colorScale).ToString("0.###", CultureInfo.InvariantCulture),
                Foreground = Brushes.Black,
                FontSize = 9
            };
            Canvas.SetLeft(minLabel, left);
            Canvas.SetTop(minLabel, top + 14);
            DendrogramCanvas.Children.Add(minLabel);

            TextBlock zeroLabel = new TextBlock
            {
                Text = "0",
                Foreground = Brushes.Black,
                FontSize = 9
            };
            Canvas.SetLeft(zeroLabel, left + 150 / 2.0 - 3);
            Canvas.SetTop(zeroLabel, top + 14);
            DendrogramCanvas.Children.Add(zeroLabel);

            TextBlock maxLabel = new TextBlock
            {
                Text = colorScale.ToString("0.###", CultureInfo.InvariantCulture),
                Foreground = Brushes.Black,
                FontSize = 9
            };
            maxLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(maxLabel, left + 150 - maxLabel.DesiredSize.Width);
            Canvas.SetTop(maxLabel, top + 14);
            DendrogramCanvas.Children.Add(maxLabel);
        }

        /// <summary>
        /// Walks the tree in post-order and returns each node's attachment point: a leaf's column
        /// centre at leafY, or for a merge, the midpoint of its children's attachment points at the
        /// merge height. Height maps linearly, y = leafY − height / maxDistance × (leafY −
        /// treeTop). For example, leafY 128, treeTop 24, maxDistance 4 and height 2 give 128 − 0.5
        /// × 104 = 76. Each merge draws two vertical legs and one crossbar, coloured and thickened
        /// to 2 px when every leaf below shares a sample group.
        /// </summary>
        private Point DrawSampleDendrogramNode(
            ClusterNode node,
            Dictionary<int, double> leafCenters,
            double leafY,
            double treeTop,
            double maxDistance)
        {
            if (node.IsLeaf)
            {
                int leaf = GetFirstLeafIndex(node);
                return new Point(leafCenters[leaf], leafY);
            }

            Point left = DrawSampleDendrogramNode(
                node.Left,
                leafCenters,
                leafY,
                treeTop,
                maxDistance);
            Point right = DrawSampleDendrogramNode(
                node.Right,
                leafCenters,
                leafY,
                treeTop,
                maxDistance);
            double y = leafY - node.Height / maxDistance * (leafY - treeTop);
            Color leftColor = GetDendrogramNodeColor(node.Left, true);
            Color rightColor = GetDendrogramNodeColor(node.Right, true);
            Color mergeColor = GetDendrogramNodeColor(node, true);

            AddDendrogramCanvasLine(
                left.X,
                left.Y,
                left.X,
                y,
                leftColor,
                IsSingleDendrogramGroup(node.Left) ? 2 : 1);
            AddDendrogramCanvasLine(
                right.X,
                right.Y,
                right.X,
                y,
                rightColor,
                IsSingleDendrogramGroup(node.Right) ? 2 : 1);
            AddDendrogramCanvasLine(
                left.X,
                y,
                right.X,
                y,
                mergeColor,
                IsSingleDendrogramGroup(node) ? 2 : 1);

            return new Point((left.X + right.X) * 0.5, y);
        }

        /// <summary>
        /// The same recursion as the sample tree, rotated so merges grow leftward from leafX. All
        /// lines are grey and 1 px because compounds have no group colouring. leafX 164, treeLeft
        /// 28 and a half-height merge give x = 164 − 0.5 × 136 = 96.
        /// </summary>
        private Point DrawCompoundDendrogramNode(
            ClusterNode node,
            Dictionary<int, double> leafCenters,
            double leafX,
            double treeLeft,
            double maxDistance)
        {
            if (node.IsLeaf)
            {
                int leaf = GetFirstLeafIndex(node);
                return new Point(leafX, leafCenters[leaf]);
            }

            Point lower = DrawCompoundDendrogramNode(
                node.Left,
                leafCenters,
                leafX,
                treeLeft,
                maxDistance);
            Point upper = DrawCompoundDendrogramNode(
                node.Right,
                leafCenters,
                leafX,
                treeLeft,
                maxDistance);
            double x = leafX - node.Height / maxDistance * (leafX - treeLeft);
            Color color = Color.FromRgb(70, 70, 70);
            AddDendrogramCanvasLine(lower.X, lower.Y, x, lower.Y, color, 1);
            AddDendrogramCanvasLine(upper.X, upper.Y, x, upper.Y, color, 1);
            AddDendrogramCanvasLine(x, lower.Y, x, upper.Y, color, 1);
            return new Point(x, (lower.Y + upper.Y) * 0.5);
        }

        private void AddDendrogramCanvasLine(
            double x1,
            double y1,
            double x2,
            double y2,
            Color color,
            double thickness)
        {
            // Lines are not hit-testable, so they never take mouse events from the heat image.
            Line line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            DendrogramCanvas.Children.Add(line);
        }

        /// <summary>
        /// Returns original indices in the order the tree lays its leaves out left to right. In
        /// that order, connecting lines never cross. A leaf with no Leaves list contributes −1.
        /// </summary>
        private static List<int> GetDendrogramLeafOrder(ClusterNode root)
        {
            List<ClusterNode> leaves = new List<ClusterNode>();
            CollectDendrogramLeaves(root, leaves);
            return leaves.Select(GetFirstLeafIndex).ToList();
        }

        /// <summary>
        /// Uses the largest absolute value so the colour range is symmetric and zero always maps to
        /// the neutral colour. The 1e-12 floor keeps an all-zero matrix from dividing by zero
        /// later.
        /// </summary>
        private static double GetDendrogramHeatMapColorScale(double[,] values)
        {
            double scale = 0;
            for (int compound = 0; compound < values.GetLength(0); compound++)
            {
                for (int sample = 0; sample < values.GetLength(1); sample++)
                {
                    scale = Math.Max(scale, Math.Abs(values[compound, sample]));
                }
            }

            return Math.Max(scale, 1e-12);
        }

        /// <summary>
        /// Normalises to [−1, 1] and blends from near-white toward blue for negatives or red for
        /// positives. For example, value −0.5 with scale 2 gives −0.25, so the colour is 25% of the
        /// way to blue: R = 247 − 214 × 0.25 = 193.5 → 194, G → 211, B → 228.
        /// </summary>
        private static Color GetDendrogramHeatMapColor(double value, double scale)
        {
            double normalized = Math.Max(-1, Math.Min(1, value / Math.Max(scale, 1e-12)));
            Color neutral = Color.FromRgb(247, 247, 247);
            if (normalized < 0)
            {
                return InterpolateColor(neutral, Color.FromRgb(33, 102, 172), -normalized);
            }

            return InterpolateColor(neutral, Color.FromRgb(178, 24, 43), normalized);
        }

        /// <summary>
        /// Clamping the amount keeps each blended channel between the two endpoints, so the byte
        /// casts stay in 0–255.
        /// </summary>
        private static Color InterpolateColor(Color from, Color to, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            return Color.FromRgb(
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }

        /// <summary>
        /// Agglomerative clustering. Every row starts as its own leaf; then, repeatedly, the pair
        /// of clusters with the smallest AverageLinkageDistance is merged at that distance until
        /// one root is left. Ties keep the first pair found: lowest left index, then lowest right
        /// index. Each pass scans all pairs, so the work grows roughly with the cube of the row
        /// count. At least one name is required, since clusters[0] on an empty list throws.
        /// </summary>
        private ClusterNode BuildDendrogram(ClusterMatrix matrix)
        {
            int count = matrix.Names.Count;
            double[,] distances = CalculatePairwiseDistances(matrix.Values);
            List<ClusterNode> clusters = new List<ClusterNode>();
            for (int i = 0; i < count; i++)
            {
                clusters.Add(new ClusterNode
                {
                    Label = matrix.Names[i],
                    Height = 0,
                    Leaves = new List<int> { i }
                });
            }

            while (clusters.Count > 1)
            {
                int bestLeft = 0;
                int bestRight = 1;
                double bestDistance = double.MaxValue;
                for (int left = 0; left < clusters.Count; left++)
                {
                    for (int right = left + 1; right < clusters.Count; right++)
                    {
                        double distance = AverageLinkageDistance(clusters[left], clusters[right], distances);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestLeft = left;
                            bestRight = right;
                        }
                    }
                }

                // bestRight is always greater than bestLeft, so it is removed first; removing
                // bestLeft first would shift bestRight's index down by one.
                ClusterNode rightCluster = clusters[bestRight];
                ClusterNode leftCluster = clusters[bestLeft];
                // The merged leaf list is the left cluster's leaves followed by the right's, so
                // Leaves[0] is always the leftmost leaf in drawing order.
                ClusterNode merged = new ClusterNode
                {
                    Left = leftCluster,
                    Right = rightCluster,
                    Height = bestDistance,
                    Leaves = leftCluster.Leaves.Concat(rightCluster.Leaves).ToList()
                };
                clusters.RemoveAt(bestRight);
                clusters.RemoveAt(bestLeft);
                // Merged clusters go to the end of the list, which changes the order later
                // tie-breaking sees.
                clusters.Add(merged);
            }

            return clusters[0];
        }

        /// <summary>
        /// Returns null unless both trees and both source matrices exist. Sample leaves carry group
        /// names, while compound leaves are written with an empty group.
        /// </summary>
        private StatisticsReportData BuildDendrogramReportData(DendrogramHeatMapData data)
        {
            if (data == null ||
                data.SampleRoot == null ||
                data.CompoundRoot == null ||
                data.SampleMatrix == null ||
                data.CompoundMatrix == null)
            {
                return null;
            }

            StatisticsReportData report = CreateStatisticsReport(
                StatisticsReportKind.Dendrogram,
                "Dendrogram",
                "Samples x Compounds",
                Window4.GetPcaPreprocessDescription(preprocessMode, "compound"),
                Window4.GetPcaMissingValueDescription(missingValueMode, "compound"),
                data.SampleNames.Count,
                data.CompoundNames.Count);
            report.DistanceMethod = "Euclidean";
            report.LinkageMethod = "Average";
            AddDendrogramReportSection(
                data.SampleRoot,
                data.SampleMatrix,
                data.SampleGroups,
                report.DendrogramLeaves,
                report.DendrogramMerges);
            AddDendrogramReportSection(
                data.CompoundRoot,
                data.CompoundMatrix,
                null,
                report.DendrogramCompoundLeaves,
                report.DendrogramCompoundMerges);
            return report;
        }

        /// <summary>
        /// Numbers leaves L1…Ln in left-to-right drawing order and records each node's id so merge
        /// rows can refer to their children. A leaf's name comes from the matrix when its index is
        /// in range, otherwise from its Label; the group is empty when no groups are given or the
        /// index is out of range.
        /// </summary>
        private static void AddDendrogramReportSection(
            ClusterNode root,
            ClusterMatrix matrix,
            IList<string> groups,
            List<DendrogramLeafReportRow> reportLeaves,
            List<DendrogramMergeReportRow> reportMerges)
        {
            List<ClusterNode> leaves = new List<ClusterNode>();
            CollectDendrogramLeaves(root, leaves);
            Dictionary<ClusterNode, string> nodeIds = new Dictionary<ClusterNode, string>();
            for (int order = 0; order < leaves.Count; order++)
            {
                ClusterNode leaf = leaves[order];
                int leafIndex = GetFirstLeafIndex(leaf);
                string nodeId = "L" + (order + 1).ToString(CultureInfo.InvariantCulture);
                nodeIds[leaf] = nodeId;
                reportLeaves.Add(new DendrogramLeafReportRow
                {
                    Order = order + 1,
                    NodeId = nodeId,
                    Name = leafIndex >= 0 && leafIndex < matrix.Names.Count ? matrix.Names[leafIndex] : leaf.Label ?? "",
                    GroupName = groups != null && leafIndex >= 0 && leafIndex < groups.Count ? groups[leafIndex] ?? "" : ""
                });
            }

            int mergeNumber = 0;
            AddDendrogramMergeRows(root, nodeIds, reportMerges, ref mergeNumber);
        }

        /// <summary>
        /// Numbers merges in post-order, so children always get lower M numbers than their parent
        /// and the root is the last row. For example, for ((a,b),c) the leaves are L1 a, L2 b, L3
        /// c; M1 joins L1 and L2, and M2 joins M1 and L3. The returned id lets the caller fill in
        /// the parent's LeftNodeId or RightNodeId; a null child yields an empty id.
        /// </summary>
        private static string AddDendrogramMergeRows(
            ClusterNode node,
            Dictionary<ClusterNode, string> nodeIds,
            List<DendrogramMergeReportRow> rows,
            ref int mergeNumber)
        {
            if (node == null)
            {
                return "";
            }

            string nodeId;
            if (node.IsLeaf && nodeIds.TryGetValue(node, out nodeId))
            {
                return nodeId;
            }

            string leftId = AddDendrogramMergeRows(node.Left, nodeIds, rows, ref mergeNumber);
            string rightId = AddDendrogramMergeRows(node.Right, nodeIds, rows, ref mergeNumber);
            mergeNumber++;
            string mergeId = "M" + mergeNumber.ToString(CultureInfo.InvariantCulture);
            nodeIds[node] = mergeId;
            rows.Add(new DendrogramMergeReportRow
            {
                MergeId = mergeId,
                LeftNodeId = leftId,
                RightNodeId = rightId,
                Distance = node.Height,
                LeafCount = node.Leaves == null ? 0 : node.Leaves.Count
            });
            return mergeId;
        }

        /// <summary>
        /// Depth-first, left before right. This is the leaf order used by GetDendrogramLeafOrder
        /// and by the report numbering.
        /// </summary>
        private static void CollectDendrogramLeaves(ClusterNode node, List<ClusterNode> leaves)
        {
            if (node == null || leaves == null)
            {
                return;
            }

            if (node.IsLeaf)
            {
                leaves.Add(node);
                return;
            }

            CollectDendrogramLeaves(node.Left, leaves);
            CollectDendrogramLeaves(node.Right, leaves);
        }

        /// <summary>
        /// A node takes its group's colour only when colouring is requested and all its leaves
        /// share one group; otherwise it is the same dark grey used for compound trees.
        /// </summary>
        private Color GetDendrogramNodeColor(ClusterNode node, bool colorBySampleGroup)
        {
            if (!colorBySampleGroup || node == null || !IsSingleDendrogramGroup(node))
            {
                return Color.FromRgb(70, 70, 70);
            }

            return GetSampleGroupDisplayColor(GetDendrogramGroupNameForLeaf(GetFirstLeafIndex(node)));
        }

        /// <summary>
        /// Groups are compared case-insensitively after trimming, and blank group names count as
        /// "All". A null or empty node is not treated as single-group, so it is drawn grey and
        /// thin.
        /// </summary>
        private bool IsSingleDendrogramGroup(ClusterNode node)
        {
            if (node == null || node.Leaves == null || node.Leaves.Count == 0)
            {
                return false;
            }

            string firstGroup = GetDendrogramGroupNameForLeaf(node.Leaves[0]);
            for (int i = 1; i < node.Leaves.Count; i++)
            {
                if (!string.Equals(firstGroup, GetDendrogramGroupNameForLeaf(node.Leaves[i]), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns −1 as the no-leaf marker; callers such as the report check the range before
        /// indexing.
        /// </summary>
        private static int GetFirstLeafIndex(ClusterNode node)
        {
            if (node == null || node.Leaves == null || node.Leaves.Count == 0)
            {
                return -1;
            }

            return node.Leaves[0];
        }

        /// <summary>
        /// Indices outside rawSampleGroupNames and blank entries both fall back to "All".
        /// </summary>
        private string GetDendrogramGroupNameForLeaf(int leafIndex)
        {
            if (leafIndex >= 0 && leafIndex < rawSampleGroupNames.Count && !string.IsNullOrWhiteSpace(rawSampleGroupNames[leafIndex]))
            {
                return rawSampleGroupNames[leafIndex].Trim();
            }

            return "All";
        }

        /// <summary>
        /// A configured group colour wins when its hex string parses. Otherwise the upper-cased
        /// name is hashed into the palette, so names that differ only in case get the same colour,
        /// matching the case-insensitive group comparisons.
        /// </summary>
        private Color GetSampleGroupDisplayColor(string groupName)
        {
            Color configuredColor;
            if (IsConfiguredSampleGroupName(groupName) &&
                TryParseColor(AppConfig.GetSampleGroupColorHex(groupName), out configuredColor))
            {
                return configuredColor;
            }

            int paletteIndex = Math.Abs((groupName ?? "All").ToUpperInvariant().GetHashCode()) % palette.Length;
            return palette[paletteIndex];
        }

        /// <summary>
        /// Resets a chart to a white light theme, clears existing line series and annotations, sets
        /// titles, hides major grids, turns off Y auto-fit and enables XY pan and zoom. With
        /// RightToLeftZoomAction, a right-to-left drag zooms out. The view is returned so callers
        /// can add series to it. It does not batch its changes itself; ClearChart wraps it in
        /// BeginUpdate and EndUpdate.
        /// </summary>
        private ViewXY ConfigureBasicChart(LightningChart chart, string title, string xTitle, string yTitle)
        {
            chart.ChartRenderOptions.UpdateType = ChartUpdateTypes.Full;
            chart.ColorTheme = ColorTheme.Light;
            chart.ChartBackground.GradientFill = GradientFill.Solid;
            chart.ChartBackground.Color = System.Windows.Media.Colors.White;
            chart.Title.Text = title;

            ViewXY view = chart.ViewXY;
            view.PointLineSeries.Clear();
            view.Annotations.Clear();
            view.GraphBackground.GradientFill = GradientFill.Solid;
            view.GraphBackground.Color = System.Windows.Media.Colors.White;
            AxisX axisX = view.XAxes[0];
            AxisY axisY = view.YAxes[0];
            axisX.Title.Text = xTitle;
            axisY.Title.Text = yTitle;
            axisX.AllowScaling = true;
            axisY.AllowAutoYFit = false;
            axisX.LabelsColor = System.Windows.Media.Colors.Black;
            axisY.LabelsColor = System.Windows.Media.Colors.Black;
            axisX.MajorGrid.Visible = false;
            axisY.MajorGrid.Visible = false;
            view.ZoomPanOptions.PanDirection = PanDirection.XY;
            view.ZoomPanOptions.RectangleZoomMode = RectangleZoomMode.XY;
            view.ZoomPanOptions.WheelZooming = WheelZooming.XY;
            view.ZoomPanOptions.RightToLeftZoomAction = RightToLeftZoomActionXY.XY_ZoomOut;
            if (view.LegendBoxes.Count > 0)
            {
                view.LegendBoxes[0].Visible = true;
                view.LegendBoxes[0].ShowCheckboxes = true;
            }
            return view;
        }

        private void ClearChart(LightningChart chart, string title, string xTitle, string yTitle)
        {
            // Batching the property changes lets the chart apply them together, and finally
            // ensures EndUpdate runs even if configuration throws.
            chart.BeginUpdate();
            try
            {
                ConfigureBasicChart(chart, title, xTitle, yTitle);
            }
            finally
            {
                chart.EndUpdate();
            }
        }

        /// <summary>
        /// Puts a NaN point between successive pieces so several separate line pieces can share one
        /// point list. No separator is added before the first piece.
        /// </summary>
        private static void AppendDisconnectedLine(List<SeriesPoint> target, params SeriesPoint[] points)
        {
            if (target.Count > 0)
            {
                target.Add(new SeriesPoint(double.NaN, double.NaN));
            }

            target.AddRange(points);
        }

        private static PointLineSeries AddLineSeries(
            ViewXY view,
            AxisX axisX,
            AxisY axisY,
            System.Windows.Media.Color color,
            int width,
            bool showInLegend,
            params SeriesPoint[] points)
        {
            // The series draws lines only: no markers and no cursor tracking. The given array
            // becomes its Points directly.
            PointLineSeries series = new PointLineSeries(view, axisX, axisY)
            {
                ShowInLegendBox = showInLegend,
                LineVisible = true,
                PointsVisible = false,
                CursorTrackEnabled = false
            };
            series.LineStyle.Color = color;
            series.LineStyle.Width = width;
            series.Points = points;
            view.PointLineSeries.Add(series);
            return series;
        }

        /// <summary>
        /// True only when the raw matrix exists with both dimensions non-zero and both name lists
        /// are non-empty. It does not compare the matrix dimensions with the list lengths.
        /// </summary>
        private bool HasRawMatrix()
        {
            return rawValuesByCompoundSample != null &&
                rawValuesByCompoundSample.GetLength(0) > 0 &&
                rawValuesByCompoundSample.GetLength(1) > 0 &&
                rawCompoundNames.Count > 0 &&
                rawSampleNames.Count > 0;
        }

        /// <summary>
        /// Lists one entry per distinct group, compared case-insensitively and kept in the first
        /// spelling seen (trimmed), with blank or missing groups reported as "All". Only indices
        /// below rawSampleNames.Count are read, and the result is sorted case-insensitively.
        /// </summary>
        private List<string> GetAvailableSampleGroups()
        {
            List<string> groups = new List<string>();
            for (int i = 0; i < rawSampleNames.Count; i++)
            {
                string group = GetDendrogramGroupNameForLeaf(i);
                if (!groups.Any(g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase)))
                {
                    groups.Add(group);
                }
            }

            groups.Sort(StringComparer.OrdinalIgnoreCase);
            return groups;
        }
    }
}
