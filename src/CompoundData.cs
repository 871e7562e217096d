using System;
using System.Collections.Generic;
using System.Globalization;
using Arction.Wpf.Charting;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// One compound's chromatogram in a sample, its settings, its integration ranges and the
    /// quantitation results. Compared by reference: instances are dictionary keys.
    /// </summary>
    public class CompoundData
    {
        private const string AboveZero = "above_zero";
        private const string AboveBaseline = "above_baseline";
        private const string AboveStartPoint = "above_start_point";
        private const string AboveEndPoint = "above_end_point";
        private const string AboveMinIntensity = "above_min_intensity";

        public CompoundData()
            : this(null)
        {
        }

        public CompoundData(Compound compound)
        {
            Compound = compound;
            Name = compound == null ? "" : compound.Name ?? "";
        }

        public Compound Compound { get; set; }
        public SeriesPoint[] SeriesPoints { get; set; }
        public string Name { get; set; }
        public string Samplename { get; set; } = "";

        // Range "Start"/"End" in minutes; From == To means no range.
        public double TimeFrom { get; set; }
        public double TimeMiddle { get; set; }
        public double TimeTo { get; set; }

        // Results of the first range: area, apex time, height, peak edges and their heights.
        public double Integral { get; set; }
        public double RT { get; set; }
        public double Maxvalue { get; set; }
        public double RT_From { get; set; }
        public double RT_To { get; set; }
        public double RT_From_y { get; set; }
        public double RT_To_y { get; set; }
        public double Peak_Width { get; set; }
        public double Baseline { get; set; }

        public string Hantei { get; set; } = "";
        public string Comment { get; set; } = "";
        public string Comment2 { get; set; } = "";
        // Judgement: "0" none, "1" truncated peak, "2" peak not back to baseline, "3" OK, "4" no accepted peak.
        public string Ja { get; set; } = "0";
        public string Q1 { get; set; } = "";
        public string Q2 { get; set; } = "";
        public string Q3 { get; set; } = "";
        public string Chromato_color { get; set; } = "Yellow";
        public double Alignment { get; set; }
        public double Alignmentt { get; set; }
        public double Y_Alignment { get; set; }
        public double Y_Alignmentt { get; set; }
        public bool Smoothing { get; set; }
        public string Chromato_line { get; set; } = "";
        public string ISTD { get; set; } = "";
        public string Area_value { get; set; } = "";
        public string Intensity_threshold { get; set; } = "0";
        public string Calib { get; set; } = "";
        public bool IsChecked { get; set; }

        public List<AreaData> Areas { get; set; } = new List<AreaData>();

        public static int GetConfiguredMaxAreaCount()
        {
            return AppConfig.GetMaxPeakCount();
        }

        public static bool IsDeprecatedAboveBaselineAreaValue(string value)
        {
            return value != null && string.Equals(value.Trim(), AboveBaseline, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the value and turns the deprecated above_baseline into above_zero; null becomes "".
        /// </summary>
        public static string NormalizeAreaValueForUse(string value)
        {
            if (value == null) return "";
            if (IsDeprecatedAboveBaselineAreaValue(value)) return AboveZero;
            return value.Trim();
        }

        /// <summary>
        /// Replaces above_baseline with above_zero on every compound and area, and returns how many
        /// values were replaced.
        /// </summary>
        public static int ReplaceDeprecatedAboveBaselineAreaValues(List<Sample> samples)
        {
            int count = 0;
            if (samples == null) return 0;
            foreach (Sample sample in samples)
            {
                if (sample == null || sample.Data == null) continue;
                foreach (CompoundData data in sample.Data)
                {
                    if (data == null) continue;
                    if (IsDeprecatedAboveBaselineAreaValue(data.Area_value))
                    {
                        data.Area_value = AboveZero;
                        count++;
                    }
                    if (data.Areas == null) continue;
                    foreach (AreaData area in data.Areas)
                    {
                        if (area != null && IsDeprecatedAboveBaselineAreaValue(area.Area_value))
                        {
                            area.Area_value = AboveZero;
                            count++;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// The flat level the area is integrated above: 0 for above_zero and for the sloped default,
        /// which subtracts its own line, and the baseline for the flat modes.
        /// </summary>
        public static double GetAreaCalculationThreshold(string areaValue, double baseline)
        {
            string mode = NormalizeAreaValueForUse(areaValue);
            return IsFlatBaselineMode(mode) ? baseline : 0.0;
        }

        public static double CalculateHeightValue(double rawHeight, double baseline)
        {
            return AppConfig.GetSubtractBaselineForHeightThreshold() ? rawHeight - baseline : rawHeight;
        }

        /// <summary>
        /// The raw trace smoothed by a Gaussian of GetSmoothSigma points, then capped at the
        /// saturation intensity when that is set. Null without a trace.
        /// </summary>
        public SeriesPoint[] GetProcessedChromatogramPoints()
        {
            if (SeriesPoints == null) return null;
            int n = SeriesPoints.Length;
            double sigma = AppConfig.GetSmoothSigma();
            double saturation = AppConfig.GetSaturationIntensity();
            int radius = Math.Max(1, (int)Math.Ceiling(3.0 * sigma));
            double[] kernel = new double[radius * 2 + 1];
            for (int k = -radius; k <= radius; k++)
                kernel[k + radius] = Math.Exp(-0.5 * k * k / (sigma * sigma));

            var result = new SeriesPoint[n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0, weight = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    int j = i + k;
                    if (j < 0 || j >= n) continue;
                    sum += kernel[k + radius] * SeriesPoints[j].Y;
                    weight += kernel[k + radius];
                }
                double y = weight > 0 ? sum / weight : SeriesPoints[i].Y;
                if (saturation > 0 && y > saturation) y = saturation;
                result[i] = new SeriesPoint(SeriesPoints[i].X, y);
            }
            return result;
        }

        public double CalculateBaseline(double timeFrom, double timeTo, string areaValue)
        {
            List<SeriesPoint> points = GetWindowPoints(timeFrom, timeTo);
            if (points.Count == 0) return 0.0;
            string mode = NormalizeAreaValueForUse(areaValue);
            double first = points[0].Y;
            double last = points[points.Count - 1].Y;
            switch (mode)
            {
                case AboveZero: return 0.0;
                case AboveStartPoint: return first;
                case AboveEndPoint: return last;
                case AboveMinIntensity: return MinY(points);
                default: return Math.Min(first, last);
            }
        }

        public bool PassesIntensityThreshold(double timeFrom, double timeTo, double threshold, double baseline)
        {
            List<SeriesPoint> points = GetWindowPoints(timeFrom, timeTo);
            if (points.Count == 0) return false;
            if (threshold <= 0) return true;
            return CalculateHeightValue(MaxPoint(points).Y, baseline) >= threshold;
        }

        /// <summary>
        /// Quantifies [timeFrom, timeTo] into output: [0] RT, [1] height before baseline
        /// subtraction, [2] area, [3] peak start, [5] peak end, [7] peak width, [8] Y at the start,
        /// [9] Y at the end, [10] minimum Y. The area is the trapezoid integral, X in minutes, of
        /// the part above the flat threshold or, for the default mode, above the straight line from
        /// the start point to the end point. An empty window leaves output untouched.
        /// </summary>
        public void CalculateAll(double timeFrom, double timeTo, double threshold, double[] output, string areaValue, double baseline)
        {
            List<SeriesPoint> points = GetWindowPoints(timeFrom, timeTo);
            if (points.Count == 0 || output == null) return;
            string mode = NormalizeAreaValueForUse(areaValue);
            SeriesPoint start = points[0];
            SeriesPoint end = points[points.Count - 1];
            bool sloped = mode != AboveZero && !IsFlatBaselineMode(mode);

            double integral = 0.0;
            for (int i = 1; i < points.Count; i++)
            {
                double y0 = Math.Max(0.0, points[i - 1].Y - Floor(points[i - 1].X, sloped, start, end, threshold));
                double y1 = Math.Max(0.0, points[i].Y - Floor(points[i].X, sloped, start, end, threshold));
                integral += 0.5 * (y0 + y1) * (points[i].X - points[i - 1].X);
            }

            SeriesPoint apex = MaxPoint(points);
            output[0] = apex.X;
            output[1] = apex.Y;
            output[2] = integral;
            output[3] = start.X;
            output[5] = end.X;
            output[7] = end.X - start.X;
            // above_zero is drawn down to zero, so its edges sit at 0.
            output[8] = mode == AboveZero ? 0.0 : start.Y;
            output[9] = mode == AboveZero ? 0.0 : end.Y;
            output[10] = MinY(points);
        }

        public void UpdateJaFromCurrentValues()
        {
            Ja = DetermineJa(TimeFrom, TimeTo, Integral, Maxvalue);
        }

        /// <summary>
        /// Appends one range with its results; the summary is left as it is.
        /// </summary>
        public void AddArea(double timeFrom, double timeTo, string threshold, string areaValue)
        {
            if (Areas == null) Areas = new List<AreaData>();
            Areas.Add(ComputeArea(timeFrom, timeTo, threshold, areaValue));
        }

        /// <summary>
        /// Removes every range and resets the summary to "no range" with the given settings.
        /// </summary>
        public void ClearAreas(string threshold, string areaValue)
        {
            if (Areas == null) Areas = new List<AreaData>();
            Areas.Clear();
            Intensity_threshold = threshold;
            Area_value = NormalizeAreaValueForUse(areaValue);
            CopyToSummary(new AreaData { Ja = "0", Area_value = Area_value, Intensity_threshold = threshold });
        }

        /// <summary>
        /// The summary takes the first range's values; nothing changes without a range.
        /// </summary>
        public void ApplyAreasToSummary()
        {
            if (Areas == null || Areas.Count == 0 || Areas[0] == null) return;
            CopyToSummary(Areas[0]);
        }

        /// <summary>
        /// The current summary becomes the only range; a summary without a range leaves none.
        /// </summary>
        public void ReplaceAreasWithCurrentResult()
        {
            if (Areas == null) Areas = new List<AreaData>();
            Areas.Clear();
            if (TimeTo <= TimeFrom) return;
            Areas.Add(new AreaData
            {
                TimeFrom = TimeFrom,
                TimeTo = TimeTo,
                Integral = Integral,
                RT = RT,
                Maxvalue = Maxvalue,
                RT_From = RT_From,
                RT_To = RT_To,
                RT_From_y = RT_From_y,
                RT_To_y = RT_To_y,
                Peak_Width = Peak_Width,
                Baseline = Baseline,
                Ja = Ja,
                Area_value = Area_value,
                Intensity_threshold = Intensity_threshold,
            });
        }

        /// <summary>
        /// Recalculates every range from its own bounds and settings, so the results follow the
        /// current processing settings, then rebuilds the summary.
        /// </summary>
        public void RecalculateAreasFromCurrentRanges()
        {
            if (Areas != null && Areas.Count > 0)
            {
                for (int i = 0; i < Areas.Count; i++)
                {
                    AreaData area = Areas[i];
                    if (area != null)
                        Areas[i] = ComputeArea(area.TimeFrom, area.TimeTo, area.Intensity_threshold, area.Area_value);
                }
                ApplyAreasToSummary();
            }
            else if (TimeTo > TimeFrom)
            {
                CopyToSummary(ComputeArea(TimeFrom, TimeTo, Intensity_threshold, Area_value));
            }
        }

        public void TrimAreasToLimit(int maxAreas)
        {
            if (Areas == null) return;
            int max = Math.Max(1, maxAreas);
            if (Areas.Count > max)
                Areas.RemoveRange(max, Areas.Count - max);
        }

        // The quantitation pipeline of one range: baseline, threshold check, results and edge heights.
        private AreaData ComputeArea(double timeFrom, double timeTo, string thresholdText, string areaValue)
        {
            if (timeFrom > timeTo)
            {
                double swap = timeFrom;
                timeFrom = timeTo;
                timeTo = swap;
            }
            string mode = NormalizeAreaValueForUse(areaValue);
            double threshold = ParseThreshold(thresholdText);
            double baseline = CalculateBaseline(timeFrom, timeTo, mode);
            double[] ans = new double[11];
            if (PassesIntensityThreshold(timeFrom, timeTo, threshold, baseline))
                CalculateAll(timeFrom, timeTo, GetAreaCalculationThreshold(mode, baseline), ans, mode, baseline);

            int yFrom = mode == AboveEndPoint ? 9 : mode == AboveMinIntensity ? 10 : 8;
            int yTo = mode == AboveStartPoint ? 8 : mode == AboveMinIntensity ? 10 : 9;
            var area = new AreaData
            {
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                RT = ans[0],
                Maxvalue = CalculateHeightValue(ans[1], baseline),
                Integral = ans[2],
                RT_From = ans[3],
                RT_To = ans[5],
                Peak_Width = ans[7],
                RT_From_y = ans[yFrom],
                RT_To_y = ans[yTo],
                Baseline = baseline,
                Area_value = mode,
                Intensity_threshold = thresholdText ?? "0",
            };
            area.Ja = DetermineJa(timeFrom, timeTo, area.Integral, area.Maxvalue);
            return area;
        }

        private void CopyToSummary(AreaData area)
        {
            TimeFrom = area.TimeFrom;
            TimeTo = area.TimeTo;
            Integral = area.Integral;
            RT = area.RT;
            Maxvalue = area.Maxvalue;
            RT_From = area.RT_From;
            RT_To = area.RT_To;
            RT_From_y = area.RT_From_y;
            RT_To_y = area.RT_To_y;
            Peak_Width = area.Peak_Width;
            Baseline = area.Baseline;
            Ja = area.Ja;
            Area_value = area.Area_value;
            Intensity_threshold = area.Intensity_threshold;
        }

        /// <summary>
        /// "0" without a range, "4" when no peak was accepted, "1" when the apex sits on a window
        /// edge (a cut peak), "2" when an edge stays above half the peak height (the peak does
        /// not come back down inside the window), "3" otherwise.
        /// </summary>
        private string DetermineJa(double timeFrom, double timeTo, double integral, double height)
        {
            if (timeTo <= timeFrom) return "0";
            if (integral <= 0 || height <= 0) return "4";
            List<SeriesPoint> points = GetWindowPoints(timeFrom, timeTo);
            if (points.Count == 0) return "4";
            SeriesPoint apex = MaxPoint(points);
            if (apex.X <= points[0].X || apex.X >= points[points.Count - 1].X) return "1";
            double min = MinY(points);
            double edge = Math.Max(points[0].Y, points[points.Count - 1].Y);
            return edge - min >= 0.5 * (apex.Y - min) ? "2" : "3";
        }

        // The points of the quantitation trace (processed or raw, per AppConfig) inside the window, bounds included.
        private List<SeriesPoint> GetWindowPoints(double timeFrom, double timeTo)
        {
            var points = new List<SeriesPoint>();
            SeriesPoint[] trace = AppConfig.GetUseProcessedChromatogramForQuantitation() ? GetProcessedChromatogramPoints() : SeriesPoints;
            if (trace == null || timeTo < timeFrom) return points;
            foreach (SeriesPoint p in trace)
            {
                if (p.X >= timeFrom && p.X <= timeTo)
                    points.Add(p);
            }
            return points;
        }

        private static double Floor(double x, bool sloped, SeriesPoint start, SeriesPoint end, double threshold)
        {
            if (!sloped) return threshold;
            if (end.X <= start.X) return start.Y;
            return start.Y + (end.Y - start.Y) * (x - start.X) / (end.X - start.X);
        }

        private static bool IsFlatBaselineMode(string mode)
        {
            return mode == AboveStartPoint || mode == AboveEndPoint || mode == AboveMinIntensity;
        }

        private static SeriesPoint MaxPoint(List<SeriesPoint> points)
        {
            SeriesPoint max = points[0];
            foreach (SeriesPoint p in points)
            {
                if (p.Y > max.Y) max = p;
            }
            return max;
        }

        private static double MinY(List<SeriesPoint> points)
        {
            double min = double.MaxValue;
            foreach (SeriesPoint p in points)
                min = Math.Min(min, p.Y);
            return min;
        }

        // Invariant culture first, then the current culture; text that is neither counts as 0.
        internal static double ParseThreshold(string text)
        {
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return value;
            return 0.0;
        }
    }
}
