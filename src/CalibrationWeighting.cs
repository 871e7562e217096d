using System;
using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Regression weighting of a calibration curve, in the order of the report's weighting combo
    /// box (None, 1/x, 1/x^2).
    /// </summary>
    public enum CalibrationWeightingMode
    {
        None,
        InverseX,
        InverseXSquare
    }

    /// <summary>
    /// The weighted least-squares fit the Calibration sheet formulas compute, done in code for the
    /// curve window.
    /// </summary>
    public static class CalibrationWeighting
    {
        /// <summary>
        /// The label written to the "Weighting" column; the same text as the combo box item.
        /// </summary>
        public static string GetDisplayName(CalibrationWeightingMode mode)
        {
            if (mode == CalibrationWeightingMode.InverseX)
            {
                return "1/x";
            }

            if (mode == CalibrationWeightingMode.InverseXSquare)
            {
                return "1/x^2";
            }

            return "None";
        }

        /// <summary>
        /// Reads a label written by GetDisplayName, ignoring case and surrounding blanks.
        /// </summary>
        public static bool TryParse(string text, out CalibrationWeightingMode mode)
        {
            string trimmed = (text ?? "").Trim();
            foreach (CalibrationWeightingMode candidate in Enum.GetValues(typeof(CalibrationWeightingMode)))
            {
                if (string.Equals(trimmed, GetDisplayName(candidate), StringComparison.OrdinalIgnoreCase))
                {
                    mode = candidate;
                    return true;
                }
            }

            mode = CalibrationWeightingMode.None;
            return false;
        }

        /// <summary>
        /// None weighs every point 1. 1/x and 1/x^2 need a concentration above 0, as the sheet
        /// formulas give such points weight 0 and leave them out of the count.
        /// </summary>
        public static bool TryGetWeight(double concentration, CalibrationWeightingMode mode, out double weight)
        {
            weight = 1.0;
            if (mode == CalibrationWeightingMode.None)
            {
                return true;
            }

            if (!(concentration > 0))
            {
                weight = 0.0;
                return false;
            }

            weight = mode == CalibrationWeightingMode.InverseX
                ? 1.0 / concentration
                : 1.0 / (concentration * concentration);
            return true;
        }

        /// <summary>
        /// Fits the points that are not excluded and have a weight, from the sums S = Σw, Sx = Σwx,
        /// Sy = Σwy, Sxx = Σwx², Syy = Σwy², Sxy = Σwxy. With intercept: slope =
        /// (S·Sxy - Sx·Sy)/(S·Sxx - Sx²), intercept = (Sy - slope·Sx)/S and R² = (S·Sxy - Sx·Sy)²
        /// /((S·Sxx - Sx²)(S·Syy - Sy²)). Through the origin: slope = Sxy/Sxx, intercept 0 and
        /// R² = Sxy²/(Sxx·Syy). Fewer than two points or a zero denominator gives false, where the
        /// sheet shows a blank.
        /// </summary>
        public static bool TryCalculateRegression(
            List<CalibrationCurvePoint> points,
            bool interceptEnabled,
            CalibrationWeightingMode mode,
            out double slope,
            out double intercept,
            out double rSquared)
        {
            slope = double.NaN;
            intercept = double.NaN;
            rSquared = double.NaN;
            if (points == null)
            {
                return false;
            }

            int count = 0;
            double s = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
            foreach (CalibrationCurvePoint point in points)
            {
                double w;
                if (point == null ||
                    point.IsExcluded ||
                    double.IsNaN(point.Concentration) ||
                    double.IsInfinity(point.Concentration) ||
                    double.IsNaN(point.Response) ||
                    double.IsInfinity(point.Response) ||
                    !TryGetWeight(point.Concentration, mode, out w))
                {
                    continue;
                }

                double x = point.Concentration;
                double y = point.Response;
                count++;
                s += w;
                sx += w * x;
                sy += w * y;
                sxx += w * x * x;
                syy += w * y * y;
                sxy += w * x * y;
            }

            if (count < 2)
            {
                return false;
            }

            if (!interceptEnabled)
            {
                if (sxx == 0 || syy == 0)
                {
                    return false;
                }

                slope = sxy / sxx;
                intercept = 0.0;
                rSquared = sxy * sxy / (sxx * syy);
                return true;
            }

            double numerator = s * sxy - sx * sy;
            double xDenominator = s * sxx - sx * sx;
            double yDenominator = s * syy - sy * sy;
            if (xDenominator == 0 || yDenominator == 0)
            {
                return false;
            }

            slope = numerator / xDenominator;
            intercept = (sy - slope * sx) / s;
            rSquared = numerator * numerator / (xDenominator * yDenominator);
            return true;
        }
    }

    /// <summary>
    /// One standard of a calibration row: the sheet cell it came from, whether the curve leaves it
    /// out, and its values against the current fit.
    /// </summary>
    public class CalibrationCurvePoint
    {
        public string SampleName { get; set; }
        public double Concentration { get; set; }
        public double Response { get; set; }
        public int SourceRow { get; set; }
        public int SourceColumn { get; set; }
        public bool IsExcluded { get; set; }
        public double CalculatedResponse { get; set; }
        public double BackCalculatedConcentration { get; set; }
        public double ErrorPercent { get; set; }
    }

    /// <summary>
    /// One compound's calibration curve for the curve window. Slope, Intercept and RSquared are
    /// the fit when the window opened, the Adjusted values the fit over the points in use.
    /// ApplyCurveAction writes the points in use back to the sheet and returns null, or an error
    /// message.
    /// </summary>
    public class CalibrationCurveModel
    {
        public string CompoundName { get; set; }
        public string Comment { get; set; }
        public bool InterceptEnabled { get; set; }
        public CalibrationWeightingMode WeightingMode { get; set; }
        public int SourceRow { get; set; }
        public double Slope { get; set; }
        public double Intercept { get; set; }
        public double RSquared { get; set; }
        public double AdjustedSlope { get; set; }
        public double AdjustedIntercept { get; set; }
        public double AdjustedRSquared { get; set; }
        public List<CalibrationCurvePoint> Points { get; set; } = new List<CalibrationCurvePoint>();
        public Func<CalibrationCurveModel, string> ApplyCurveAction { get; set; }
    }
}
