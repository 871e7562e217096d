/*
 * Builds a small synthetic training set, runs the headless Python trainer on it as a child
 * process, and checks the ONNX model it writes. Marked compounds get labelled peak ranges and
 * unmarked ones get none. The test reads the trainer's last output line for its counts and then
 * opens the saved model with ONNX Runtime to check its metadata and input shape.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Xunit;

namespace ComponentAnalysisEditor.Tests
{
    public class AiTrainerTests
    {
        /// <summary>
        /// Returns one JSON record: 200 retention times from 5.00 to 6.99 in steps of 0.01, with
        /// intensities built from a flat 10 plus a Gaussian of height 1000 and width 0.04. For
        /// example, index 3 puts the apex at 5.96.
        /// </summary>
        private static string Record(string compound, int index, bool marked)
        {
            var rt = Enumerable.Range(0, 200).Select(i => 5.0 + i * 0.01).ToArray();
            double apex = 5.9 + 0.02 * (index % 5);
            // The Gaussian is kept when the record is marked or the index is even; an odd,
            // unmarked record is a flat line at 10.
            var intensity = rt.Select(x => 10 + 1000 * Math.Exp(-Math.Pow((x - apex) / 0.04, 2) / 2) * (marked || index % 2 == 0 ? 1 : 0));
            string Numbers(System.Collections.Generic.IEnumerable<double> values) => string.Join(",", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            // A marked record gets one range of apex ± 0.12, and an unmarked record gets an empty
            // ranges array.
            string range = marked ? "[" + Numbers(new[] { apex - 0.12, apex + 0.12 }) + "]" : "";
            return "{\"compound\":\"" + compound + "\",\"sample\":\"s" + index + "\",\"rt\":[" + Numbers(rt) + "],\"intensity\":[" + Numbers(intensity) + "],\"ranges\":[" + range + "]}";
        }

        [Fact]
        public void TrainerSavesOneModelPerMarkedCompoundAndSkipsTheRest()
        {
            // WriteTemp is used here only to get a new, empty temporary directory, which holds the
            // input file and receives the models.
            string dir = Path.GetDirectoryName(FileAndSampleTests.WriteTemp("x", ""));
            string input = Path.Combine(dir, "selected_train.json");
            var records = Enumerable.Range(0, 8).Select(i => Record("PC 34:1", i, i < 6))
                .Concat(Enumerable.Range(0, 3).Select(i => Record("Unmarked", i, false)));
            File.WriteAllText(input, "{\"records\":[" + string.Join(",", records) + "]}", new UTF8Encoding(false));
            // This goes five levels up from the test binary folder to reach the ML folder with the
            // script.
            string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "ML", "mcat_train_selected_unet1d_headless.py"));
            string python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python";

            var start = new ProcessStartInfo(python, "\"" + script + "\" --input \"" + input + "\" --output-dir \"" + dir + "\" --epochs 20 --target-len 256 --learning-rate 0.01 --max-final-loss 10")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
                // Of the two compounds, "PC 34:1" has six marked records and gives the one saved
                // model. "Unmarked" has none and gives the one skip.
                Assert.Equal("RESULT saved=1 rejected=0 skipped=1", output.Trim().Split('\n').Last().Trim());
            }

            // This is the file name the test expects for "PC 34:1", with its space and colon
            // written as underscores.
            using (var session = new InferenceSession(Path.Combine(dir, "unet1d_PC_34_1.onnx")))
            {
                var metadata = session.ModelMetadata.CustomMetadataMap;
                Assert.Equal("256", metadata["target_len"]);
                Assert.Equal("robust_p10_p99_v1", metadata["input_normalization"]);
                Assert.Equal("PC 34:1", metadata["compound_name"]);
                Assert.Equal(new[] { 1, 1, 256 }, session.InputMetadata.Values.First().Dimensions);
            }
        }
    }
}
