// Stands in for the charting library's small style and value types (Arction.Wpf.Charting),
// which no registry serves. They only keep what the code sets.
using System.Windows.Media;

namespace Arction.Wpf.Charting
{
    public class LineStyle
    {
        public Color Color { get; set; }
        public double Width { get; set; }
    }

    public class PointDoubleXY
    {
        public PointDoubleXY(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class WpfFont
    {
        public WpfFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; }
        public double Size { get; }
    }
}

namespace Arction.Wpf.Charting.Fills
{
    public class Fill
    {
        public RectFillStyle Style { get; set; }
        public GradientFill GradientFill { get; set; }
        public Color Color { get; set; }
    }
}

namespace Arction.Wpf.Charting.Titles
{
    /// <summary>The title of a chart, an axis or a series.</summary>
    public class Title
    {
        public string Text { get; set; }
    }
}

namespace Arction.Wpf.Charting.Printing
{
    // The program imports this namespace without using a type from it; this keeps the namespace
    // present.
    internal static class PrintingNamespace
    {
    }
}
