/*
 * Checks that a read sample survives a trip through the sample cache and through a project file.
 * The first test edits compound data, saves and reloads it from the cache with a cache size set in
 * config, and compares the fields; changing the source file must then make loading fail. The
 * second saves a list holding a sample and a null, loads it into an empty list, and expects just
 * the one sample with its areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace ComponentAnalysisEditor.Tests
{
    public class SampleCacheTests
    {
        [Fact]
        public void ReadSampleIsCachedWithEveryFieldAndMissedAfterTheSourceChanges()
        {
            string source = FileAndSampleTests.WriteTemp("run2.txt", FileAndSampleTests.ChromatogramDump);
            Sample sample = new SimpleDataReader().ReadSample(source);
            sample.GroupName = "G3";
            CompoundData data = sample.GetCompoundData(1);
            data.TimeFrom = 0.5;
            data.TimeTo = 2.5;
            data.Comment2 = "checked by hand";
            data.Alignment = 0.25;
            data.IsChecked = true;
            data.RecalculateAreasFromCurrentRanges();
            data.ReplaceAreasWithCurrentResult();

            // The cache limit comes from config.txt; disposing the TestConfig deletes that file
            // and reloads the defaults.
            using (new TestConfig("sample_cache_max_mb:10"))
            {
                SampleCacheIO.TrySave(source, sample);
                Assert.True(SampleCacheIO.TryLoad(source, out Sample cached));

                Assert.Equal("G3", cached.GroupName);
                CompoundData loaded = cached.GetCompoundData(1);
                AssertSameProperties(data, loaded);
                AssertSameProperties(data.Areas[0], loaded.Areas[0]);
                Assert.Equal(data.SeriesPoints, loaded.SeriesPoints);

                // One extra newline changes the source file, so the saved cache no longer matches
                // it and TryLoad returns false.
                File.AppendAllText(source, "\n");
                Assert.False(SampleCacheIO.TryLoad(source, out _));
            }
        }

        [Fact]
        public void ProjectFileKeepsTheLoadedSamples()
        {
            Sample sample = new SimpleDataReader().ReadSample(FileAndSampleTests.WriteTemp("run3.txt", FileAndSampleTests.ChromatogramDump));
            sample.CalibrationConcentrationText = "2.5";
            sample.GroupName = "CC";
            CompoundData data = sample.GetCompoundData(1);
            data.AddArea(0.5, 1.5, "0", "above_zero");
            data.AddArea(1.5, 2.5, "0", "above_zero");
            string path = Path.Combine(Path.GetDirectoryName(FileAndSampleTests.WriteTemp("x", "")), "p.mcatproj");

            // The null beside the sample is there on purpose: Assert.Single below requires that
            // only the real sample comes back.
            ProjectIO.Save(ProjectIO.BuildFromApp(new List<Sample> { sample, null }, null, null), path);
            var loaded = new List<Sample>();
            ProjectIO.ApplyToApp(ProjectIO.Load(path), loaded, null, null);

            Sample result = Assert.Single(loaded);
            Assert.Equal("run3##2.5", result.GetReportSampleName());
            Assert.Equal(2, result.GetCompoundData(1).Areas.Count);
            AssertSameProperties(data.Areas[1], result.GetCompoundData(1).Areas[1]);
        }

        /// <summary>
        /// Reads each public property through reflection but compares only string, double, int and
        /// bool values, with object.Equals on the boxed values; the property name is the failure
        /// message.
        /// </summary>
        private static void AssertSameProperties(object expected, object actual)
        {
            foreach (PropertyInfo property in expected.GetType().GetProperties())
            {
                Type type = property.PropertyType;
                if (type == typeof(string) || type == typeof(double) || type == typeof(int) || type == typeof(bool))
                    Assert.True(Equals(property.GetValue(expected), property.GetValue(actual)), property.Name);
            }
        }
    }
}
