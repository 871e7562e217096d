/*
 * Runs a one-dimensional segmentation ONNX model over a compound's chromatogram and packages
 * everything an inspection view needs: raw, processed and normalized traces, the per-point
 * probability, candidate peak ranges with their checks, and the model's metadata.
 * BuildAiInspectionResult drives the flow. It loads configuration, picks the model file by
 * compound name, and reads tuning values from the model's custom metadata through the
 * GetOnnxMetadata* helpers. It then resamples and normalizes the trace, runs the session, chooses
 * index windows and turns them into time ranges. The remaining helpers copy model text metadata
 * onto a compound, match compound names against file names with '_' wildcards, recalculate a
 * compound's values, and format or parse multi-area "start _ end" text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Titles;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SpreadsheetGear;
using ComponentAnalysisEditor;
using System.Windows.Controls.Primitives;
using NPOI.XWPF.UserModel;
using NPOI.HSSF.Util;
using System.Security.Principal;
using System.Drawing;
using Color = System.Windows.Media.Color;




namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Returns candidate peak indices, highest probability first. For three or more points only
        /// interior indices count, and ties with a neighbour qualify, so a flat top yields several
        /// indices. Shorter arrays, or arrays with no interior maximum such as a strictly rising
        /// [1,2,3], return every index. Example: [0.1,0.5,0.3,0.7,0.2] gives maxima 1 and 3,
        /// returned as [3,1]; equal probabilities keep ascending index order because
        /// OrderByDescending is stable.
        /// </summary>
        private static List<int> GetLocalMaxima(float[] prob)
        {
            var maxima = new List<int>();
            if (prob == null || prob.Length == 0) return maxima;
            if (prob.Length < 3)
            {
                for (int i = 0; i < prob.Length; i++) maxima.Add(i);
            }
            else
            {
                for (int i = 1; i < prob.Length - 1; i++)
                {
                    if (prob[i] >= prob[i - 1] && prob[i] >= prob[i + 1])
                        maxima.Add(i);
                }
            }
            if (maxima.Count == 0)
            {
                for (int i = 0; i < prob.Length; i++) maxima.Add(i);
            }
            return maxima.OrderByDescending(i => prob[i]).ToList();
        }

        /// <summary>
        /// Sums prob over the inclusive range after clipping it to the array, and takes 0.05 off
        /// for each point whose signal is zero or negative. Example: prob [0.9,0.8,0.7] and signal
        /// [1,0,2] over 0..2 give 2.4 - 0.05 = 2.35. A null signal means no penalty. A range that
        /// lies wholly outside the array, or has start &gt; end, scores 0.
        /// </summary>
        private static double ScoreRange(float[] prob, float[] signal, int start, int end)
        {
            double score = 0;
            int left = Math.Max(0, start);
            int right = Math.Min(prob.Length - 1, end);
            for (int i = left; i <= right; i++)
            {
                score += prob[i];
                if (signal != null && i < signal.Length && signal[i] <= 0)
                    score -= 0.05;
            }
            return score;
        }

        /// <summary>
        /// Places a window of fixed width over the most probable region. The width is clamped to
        /// 1..prob.Length. The window must cover the first index of the highest probability. Each
        /// position is scored with prob where signal &gt; 0 and prob - 1 elsewhere, and the first
        /// best-scoring start wins. Returns false only for an empty prob. signal is indexed without
        /// a length check, so it needs at least as many entries as the window reaches.
        /// </summary>
        private static bool FindBestFixedWindow(float[] prob, float[] signal, int width, out int start, out int end)
        {
            start = 0;
            end = 0;
            if (prob.Length == 0) return false;

            int w = Math.Max(1, Math.Min(width, prob.Length));
            int center = 0;
            float max = prob[0];
            for (int i = 1; i < prob.Length; i++)
            {
                if (prob[i] > max)
                {
                    max = prob[i];
                    center = i;
                }
            }

            // Start positions are limited so the window both contains center and fits in the
            // array. Example: length 10, width 4, center 8 gives lower 5 and upper min(8,6) = 6,
            // so windows 5..8 and 6..9 are tried.
            int lower = Math.Max(0, center - w + 1);
            int upper = Math.Min(center, prob.Length - w);
            if (lower > upper)
            {
                lower = 0;
                upper = prob.Length - w;
            }

            int bestStart = lower;
            double bestScore = double.NegativeInfinity;
            for (int candidate = lower; candidate <= upper; candidate++)
            {
                double score = 0;
                for (int i = candidate; i < candidate + w; i++)
                    score += signal[i] > 0 ? prob[i] : prob[i] - 1;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestStart = candidate;
                }
            }

            start = bestStart;
            end = bestStart + w - 1;
            return true;
        }

        /// <summary>
        /// The input length comes first from the "target_len" metadata, then from the input's third
        /// dimension ([batch, channel, length], matching the tensor built later) when that is
        /// positive. Dynamic axes report non-positive sizes, so a model with neither falls back to
        /// 2048 points.
        /// </summary>
        private static int GetOnnxTargetLength(InferenceSession session, string inputName)
        {
            int metadataLength = GetOnnxMetadataInt(session, "target_len", 0);
            if (metadataLength > 0)
            {
                return metadataLength;
            }

            var dimensions = session.InputMetadata[inputName].Dimensions;
            if (dimensions != null &&
                dimensions.Length >= 3 &&
                dimensions[2] > 0)
            {
                return dimensions[2];
            }

            return 2048;
        }

        /// <summary>
        /// Every failure, whether a missing map, a missing key, a non-integer text or an exception
        /// while reading metadata, returns defaultValue. Parsing uses the invariant culture, so
        /// results do not depend on the machine's locale.
        /// </summary>
        private static int GetOnnxMetadataInt(InferenceSession session, string key, int defaultValue)
        {
            try
            {
                string value;
                int result;
                if (session.ModelMetadata != null &&
                    session.ModelMetadata.CustomMetadataMap != null &&
                    session.ModelMetadata.CustomMetadataMap.TryGetValue(key, out value) &&
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// A key that is present but holds null also yields defaultValue. Exceptions while reading
        /// metadata are swallowed the same way as in the integer helper.
        /// </summary>
        private static string GetOnnxMetadataString(InferenceSession session, string key, string defaultValue)
        {
            try
            {
                string value;
                if (session.ModelMetadata != null &&
                    session.ModelMetadata.CustomMetadataMap != null &&
                    session.ModelMetadata.CustomMetadataMap.TryGetValue(key, out value))
                {
                    return value ?? defaultValue;
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        private static double GetOnnxMetadataDouble(InferenceSession session, string key, double defaultValue)
        {
            // Asking for a null default lets a missing key be told apart from a present one. Only
            // text that parses as an invariant-culture float replaces defaultValue; for example
            // "0.85" becomes 0.85, and "0,85" falls back.
            var value = GetOnnxMetadataString(session, key, null);
            double result;
            return value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                ? result
                : defaultValue;
        }

        /// <summary>
        /// The data check throws before the try block, so a chromatogram with fewer than 10 points
        /// reaches the caller as an exception. A missing folder or missing model instead returns
        /// the base result with a status text. Everything after the model is found runs inside the
        /// try, so any failure there becomes a status message.
        /// </summary>
        internal static AiInspectionResult BuildAiInspectionResult(string sampleName, CompoundData data)
        {
            if (data == null || data.Compound == null || data.SeriesPoints == null || data.SeriesPoints.Length < 10)
            {
                throw new InvalidOperationException("The selected chromatogram does not contain enough data points.");
            }

            // Configuration is loaded before the base result is built, because
            // CreateBaseAiInspectionResult and the code below read AppConfig values.
            AppConfig.Load();
            string compoundName = data.Compound.Name ?? "";
            AiInspectionResult result = CreateBaseAiInspectionResult(sampleName, compoundName, data);
            string onnxDir = AppConfig.GetAiOnnxDirectory();
            if (!Directory.Exists(onnxDir))
            {
                result.ModelStatus = "The configured ONNX folder was not found: " + onnxDir;
                return result;
            }

            // The file named exactly after the compound comes first, then the others
            // case-insensitively by path, so when several models match the compound, the first in
            // that order is used. The "unet1d_" prefix is stripped before name matching.
            string modelPath = Directory.GetFiles(onnxDir, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                .OrderBy(path => string.Equals(Path.GetFileNameWithoutExtension(path), "unet1d_" + SafeNameFromCompound(compoundName), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(path =>
                {
                    // Matching goes through FindMatchingCompoundName with a one-item list.
                    // Underscores left in the file name act as wildcards, and the compound's safe
                    // name is also compared. Example: compound "Vitamin D" has the safe name
                    // "Vitamin_D", which equals the stripped name of "unet1d_Vitamin_D.onnx".
                    string name = Path.GetFileNameWithoutExtension(path);
                    if (name.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase))
                        name = name.Substring("unet1d_".Length);
                    return !string.IsNullOrEmpty(FindMatchingCompoundName(name, new List<string> { compoundName }));
                });

            if (string.IsNullOrEmpty(modelPath))
            {
                result.ModelStatus = "No matching ONNX model was found for " + compoundName + ".";
                return result;
            }

            result.ModelPath = modelPath;
            try
            {
                // The session is disposed when this block exits, including the early return for
                // metadata-only files and any exception.
                using (var session = new InferenceSession(modelPath))
                {
                    // A metadata-only file still fills the metadata rows, sorted by key, so the
                    // view can show what the file holds. No inference is attempted in that case.
                    if (IsMetadataOnlyOnnx(session))
                    {
                        result.ModelStatus = "The matching ONNX file contains metadata only and has no AI inference graph.";
                        foreach (var item in GetOnnxMetadata(session).OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            result.Metadata.Add(new AiInspectionMetadataRow
                            {
                                Key = item.Key,
                                Value = item.Value ?? ""
                            });
                        }

                        return result;
                    }
                    // Only the model's first input is fed. A model with several inputs would
                    // receive nothing on the others.
                    string inputName = session.InputMetadata.Keys.First();
                    int resampledLength = GetOnnxTargetLength(session, inputName);
                    int lenRef = GetOnnxMetadataInt(session, "len_ref", 0);
                    // len_p95 defaults to len_ref, so a model that has only len_ref still gets a
                    // usable window width.
                    int lenP95 = GetOnnxMetadataInt(session, "len_p95", lenRef);
                    // The model's peak count is capped by the configured maximum number of areas
                    // per compound.
                    int desiredPeakCount = Math.Min(GetOnnxPeakCount(session),
                        CompoundData.GetConfiguredMaxAreaCount());
                    int peakWidthPoints = GetOnnxMetadataInt(session,
                        "peak_width_points_median", 0);
                    double peakWidthMinutes = GetOnnxMetadataDouble(session,
                        "peak_width_minutes_median", 0.0);
                    // Robust input is used only when the metadata names exactly this
                    // normalization, compared case-insensitively. Any other or missing value feeds
                    // the resampled intensity as it is.
                    bool robustInput = string.Equals(
                        GetOnnxMetadataString(session, "input_normalization", ""),
                        "robust_p10_p99_v1",
                        StringComparison.OrdinalIgnoreCase);
                    bool hasConfidenceSelection = GetOnnxMetadataInt(session,
                        "postprocess_version", 0) >= 2;
                    double minimumConfidence = AppConfig.config_AiMinConfidence;
                    double minimumSnr = AppConfig.config_AiMinSnr;
                    bool useTrainedPeakWidth = AppConfig.config_AiUseTrainedPeakWidth != 0;

                    float[] intensity;
                    double[] time;
                    ResampleChromatogram(data, resampledLength, false, out intensity, out time);
                    // The clone is normalized separately so intensity keeps its raw values for
                    // models without robust input. The normalized copy is also what is shown in
                    // NormalizedPoints either way.
                    float[] normalized = (float[])intensity.Clone();
                    NormalizeRobustP10P99(normalized);
                    float[] aiInput = robustInput ? normalized : intensity;

                    // Shape [1, 1, length] is one batch with one channel. That is the layout
                    // GetOnnxTargetLength reads the third dimension from.
                    var tensor = new DenseTensor<float>(new[] { 1, 1, resampledLength });
                    for (int i = 0; i < resampledLength; i++)
                    {
                        tensor[0, 0, i] = aiInput[i];
                    }
                    using (var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) }))
                    {
                        // Only the first output is read, flattened to one array whatever its
                        // shape. It is resampled to resampledLength so probability indices line up
                        // with time and input indices.
                        float[] output = results.First().AsTensor<float>().ToArray();
                        float[] prob = ConvertToProbability(output);
                        prob = ResampleFloatArray(prob, resampledLength);
                        // The count is clamped to 1..configured maximum, and a non-positive desire
                        // becomes 1. Example: model peak count 3 with a configured maximum of 2
                        // gives 2. A configured maximum of 0 still gives 1.
                        int requestedPeakCount = Math.Max(1,
                            Math.Min(desiredPeakCount > 0 ? desiredPeakCount : 1,
                                CompoundData.GetConfiguredMaxAreaCount()));
                        List<ScoredIndexRange> selection;
                        // When the model publishes len_ref, peaks are fixed-width windows of the
                        // smaller of len_ref and len_p95. Example: 120 and 90 give 90 points.
                        // Several peaks go through FindTopProbabilityWindows. A single peak, or an
                        // empty multi-peak result, falls back to the best fixed window scored with
                        // ScoreRange. The model input is passed as the signal, so points at or
                        // below zero there are penalized.
                        if (lenRef > 0)
                        {
                            int estimatedWidth = lenP95 > 0
                                ? Math.Min(lenRef, lenP95)
                                : lenRef;
                            selection = requestedPeakCount > 1
                                ? FindTopProbabilityWindows(
                                    new List<ScoredIndexRange>(),
                                    prob,
                                    aiInput,
                                    requestedPeakCount,
                                    estimatedWidth)
                                : new List<ScoredIndexRange>();
                            int start;
                            int end;
                            if (selection.Count == 0 &&
                                FindBestFixedWindow(
                                    prob,
                                    aiInput,
                                    estimatedWidth,
                                    out start,
                                    out end))
                            {
                                selection.Add(new ScoredIndexRange
                                {
                                    Start = start,
                                    End = end,
                                    Score = ScoreRange(prob, aiInput, start, end)
                                });
                            }
                        }
                        else
                        {
                            // Without len_ref, segments come from SelectPeakSegments. The width it
                            // receives comes from the trained width in points or minutes, the time
                            // axis and the configuration switch.
                            int effectiveWidth = GetEffectivePeakWidthPoints(
                                peakWidthPoints,
                                peakWidthMinutes,
                                time,
                                useTrainedPeakWidth);
                            selection = SelectPeakSegments(prob,
                                aiInput,
                                requestedPeakCount,
                                effectiveWidth,
                                minimumConfidence,
                                useTrainedPeakWidth,
                                hasConfidenceSelection);
                        }

                        result.HasModel = true;
                        result.ModelStatus = "AI inference completed.";
                        result.ModelVersion = GetOnnxMetadataString(session, "version", "Legacy/unknown");
                        result.InputNormalization = robustInput ? "Robust P10/P99" : "Legacy raw intensity";
                        result.SelectionMode = hasConfidenceSelection
                            ? "Confidence threshold"
                            : "Legacy multi-threshold";
                        result.TargetLength = resampledLength;
                        result.DesiredPeakCount = requestedPeakCount;
                        result.PeakWidthPoints = peakWidthPoints;
                        result.PeakWidthMinutes = peakWidthMinutes;
                        // Models without confidence selection report a fixed 0.25 here, not the
                        // configured minimum confidence.
                        result.MinimumConfidence = hasConfidenceSelection ? minimumConfidence : 0.25;
                        result.MinimumSnr = minimumSnr;
                        // Training and validation figures missing from the metadata stay NaN, and
                        // counts stay 0, so the view can tell them from real values.
                        result.FinalLoss = GetOnnxMetadataDouble(session, "final_loss", double.NaN);
                        result.ValidationDice = GetOnnxMetadataDouble(session, "validation_dice", double.NaN);
                        result.ValidationIou = GetOnnxMetadataDouble(session, "validation_iou", double.NaN);
                        result.ValidationPrecision = GetOnnxMetadataDouble(session, "validation_precision", double.NaN);
                        result.ValidationRecall = GetOnnxMetadataDouble(session, "validation_recall", double.NaN);
                        result.ValidationPositiveHitRate = GetOnnxMetadataDouble(session, "validation_positive_hit_rate", double.NaN);
                        result.ValidationNegativeCleanRate = GetOnnxMetadataDouble(session, "validation_negative_clean_rate", double.NaN);
                        result.TrainRecords = GetOnnxMetadataInt(session, "train_records", 0);
                        result.PositiveRecords = GetOnnxMetadataInt(session, "positive_records", 0);
                        result.NegativeRecords = GetOnnxMetadataInt(session, "negative_records", 0);
                        result.ValidationRecords = GetOnnxMetadataInt(session, "validation_records", 0);
                        result.NormalizedPoints.Clear();
                        result.ProbabilityPoints.Clear();
                        // time, normalized and prob are indexed up to resampledLength, so each
                        // must hold at least that many entries.
                        for (int i = 0; i < resampledLength; i++)
                        {
                            result.NormalizedPoints.Add(new AiInspectionPoint(time[i], normalized[i]));
                            result.ProbabilityPoints.Add(new AiInspectionPoint(time[i], prob[i]));
                        }

                        // Candidates are processed in ascending start index, so the rows come out
                        // in time order.
                        foreach (var range in selection.OrderBy(range => range.Start))
                        {
                            // Indices are clamped to the resampled array and endIndex is never
                            // below startIndex, so the mean below always divides by at least 1.
                            // Example: a range of -3..5000 on 2048 points becomes 0..2047.
                            int startIndex = Math.Max(0, Math.Min(resampledLength - 1, range.Start));
                            int endIndex = Math.Max(startIndex, Math.Min(resampledLength - 1, range.End));
                            AiPredictionRange prediction = CreateAiPredictionRange(
                                range,
                                time,
                                useTrainedPeakWidth ? peakWidthMinutes : 0);
                            // Ranges whose time span is zero or negative after conversion are
                            // dropped without a row.
                            if (prediction.TimeTo <= prediction.TimeFrom)
                            {
                                continue;
                            }

                            double rangeBaseline;
                            double rangeNoise;
                            double rangePeakHeight;
                            double rangeSnr = CalculateAiSignalToNoise(
                                data, prediction,
                                out rangeBaseline, out rangeNoise, out rangePeakHeight);
                            bool intensityPassed = PassesAiPickIntensityThreshold(
                                data, prediction, data.Intensity_threshold);
                            // A minimum S/N of zero or less turns the check off. Otherwise a NaN
                            // ratio fails, as does any value below the minimum; with a minimum of
                            // 3, for example, both 2.5 and NaN fail.
                            bool snrPassed = minimumSnr <= 0
                                || (!double.IsNaN(rangeSnr) && rangeSnr >= minimumSnr);
                            double maxProbability = 0;
                            double sumProbability = 0;
                            for (int i = startIndex; i <= endIndex; i++)
                            {
                                maxProbability = Math.Max(maxProbability, prob[i]);
                                sumProbability += prob[i];
                            }
                            var rejectedReasons = new List<string>();
                            if (!intensityPassed) rejectedReasons.Add("Below intensity threshold");
                            if (!snrPassed)
                            {
                                rejectedReasons.Add("S/N below "
                                    + minimumSnr.ToString("G", CultureInfo.InvariantCulture));
                            }
                            // A range is accepted only when both checks pass. Otherwise Reason
                            // lists every failed check joined with "; ", for example "Below
                            // intensity threshold; S/N below 3".
                            bool acceptedByModel = intensityPassed && snrPassed;
                            result.CandidateRanges.Add(new AiInspectionRangeResult
                            {
                                TimeFrom = prediction.TimeFrom,
                                TimeTo = prediction.TimeTo,
                                MaximumProbability = maxProbability,
                                MeanProbability = sumProbability / (endIndex - startIndex + 1),
                                SignalToNoise = rangeSnr,
                                PeakHeight = rangePeakHeight,
                                Baseline = rangeBaseline,
                                Noise = rangeNoise,
                                IntensityPassed = intensityPassed,
                                SnrPassed = snrPassed,
                                Accepted = acceptedByModel,
                                Reason = acceptedByModel
                                    ? "Accepted"
                                    : string.Join("; ", rejectedReasons)
                            });
                        }

                        foreach (var item in GetOnnxMetadata(session).OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            result.Metadata.Add(new AiInspectionMetadataRow
                            {
                                Key = item.Key,
                                Value = item.Value ?? ""
                            });
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.HasModel = false;
                result.ModelStatus = "AI inference unavailable: " + ex.Message;
                result.CandidateRanges.Clear();
                result.Metadata.Clear();
                result.ProbabilityPoints.Clear();
                PopulateBaseNormalizedPoints(result, data.SeriesPoints);
                return result;
            }
        }

        /// <summary>
        /// Builds the result shown when no inference runs. Status and version texts mark it
        /// unavailable, the thresholds show the configured values and validation metrics are NaN.
        /// It copies the raw series and the processed series when the compound provides one. It
        /// also builds a normalized trace and marks the compound's current areas, skipping null
        /// areas and areas whose end is not after their start.
        /// </summary>
        private static AiInspectionResult CreateBaseAiInspectionResult(string sampleName, string compoundName, CompoundData data)
        {
            var result = new AiInspectionResult
            {
                SampleName = sampleName ?? "",
                CompoundName = compoundName ?? "",
                ModelPath = "",
                ModelStatus = "AI inference is not available.",
                ModelVersion = "N/A",
                InputNormalization = "Robust P10/P99",
                SelectionMode = "Not available",
                MinimumConfidence = AppConfig.config_AiMinConfidence,
                MinimumSnr = AppConfig.config_AiMinSnr,
                FinalLoss = double.NaN,
                ValidationDice = double.NaN,
                ValidationIou = double.NaN,
                ValidationPrecision = double.NaN,
                ValidationRecall = double.NaN,
                ValidationPositiveHitRate = double.NaN,
                ValidationNegativeCleanRate = double.NaN
            };

            foreach (var point in data.SeriesPoints)
            {
                result.RawPoints.Add(new AiInspectionPoint(point.X, point.Y));
            }
            var processed = data.GetProcessedChromatogramPoints();
            if (processed != null)
            {
                foreach (var point in processed) result.ProcessedPoints.Add(new AiInspectionPoint(point.X, point.Y));
            }

            PopulateBaseNormalizedPoints(result, data.SeriesPoints);

            foreach (var area in GetSheetAreas(data).Where(area => area != null && area.TimeTo > area.TimeFrom))
            {
                result.CurrentRanges.Add(new AiInspectionRangeMarker
                {
                    TimeFrom = area.TimeFrom,
                    TimeTo = area.TimeTo
                });
            }

            return result;
        }

        /// <summary>
        /// Normalizes the raw series at its own resolution for display. The points' X values are
        /// kept and their Y values are replaced.
        /// </summary>
        private static void PopulateBaseNormalizedPoints(AiInspectionResult result, SeriesPoint[] points)
        {
            result.NormalizedPoints.Clear();
            if (points == null || points.Length == 0) return;

            float[] values = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                double value = points[i].Y;
                // NaN and infinities become 0, and values are clamped to the float range before
                // the cast, so the normalization never sees non-finite input.
                if (double.IsNaN(value) || double.IsInfinity(value)) value = 0.0;
                value = Math.Max(float.MinValue, Math.Min(float.MaxValue, value));
                values[i] = (float)value;
            }
            NormalizeRobustP10P99(values);
            for (int i = 0; i < points.Length; i++)
            {
                result.NormalizedPoints.Add(new AiInspectionPoint(points[i].X, values[i]));
            }
        }

        /// <summary>
        /// Linear interpolation that maps the first and last elements onto the first and last
        /// target slots. Example: [0,10] to length 5 gives 0, 2.5, 5, 7.5, 10. An empty or null
        /// input yields all zeros. One value is repeated across the target. A target length of 1
        /// takes the first element. An array already at the target length is returned as the same
        /// instance.
        /// </summary>
        private static float[] ResampleFloatArray(float[] values, int targetLength)
        {
            if (values == null || values.Length == 0)
            {
                return new float[targetLength];
            }

            if (values.Length == targetLength)
            {
                return values;
            }

            var result = new float[targetLength];
            if (values.Length == 1)
            {
                for (int i = 0; i < targetLength; i++)
                {
                    result[i] = values[0];
                }
                return result;
            }

            for (int i = 0; i < targetLength; i++)
            {
                double oldIndex = targetLength == 1 ? 0.0 :
                    i * (double)(values.Length - 1) / (targetLength - 1);
                int lower = (int)Math.Floor(oldIndex);
                // upper is clamped because the last target slot maps exactly onto the last source
                // index, where lower + 1 would be out of range.
                int upper = Math.Min(values.Length - 1, lower + 1);
                double blend = oldIndex - lower;
                result[i] = (float)((values[lower] * (1.0 - blend)) +
                                     (values[upper] * blend));
            }

            return result;
        }

        /// <summary>
        /// Takes the first positive value among "peak_count", "train_peak_count_mode", and a
        /// min/max pair that agree. Example: min 2 and max 2 give 2, while min 1 and max 3 give
        /// nothing, so the default of 1 is used. The result is always clamped to 1..20.
        /// </summary>
        private static int GetOnnxPeakCount(InferenceSession session)
        {
            int peakCount = GetOnnxMetadataInt(session, "peak_count", 0);
            if (peakCount <= 0)
            {
                peakCount = GetOnnxMetadataInt(session, "train_peak_count_mode", 0);
            }
            if (peakCount <= 0)
            {
                int minimum = GetOnnxMetadataInt(session, "train_peak_count_min", 0);
                int maximum = GetOnnxMetadataInt(session, "train_peak_count_max", 0);
                if (minimum > 0 && minimum == maximum)
                {
                    peakCount = minimum;
                }
            }
            if (peakCount <= 0) peakCount = 1;

            return Math.Max(1, Math.Min(peakCount, 20));
        }

        /// <summary>
        /// Returns the session's own metadata map, or an empty dictionary when it is missing or
        /// reading it throws, so callers can enumerate without null checks.
        /// </summary>
        private static IReadOnlyDictionary<string, string> GetOnnxMetadata(InferenceSession session)
        {
            try
            {
                if (session.ModelMetadata != null &&
                    session.ModelMetadata.CustomMetadataMap != null)
                {
                    return session.ModelMetadata.CustomMetadataMap;
                }
            }
            catch
            {
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// A key stored with the "mcat_" prefix wins over the bare key. The value returned may
        /// still be null, and callers replace null with an empty string.
        /// </summary>
        private static bool TryGetOnnxTextMetadata(
            IReadOnlyDictionary<string, string> metadata,
            string key,
            out string value)
        {
            value = null;
            if (metadata == null) return false;
            if (metadata.TryGetValue("mcat_" + key, out value)) return true;
            return metadata.TryGetValue(key, out value);
        }

        /// <summary>
        /// Copies compound settings stored in model metadata onto the compound. A key that is
        /// absent leaves its field unchanged. Area_value must be non-blank, Intensity_threshold
        /// must parse as a number, and IsChecked must parse as a bool before either is used. These
        /// fields are assigned before the range step because ApplyAreaRangeText receives the
        /// updated Area_value and threshold.
        /// </summary>
        private static void ApplyOnnxTextMetadata(
            CompoundData data,
            IReadOnlyDictionary<string, string> metadata,
            bool applyPeakRanges = true)
        {
            string value;
            if (TryGetOnnxTextMetadata(metadata, "Comment", out value))
                data.Comment = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "Comment2", out value))
                data.Comment2 = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "Q1", out value))
                data.Q1 = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "Q2", out value))
                data.Q2 = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "Q3", out value))
                data.Q3 = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "Chromato_color", out value))
                data.Chromato_color = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "ISTD", out value))
                data.ISTD = value ?? "";
            if (TryGetOnnxTextMetadata(metadata, "Area_value", out value) &&
                !string.IsNullOrWhiteSpace(value))
                data.Area_value = CompoundData.NormalizeAreaValueForUse(value);
            if (TryGetOnnxTextMetadata(metadata, "Intensity_threshold", out value) &&
                IsValidDoubleText(value))
                data.Intensity_threshold = value;
            if (TryGetOnnxTextMetadata(metadata, "Calib", out value))
                data.Calib = value ?? "";

            bool isChecked;
            if (TryGetOnnxTextMetadata(metadata, "IsChecked", out value) &&
                bool.TryParse(value, out isChecked))
                data.IsChecked = isChecked;

            // A "Range_Start_End" text takes precedence. Otherwise separate Start and End values
            // are used only when both parse and differ by more than 1e-12. They are written as one
            // "start _ end" text with 9 digits. applyPeakRanges set to false skips both forms.
            if (applyPeakRanges &&
                TryGetOnnxTextMetadata(metadata, "Range_Start_End", out value))
                ApplyAreaRangeText(
                    data,
                    value,
                    data.Area_value,
                    data.Intensity_threshold,
                    false);
            else
            {
                string startText;
                string endText;
                double start;
                double end;
                if (applyPeakRanges &&
                    TryGetOnnxTextMetadata(metadata, "Start", out startText) &&
                    TryGetOnnxTextMetadata(metadata, "End", out endText) &&
                    TryParseDoubleFlexible(startText, out start) &&
                    TryParseDoubleFlexible(endText, out end) &&
                    Math.Abs(end - start) > 1e-12)
                    ApplyAreaRangeText(
                        data,
                        FormatDouble(start, 9) + " _ " + FormatDouble(end, 9),
                        data.Area_value,
                        data.Intensity_threshold,
                        false);
            }
        }

        /// <summary>
        /// Accepts text that parses under either the invariant or the current culture. Thousands
        /// separators are not allowed, so "1,5" passes only where the comma is the decimal
        /// separator.
        /// </summary>
        private static bool IsValidDoubleText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            double parsed;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                   double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed);
        }

        /// <summary>
        /// Returns the first listed name equal to target, directly or through its safe name,
        /// ignoring case. Only when no exact match exists does a second pass try target as an '_'
        /// wildcard pattern, so an exact match later in the list beats a wildcard match earlier.
        /// Returns null when nothing matches.
        /// </summary>
        private static string FindMatchingCompoundName(string target, List<string> compoundNames)
        {
            foreach (var name in compoundNames)
            {
                string safe = SafeNameFromCompound(name);
                if (string.Equals(name, target, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(safe, target, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            Regex pattern = WildcardRegexFromTarget(target);
            foreach (var name in compoundNames)
            {
                if (pattern.IsMatch(name) || pattern.IsMatch(SafeNameFromCompound(name)))
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// Every '_' in target becomes ".*" and every other character is escaped. The pattern is
        /// anchored at both ends and ignores case. Example: "Vit_D" becomes ^Vit.*D$, which matches
        /// "Vitamin D" but not "Vitamin D3".
        /// </summary>
        private static Regex WildcardRegexFromTarget(string target)
        {
            string pattern = "^" + string.Concat(target.Select(c =>
                c == '_' ? ".*" : Regex.Escape(c.ToString()))) + "$";
            return new Regex(
                pattern,
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Replaces each character that is not a letter or digit with '_', one for one, so the
        /// length is kept. Example: "Vitamin D-3" becomes "Vitamin_D_3". Null or empty input gives
        /// an empty string.
        /// </summary>
        private static string SafeNameFromCompound(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return new string(name
                .Select(c => char.IsLetterOrDigit(c)
                    ? c
                    : '_')
                .ToArray());
        }

        /// <summary>
        /// An intensity threshold that parses under neither the invariant nor the current culture
        /// counts as 0.
        /// </summary>
        private static void RecalculateCompound(CompoundData data)
        {
            // Area_value is normalized before the baseline is computed because the baseline
            // depends on it. The baseline is computed before the threshold check because both that
            // check and CalculateAll take it.
            double intensityThreshold = CompoundData.ParseThreshold(data.Intensity_threshold);

            data.Area_value = CompoundData.NormalizeAreaValueForUse(data.Area_value);
            data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);
            // ans starts as 11 zeros. When the threshold check fails it stays that way, so RT,
            // height, integral, bounds and width are all reset rather than left stale.
            double[] ans = new double[11];
            if (data.PassesIntensityThreshold(data.TimeFrom, data.TimeTo,
                    intensityThreshold, data.Baseline))
            {
                data.CalculateAll(data.TimeFrom, data.TimeTo,
                    CompoundData.GetAreaCalculationThreshold(data.Area_value, data.Baseline),
                    ans, data.Area_value, data.Baseline);
            }
            // Slots 0, 1, 2, 3, 5 and 7 feed RT, height, integral, start, end and width. Slots 8
            // to 10 are read by ApplyAreaYValues, and slots 4 and 6 are not read here.
            data.RT = ans[0];
            data.Maxvalue = CompoundData.CalculateHeightValue(ans[1], data.Baseline);
            data.Integral = ans[2];
            data.RT_From = ans[3];
            data.RT_To = ans[5];
            data.Peak_Width = ans[7];

            ApplyAreaYValues(data, ans);
            // These two calls come last so they see the freshly assigned values.
            data.UpdateJaFromCurrentValues();
            data.ReplaceAreasWithCurrentResult();
        }

        /// <summary>
        /// Chooses the y values drawn at the area's start and end from ans, depending on the area
        /// mode. "above_end_point" uses slot 9 at both ends, "above_start_point" slot 8, and
        /// "above_min_intensity" slot 10. Any other mode uses slot 8 at the start and slot 9 at the
        /// end. Area_value is normalized again so this works when called on its own.
        /// </summary>
        private static void ApplyAreaYValues(CompoundData data, double[] ans)
        {
            data.Area_value = CompoundData.NormalizeAreaValueForUse(data.Area_value);

            if (data.Area_value == "above_end_point")
            {
                data.RT_From_y = ans[9];
                data.RT_To_y = ans[9];
            }
            else if (data.Area_value == "above_start_point")
            {
                data.RT_From_y = ans[8];
                data.RT_To_y = ans[8];
            }
            else if (data.Area_value == "above_min_intensity")
            {
                data.RT_From_y = ans[10];
                data.RT_To_y = ans[10];
            }
            else
            {
                data.RT_From_y = ans[8];
                data.RT_To_y = ans[9];
            }
        }

        /// <summary>
        /// Within the configured limit the compound's own Areas list is returned, not a copy.
        /// Beyond it, GetRange returns a new list of the first maxAreas entries. Without stored
        /// areas, a single area is built from the compound's own fields if TimeTo is after
        /// TimeFrom, and an empty list is returned otherwise.
        /// </summary>
        private static List<AreaData> GetSheetAreas(CompoundData data)
        {
            if (data.Areas != null && data.Areas.Count > 0)
            {
                int maxAreas = CompoundData.GetConfiguredMaxAreaCount();
                return data.Areas.Count <= maxAreas
                    ? data.Areas
                    : data.Areas.GetRange(0, maxAreas);
            }

            var areas = new List<AreaData>();
            if (data.TimeTo > data.TimeFrom)
            {
                areas.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Integral = data.Integral,
                    RT = data.RT,
                    Maxvalue = data.Maxvalue,
                    RT_From = data.RT_From,
                    RT_To = data.RT_To,
                    RT_From_y = data.RT_From_y,
                    RT_To_y = data.RT_To_y,
                    Peak_Width = data.Peak_Width,
                    Baseline = data.Baseline,
                    Ja = data.Ja,
                    Area_value = data.Area_value,
                    Intensity_threshold = data.Intensity_threshold
                });
            }
            return areas;
        }

        /// <summary>
        /// Writes areas as "from _ to" text. One area has no index, and several are numbered from 1
        /// and joined with "; ". Example with digits 2: "1:0.5 _ 1.2; 2:2.3 _ 3.1". No areas gives
        /// "0 _ 0".
        /// </summary>
        private static string FormatAreaRanges(CompoundData data, int digits)
        {
            var areas = GetSheetAreas(data);
            if (areas.Count == 0) return "0 _ 0";

            var parts = new List<string>();
            for (int i = 0; i < areas.Count; i++)
            {
                string range = FormatDouble(areas[i].TimeFrom, digits) + " _ " + FormatDouble(areas[i].TimeTo, digits);
                parts.Add(areas.Count == 1 ? range : (i + 1).ToString(CultureInfo.InvariantCulture) + ":" + range);
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Uses the same numbering as FormatAreaRanges for any per-area text. A single area returns
        /// its text alone, with null turned into an empty string. No areas gives an empty string.
        /// </summary>
        private static string FormatAreaStrings(CompoundData data, Func<AreaData, string> selector)
        {
            var areas = GetSheetAreas(data);
            if (areas.Count == 0) return "";
            if (areas.Count == 1) return selector(areas[0]) ?? "";

            var parts = new List<string>();
            for (int i = 0; i < areas.Count; i++)
            {
                parts.Add((i + 1).ToString(CultureInfo.InvariantCulture) + ":" + selector(areas[i]));
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Reads the text FormatAreaRanges writes, plus looser input. Fullwidth semicolons,
        /// ideographic commas and line breaks also separate entries, and anything up to the first
        /// colon is dropped as an index. Only the first two '_' parts are read. Zero-width ranges
        /// are skipped, while reversed ranges are kept as written. Example: "1:0.5 _ 1.2; 2:2 _ 3"
        /// gives (0.5, 1.2) and (2, 3).
        /// </summary>
        private static List<Tuple<double, double>> ParseAreaRanges(string text)
        {
            var ranges = new List<Tuple<double, double>>();
            if (string.IsNullOrWhiteSpace(text)) return ranges;

            // "\r" becomes "\n" so CRLF breaks split cleanly. The empty pieces this produces are
            // removed by RemoveEmptyEntries.
            string[] parts = text.Replace("；", ";").Replace("、", ";").Replace("\r", "\n").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                string item = part.Trim();
                int colon = item.IndexOf(':');
                if (colon >= 0) item = item.Substring(colon + 1).Trim();

                string[] bounds = item
                    .Split(new[] { '_' });
                double start, endValue;
                if (bounds.Length >= 2 &&
                    TryParseDoubleFlexible(bounds[0], out start) &&
                    TryParseDoubleFlexible(bounds[1], out endValue) &&
                    Math.Abs(endValue - start) > 1e-12)
                {
                    ranges.Add(Tuple.Create(start, endValue));
                }
            }
            return ranges;
        }
    }
}
