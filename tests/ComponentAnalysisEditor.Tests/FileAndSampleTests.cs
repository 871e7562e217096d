/*
 * Covers reading a chromatogram text dump into a Sample, writing areas to an xlsx workbook,
 * reading config keys, and the naming rules for sample groups and calibration concentrations. The
 * config tests depend on TestConfig installing the given key:value lines until it is disposed.
 * WriteTemp gives every call its own directory, and the trainer tests use it too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ComponentAnalysisEditor.Tests
{
    public class FileAndSampleTests
    {
        /// <summary>
        /// This is a two-chromatogram dump: a TIC and an SRM trace. Both have times in seconds and
        /// three points each.
        /// </summary>
        internal const string ChromatogramDump =
@"run:
  chromatogramList (count: 2)
    cvParam: total ion current
    chromatogram:
      index: 0
      id: TIC
      defaultArrayLength: 3
      binaryDataArray:
        cvParam: time array (second)
        binary: [3] 0 60 120
      binaryDataArray:
        cvParam: intensity array
        binary: [3] 5 6 7
    chromatogram:
      index: 1
      id: SRM SIC Q1=100.5 Q3=50.2
      defaultArrayLength: 3
      binaryDataArray:
        cvParam: time array (second)
        binary: [3] 30 90 150
      binaryDataArray:
        cvParam: intensity array
        binary: [3] 1 20 3
";

        internal static string WriteTemp(string name, string text)
        {
            // A new GUID-named folder for every call means no two files written by any test share
            // a directory or collide.
            string dir = Path.Combine(Path.GetTempPath(), "cae-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ChromatogramDumpIsReadWithIdsAndMinutes()
        {
            // The sample name comes from the file name without its extension.
            Sample sample = new SimpleDataReader().ReadSample(WriteTemp("run1.txt", ChromatogramDump));

            Assert.Equal("run1", sample.Name);
            Assert.Equal(2, sample.Data.Count);
            CompoundData srm = sample.GetCompoundData(1);
            Assert.Equal("SRM SIC Q1=100.5 Q3=50.2", srm.Compound.Name);
            // The times are converted from seconds to minutes, so 30, 90 and 150 s become 0.5, 1.5
            // and 2.5.
            Assert.Equal(new[] { 0.5, 1.5, 2.5 }, Array.ConvertAll(srm.SeriesPoints, p => p.X));
            Assert.Equal(20, srm.SeriesPoints[1].Y);
            Assert.Null(new SimpleDataReader().ReadSample(WriteTemp("bad.txt", "no chromatograms")));
            // A TIC that ends the file is kept too.
            string ticLast = ChromatogramDump.Substring(0, ChromatogramDump.LastIndexOf("    chromatogram:"));
            Assert.Equal("TIC", Assert.Single(new SimpleDataReader().ReadSample(WriteTemp("run2.txt", ticLast)).Data).Compound.Name);
            // Decimals are read the same under a comma-decimal culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE a comma is the decimal sign, so reading "20.5" with the current culture
            // would give a different value. The old culture is restored in finally so that later
            // tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Sample decimals = new SimpleDataReader().ReadSample(WriteTemp("run3.txt", ChromatogramDump.Replace("1 20 3", "1 20.5 3")));
                Assert.Equal(20.5, decimals.GetCompoundData(1).SeriesPoints[1].Y);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AreasAreWrittenToOneSheetPerSample()
        {
            CompoundData data = TestConfig.Peak(id: 7);
            // Range 2 to 8 in above_zero mode gives the area of 200 that row.GetCell(5) later
            // expects.
            data.AddArea(2, 8, "0", "above_zero");
            data.ApplyAreasToSummary();
            data.Comment = "ok";
            data.IsChecked = true;
            // The xlsx path sits in a fresh temporary directory.
            string path = Path.Combine(Path.GetDirectoryName(WriteTemp("x", "")), "areas.xlsx");

            var samples = new List<Sample> { new Sample("s1", new List<CompoundData> { data }) };
            new SimpleAreaWriter().WriteArea(samples, path);
            // An upper-case extension is written too; a failed write reaches the caller.
            new SimpleAreaWriter().WriteArea(samples, Path.ChangeExtension(path, ".XLSX"));
            Assert.True(File.Exists(Path.ChangeExtension(path, ".XLSX")));
            // The parent directory "areas.xlsx-missing" does not exist, so the writer's exception
            // reaches the caller unchanged.
            Assert.Throws<DirectoryNotFoundException>(() => new SimpleAreaWriter().WriteArea(samples, Path.Combine(path + "-missing", "a.xlsx")));

            using (var stream = File.OpenRead(path))
            {
                // The first sample's sheet is opened by the name "0". Row 0 holds the sample name
                // and row 1 holds the compound.
                ISheet sheet = new XSSFWorkbook(stream).GetSheet("0");
                Assert.Equal("s1", sheet.GetRow(0).GetCell(0).StringCellValue);
                IRow row = sheet.GetRow(1);
                Assert.Equal(7, row.GetCell(0).NumericCellValue);
                Assert.Equal(200, row.GetCell(5).NumericCellValue, 9);
                Assert.Equal("ok", row.GetCell(10).StringCellValue);
                Assert.True(row.GetCell(22).BooleanCellValue);
                Assert.Equal(1, row.GetCell(23).NumericCellValue);
                Assert.Equal(8, row.GetCell(25).NumericCellValue);
            }
        }

        [Fact]
        public void ConfigFileSettingsAreRead()
        {
            using (new TestConfig("smooth_sigma:2.5", "max_peak_count:50", "dark_mode:1"))
            {
                Assert.Equal(2.5, AppConfig.GetSmoothSigma());
                // A max_peak_count of 50 comes back as 20.
                Assert.Equal(20, AppConfig.GetMaxPeakCount());
                Assert.True(AppConfig.GetDarkModeEnabled());
            }
            // Once the TestConfig is disposed, the getter again returns the default of 1.8.
            Assert.Equal(1.8, AppConfig.GetSmoothSigma());
        }

        [Fact]
        public void EmptyConfigValueDoesNotReadTheNextLine()
        {
            using (new TestConfig("ai_onnx_directory:", "max_peak_count:3"))
            {
                // An empty value falls back to the default directory. The next line is still
                // parsed as its own key, so max_peak_count reads 3.
                Assert.Equal(AppConfig.GetDefaultAiOnnxDirectory(), AppConfig.GetAiOnnxDirectory());
                Assert.Equal(3, AppConfig.GetMaxPeakCount());
            }
        }

        [Fact]
        public void SampleGroupsAndCalibrationConcentrationFollowTheirRules()
        {
            // The "##" suffix on a name marks a calibration standard: the group is CC and 2.5 is
            // read as its concentration.
            var legacy = new Sample("Std##2.5", new List<CompoundData>());
            Assert.Equal("CC", legacy.GroupName);
            Assert.True(legacy.TryGetCalibrationConcentration(out double concentration));
            Assert.Equal(2.5, concentration);
            legacy.CalibrationConcentrationText = " 4 ";
            // The trimmed concentration text replaces the part after "##" in the report name.
            Assert.Equal("Std##4", legacy.GetReportSampleName());

            var sample = new Sample("plain", new List<CompoundData>()) { CalibrationConcentrationText = "3" };
            Assert.Equal("G1", sample.GroupName);
            // Concentration text alone is not enough: outside group CC, no concentration is given.
            Assert.False(sample.TryGetCalibrationConcentration(out _));
            sample.GroupName = "g05";
            // Group names are upper-cased and lose leading zeros, so "g05" becomes G5. " cc " is
            // trimmed to CC, which turns the concentration on and adds "##3" to the report name.
            Assert.Equal("G5", sample.GroupName);
            sample.GroupName = " cc ";
            Assert.True(sample.IsCalibrationConcentrationEnabled);
            Assert.Equal("plain##3", sample.GetReportSampleName());
        }
    }
}
