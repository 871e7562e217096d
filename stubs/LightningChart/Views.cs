// Stands in for the charting library's XY view (Arction.Wpf.Charting.Views.ViewXY), which no
// registry serves. The view holds real lists of axes, series, annotations and legend boxes.
using System.Collections.Generic;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Fills;
using Arction.Wpf.Charting.SeriesXY;

namespace Arction.Wpf.Charting.Views.ViewXY
{
    public class ViewXY
    {
        public ViewXY()
        {
            XAxes = new List<AxisX> { new AxisX() };
            YAxes = new List<AxisY> { new AxisY() };
            LegendBoxes = new List<LegendBoxXY> { new LegendBoxXY() };
        }

        public List<AxisX> XAxes { get; }
        public List<AxisY> YAxes { get; }
        public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();
        public List<AnnotationXY> Annotations { get; } = new List<AnnotationXY>();
        public List<LegendBoxXY> LegendBoxes { get; }
        public Fill GraphBackground { get; } = new Fill();
        public ZoomPanOptions ZoomPanOptions { get; } = new ZoomPanOptions();
    }

    public class ZoomPanOptions
    {
        public PanDirection PanDirection { get; set; }
        public RectangleZoomMode RectangleZoomMode { get; set; }
        public WheelZooming WheelZooming { get; set; }
        public RightToLeftZoomActionXY RightToLeftZoomAction { get; set; }
    }

    public class LegendBoxXY
    {
        public bool Visible { get; set; } = true;
        public bool ShowCheckboxes { get; set; }
    }
}
