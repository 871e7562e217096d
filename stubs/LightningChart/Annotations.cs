// Stands in for the charting library's annotations (Arction.Wpf.Charting.Annotations), which no
// registry serves. An annotation keeps its text, place and styles; nothing is drawn.
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Fills;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting.Annotations
{
    public class AnnotationXY
    {
        /// <summary>
        /// In LightningChart the annotation belongs to this view and follows these axes; this stub
        /// ignores all three.
        /// </summary>
        public AnnotationXY(ViewXY view, AxisX axisX, AxisY axisY)
        {
        }

        public string Text { get; set; }
        public bool Visible { get; set; } = true;
        public AnnotationStyle Style { get; set; }
        public AnnotationXYSizing Sizing { get; set; }
        public CoordinateSystem LocationCoordinateSystem { get; set; }
        public AnnotationTargetCoordinates TargetCoordinateSystem { get; set; }
        public PointDoubleXY LocationRelativeOffset { get; set; }
        public PointDoubleXY LocationAxisValues { get; set; }
        public PointDoubleXY TargetAxisValues { get; set; }
        public PointDoubleXY Anchor { get; set; }
        public bool AllowAnchorAdjust { get; set; }
        public bool AllowResize { get; set; }
        public bool AllowRotate { get; set; }
        public bool AllowTargetMove { get; set; }
        public bool Behind { get; set; }
        public bool BorderVisible { get; set; }
        public bool ClipInsideGraph { get; set; }
        public bool KeepVisible { get; set; }
        public Fill Fill { get; } = new Fill();
        public Shadow Shadow { get; } = new Shadow();
        public ArrowStyle ArrowStyleBegin { get; set; }
        public ArrowStyle ArrowStyleEnd { get; set; }
        public LineStyle ArrowLineStyle { get; } = new LineStyle();
        public AnnotationTextStyle TextStyle { get; } = new AnnotationTextStyle();
    }

    public class AnnotationTextStyle
    {
        public Color Color { get; set; }
        public WpfFont Font { get; set; }
        public AlignmentHorizontal HorizAlign { get; set; }
        public TextShadow Shadow { get; } = new TextShadow();
    }

    public class Shadow
    {
        public bool Visible { get; set; }
    }

    public class TextShadow
    {
        public TextShadowStyle Style { get; set; }
    }

    public enum AnnotationStyle
    {
        Rectangle
    }

    public enum AnnotationXYSizing
    {
        Automatic
    }

    public enum AnnotationTargetCoordinates
    {
        AxisValues
    }
}
