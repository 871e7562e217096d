/*
 * Checks calibration regression for each weighting mode, with and without an intercept, and checks
 * parsing of the mode names. Each test builds points from concentration/response pairs and calls
 * TryCalculateRegression. The test then either compares the slope, intercept and R² with
 * hand-worked fractions to 12 decimal places, or expects false where a zero denominator or too few
 * weighted points leave no fit.
 */
using System.Collections.Generic;
using Xunit;

namespace ComponentAnalysisEditor.Tests
{
    /// <summary>
    /// The expected values are worked by hand from the sums S, Sx, Sy, Sxx, Syy and Sxy.
    /// </summary>
    public class CalibrationWeightingTests
    {
        /// <summary>
        /// The arguments are read as concentration, response pairs. An odd count makes xy[i + 1]
        /// run past the end of the array.
        /// </summary>
        private static List<CalibrationCurvePoint> Points(params double[] xy)
        {
            var points = new List<CalibrationCurvePoint>();
            for (int i = 0; i < xy.Length; i += 2)
            {
                points.Add(new CalibrationCurvePoint { Concentration = xy[i], Response = xy[i + 1] });
            }
            return points;
        }

        [Fact]
        public void UnweightedLineWithIntercept()
        {
            // S 3, Sx 6, Sy 10, Sxx 14, Syy 38, Sxy 23: slope 9/6, intercept (10 - 9)/3, R² 81/(6·14).
            double slope, intercept, r2;
            Assert.True(CalibrationWeighting.TryCalculateRegression(Points(1, 2, 2, 3, 3, 5), true, CalibrationWeightingMode.None, out slope, out intercept, out r2));
            Assert.Equal(1.5, slope, 12);
            Assert.Equal(1.0 / 3.0, intercept, 12);
            Assert.Equal(81.0 / 84.0, r2, 12);
        }

        [Fact]
        public void UnweightedLineThroughOrigin()
        {
            // Sxy²/(Sxx·Syy) = 529/(14·38).
            double slope, intercept, r2;
            Assert.True(CalibrationWeighting.TryCalculateRegression(Points(1, 2, 2, 3, 3, 5), false, CalibrationWeightingMode.None, out slope, out intercept, out r2));
            // Through the origin the slope is Sxy/Sxx. The intercept is compared exactly, with no
            // tolerance, because it should be set to zero rather than computed.
            Assert.Equal(23.0 / 14.0, slope, 12);
            Assert.Equal(0.0, intercept);
            Assert.Equal(529.0 / 532.0, r2, 12);
        }

        [Fact]
        public void InverseXWeightsTheLineWithIntercept()
        {
            // Weights 1, 1/2, 1/4: S 1.75, Sx 3, Sy 5.25, Sxx 7, Syy 20.75, Sxy 12 give numerator
            // 5.25, x-denominator 3.25 and y-denominator 8.75 (unweighted the slope would be 12/7).
            double slope, intercept, r2;
            Assert.True(CalibrationWeighting.TryCalculateRegression(Points(1, 2, 2, 3, 4, 7), true, CalibrationWeightingMode.InverseX, out slope, out intercept, out r2));
            // Here 21/13 is the numerator over the x-denominator, 5.25/3.25. The intercept 3/13 is
            // (5.25 − 3·21/13)/1.75. R² 63/65 is 5.25²/(3.25·8.75).
            Assert.Equal(21.0 / 13.0, slope, 12);
            Assert.Equal(3.0 / 13.0, intercept, 12);
            Assert.Equal(63.0 / 65.0, r2, 12);
        }

        [Fact]
        public void InverseXSquareWeightsTheLineThroughOrigin()
        {
            // Weights 1, 1/4: Sxx 2, Sxy 3.5, Syy 6.25.
            double slope, intercept, r2;
            Assert.True(CalibrationWeighting.TryCalculateRegression(Points(1, 2, 2, 3), false, CalibrationWeightingMode.InverseXSquare, out slope, out intercept, out r2));
            // The slope is 3.5/2 and R² is 3.5²/(2·6.25) = 12.25/12.5.
            Assert.Equal(1.75, slope, 12);
            Assert.Equal(0.98, r2, 12);
        }

        [Fact]
        public void ExcludedPointIsLeftOut()
        {
            List<CalibrationCurvePoint> points = Points(1, 2, 2, 3, 3, 5, 4, 100);
            // The fourth point (4, 100) is far off the line. With it excluded, the fit must equal
            // the three-point result of UnweightedLineWithIntercept.
            points[3].IsExcluded = true;
            double slope, intercept, r2;
            Assert.True(CalibrationWeighting.TryCalculateRegression(points, true, CalibrationWeightingMode.None, out slope, out intercept, out r2));
            Assert.Equal(1.5, slope, 12);
            Assert.Equal(1.0 / 3.0, intercept, 12);
        }

        [Fact]
        public void ZeroConcentrationHasNoWeightSoOnePointIsTooFew()
        {
            double slope, intercept, r2;
            // Under 1/x the point at concentration 0 is dropped, so only (2, 3) is left.
            // Unweighted, both points count, and the line through (0, 1) and (2, 3) has slope 1
            // and intercept 1.
            Assert.False(CalibrationWeighting.TryCalculateRegression(Points(0, 1, 2, 3), true, CalibrationWeightingMode.InverseX, out slope, out intercept, out r2));
            Assert.True(CalibrationWeighting.TryCalculateRegression(Points(0, 1, 2, 3), true, CalibrationWeightingMode.None, out slope, out intercept, out r2));
            Assert.Equal(1.0, slope, 12);
            Assert.Equal(1.0, intercept, 12);
        }

        [Fact]
        public void OneConcentrationOnlyHasZeroDenominator()
        {
            double slope, intercept, r2;
            // Both points are at x = 2, so S·Sxx − Sx² = 2·8 − 16 = 0 and no slope can be formed.
            Assert.False(CalibrationWeighting.TryCalculateRegression(Points(2, 3, 2, 5), true, CalibrationWeightingMode.None, out slope, out intercept, out r2));
        }

        [Fact]
        public void DisplayNamesReadBack()
        {
            CalibrationWeightingMode mode;
            Assert.Equal("1/x^2", CalibrationWeighting.GetDisplayName(CalibrationWeightingMode.InverseXSquare));
            // Parsing ignores the surrounding spaces and the letter case, while the empty string
            // gives false.
            Assert.True(CalibrationWeighting.TryParse(" 1/X ", out mode));
            Assert.Equal(CalibrationWeightingMode.InverseX, mode);
            Assert.False(CalibrationWeighting.TryParse("", out mode));
        }
    }
}
