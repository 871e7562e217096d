/*
 * Checks peak quantitation on CompoundData: baselines for each area-value mode, the area
 * threshold, integration, the height threshold, kept ranges, trimming, the processed trace and the
 * migration of the deprecated above_baseline mode. Most tests start from TestConfig.Peak, a known
 * peak whose integral over 2 to 8 is 200, and read CalculateAll's results from an 11-slot array.
 * Config-driven cases switch settings on with TestConfig for the duration of a using block.
 */
using System.Collections.Generic;
using Xunit;

namespace ComponentAnalysisEditor.Tests
{
    public class QuantitationTests
    {
        // The call order of the main window's RecalculateCompound.
        private static void Recalculate(CompoundData data, double threshold)
        {
            // The mode is normalized first, because both the baseline and the area threshold are
            // worked out from it.
            data.Area_value = CompoundData.NormalizeAreaValueForUse(data.Area_value);
            data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);
            double[] ans = new double[11];
            // If the height threshold is not met, CalculateAll is skipped and every slot of ans
            // stays 0. RT, height and integral are then written as zeros.
            if (data.PassesIntensityThreshold(data.TimeFrom, data.TimeTo, threshold, data.Baseline))
                data.CalculateAll(data.TimeFrom, data.TimeTo, CompoundData.GetAreaCalculationThreshold(data.Area_value, data.Baseline), ans, data.Area_value, data.Baseline);
            data.RT = ans[0];
            data.Maxvalue = CompoundData.CalculateHeightValue(ans[1], data.Baseline);
            data.Integral = ans[2];
            data.RT_From = ans[3];
            data.RT_To = ans[5];
            data.Peak_Width = ans[7];
            data.UpdateJaFromCurrentValues();
            data.ReplaceAreasWithCurrentResult();
        }

        [Fact]
        public void KnownPeakIsQuantifiedInTheMainWindowOrder()
        {
            CompoundData data = TestConfig.Peak();
            data.TimeFrom = 2;
            data.TimeTo = 8;
            data.Area_value = "above_zero";

            Recalculate(data, 0);

            Assert.Equal(200, data.Integral, 9);
            Assert.Equal(5, data.RT);
            Assert.Equal(100, data.Maxvalue);
            Assert.Equal(2, data.RT_From);
            Assert.Equal(8, data.RT_To);
            Assert.Equal("3", data.Ja);
            Assert.Single(data.Areas);
            Assert.Equal(200, data.Areas[0].Integral, 9);
        }

        [Theory]
        [InlineData("above_zero", 0, 0)]
        [InlineData("above_start_point", 30, 30)]
        [InlineData("above_end_point", 40, 40)]
        [InlineData("above_min_intensity", 15, 15)]
        [InlineData("", 30, 0)]
        public void EachAreaValueModeHasItsBaseline(string mode, double baseline, double areaThreshold)
        {
            CompoundData data = TestConfig.Peak();
            // Indexes 2 and 8 hold 30 and 40, the values the start-point and end-point modes
            // return for the range 2 to 8. The lowest value between them is 15. The 20s before the
            // range are not taken by the start-point mode.
            double[] y = { 20, 20, 30, 25, 60, 110, 60, 15, 40, 40, 40 };
            for (int i = 0; i < y.Length; i++)
                data.SeriesPoints[i].Y = y[i];

            Assert.Equal(baseline, data.CalculateBaseline(2, 8, mode));
            // The named modes pass their baseline through as the area threshold. The empty mode
            // returns 30 here but gives an area threshold of 0.
            Assert.Equal(areaThreshold, CompoundData.GetAreaCalculationThreshold(mode, baseline));
        }

        [Fact]
        public void FlatAndSlopedBaselinesAreSubtractedFromTheArea()
        {
            CompoundData flat = TestConfig.Peak(x => 10);
            double[] ans = new double[11];
            double baseline = flat.CalculateBaseline(2, 8, "above_min_intensity");
            flat.CalculateAll(2, 8, CompoundData.GetAreaCalculationThreshold("above_min_intensity", baseline), ans, "above_min_intensity", baseline);
            // Both the flat and the sloped case give the same 200 as the peak without an offset,
            // so the baseline under the peak is removed in each. In the flat case slot 10 reports
            // the flat level.
            Assert.Equal(200, ans[2], 9);
            Assert.Equal(10, ans[10]);

            CompoundData sloped = TestConfig.Peak(x => 10 + 5 * (x - 2));
            ans = new double[11];
            sloped.CalculateAll(2, 8, 0, ans, "", sloped.CalculateBaseline(2, 8, ""));
            Assert.Equal(200, ans[2], 9);
            // Slots 8 and 9 are the sloped baseline at the range ends: 10 + 5·0 = 10 at 2 and 10 +
            // 5·6 = 40 at 8.
            Assert.Equal(10, ans[8]);
            Assert.Equal(40, ans[9]);
        }

