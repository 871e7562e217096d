// Stands in for the charting library's axes (Arction.Wpf.Charting.Axes), which no registry
// serves. An axis keeps its range and raises RangeChanged when the range changes.
using System;
using System.Windows.Media;
using Arction.Wpf.Charting.Titles;

namespace Arction.Wpf.Charting.Axes
{
    public abstract class AxisBase
    {
        private double minimum;
        private double maximum = 10;

        public event EventHandler<RangeChangedEventArgs> RangeChanged;

        public Title Title { get; } = new Title();

        public Color LabelsColor { get; set; }

        public GridOptions MajorGrid { get; } = new GridOptions();

        public double Minimum
        {
            get { return minimum; }
            set { SetRange(value, maximum); }
        }

        public double Maximum
        {
            get { return maximum; }
            set { SetRange(minimum, value); }
        }

        /// <summary>Sets both ends at once; RangeChanged is raised once if either end changed.</summary>
        public void SetRange(double minimum, double maximum)
        {
            if (minimum.Equals(this.minimum) && maximum.Equals(this.maximum))
            {
                return;
            }

            this.minimum = minimum;
            this.maximum = maximum;
            EventHandler<RangeChangedEventArgs> handler = RangeChanged;
            if (handler != null)
            {
                handler(this, new RangeChangedEventArgs(minimum, maximum));
            }
        }
    }

    public class AxisX : AxisBase
    {
        public bool AllowScaling { get; set; }
    }

    public class AxisY : AxisBase
    {
        public bool AllowAutoYFit { get; set; }
    }

    public class GridOptions
    {
        public bool Visible { get; set; }
    }

    public class RangeChangedEventArgs : EventArgs
    {
        public RangeChangedEventArgs(double newMin, double newMax)
        {
            NewMin = newMin;
            NewMax = newMax;
        }

        public double NewMin { get; }
        public double NewMax { get; }
    }
}
