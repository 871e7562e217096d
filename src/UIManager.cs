using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Joins the main window's sample list, compound list and chart, so any window can refresh
    /// them after it changes the data.
    /// </summary>
    internal class UIManager
    {
        private static UIManager instance;

        public static UIManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UIManager();
                }
                return instance;
            }
        }

        private UIManager()
        {
        }

        public Action<string> OperationStatusUpdater { get; set; }
        public WpfSampleView SampleView { get; set; }
        public WpfCompoundView CompoundView { get; set; }
        public LightningChart ChartSingle { get; set; }
        public PointLineSeries LineSeriesSingle { get; set; }
        public double SmoothSigma { get; set; } = AppConfig.GetSmoothSigma();

        /// <summary>The main window's intensity-threshold box.</summary>
        public TextBox threshold;

        /// <summary>The samples selected in the sample list; null without a list.</summary>
        public List<Sample> CurrentSelectedSamples
        {
            get { return SampleView == null ? null : SampleView.SelectedSamples; }
        }

        /// <summary>Shows DataManager's samples again and raises the sample view's SamplesLoaded.</summary>
        public void UpdateSampleList()
        {
            if (SampleView != null)
                SampleView.Update(DataManager.Instance.Samples);
            UpdateCompoundListParam();
        }

        /// <summary>Shows the compounds of the selected samples with their current values.</summary>
        public void UpdateCompoundListParam()
        {
            if (CompoundView != null)
                CompoundView.Update(CurrentSelectedSamples ?? new List<Sample>());
        }

        /// <summary>
        /// Draws the selected compound's chromatogram of each selected sample, with its integrated
        /// areas.
        /// </summary>
        public void UpdateChartSingle()
        {
            if (ChartSingle == null || CompoundView == null)
                return;
            CompoundData selected = CompoundView.SelectedCompound;
            bool processed = AppConfig.GetUseProcessedChromatogramForQuantitation();
            byte fillAlpha = (byte)Math.Round(AppConfig.config_AreaFillOpacity * 255.0 / 100.0);
            ViewXY view = ChartSingle.ViewXY;

            ChartSingle.BeginUpdate();
            try
            {
                view.PointLineSeries.Clear();
                if (selected == null || selected.Compound == null)
                    return;
                foreach (Sample sample in CurrentSelectedSamples ?? new List<Sample>())
                {
                    CompoundData data = sample.GetCompoundData(selected.Compound.Id);
                    if (data == null)
                        continue;
                    // Records the shift the drawn trace now carries.
                    data.Alignmentt = data.Alignment;
                    if (data.SeriesPoints == null)
                        continue;
                    Color color = ParseColor(data.Chromato_color);
                    if (processed)
                        AddSeries(view, Shift(data.SeriesPoints, data.Alignment), Color.FromArgb(AppConfig.GetRawChromatogramLineAlpha(), color.R, color.G, color.B));
                    SeriesPoint[] trace = Shift(processed ? data.GetProcessedChromatogramPoints() : data.SeriesPoints, data.Alignment);
                    PointLineSeries series = AddSeries(view, trace, color);
                    series.Title.Text = sample.Name;
                    if (LineSeriesSingle == null)
                        LineSeriesSingle = series;

                    List<AreaData> areas = data.Areas != null && data.Areas.Count > 0
                        ? data.Areas
                        : new List<AreaData> { new AreaData { RT_From = data.RT_From, RT_To = data.RT_To, RT_From_y = data.RT_From_y, RT_To_y = data.RT_To_y } };
                    foreach (AreaData area in areas.Where(a => a != null && a.RT_To > a.RT_From))
                        AddSeries(view, AreaOutline(trace, area, data.Alignment), Color.FromArgb(fillAlpha, color.R, color.G, color.B));
                }
            }
            finally
            {
                ChartSingle.EndUpdate();
            }
        }

        private static PointLineSeries AddSeries(ViewXY view, SeriesPoint[] points, Color color)
        {
            var series = new PointLineSeries(view, view.XAxes[0], view.YAxes[0]);
            series.LineVisible = true;
            series.LineStyle.Color = color;
            series.Points = points;
            view.PointLineSeries.Add(series);
            return series;
        }

        // The trace moved left by the alignment offset, so aligned peaks sit together.
        private static SeriesPoint[] Shift(SeriesPoint[] points, double offset)
        {
            return points.Select(p => new SeriesPoint(p.X - offset, p.Y)).ToArray();
        }

        // The integrated area: the trace from the peak start to the peak end, closed along the
        // baseline from the end height back to the start height.
        private static SeriesPoint[] AreaOutline(SeriesPoint[] trace, AreaData area, double offset)
        {
            double from = area.RT_From - offset;
            double to = area.RT_To - offset;
            var outline = trace.Where(p => p.X >= from && p.X <= to).ToList();
            outline.Add(new SeriesPoint(to, area.RT_To_y));
            outline.Add(new SeriesPoint(from, area.RT_From_y));
            if (outline.Count > 2)
                outline.Add(outline[0]);
            return outline.ToArray();
        }

        private static Color ParseColor(string name)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(name) ? "Yellow" : name);
            }
            catch (FormatException)
            {
                return Colors.Yellow;
            }
        }
    }
}