        [Fact]
        public void ThresholdComparesTheHeightWithAndWithoutBaselineSubtraction()
        {
            CompoundData data = TestConfig.Peak(x => 10);
            // The raw top of 110 passes a threshold of 105.
            Assert.True(data.PassesIntensityThreshold(2, 8, 105, 10));
            Assert.False(data.PassesIntensityThreshold(0.2, 0.5, 1, 10));

            using (new TestConfig("subtract_baseline_for_height_threshold:1"))
            {
                // With the baseline subtracted, the height is 110 − 10 = 100. That fails 105 and
                // passes 100, so a height equal to the threshold passes.
                Assert.False(data.PassesIntensityThreshold(2, 8, 105, 10));
                Assert.True(data.PassesIntensityThreshold(2, 8, 100, 10));
                Assert.Equal(100, CompoundData.CalculateHeightValue(110, 10));
            }
        }

        [Fact]
        public void RangeBelowItsThresholdIsKeptWithNoPeak()
        {
            CompoundData data = TestConfig.Peak();
            // The ends are given in reverse order and the mode is the deprecated one. The area is
            // stored as 3 to 7 in above_zero mode, and with the threshold of 1000 unmet its
            // integral is 0.
            data.AddArea(7, 3, "1000", "above_baseline");

            AreaData area = Assert.Single(data.Areas);
            Assert.Equal(3, area.TimeFrom);
            Assert.Equal(7, area.TimeTo);
            Assert.Equal("above_zero", area.Area_value);
            Assert.Equal(0, area.Integral);
            Assert.Equal("4", area.Ja);
            // Adding a range does not change the compound's own TimeTo until ApplyAreasToSummary
            // is called.
            Assert.Equal(0, data.TimeTo);
        }

        [Fact]
        public void ClearedRangesLeaveTheAutoPickMarker()
        {
            CompoundData data = TestConfig.Peak();
            data.AddArea(2, 8, "0", "above_zero");
            data.ApplyAreasToSummary();

            data.ClearAreas("5", "above_baseline");

            Assert.Empty(data.Areas);
            // Equal TimeFrom and TimeTo with no areas is the auto-pick marker. The given threshold
            // is stored, with above_baseline stored as above_zero.
            Assert.Equal(data.TimeFrom, data.TimeTo);
            Assert.Equal(0, data.Integral);
            Assert.Equal("5", data.Intensity_threshold);
            Assert.Equal("above_zero", data.Area_value);
        }

        [Fact]
        public void AreasAreTrimmedToTheConfiguredMaximumInOrder()
        {
            CompoundData data = TestConfig.Peak();
            for (int i = 0; i < 5; i++)
                data.AddArea(i, i + 5, "0", "above_zero");

            // Trimming keeps the first three in the order they were added, and the summary then
            // takes TimeFrom 0 from the first.
            data.TrimAreasToLimit(3);
            data.ApplyAreasToSummary();

            Assert.Equal(new double[] { 0, 1, 2 }, data.Areas.ConvertAll(a => a.TimeFrom));
            Assert.Equal(0, data.TimeFrom);
            // Without a config entry the maximum is 1.
            Assert.Equal(1, CompoundData.GetConfiguredMaxAreaCount());
            using (new TestConfig("max_peak_count:3"))
                Assert.Equal(3, CompoundData.GetConfiguredMaxAreaCount());
        }

        [Fact]
        public void ProcessedTraceIsSmoothedCappedAndUsedOnlyWhenSwitchedOn()
        {
            CompoundData data = TestConfig.Peak(x => 10);
            double rawArea = Area(data);

            using (new TestConfig("saturation_intensity:40"))
            {
                // The processed trace is capped at the saturation intensity of 40. Quantitation
                // keeps the raw area until use_processed_chromatogram_for_quantitation is set, and
                // then the capped peak gives less area.
                Assert.All(data.GetProcessedChromatogramPoints(), p => Assert.True(p.Y <= 40));
                Assert.Equal(rawArea, Area(data), 9);
            }
            using (new TestConfig("saturation_intensity:40", "use_processed_chromatogram_for_quantitation:1"))
                Assert.True(Area(data) < rawArea);
        }

        private static double Area(CompoundData data)
        {
            double[] ans = new double[11];
            // Integrates over the whole 0 to 10 range with a threshold and baseline of 0, so the
            // area of the trace is compared as it is.
            data.CalculateAll(0, 10, 0, ans, "above_zero", 0);
            return ans[2];
        }

        [Fact]
        public void DeprecatedAreaValuesAreMigratedAndCounted()
        {
            CompoundData first = TestConfig.Peak(id: 1);
            first.Area_value = "above_baseline";
            first.AddArea(2, 8, "0", "above_zero");
            first.Areas[0].Area_value = " Above_Baseline ";
            CompoundData second = TestConfig.Peak(id: 2);
            second.Area_value = "above_min_intensity";
            // The null sample and the sample with no compound list are skipped without an
            // exception.
            var samples = new List<Sample> { new Sample("a", new List<CompoundData> { first, second }), null, new Sample("b", null) };

            // The count of 2 covers first's own mode and its area's " Above_Baseline ", which
            // matches despite its spaces and case. A second call finds nothing left, and
            // above_min_intensity is left as it is.
            Assert.Equal(2, CompoundData.ReplaceDeprecatedAboveBaselineAreaValues(samples));
            Assert.Equal(0, CompoundData.ReplaceDeprecatedAboveBaselineAreaValues(samples));
            Assert.Equal("above_zero", first.Areas[0].Area_value);
            Assert.Equal("above_min_intensity", second.Area_value);
        }
    }
}
