// Stands in for the charting library's XY series (Arction.Wpf.Charting.SeriesXY), which no
// registry serves. A series keeps its points and styles; nothing is drawn.
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.SeriesXY
{
    public class PointLineSeries
    {
        public PointLineSeries(ViewXY view, AxisX axisX, AxisY axisY)
        {
        }

        public bool Visible { get; set; } = true;
        public bool ShowInLegendBox { get; set; }
        public bool LineVisible { get; set; }
        public bool PointsVisible { get; set; }
        public bool CursorTrackEnabled { get; set; }
        public Title Title { get; } = new Title();
        public LineStyle LineStyle { get; } = new LineStyle();
        public PointShapeStyle PointStyle { get; } = new PointShapeStyle();
        public PointsRenderOptimization PointsOptimization { get; set; }

        /// <summary>The points in order; a NaN point breaks the line.</summary>
        public SeriesPoint[] Points { get; set; } = new SeriesPoint[0];
    }

    public class PointShapeStyle
    {
        public Shape Shape { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Color Color1 { get; set; }
        public Color Color2 { get; set; }
        public Color BorderColor { get; set; }
        public double BorderWidth { get; set; }
    }

    /// <summary>A band across the graph; the program only keeps a list of them so far.</summary>
    public class Band
    {
    }
}
