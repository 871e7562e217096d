/*
 * Predicts integration ranges for compound chromatograms with per-compound ONNX segmentation
 * models and writes them back as areas. ApplyOnnxPredictions, or ApplyOnnxMetadataOnly for Meta
 * pick, pairs model files with target compounds by name. PredictRangesWithOnnx resamples each
 * chromatogram to the model's input length, runs the session, turns its output into per-point
 * probabilities and picks index segments, which are mapped back to times. Segments come from
 * thresholded probability runs chosen greedily without overlap, topped up with fixed-width windows
 * around probability maxima when too few are found. Ranges are then screened by a robust
 * signal-to-noise estimate and by the main intensity threshold in
 * ApplyMainIntensityThresholdToAreas. All methods are static and share no fields; settings are
 * read from AppConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Computes S/N as the highest finite Y inside the range minus a median baseline, divided
        /// by a robust noise estimate. Baseline points come from windows two range widths wide on
        /// each side of the range. If those windows hold fewer than 6 finite points, every point
        /// outside the range is used instead. Returns NaN when there is no data or no point inside
        /// the range, and +Infinity when no baseline point exists. On the early returns the out
        /// values stay 0, except peakHeight once a point lies inside.
        /// </summary>
        private static double CalculateAiSignalToNoise(CompoundData data, AiPredictionRange range, out double baseline, out double noise, out double peakHeight)
        {
            baseline = 0.0;
            noise = 0.0;
            peakHeight = 0.0;

            if (data == null || range == null || data.SeriesPoints == null || data.SeriesPoints.Length == 0)
            {
                return double.NaN;
            }

            double tFrom = Math.Min(range.TimeFrom, range.TimeTo);
            double tTo = Math.Max(range.TimeFrom, range.TimeTo);
            // Example: range 2.0 to 2.5 gives width 0.5, so the near-baseline windows are 1.0 to
            // 2.0 and 2.5 to 3.5. A zero-width range gets 1e-9, which leaves those windows almost
            // empty, so the wide baseline is then used.
            double rangeWidth = Math.Max(tTo - tFrom, 1e-9);
            var peakValues = new List<double>();
            var nearBaselineValues = new List<double>();
            var wideBaselineValues = new List<double>();

            foreach (var point in data.SeriesPoints)
            {
                double x = point.X;
                double y = point.Y;
                // Non-finite points are dropped from all three lists, so they affect neither peak
                // height nor noise.
                if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                {
                    continue;
                }

                // Both bounds are inclusive, and a point inside the range is never counted as
                // baseline.
                if (x >= tFrom && x <= tTo)
                {
                    peakValues.Add(y);
                    continue;
                }

                wideBaselineValues.Add(y);

                bool isNearBaseline = (x >= tFrom - 2.0 * rangeWidth && x < tFrom) ||
                                      (x > tTo && x <= tTo + 2.0 * rangeWidth);
                if (isNearBaseline)
                {
                    nearBaselineValues.Add(y);
                }
            }

            if (peakValues.Count == 0)
            {
                return double.NaN;
            }

            peakHeight = peakValues.Max();
            // Six near points are needed before the local windows are trusted over all outside
            // points.
            var baselineValues = nearBaselineValues.Count >= 6 ? nearBaselineValues : wideBaselineValues;
            if (baselineValues.Count == 0)
            {
                return double.PositiveInfinity;
            }

            baseline = CalculateMedian(baselineValues);
            // Out parameters cannot be captured by a lambda in C#, so the baseline is copied to a
            // local first.
            double baselineValue = baseline;
            var absDeviations = baselineValues
                .Select(value => Math.Abs(value - baselineValue))
                .ToList();
            // Median absolute deviation times 1.4826 estimates the standard deviation for Gaussian
            // noise. Example: baseline values 10, 11, 12, 13, 14, 100 give median 12.5 and
            // deviations whose median is 1.5, so noise is about 2.22 and the outlier 100 barely
            // matters.
            noise = 1.4826 * CalculateMedian(absDeviations);

            // MAD is zero when more than half the baseline values are equal. The p90 minus p10
            // spread is then used, since for Gaussian noise that spread is about 2.563 standard
            // deviations.
            if (noise <= 1e-12)
            {
                var sortedBaseline = baselineValues.OrderBy(value => value).ToArray();
                noise = (CalculatePercentile(sortedBaseline, 0.9) - CalculatePercentile(sortedBaseline, 0.1)) / 2.563;
            }

            double signal = peakHeight - baseline;
            // A baseline that is still flat gives infinite S/N for a peak above it and 0
            // otherwise, so the division below never divides by zero.
            if (noise <= 1e-12)
            {
                return signal > 0.0 ? double.PositiveInfinity : 0.0;
            }

            return signal / noise;
        }

        /// <summary>
        /// Rebuilds the compound's areas, keeping only candidates that pass the intensity threshold
        /// in thresholdText, and returns how many were rejected. When the compound has no areas,
        /// its own TimeFrom to TimeTo range is the single candidate.
        /// </summary>
        private static int ApplyMainIntensityThresholdToAreas(CompoundData data, string thresholdText)
        {
            if (data == null)
            {
                return 0;
            }

            string normalizedThreshold = NormalizeThreshold(thresholdText);
            var areaCandidates = new List<AreaData>();

            // The candidates are copied before ClearAreas runs below, so clearing cannot lose
            // them. Null areas and areas whose TimeTo is not above TimeFrom are skipped.
            if (data.Areas != null && data.Areas.Count > 0)
            {
                areaCandidates.AddRange(data.Areas
                    .Where(area => area != null && area.TimeTo > area.TimeFrom)
                    .Select(area => new AreaData
                    {
                        TimeFrom = area.TimeFrom,
                        TimeTo = area.TimeTo,
                        Area_value = area.Area_value,
                    }));
            }
            else if (data.TimeTo > data.TimeFrom)
            {
                areaCandidates.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Area_value = data.Area_value,
                });
            }

            // With nothing to test, only the normalized threshold is stored and the areas are left
            // untouched.
            if (areaCandidates.Count == 0)
            {
                data.Intensity_threshold = normalizedThreshold;
                return 0;
            }

            // Saved so it can serve as the fallback Area_value for each area and be restored if
            // every area is rejected.
            string originalAreaValue = data.Area_value;
            data.ClearAreas(normalizedThreshold, originalAreaValue);

            int filteredPeakCount = 0;
            int acceptedPeakCount = 0;
            // Only the first configured maximum of candidates is considered. Candidates beyond it
            // are dropped without being counted as filtered.
            foreach (AreaData area in areaCandidates.Take(CompoundData.GetConfiguredMaxAreaCount()))
            {
                // Area_value is set on the compound before the test, because
                // PassesAiPickIntensityThreshold computes its baseline from data.Area_value.
                string areaValue = CompoundData.NormalizeAreaValueForUse(
                    string.IsNullOrWhiteSpace(area.Area_value) ? originalAreaValue : area.Area_value);
                data.Area_value = areaValue;

                var candidateRange = new AiPredictionRange
                {
                    TimeFrom = area.TimeFrom,
                    TimeTo = area.TimeTo,
                };

                if (!PassesAiPickIntensityThreshold(data, candidateRange, normalizedThreshold))
                {
                    filteredPeakCount++;
                    continue;
                }

                data.AddArea(area.TimeFrom, area.TimeTo, normalizedThreshold, areaValue);
                acceptedPeakCount++;
            }

            // When every tested area fails, Area_value is restored and Ja is set to "4", and the
            // summary is not rebuilt. When nothing is tested, for example with a maximum area
            // count of 0, neither branch runs.
            if (acceptedPeakCount == 0 && filteredPeakCount > 0)
            {
                data.Area_value = originalAreaValue;
                data.Ja = "4";
            }
            else if (acceptedPeakCount > 0)
            {
                data.ApplyAreasToSummary();
            }

            return filteredPeakCount;
        }

        /// <summary>
        /// The intensity test of an AI range against thresholdText (text that does not parse
        /// counts as 0), with the baseline of the compound's Area_value. The compound is not
        /// changed, so the inspector can use it too.
        /// </summary>
        private static bool PassesAiPickIntensityThreshold(CompoundData data, AiPredictionRange range, string thresholdText)
        {
            // Text that does not parse counts as a threshold of 0.
            double threshold;
            if (!TryParseDoubleFlexible(thresholdText, out threshold))
            {
                threshold = 0;
            }

            // The baseline uses the compound's current Area_value, so callers must set it before
            // calling.
            double baseline = data.CalculateBaseline(range.TimeFrom, range.TimeTo, data.Area_value);
            return data.PassesIntensityThreshold(range.TimeFrom, range.TimeTo, threshold, baseline);
        }

        /// <summary>
        /// Returns true only when the custom metadata key mcat_metadata_only is "1", "true" or
        /// "yes", ignoring case. A null session or metadata, a missing key, or any exception while
        /// reading gives false.
        /// </summary>
        private static bool IsMetadataOnlyOnnx(InferenceSession session)
        {
            try
            {
                if (session == null || session.ModelMetadata == null || session.ModelMetadata.CustomMetadataMap == null)
                {
                    return false;
                }

                string value;
                if (session.ModelMetadata.CustomMetadataMap.TryGetValue("mcat_metadata_only", out value))
                {
                    return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Predicts time ranges for one compound and returns whether any were found. The ranges
        /// list is never null; it is empty when there are fewer than 10 points, the output is
        /// empty, or the fixed-window search fails. When len_ref metadata is positive, windows of
        /// that fixed length are placed. Otherwise, probability segments are selected with the
        /// peak-width and confidence settings.
        /// </summary>
        private static bool PredictRangesWithOnnx(
            InferenceSession session,
            string inputName,
            CompoundData data,
            int targetLen,
            int lenRef,
            int lenP95,
            int desiredPeakCount,
            int peakWidthPoints,
            double peakWidthMinutes,
            bool useRobustNormalization,
            bool useQualityPostprocess,
            double minimumConfidence,
            bool useFixedPeakWidth,
            out List<AiPredictionRange> ranges)
        {
            ranges = new List<AiPredictionRange>();

            if (data.SeriesPoints == null || data.SeriesPoints.Length < 10)
            {
                return false;
            }

            float[] signal;
            double[] xAxis;
            // The signal and time axis both have exactly targetLen entries, so index i of the
            // model input maps to time xAxis[i].
            ResampleChromatogram(data, targetLen, useRobustNormalization, out signal, out xAxis);

            // Shape is batch 1, channel 1, length targetLen.
            var inputTensor = new DenseTensor<float>(new[] { 1, 1, targetLen });
            for (int i = 0; i < targetLen; i++)
            {
                inputTensor[0, 0, i] = signal[i];
            }

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
            };

            using (var outputs = session.Run(inputs))
            {
                // Only the first output is read. It is copied to an array because the outputs are
                // disposed when the using block ends.
                float[] prob = (outputs.First().AsTensor<float>()).ToArray();
                if (prob.Length == 0)
                {
                    return false;
                }

                prob = ConvertToProbability(prob);

                // Clamps the count to at least 1 and at most the configured maximum. Example:
                // desired 0 gives 1; desired 5 with a maximum of 3 gives 3.
                int peakCount = Math.Max(1, Math.Min(desiredPeakCount > 0 ? desiredPeakCount : 1, CompoundData.GetConfiguredMaxAreaCount()));
                if (lenRef > 0)
                {
                    // The window width is the smaller of len_ref and len_p95 when len_p95 is set.
                    // Example: lenRef 40 and lenP95 32 give 32.
                    int width = lenP95 > 0 ? Math.Min(lenRef, lenP95) : lenRef;
                    // Several peaks use the top probability windows, with no seeds. A single peak,
                    // or an empty result, falls back to FindBestFixedWindow.
                    var fixedSegments = peakCount > 1
                        ? FindTopProbabilityWindows(new List<ScoredIndexRange>(), prob, signal, peakCount, width)
                        : null;
                    if (fixedSegments != null && fixedSegments.Count > 0)
                    {
                        foreach (var segment in fixedSegments.OrderBy(r => r.Start))
                        {
                            // Windows whose end time is not after their start time are skipped.
                            if (xAxis[segment.End] <= xAxis[segment.Start])
                            {
                                continue;
                            }

                            ranges.Add(new AiPredictionRange
                            {
                                TimeFrom = xAxis[segment.Start],
                                TimeTo = xAxis[segment.End],
                            });
                        }
                    }
                    else
                    {
                        int windowStart;
                        int windowEnd;
                        if (!FindBestFixedWindow(prob, signal, width, out windowStart, out windowEnd))
                        {
                            return false;
                        }

                        if (xAxis[windowEnd] > xAxis[windowStart])
                        {
                            ranges.Add(new AiPredictionRange
                            {
                                TimeFrom = xAxis[windowStart],
                                TimeTo = xAxis[windowEnd],
                            });
                        }
                    }
                }
                else
                {
                    // Without a fixed model length, the width comes from the trained peak width
                    // when enabled and otherwise from peak_width_points_median.
                    int effectiveWidth = GetEffectivePeakWidthPoints(peakWidthPoints, peakWidthMinutes, xAxis, useFixedPeakWidth);
                    foreach (var segment in SelectPeakSegments(prob, signal, peakCount, effectiveWidth, minimumConfidence, useFixedPeakWidth, useQualityPostprocess).OrderBy(r => r.Start))
                    {
                        // Guards indices, because segment indices come from the probability array,
                        // which need not match xAxis in length.
                        if (segment.End < segment.Start ||
                            segment.Start < 0 ||
                            segment.End >= xAxis.Length ||
                            xAxis[segment.End] <= xAxis[segment.Start])
                        {
                            continue;
                        }

                        // A positive width in minutes re-centres the range at that width only when
                        // trained peak width is in use.
                        AiPredictionRange predictedRange = CreateAiPredictionRange(segment, xAxis, useFixedPeakWidth ? peakWidthMinutes : 0.0);
                        if (predictedRange.TimeTo > predictedRange.TimeFrom)
                        {
                            ranges.Add(predictedRange);
                        }
                    }
                }

                // The trim keeps the earliest ranges by time, not the best scored ones.
                if (ranges.Count > peakCount)
                {
                    ranges = ranges
                        .OrderBy(r => r.TimeFrom)
                        .Take(peakCount)
                        .ToList();
                }

                return ranges.Count > 0;
            }
        }

        /// <summary>
        /// Runs on a worker thread and touches no control. Each model file is matched to a compound
        /// name by its name without "unet1d_", and its predicted ranges that pass the S/N test
        /// replace the areas of every target with that name; the main intensity threshold then
        /// filters them. No passing range leaves the compound with no range (0 _ 0). A
        /// metadata-only model is used only with Meta pick. A model that fails is reported and
        /// skipped. Returns the number of compounds updated.
        /// </summary>
        private static int ApplyOnnxPredictions(List<CompoundData> targets, string[] modelFiles, IProgress<string> progress, bool useMetaPick, string intensityThresholdText)
        {
            // Distinct names, ignoring case, so each model is matched against each name once.
            List<string> compoundNames = targets.Select(d => d.Compound.Name ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A set, so a compound updated by several models counts once in the return value.
            var updated = new HashSet<CompoundData>();
            double minimumConfidence = AppConfig.config_AiMinConfidence;
            double minimumSnr = AppConfig.config_AiMinSnr;
            // The setting is an integer; any nonzero value turns trained peak width on.
            bool useTrainedPeakWidth = AppConfig.config_AiUseTrainedPeakWidth != 0;

            for (int m = 0; m < modelFiles.Length; m++)
            {
                string baseName = Path.GetFileNameWithoutExtension(modelFiles[m]);
                // Example: "unet1d_ABC.onnx" is matched as "ABC"; a name without the prefix is
                // used as it stands.
                if (baseName.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase))
                {
                    baseName = baseName.Substring("unet1d_".Length);
                }

                string compoundName = FindMatchingCompoundName(baseName, compoundNames);
                if (string.IsNullOrEmpty(compoundName))
                {
                    continue;
                }

                // Every target with the matched name, ignoring case, receives the same prediction.
                List<CompoundData> matches = targets.Where(d => string.Equals(d.Compound.Name ?? "", compoundName, StringComparison.OrdinalIgnoreCase)).ToList();
                try
                {
                    using (var session = new InferenceSession(modelFiles[m]))
                    {
                        IReadOnlyDictionary<string, string> metadata = GetOnnxMetadata(session);
                        // A metadata-only model is skipped entirely without Meta pick. The
                        // continue also skips the progress report for that model.
                        if (IsMetadataOnlyOnnx(session))
                        {
                            if (!useMetaPick)
                            {
                                continue;
                            }

                            foreach (CompoundData d in matches)
                            {
                                ApplyOnnxTextMetadata(d, metadata, true);
                                updated.Add(d);
                            }
                        }
                        else
                        {
                            // Only the first model input is fed. Metadata values fall back to
                            // defaults when absent, and len_p95 defaults to len_ref.
                            string inputName = session.InputMetadata.Keys.First();
                            int targetLen = GetOnnxTargetLength(session, inputName);
                            int lenRef = GetOnnxMetadataInt(session, "len_ref", 0);
                            int lenP95 = GetOnnxMetadataInt(session, "len_p95", lenRef);
                            int desiredPeakCount = Math.Min(GetOnnxPeakCount(session), CompoundData.GetConfiguredMaxAreaCount());
                            int peakWidthPoints = GetOnnxMetadataInt(session, "peak_width_points_median", 0);
                            double peakWidthMinutes = GetOnnxMetadataDouble(session, "peak_width_minutes_median", 0.0);
                            // Robust normalization is used only for the exact tag
                            // robust_p10_p99_v1.
                            bool robustInput = string.Equals(GetOnnxMetadataString(session, "input_normalization", ""), "robust_p10_p99_v1", StringComparison.OrdinalIgnoreCase);
                            // postprocess_version 2 or above selects the confidence-threshold
                            // postprocess in SelectPeakSegments.
                            bool hasConfidenceSelection = GetOnnxMetadataInt(session, "postprocess_version", 0) >= 2;

                            // Chromatograms too short for the model are left as they are.
                            foreach (CompoundData d in matches.Where(d => d.SeriesPoints.Length >= 10))
                            {
                                List<AiPredictionRange> ranges;
                                // The return value is ignored; on failure ranges is empty, which
                                // leads to the no-peak branch below.
                                PredictRangesWithOnnx(session, inputName, d, targetLen, lenRef, lenP95, desiredPeakCount, peakWidthPoints, peakWidthMinutes,
                                    robustInput, hasConfidenceSelection, minimumConfidence, useTrainedPeakWidth, out ranges);

                                // The S/N rule of the inspector: a minimum of zero or below turns it off.
                                List<AiPredictionRange> accepted = ranges.Where(range =>
                                {
                                    double baseline;
                                    double noise;
                                    double peakHeight;
                                    double snr = CalculateAiSignalToNoise(d, range, out baseline, out noise, out peakHeight);
                                    // NaN S/N is rejected unless the check is off, while an
                                    // infinite S/N passes.
                                    return minimumSnr <= 0 || (!double.IsNaN(snr) && snr >= minimumSnr);
                                }).ToList();

                                // Meta pick sets Area_value and the threshold before the areas are integrated.
                                if (useMetaPick)
                                {
                                    ApplyOnnxTextMetadata(d, metadata, false);
                                }
                                if (accepted.Count == 0)
                                {
                                    // No peak: the range collapses to 0 to 0, as in AutoPick.
                                    d.TimeFrom = 0;
                                    d.TimeTo = 0;
                                    RecalculateCompound(d);
                                }
                                else
                                {
                                    // Accepted ranges replace all existing areas, using the
                                    // compound's current threshold and Area_value.
                                    d.ClearAreas(d.Intensity_threshold, d.Area_value);
                                    foreach (AiPredictionRange range in accepted)
                                    {
                                        d.AddArea(range.TimeFrom, range.TimeTo, d.Intensity_threshold, d.Area_value);
                                    }
                                    d.ApplyAreasToSummary();
                                }

                                // The main threshold is applied after every prediction, including
                                // the no-peak case.
                                ApplyMainIntensityThresholdToAreas(d, intensityThresholdText);
                                updated.Add(d);
                            }
                        }
                    }

                    if (progress != null)
                    {
                        progress.Report("AI prediction: " + (m + 1) + "/" + modelFiles.Length + ", compound=" + compoundName + ", updated=" + updated.Count);
                    }
                }
                catch (Exception ex)
                {
                    if (progress != null)
                    {
                        progress.Report("AI prediction: " + (m + 1) + "/" + modelFiles.Length + ", compound=" + compoundName + ", skipped: " + ex.Message);
                    }
                }
            }

            return updated.Count;
        }

        /// <summary>
        /// Meta pick: the text metadata and stored ranges of each model file go to every target
        /// with the matching compound name. A main intensity threshold above zero then filters the
        /// areas; zero keeps the thresholds the metadata stored. A model that cannot be read is
        /// reported and skipped. Returns the number of compounds updated.
        /// </summary>
        private static int ApplyOnnxMetadataOnly(List<CompoundData> targets, string[] modelFiles, IProgress<string> progress, string intensityThresholdText)
        {
            List<string> compoundNames = targets.Select(d => d.Compound.Name ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var updated = new HashSet<CompoundData>();
            double mainThreshold;
            // The main threshold filters only when it parses and is above zero. Otherwise the
            // thresholds stored by the metadata are kept.
            bool applyMainThreshold = TryParseDoubleFlexible(intensityThresholdText, out mainThreshold) && mainThreshold > 0;

            for (int m = 0; m < modelFiles.Length; m++)
            {
                string baseName = Path.GetFileNameWithoutExtension(modelFiles[m]);
                if (baseName.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase))
                {
                    baseName = baseName.Substring("unet1d_".Length);
                }

                string compoundName = FindMatchingCompoundName(baseName, compoundNames);
                if (string.IsNullOrEmpty(compoundName))
                {
                    continue;
                }

                try
                {
                    using (var session = new InferenceSession(modelFiles[m]))
                    {
                        IReadOnlyDictionary<string, string> metadata = GetOnnxMetadata(session);
                        foreach (CompoundData d in targets.Where(d => string.Equals(d.Compound.Name ?? "", compoundName, StringComparison.OrdinalIgnoreCase)))
                        {
                            ApplyOnnxTextMetadata(d, metadata, true);
                            if (applyMainThreshold)
                            {
                                ApplyMainIntensityThresholdToAreas(d, intensityThresholdText);
                            }
                            updated.Add(d);
                        }
                    }

                    if (progress != null)
                    {
                        progress.Report("Metadata pick: " + (m + 1) + "/" + modelFiles.Length + ", compound=" + compoundName + ", updated=" + updated.Count);
                    }
                }
                catch (Exception ex)
                {
                    if (progress != null)
                    {
                        progress.Report("Metadata pick: " + (m + 1) + "/" + modelFiles.Length + ", compound=" + compoundName + ", skipped: " + ex.Message);
                    }
                }
            }

            return updated.Count;
        }

        /// <summary>
        /// Linearly interpolates the series onto targetLen evenly spaced times from the first to
        /// the last X. The source index only moves forward and the ends are taken from the first
        /// and last points, so X must ascend. Example: X from 0 to 4 with targetLen 5 gives the
        /// grid 0, 1, 2, 3, 4.
        /// </summary>
        private static void ResampleChromatogram(CompoundData data, int targetLen, bool useRobustNormalization, out float[] signal, out double[] xAxis)
        {
            signal = new float[targetLen];
            xAxis = new double[targetLen];

            double xMin = data.SeriesPoints[0].X;
            double xMax = data.SeriesPoints[data.SeriesPoints.Length - 1].X;
            int srcIndex = 0;

            for (int i = 0; i < targetLen; i++)
            {
                double x = targetLen == 1
                    ? xMin
                    : xMin + (xMax - xMin) * i / (targetLen - 1);
                xAxis[i] = x;

                // srcIndex stops at Length - 2, so srcIndex + 1 is always a real neighbour and
                // interpolation never runs past the end.
                while (srcIndex < data.SeriesPoints.Length - 2 && data.SeriesPoints[srcIndex + 1].X < x)
                {
                    srcIndex++;
                }

                double x0 = data.SeriesPoints[srcIndex].X;
                double y0 = data.SeriesPoints[srcIndex].Y;
                double x1 = data.SeriesPoints[Math.Min(srcIndex + 1, data.SeriesPoints.Length - 1)].X;
                double y1 = data.SeriesPoints[Math.Min(srcIndex + 1, data.SeriesPoints.Length - 1)].Y;

                // Two points at the same X would divide by zero, so the left value is used.
                if (Math.Abs(x1 - x0) < 1e-12)
                {
                    signal[i] = (float)y0;
                }
                else
                {
                    double ratio = (x - x0) / (x1 - x0);
                    signal[i] = (float)(y0 + (y1 - y0) * ratio);
                }
            }

            if (useRobustNormalization)
            {
                NormalizeRobustP10P99(signal);
            }
        }

        /// <summary>
        /// Converts a width in minutes to grid points when fixed width is on. Example: 0.2 minutes
        /// on a 1001-point axis spanning 10 minutes gives round(0.2 * 1000 / 10) + 1 = 21. The
        /// result is clamped to between 2 and the axis length. In every other case fallbackPoints
        /// is returned unchanged, even if it is 0.
        /// </summary>
        private static int GetEffectivePeakWidthPoints(int fallbackPoints, double widthMinutes, double[] xAxis, bool useFixedPeakWidth)
        {
            if (useFixedPeakWidth &&
                !double.IsNaN(widthMinutes) &&
                !double.IsInfinity(widthMinutes) &&
                widthMinutes > 0.0 &&
                xAxis != null &&
                xAxis.Length > 1)
            {
                double axisSpan = xAxis[xAxis.Length - 1] - xAxis[0];
                if (axisSpan > 0.0)
                {
                    int widthPoints = (int)Math.Round(widthMinutes * (xAxis.Length - 1) / axisSpan) + 1;
                    return Math.Max(2, Math.Min(xAxis.Length, widthPoints));
                }
            }

            return fallbackPoints;
        }

        /// <summary>
        /// Maps segment indices to times, clamping them into the axis. With a positive fixed width,
        /// the range keeps its centre and takes that width, then shifts inward to stay on the axis.
        /// Example: axis 0 to 10, segment 9.8 to 10.0, width 0.4 gives 9.7 to 10.1, which shifts to
        /// 9.6 to 10.0.
        /// </summary>
        private static AiPredictionRange CreateAiPredictionRange(ScoredIndexRange segment, double[] xAxis, double fixedWidthMinutes)
        {
            int start = Math.Max(0, Math.Min(xAxis.Length - 1, segment.Start));
            int end = Math.Max(start, Math.Min(xAxis.Length - 1, segment.End));
            double rangeStart = xAxis[start];
            double rangeEnd = xAxis[end];

            if (!double.IsNaN(fixedWidthMinutes) &&
                !double.IsInfinity(fixedWidthMinutes) &&
                fixedWidthMinutes > 0.0)
            {
                double axisMin = xAxis[0];
                double axisMax = xAxis[xAxis.Length - 1];
                // The width is capped at the axis span, so the shifts below cannot push the range
                // past the other end.
                double width = Math.Min(fixedWidthMinutes, Math.Max(0.0, axisMax - axisMin));
                double center = (rangeStart + rangeEnd) * 0.5;
                rangeStart = center - width * 0.5;
                rangeEnd = rangeStart + width;

                if (rangeStart < axisMin)
                {
                    rangeStart = axisMin;
                    rangeEnd = axisMin + width;
                }

                if (rangeEnd > axisMax)
                {
                    rangeEnd = axisMax;
                    rangeStart = axisMax - width;
                }
            }

            return new AiPredictionRange
            {
                TimeFrom = rangeStart,
                TimeTo = rangeEnd,
            };
        }

        /// <summary>
        /// Rescales in place: subtracts the 10th percentile, clips at 0, divides by the 99th
        /// percentile of the result and clamps to 0 to 4. Non-finite values are set to the baseline
        /// and so end as 0. A signal with no finite values, or no positive spread, becomes all
        /// zeros.
        /// </summary>
        private static void NormalizeRobustP10P99(float[] signal)
        {
            if (signal == null || signal.Length == 0)
            {
                return;
            }

            double[] finiteValues = signal
                .Where(v => !float.IsNaN(v) && !float.IsInfinity(v))
                .Select(v => (double)v)
                .OrderBy(v => v)
                .ToArray();

            if (finiteValues.Length == 0)
            {
                Array.Clear(signal, 0, signal.Length);
                return;
            }

            double baseline = CalculatePercentile(finiteValues, 0.1);
            double[] corrected = new double[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                double value = signal[i];
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    value = baseline;
                }

                corrected[i] = Math.Max(0.0, value - baseline);
            }

            double[] sortedCorrected = corrected.OrderBy(v => v).ToArray();
            double highPercentile = CalculatePercentile(sortedCorrected, 0.99);
            // The 99th percentile is 0 when nearly every point sits at the baseline, so the
            // maximum is used instead.
            if (highPercentile <= 1e-12)
            {
                highPercentile = sortedCorrected.Length > 0 ? sortedCorrected[sortedCorrected.Length - 1] : 0.0;
            }

            if (highPercentile <= 1e-12)
            {
                Array.Clear(signal, 0, signal.Length);
                return;
            }

            for (int i = 0; i < signal.Length; i++)
            {
                signal[i] = (float)Math.Max(0.0, Math.Min(4.0, corrected[i] / highPercentile));
            }
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. Empty or null input gives 0.
        /// </summary>
        private static double CalculateMedian(IList<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return 0.0;
            }

            double[] sorted = values
                .OrderBy(value => value)
                .ToArray();
            return CalculatePercentile(sorted, 0.5);
        }

        /// <summary>
        /// Linear interpolation between neighbouring ranks; input must already be ascending, which
        /// is not checked. Example: 1, 2, 3, 4, 5 at 0.9 gives position 3.6, so 4 * 0.4 + 5 * 0.6 =
        /// 4.6. The fraction is clamped to 0 to 1, and empty input gives 0.
        /// </summary>
        internal static double CalculatePercentile(IList<double> sortedValues, double fraction)
        {
            if (sortedValues == null || sortedValues.Count == 0)
            {
                return 0.0;
            }

            if (sortedValues.Count == 1)
            {
                return sortedValues[0];
            }

            double clamped = Math.Max(0.0, Math.Min(1.0, fraction));
            double position = clamped * (sortedValues.Count - 1);
            int low = (int)Math.Floor(position);
            int high = Math.Min(sortedValues.Count - 1, low + 1);
            double weight = position - low;
            return sortedValues[low] * (1.0 - weight) + sortedValues[high] * weight;
        }

        /// <summary>
        /// When every value already lies in 0 to 1, the array is returned as is. Otherwise every
        /// value goes through the logistic sigmoid, even those already in range, so 0.5 becomes
        /// about 0.62.
        /// </summary>
        private static float[] ConvertToProbability(float[] values)
        {
            if (values.All(v => v >= 0.0f && v <= 1.0f))
            {
                return values;
            }

            float[] prob = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                double z = values[i];
                prob[i] = (float)(1.0 / (1.0 + Math.Exp(-z)));
            }

            return prob;
        }

        /// <summary>
        /// Finds the run of values at or above the threshold with the largest probability sum. On a
        /// tie the earlier run wins. Returns false when no value reaches the threshold.
        /// </summary>
        private static bool FindBestThresholdSegment(float[] prob, float threshold, out int start, out int end)
        {
            start = 0;
            end = 0;
            int bestStart = -1;
            int bestEnd = -1;
            double bestScore = -1.0;
            int i = 0;

            while (i < prob.Length)
            {
                while (i < prob.Length && prob[i] < threshold)
                {
                    i++;
                }

                if (i >= prob.Length)
                {
                    break;
                }

                int segmentStart = i;
                double score = 0.0;
                while (i < prob.Length && prob[i] >= threshold)
                {
                    score += prob[i];
                    i++;
                }

                int segmentEnd = i - 1;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestStart = segmentStart;
                    bestEnd = segmentEnd;
                }
            }

            if (bestStart < 0)
            {
                return false;
            }

            start = bestStart;
            end = bestEnd;
            return true;
        }

        /// <summary>
        /// Lists runs at or above the threshold, each at least max(2, length / 2048) points long.
        /// Example: 8192 points need runs of at least 4.
        /// </summary>
        private static List<Tuple<int, int>> FindThresholdSegments(float[] prob, float threshold)
        {
            var segments = new List<Tuple<int, int>>();
            if (prob == null || prob.Length == 0)
            {
                return segments;
            }

            int minPoints = Math.Max(2, prob.Length / 2048);
            int i = 0;
            while (i < prob.Length)
            {
                while (i < prob.Length && prob[i] < threshold)
                {
                    i++;
                }

                if (i >= prob.Length)
                {
                    break;
                }

                int start = i;
                while (i < prob.Length && prob[i] >= threshold)
                {
                    i++;
                }

                int end = i - 1;
                if (end - start + 1 >= minPoints)
                {
                    segments.Add(Tuple.Create(start, end));
                }
            }

            return segments;
        }

        /// <summary>
        /// The same runs as FindThresholdSegments, scored by mean probability plus 0.01 * ln(length
        /// + 1). Example: 9 points averaging 0.8 score about 0.823, so length breaks near-ties.
        /// </summary>
        private static List<ScoredIndexRange> FindScoredThresholdSegments(float[] prob, float threshold)
        {
            var segments = new List<ScoredIndexRange>();
            if (prob == null || prob.Length == 0)
            {
                return segments;
            }

            int minPoints = Math.Max(2, prob.Length / 2048);
            int i = 0;
            while (i < prob.Length)
            {
                while (i < prob.Length && prob[i] < threshold)
                {
                    i++;
                }

                if (i >= prob.Length)
                {
                    break;
                }

                int start = i;
                double sum = 0.0;
                while (i < prob.Length && prob[i] >= threshold)
                {
                    sum += prob[i];
                    i++;
                }

                int end = i - 1;
                int length = end - start + 1;
                if (length >= minPoints)
                {
                    segments.Add(new ScoredIndexRange
                    {
                        Start = start,
                        End = end,
                        Score = sum / Math.Max(1, length) + Math.Log(length + 1.0) * 0.01,
                    });
                }
            }

            return segments;
        }

        /// <summary>
        /// Without the quality postprocess, it collects segments at six thresholds, picks
        /// non-overlapping ones by score, and tops up with probability windows when fewer than
        /// desiredPeakCount are found. Returns the segments sorted by start index.
        /// </summary>
        private static List<ScoredIndexRange> SelectPeakSegments(
            float[] prob,
            float[] signal,
            int desiredPeakCount,
            int peakWidthPoints,
            double minimumConfidence,
            bool useFixedPeakWidth,
            bool useQualityPostprocess)
        {
            if (useQualityPostprocess)
            {
                return SelectConfidentPeakSegments(
                    prob,
                    signal,
                    desiredPeakCount,
                    peakWidthPoints,
                    minimumConfidence,
                    useFixedPeakWidth);
            }

            var candidates = new List<ScoredIndexRange>();
            // Lower thresholds widen and merge runs, so each peak can add several nested
            // candidates; AddUniqueCandidate removes exact duplicates.
            float[] thresholds = new[] { 0.5f, 0.45f, 0.4f, 0.35f, 0.3f, 0.25f };
            foreach (float threshold in thresholds)
            {
                foreach (var candidate in FindScoredThresholdSegments(prob, threshold))
                {
                    AddUniqueCandidate(candidates, candidate);
                }
            }

            var selected = SelectNonOverlappingCandidates(candidates, desiredPeakCount);
            if (selected.Count < desiredPeakCount)
            {
                // The width of the extra windows comes from peakWidthPoints, or else the average
                // width of the segments already chosen.
                int width = EstimatePeakWidth(selected, peakWidthPoints, prob.Length);
                selected = FindTopProbabilityWindows(selected, prob, signal, desiredPeakCount, width);
            }

            return selected.OrderBy(r => r.Start).ToList();
        }

        /// <summary>
        /// Keeps runs at or above minimumConfidence, clamped to 0.01 to 0.99, picked greedily by
        /// score. With fixed width, each chosen run becomes a window of the estimated width around
        /// its most intense probable point. A window that overlaps one already placed is dropped,
        /// so fewer than desiredPeakCount may come back.
        /// </summary>
        private static List<ScoredIndexRange> SelectConfidentPeakSegments(
            float[] prob,
            float[] signal,
            int desiredPeakCount,
            int peakWidthPoints,
            double minimumConfidence,
            bool useFixedPeakWidth)
        {
            if (prob == null || prob.Length == 0 || desiredPeakCount <= 0)
            {
                return new List<ScoredIndexRange>();
            }

            float threshold = (float)Math.Max(0.01, Math.Min(0.99, minimumConfidence));
            var candidates = FindScoredThresholdSegments(prob, threshold);
            var selected = SelectNonOverlappingCandidates(candidates, desiredPeakCount);
            // Fixed width needs a peak width above 1 point and at least one segment; otherwise the
            // runs are returned as found.
            if (!useFixedPeakWidth || peakWidthPoints <= 1 || selected.Count == 0)
            {
                return selected.OrderBy(range => range.Start).ToList();
            }

            int width = EstimatePeakWidth(selected, peakWidthPoints, prob.Length);
            var fixedWidthSelected = new List<ScoredIndexRange>();
            // Strongest segments are placed first, so an overlap always discards the weaker
            // window.
            foreach (var segment in selected.OrderByDescending(range => range.Score))
            {
                int center = FindPeakCenter(segment, prob, signal);
                int start = Math.Max(0, center - width / 2);
                // EstimatePeakWidth caps width at prob.Length, so shifting the window left keeps
                // start at or above 0.
                if (start + width > prob.Length)
                {
                    start = prob.Length - width;
                }

                int end = Math.Min(prob.Length - 1, start + width - 1);
                var candidate = new ScoredIndexRange
                {
                    Start = start,
                    End = end,
                    Score = ScoreRange(prob, signal, start, end),
                };

                if (fixedWidthSelected.Any(existing => RangesOverlap(existing, candidate)))
                {
                    continue;
                }

                fixedWidthSelected.Add(candidate);
            }

            return fixedWidthSelected.OrderBy(range => range.Start).ToList();
        }

        /// <summary>
        /// Returns the index in the segment with the largest probability times (1 + signal clamped
        /// to 0 to 4), so a probable point with higher intensity wins. Ties keep the first index.
        /// </summary>
        private static int FindPeakCenter(ScoredIndexRange segment, float[] prob, float[] signal)
        {
            int start = Math.Max(0, segment.Start);
            int end = Math.Min(prob.Length - 1, segment.End);
            int bestIndex = start;
            double bestValue = double.NegativeInfinity;
            for (int i = start; i <= end; i++)
            {
                double intensity = signal != null && i < signal.Length
                    ? 1.0 + Math.Max(0.0, Math.Min(4.0, signal[i]))
                    : 1.0;
                double value = prob[i] * intensity;
                if (value > bestValue)
                {
                    bestValue = value;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Adds the candidate unless one with the same start and end exists, in which case the
        /// higher score is kept on the existing entry. Null and reversed candidates are ignored.
        /// </summary>
        private static void AddUniqueCandidate(List<ScoredIndexRange> candidates, ScoredIndexRange candidate)
        {
            if (candidate == null || candidate.End < candidate.Start)
            {
                return;
            }

            foreach (var existing in candidates)
            {
                if (existing.Start == candidate.Start && existing.End == candidate.End)
                {
                    if (candidate.Score > existing.Score)
                    {
                        existing.Score = candidate.Score;
                    }
                    return;
                }
            }

            candidates.Add(candidate);
        }

        /// <summary>
        /// Greedy choice: highest score first, then wider, skipping any candidate that overlaps a
        /// chosen one, until desiredPeakCount is reached. The chosen entries are copies, so later
        /// score changes do not touch the candidate list.
        /// </summary>
        private static List<ScoredIndexRange> SelectNonOverlappingCandidates(List<ScoredIndexRange> candidates, int desiredPeakCount)
        {
            var selected = new List<ScoredIndexRange>();
            foreach (var candidate in candidates.OrderByDescending(r => r.Score).ThenByDescending(r => r.End - r.Start))
            {
                if (selected.Count >= desiredPeakCount)
                {
                    break;
                }

                bool overlapsSelected = selected.Any(existing => RangesOverlap(existing, candidate));

                if (!overlapsSelected)
                {
                    selected.Add(new ScoredIndexRange
                    {
                        Start = candidate.Start,
                        End = candidate.End,
                        Score = candidate.Score,
                    });
                }
            }

            return selected;
        }

        /// <summary>
        /// Bounds are inclusive; 0 to 5 and 5 to 9 overlap because they share index 5.
        /// </summary>
        private static bool RangesOverlap(ScoredIndexRange a, ScoredIndexRange b)
        {
            return a.Start <= b.End && b.Start <= a.End;
        }

        /// <summary>
        /// Example: peakWidthPoints 0 and segments 10 and 21 points wide average 15.5, which
        /// Math.Round makes 16. With no segments, a 1024-point signal gives 1024 / 128 = 8. The
        /// result is at least 2 and at most the signal length.
        /// </summary>
        private static int EstimatePeakWidth(List<ScoredIndexRange> selected, int peakWidthPoints, int signalLength)
        {
            int width = peakWidthPoints;
            if (width <= 0 && selected != null && selected.Count > 0)
            {
                width = (int)Math.Round(selected.Average(r => Math.Max(1, r.End - r.Start + 1)));
            }

            if (width <= 0)
            {
                width = Math.Max(3, signalLength / 128);
            }

            return Math.Max(2, Math.Min(width, Math.Max(2, signalLength)));
        }

        /// <summary>
        /// Seeds with copies of the already selected ranges, then adds fixed-width windows centred
        /// on local maxima, in the order GetLocalMaxima yields them. Windows overlapping any kept
        /// range are skipped. Keeps the desiredPeakCount best by score, sorted by start index.
        /// </summary>
        private static List<ScoredIndexRange> FindTopProbabilityWindows(
            List<ScoredIndexRange> selected,
            float[] prob,
            float[] signal,
            int desiredPeakCount,
            int width)
        {
            var candidates = new List<ScoredIndexRange>();
            if (selected != null)
            {
                candidates.AddRange(selected.Select(r => new ScoredIndexRange
                {
                    Start = r.Start,
                    End = r.End,
                    Score = r.Score,
                }));
            }

            if (prob == null || prob.Length == 0 || desiredPeakCount <= 0)
            {
                return candidates;
            }

            // Clamping width to the array length keeps start at or above 0 when the window is
            // shifted left.
            width = Math.Max(2, Math.Min(width, prob.Length));
            foreach (int maximum in GetLocalMaxima(prob))
            {
                // Seeds count toward the total, so no windows are added when the seeds already
                // reach desiredPeakCount.
                if (candidates.Count >= desiredPeakCount)
                {
                    break;
                }

                // Example: width 21 on 100 points; a maximum at 5 gives 0 to 20, and a maximum at
                // 95 gives start 85, which shifts to 79 to 99.
                int start = Math.Max(0, maximum - width / 2);
                if (start + width > prob.Length)
                {
                    start = prob.Length - width;
                }

                int end = start + width - 1;
                var candidate = new ScoredIndexRange
                {
                    Start = start,
                    End = end,
                    Score = ScoreRange(prob, signal, start, end),
                };

                if (candidates.Any(r => RangesOverlap(r, candidate)))
                {
                    continue;
                }

                candidates.Add(candidate);
            }

            return candidates
                .OrderByDescending(r => r.Score)
                .Take(desiredPeakCount)
                .OrderBy(r => r.Start)
                .ToList();
        }
    }
}
