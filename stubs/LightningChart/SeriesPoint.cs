// Stands in for the charting library's SeriesPoint (Arction.Wpf.Charting), which no registry serves.
namespace Arction.Wpf.Charting
{
    /// <summary>One X/Y point of a series, with an optional object carried beside it.</summary>
    public struct SeriesPoint
    {
        public double X;
        public double Y;
        public object Tag;

        public SeriesPoint(double x, double y)
            : this(x, y, null)
        {
        }

        public SeriesPoint(double x, double y, object tag)
        {
            X = x;
            Y = y;
            Tag = tag;
        }
    }
}
