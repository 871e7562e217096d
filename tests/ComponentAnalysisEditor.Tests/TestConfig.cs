using System;
using System.IO;
using Arction.Wpf.Charting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComponentAnalysisEditor.Tests
{
    /// <summary>
    /// Writes config.txt beside the test binaries and loads it; disposing removes it and loads the
    /// defaults again.
    /// </summary>
    internal sealed class TestConfig : IDisposable
    {
        private static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.txt");

        public TestConfig(params string[] lines)
        {
            File.WriteAllLines(ConfigPath, lines);
            AppConfig.Load();
        }

        public void Dispose()
        {
            File.Delete(ConfigPath);
            AppConfig.Load();
        }

        /// <summary>X = 0..10 min; Y of a triangle peak at 5 min plus offset(x).</summary>
        public static CompoundData Peak(Func<double, double> offset = null, int id = 1)
        {
            double[] triangle = { 0, 0, 0, 0, 50, 100, 50, 0, 0, 0, 0 };
            var points = new SeriesPoint[triangle.Length];
            for (int i = 0; i < triangle.Length; i++)
                points[i] = new SeriesPoint(i, triangle[i] + (offset == null ? 0 : offset(i)));
            return new CompoundData(new Compound("SRM SIC Q1=100.5 Q3=50.2", id)) { SeriesPoints = points };
        }
    }
}
