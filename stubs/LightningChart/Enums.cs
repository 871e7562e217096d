// Stands in for the charting library's enumerations (Arction.Wpf.Charting), which no registry
// serves. Only the members the program names are listed.
namespace Arction.Wpf.Charting
{
    public enum ChartUpdateTypes
    {
        Full
    }

    public enum ColorTheme
    {
        Light
    }

    public enum GradientFill
    {
        Solid,
        Linear
    }

    public enum RectFillStyle
    {
        ColorOnly
    }

    public enum PanDirection
    {
        XY
    }

    public enum RectangleZoomMode
    {
        XY
    }

    public enum WheelZooming
    {
        XY
    }

    public enum RightToLeftZoomActionXY
    {
        XY_ZoomOut
    }

    public enum PointsRenderOptimization
    {
        Default,
        None
    }

    public enum Shape
    {
        Circle
    }

    public enum CoordinateSystem
    {
        RelativeCoordinatesToTarget
    }

    public enum ArrowStyle
    {
        None
    }

    public enum AlignmentHorizontal
    {
        Left
    }

    public enum TextShadowStyle
    {
        Off
    }
}
