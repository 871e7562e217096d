/*
 * Loads application settings from a config.txt file in the executable folder and serves them
 * through static getters. Load first resets every setting to a built-in default. If the file
 * exists, Load reads it as one string and scans it key by key with case-insensitive, line-anchored
 * regular expressions, clamping numbers to fixed ranges; any exception restores all defaults. Most
 * getters call EnsureLoaded, so the file is read on first use and is read again only if Load is
 * called directly. Getters bound values again, resolve relative paths against the executable
 * folder, and map column or field keys onto parallel per-key arrays.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    public static class AppConfig
    {
        /// <summary>
        /// Looked up only in AppDomain.CurrentDomain.BaseDirectory, not in the current working
        /// directory.
        /// </summary>
        private const string ConfigFileName = "config.txt";
        /// <summary>
        /// Serves as the starting value of config_CopilotManualPath and as the file name used by
        /// GetDefaultCopilotManualPath; a bare name resolves against the executable folder.
        /// </summary>
        private const string DefaultCopilotManualFileName = "Multi-ChromatoAnalysT_manual_ver2_0_1_3.html";

        /// <summary>
        /// Nine entries, one per group G1 to G9, indexed by group number minus one.
        /// CreateDefaultSampleGroupColors hands out a clone, so editing config_SampleGroupColors in
        /// place leaves these fallbacks intact for GetSampleGroupColorHex and
        /// GetDefaultSampleGroupColorHex.
        /// </summary>
        private static readonly string[] DefaultSampleGroupColors = new string[] {
            "#1E90FF", "#FF4500", "#2E8B57", "#9400D3", "#DAA520",
            "#FF1493", "#4682B4", "#B22222", "#008B8B"
        };

        /// <summary>
        /// Index i here is index i of config_ShowCompoundColumns, both when
        /// show_compound_&lt;key&gt; lines are read and when GetShowCompoundColumn looks a key up.
        /// CreateDefaultShowCompoundColumns sizes its array from this list, so adding a key
        /// lengthens the defaults too. Keys are compared after non-alphanumerics are stripped, so
        /// two keys that differ only in underscores would resolve to the first one.
        /// </summary>
        private static readonly string[] ShowCompoundColumnKeys = new string[] {
            "id", "compound", "start", "end", "rt", "height", "area", "ranges", "judgement",
            "peak_start", "peak_end", "peak_width", "rt_shift", "comment",
            "q1", "ce", "q3", "color", "istd", "calib", "baseline", "comment2",
            "area_value", "intensity_threshold"
        };

        /// <summary>
        /// Parallel to DefaultDisplayDecimalPlaces: both hold 15 entries in the same order, because
        /// GetDisplayDecimalPlaces uses the index found here to read DefaultDisplayDecimalPlaces[i]
        /// as a fallback.
        /// </summary>
        private static readonly string[] DisplayDecimalKeys = new string[] {
            "sample_conc",
            "start", "end", "rt", "height", "area",
            "peak_start", "peak_end", "peak_width", "rt_shift",
            "q1", "ce", "q3",
            "baseline", "intensity_threshold"
        };

        /// <summary>
        /// Default digits after the decimal point for each DisplayDecimalKeys entry, e.g. 4 for
        /// sample_conc, 0 for height and area, 1 for ce.
        /// </summary>
        private static readonly int[] DefaultDisplayDecimalPlaces = new int[] {
            4,
            2, 2, 2, 0, 0,
            2, 2, 2, 2,
            4, 1, 4,
            0, 0
        };

        /// <summary>
        /// Set only by the dedicated area_unit_base regex in Load, which accepts just 0 or 1; any
        /// other text leaves 0.
        /// </summary>
        public static int config_Area_unit { get; private set; } = 0;//Ares single Absolute/Relative unit 0:Absolute 1:Relative。

        /// <summary>
        /// Read by its own regex that accepts a single digit 0-2; a line such as legend_mode:3
        /// doesn't match, so the value stays 0 instead of being clamped.
        /// </summary>
        public static int config_Legend_mode { get; private set; } = 0;//0:show legend by default, but the display toggles between Legend and color indicator bars. 1:show legend by default, but the display toggles between Legend and X-axis. 2:always show legend.

        public static int config_DataCursor_mode { get; private set; } = 0;//0:show custom data cursor 1:show default data cursor bar 2:no data cursor bar.

        public static int config_AreaFillOpacity { get; private set; } = 30;//Opacity of area fill for peaks. 0-100%.

        public static double config_SmoothSigma { get; private set; } = 1.8;//Gaussian smoothing sigma. Used only when smoothing is applied.

        /// <summary>
        /// Load clamps negatives to 0.0; GetSaturationIntensity also turns NaN or infinity into
        /// 0.0.
        /// </summary>
        public static double config_SaturationIntensity { get; private set; } = 0.0;//Saturation intensity. Disabled at 0.

        public static int config_UseProcessedChromatogramForQuantitation { get; private set; } = 0;//0:raw (off) 1:processed (on).

        public static int config_RawChromatogramLineOpacity { get; private set; } = 40;//Raw XIC line opacity only when processed quantitation is used.

        public static int config_SubtractBaselineForHeightThreshold { get; private set; } = 0;//0:off 1:on. Applies to Height and intensity threshold.

        /// <summary>
        /// Load bounds it to 1-20 and GetMaxPeakCount applies the same bounds again.
        /// </summary>
        public static int config_MaxPeakCount { get; private set; } = 1;//Maximum area count per loaded chromatogram.

        /// <summary>
        /// The upper bound depends on the processor count, both at load and in the getter: with 4
        /// processors, load_sample_parallel_count:8 becomes 2.
        /// </summary>
        public static int config_LoadSampleParallelCount { get; private set; } = 1;//Parallel loading count for sample LCD peaks and neighboring LCD waveforms.

        /// <summary>
        /// GetSampleCacheMaxBytes converts this to bytes.
        /// </summary>
        public static int config_SampleCacheMaxMb { get; private set; } = 0;//Chromatogram/sample cache size [MB]. 0 = no memory cache.

        public static int config_LcdPumpPressure { get; private set; } = 0;//0:hide LCD pump pressure, 1:show LCD pump pressure

        public static int config_LcdTic { get; private set; } = 0;//0:hide LCD TIC, 1:show LCD TIC

        public static double config_TicRtMergeWidthMinutes { get; private set; } = 0.0;//Display-only TIC RT merge width [min]. 0 keeps raw TIC display.

        public static int config_WiffSampleNameMode { get; private set; } = 0;//0:Use the <Name> element directly 1:Use the <Name> element solely to derive just the sample name.

        public static int config_AutopilotEnabled { get; private set; } = 1;//0:disable Autopilot (label area hidden) 1:enable Autopilot (label area shown).

        public static int config_CopilotEnabled { get; private set; } = 1;//0:disable Copilot/manual button 1:enable Copilot/manual button.

        public static int config_AutoPickEnabled { get; private set; } = 1;//0: disable RT-range auto pick 1: enable RT-range auto pick.

        public static double config_AutoPickFromMin { get; private set; } = 0.0;//RT-range auto sampling start [min].

        public static double config_AutoPickToMin { get; private set; } = 60.0;//RT-range auto sampling end [min].

        public static double config_AutoPickWidthMin { get; private set; } = 1.0;//RT-range auto sampling width [min] for assigning candidates to compound rows.

        public static int config_AiPickEnabled { get; private set; } = 1;//0: disable AI Pick 1: enable AI Pick.

        /// <summary>
        /// Its default depends on AI Pick: when ai_pick_enabled reads as 0 and no meta_pick_enabled
        /// line exists, Load sets this to 1.
        /// </summary>
        public static int config_MetaPickEnabled { get; private set; } = 0;//0: disable MetaPick 1: enable MetaPick.

        /// <summary>
        /// Derived in Load from ai_train_mode or, without that line, from ai_train_enabled and
        /// meta_train_enabled.
        /// </summary>
        public static int config_AiTrainMode { get; private set; } = 1;//0: disable Train 1: train AI Pick model 2: train MetaPick model.

        /// <summary>
        /// Load rewrites it from the mode, so it is 1 exactly when config_AiTrainMode is 1.
        /// </summary>
        public static int config_AiTrainEnabled { get; private set; } = 1;//compatibility flag; config_AiTrainMode is authoritative.

        public static int config_PcaEnabled { get; private set; } = 1;//0: disable PCA button 1: enable PCA button.

        public static int config_PcaScoreMode { get; private set; } = 0;//0: LN10_Absolute 1: Relative.

        public static int config_PcaPreprocessMode { get; private set; } = 1;//0: raw 1: L2 normalize 2: Autoscale 3: L2→Autoscale.

        public static int config_PcaMissingValueMode { get; private set; } = 0;//0: zeroized 1: mean substitution.

        public static int config_PcaShowLabels { get; private set; } = 1;//0: hide labels 1: show labels.

        public static int config_PcaGroupMode { get; private set; } = 1;//0: overall 1: per sample group.

        public static int config_PcaPointSize { get; private set; } = 20;//PCA point size [pt]. Permitted range 4 - 80.

        public static int config_PcaPointOpacity { get; private set; } = 90;//PCA point opacity [%]. 0 - 100%.

        /// <summary>
        /// GetSampleGroupColorHex does not consult this count; it resolves G1-G9 whatever the count
        /// is.
        /// </summary>
        public static int config_SampleGroupCount { get; private set; } = 9;//Number of sample group colors available on PCA. 1 - 9.

        /// <summary>
        /// Nine #RRGGBB strings. Load edits the elements in place, which is why each Load starts
        /// from a fresh clone.
        /// </summary>
        public static string[] config_SampleGroupColors { get; private set; } = CreateDefaultSampleGroupColors();

        public static int config_DarkMode { get; private set; } = 0;//0: light mode 1: dark mode.

        public static int config_ShowSampleGroupColumn { get; private set; } = 1;//0: hide Sample Group column 1: show Sample Group column.

        public static int config_ShowSampleConcColumn { get; private set; } = 1;//0: hide Sample Concentration column 1: show Sample Concentration column.

        /// <summary>
        /// 1 shows the column at the same index in ShowCompoundColumnKeys, 0 hides it; read through
        /// GetShowCompoundColumn.
        /// </summary>
        private static int[] config_ShowCompoundColumns = CreateDefaultShowCompoundColumns();

        /// <summary>
        /// Digits for each DisplayDecimalKeys index, each 0-9; read through
        /// GetDisplayDecimalPlaces.
        /// </summary>
        private static int[] config_DisplayDecimalPlaces = CreateDefaultDisplayDecimalPlaces();

        public static int config_AiTrainEpochs { get; private set; } = 600;//AI Pick/MetaPick training epochs.

        public static int config_AiTrainBatchSize { get; private set; } = 8;//AI Pick/MetaPick training batch size.

        public static int config_AiTargetLength { get; private set; } = 2048;//Fixed AI Pick/MetaPick training waveform length.

        public static double config_AiLearningRate { get; private set; } = 0.001;//AI Pick/MetaPick learning rate.

        public static int config_AiUseStepLr { get; private set; } = 1;//Whether to use StepLR.

        public static int config_AiStepSize { get; private set; } = 200;//AI Pick/MetaPick StepLR step size (epochs).

        public static double config_AiGamma { get; private set; } = 0.30;//Gamma of AI Pick/MetaPick StepLR.

        public static double config_AiMaxFinalLoss { get; private set; } = 0.10;//The retraining threshold for the AI Pick/MetaPick final TrainLoss.

        public static int config_AiRejectByLoss { get; private set; } = 1;//0: do not reject by final loss, even if the threshold is exceeded 1: reject when the threshold is exceeded.

        public static double config_AiValidationRatio { get; private set; } = 0.20;//Internal validation ratio. 0: disabled.

        public static int config_AiAugmentationCopies { get; private set; } = 2;//Shared train-only augmentation copies per labeled waveform.

        public static double config_AiRtShiftPercent { get; private set; } = 2.0;//Shared train-only RT-shift range percentage.

        public static double config_AiMinConfidence { get; private set; } = 0.50;//Shared AI acceptance confidence threshold.

        public static double config_AiMinSnr { get; private set; } = 3.0;//Minimum SNR for AI target candidates.

        public static int config_AiUseTrainedPeakWidth { get; private set; } = 1;//Whether to use TargetWidthMin for AI candidate bounds.

        /// <summary>
        /// Resolved by GetAiOnnxDirectory: environment variables are expanded and relative paths
        /// are anchored at the executable folder.
        /// </summary>
        public static string config_AiOnnxDirectory { get; private set; } = "";//Empty uses the onnx subfolder next to the executable.

        public static int config_ScanXicEnabled { get; private set; } = 1;//0: hide SCAN XIC extraction button and do not reload the XIC sheet 1: show SCAN XIC extraction button and retain Scan XIC behavior.

        /// <summary>
        /// An empty value makes GetXicSheetPath return an empty string, which leaves the default to
        /// the caller.
        /// </summary>
        public static string config_XicSheetPath { get; private set; } = "";//Optional XIC.csv, MRMTransitions.csv, or .xlsx path used by SCAN_XIC. Empty uses SCAN_XIC's existing default.

        /// <summary>
        /// A non-empty value that fails to resolve yields an empty string, not the search result.
        /// </summary>
        public static string config_AutopilotPath { get; private set; } = "";//Autopilot step file path (optional). Empty searches ./Autopilot.txt.

        /// <summary>
        /// Unlike the other path settings, this starts non-empty. Only an explicit empty entry,
        /// such as copilot_manual_path: with nothing after it or with "", makes
        /// GetCopilotManualPath return empty.
        /// </summary>
        public static string config_CopilotManualPath { get; private set; } = DefaultCopilotManualFileName;//Copilot manual HTML path (optional).

        /// <summary>
        /// Set in Load's finally block, so a missing or unreadable file still counts as loaded and
        /// EnsureLoaded won't retry; only a direct Load call rereads the file.
        /// </summary>
        private static bool loaded = false;

        /// <summary>
        /// Resets every setting, then overlays what config.txt provides. The resets matter when
        /// Load runs again: without them, a key removed from the file would keep its earlier value.
        /// Defaults are written in three places (the property initializers, this block and the
        /// catch block), so a changed default has to be changed in all three.
        /// </summary>
        public static void Load()
        {
            config_Area_unit = 0;
            config_Legend_mode = 0;
            config_DataCursor_mode = 0;
            config_AreaFillOpacity = 30;
            config_SmoothSigma = 1.8;
            config_SaturationIntensity = 0.0;
            config_UseProcessedChromatogramForQuantitation = 0;
            config_RawChromatogramLineOpacity = 40;
            config_SubtractBaselineForHeightThreshold = 0;
            config_MaxPeakCount = 1;
            config_LoadSampleParallelCount = 1;
            config_SampleCacheMaxMb = 0;
            config_LcdPumpPressure = 0;
            config_LcdTic = 0;
            config_TicRtMergeWidthMinutes = 0.0;
            config_WiffSampleNameMode = 0;
            config_AutopilotEnabled = 1;
            config_CopilotEnabled = 1;
            config_AutoPickEnabled = 1;
            config_AutoPickFromMin = 0.0;
            config_AutoPickToMin = 60.0;
            config_AutoPickWidthMin = 1.0;
            config_AiPickEnabled = 1;
            config_MetaPickEnabled = 0;
            config_AiTrainMode = 1;
            config_AiTrainEnabled = 1;
            config_PcaEnabled = 1;
            config_PcaScoreMode = 0;
            config_PcaPreprocessMode = 1;
            config_PcaMissingValueMode = 0;
            config_PcaShowLabels = 1;
            config_PcaGroupMode = 1;
            config_PcaPointSize = 20;
            config_PcaPointOpacity = 90;
            config_SampleGroupCount = 9;
            config_SampleGroupColors = CreateDefaultSampleGroupColors();
            config_DarkMode = 0;
            config_ShowSampleGroupColumn = 1;
            config_ShowSampleConcColumn = 1;
            config_ShowCompoundColumns = CreateDefaultShowCompoundColumns();
            config_DisplayDecimalPlaces = CreateDefaultDisplayDecimalPlaces();
            config_AiTrainEpochs = 600;
            config_AiTrainBatchSize = 8;
            config_AiTargetLength = 2048;
            config_AiLearningRate = 0.001;
            config_AiUseStepLr = 1;
            config_AiStepSize = 200;
            config_AiGamma = 0.30;
            config_AiMaxFinalLoss = 0.10;
            config_AiRejectByLoss = 1;
            config_AiValidationRatio = 0.20;
            config_AiAugmentationCopies = 2;
            config_AiRtShiftPercent = 2.0;
            config_AiMinConfidence = 0.50;
            config_AiMinSnr = 3.0;
            config_AiUseTrainedPeakWidth = 1;
            config_AiOnnxDirectory = "";
            config_ScanXicEnabled = 1;
            config_XicSheetPath = "";
            config_AutopilotPath = "";
            config_CopilotManualPath = DefaultCopilotManualFileName;

            // All parsing sits in one try block. An exception anywhere, such as an I/O error while
            // reading, discards the values already read and restores every default in the catch.
            try
            {
                // BaseDirectory is the executable's folder, so the file is found the same way
                // whatever the current directory is.
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
                // With no file the defaults stay, and the finally block still marks the settings
                // as loaded.
                if (!System.IO.File.Exists(path))
                    return;

                // Every key pattern uses (?im), so ^ and $ match at each line and key case is
                // ignored. Regex.Match returns the first matching line, so if a key appears twice
                // the earlier line wins.
                string text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);

                // v1.1.8 format:
                // area_unit_base:0 Absolute / 1 LN10_Absolute
                // legend_mode:0 Show legend by default, with clickable toggling between Legend and Color indicator bar / 1 Show Legend by default, but the display toggles between Legend and X-axis / 2 Always display Legend
                // data_cursor_mode:0 Show custom cursor / 1 Show default cursor / 2 Hide cursor
                // area_fill_opacity:0-100
                // smooth_sigma:0.2-10.0
                // process_chrom_for_quantitation:0 raw / 1 processed
                // raw_chromatogram_line_opacity:0-100
                // subtract_baseline_for_height_threshold:0 off / 1 on
                // max_peak_count:1-20
                // load_sample_parallel_count:1-N. N = Environment.ProcessorCount - 2.
                // sample_cache_max_mb:0 disables in-memory cache
                // lcd_pump_pressure:0 hide / 1 show
                // lcd_tic:0 hide / 1 show
                // tic_rt_merge_width_min:0.0-60.0
                // wiff_sample_name_mode:0 Name element / 1 Name element solely to derive sample names
                // autopilot_enabled:0 disabled /1 enabled
                // copilot_enabled:0 disabled /1 enabled
                // auto_pick_enabled:0 disabled /1 enabled
                // auto_pick_from_min:0.0-100000.0
                // auto_pick_to_min:0.0-100000.0
                // auto_pick_width_min:0.000001-100000.0
                // ai_pick_enabled:0 disabled /1 enabled
                // meta_pick_enabled:0 disabled /1 enabled
                // ai_train_mode:0 disabled /1 AI train /2 MetaPick train
                // ai_train_enabled:0 disabled /1 enabled
                // pca_enabled:0 disabled /1 enabled
                // pca_score_mode:0-1. 0 LN10_Absolute, 1 Relative.
                // pca_preprocess_mode:0-3. 0 raw, 1 L2, 2 Autoscale, 3 L2→Autoscale.
                // pca_missing_value_mode:0-1. 0 zeroized, 1 mean substitution.
                // pca_show_labels:0-1
                // pca_group_mode:0-1. 0 overall, 1 per sample group.
                // pca_point_size:4-80. Permitted range.
                // pca_point_opacity:0-100.
                // sample_group_count:1-9.
                // sample_group_color_g1:#RRGGBB ... sample_group_color_g9:#RRGGBB.
                // dark_mode:0 light / 1 dark.
                // show_sample_group:0 hide / 1 show.
                // show_sample_conc:0 hide / 1 show.
                // show_compound_*:0 hide / 1 show.
                // display_decimal_sample_conc:0-9. Integer digits are not limited.
                // display_decimal_*:0-9. Integer digits are not limited.
                // ai_train_epochs:1-100000
                // ai_train_batch_size:1-1024
                // ai_target_len:128-65536
                // ai_learning_rate:0.00000001-10.0
                // ai_use_steplr:0-1
                // ai_step_size:1-100000
                // ai_gamma:0.00000001-10.0
                // ai_max_final_loss:0.00000001-100.0
                // ai_reject_by_loss:0-1
                // ai_validation_ratio:0.0-0.9. 0 disables internal validation.
                // ai_augmentation_copies:0-100.
                // ai_rt_shift_percent:0.0-25.0.
                // ai_min_confidence:0.01-0.99.
                // ai_min_snr:0.0-1000.0.
                // ai_use_trained_peak_width:0-1.
                // ai_onnx_directory:<path>
                // the entry of empty string is also accepted.

                var area_unit_match = Regex.Match(text, @"(?im)^\s*area[\s_]*unit[\s_]*base\s*:[ \t]*([01])\s*$");
                // The match above accepts area_unit_base, Area Unit Base or areaunitbase, because
                // [\s_]* allows underscores, spaces or nothing between words; its value group
                // takes only 0 or 1.
                if (area_unit_match.Success)
                {
                    config_Area_unit = area_unit_match.Groups[1].Value == "1" ? 1 : 0;
                }

                // Only one digit 0-2 can match, so int.Parse cannot fail on the captured group.
                var legend_mode_match = Regex.Match(text, @"(?im)^\s*legend[\s_]*mode\s*:[ \t]*([0-2])\s*$");
                if (legend_mode_match.Success)
                {
                    config_Legend_mode = int.Parse(legend_mode_match.Groups[1].Value);
                }

                // Same scheme as legend_mode: out-of-range digits don't match, and the reset value
                // 0 stays.
                var data_cursor_match = Regex.Match(text, @"(?im)^\s*data[\s_]*cursor[\s_]*mode\s*:[ \t]*([0-2])\s*$");
                if (data_cursor_match.Success)
                {
                    config_DataCursor_mode = int.Parse(data_cursor_match.Groups[1].Value);
                }

                // From here on ReadConfigInt and ReadConfigDouble do the matching. Each receives
                // the current value as its default, so a missing or malformed line keeps the reset
                // value, and numbers outside the range are clamped: area_fill_opacity:150 becomes
                // 100.
                config_AreaFillOpacity = ReadConfigInt(text, @"area[\s_]*fill[\s_]*opacity", config_AreaFillOpacity, 0, 100);
                // The alternation lists accepted spellings. smooth_sigma, smoothing sigma or
                // chromatogram_smooth_sigma all set the same value, and the first line matching
                // any spelling wins.
                config_SmoothSigma = ReadConfigDouble(text, @"(?:smooth[\s_]*sigma|smoothing[\s_]*sigma|chrom(?:atogram)?[\s_]*smooth[\s_]*sigma)", config_SmoothSigma, 0.2, 10.0);
                // The upper bound 1.0e300 leaves large values as given; negative values clamp to
                // 0.0, which keeps saturation disabled.
                config_SaturationIntensity = ReadConfigDouble(text, @"(?:saturation[\s_]*(?:intensity|height|level)|chrom(?:atogram)?[\s_]*saturation)", config_SaturationIntensity, 0.0, 1.0e300);
                config_UseProcessedChromatogramForQuantitation = ReadConfigInt(text, @"(?:use[\s_]*processed[\s_]*chrom(?:atogram)?[\s_]*for[\s_]*quantitation|process[\s_]*chrom(?:atogram)?[\s_]*for[\s_]*quantitation|smoothing[\s_]*saturation[\s_]*quantitation)", config_UseProcessedChromatogramForQuantitation, 0, 1);
                config_RawChromatogramLineOpacity = ReadConfigInt(text, @"(?:raw[\s_]*(?:chrom(?:atogram)?[\s_]*)?line[\s_]*opacity|raw[\s_]*line[\s_]*alpha|raw[\s_]*opacity)", config_RawChromatogramLineOpacity, 0, 100);
                config_SubtractBaselineForHeightThreshold = ReadConfigInt(text, @"(?:subtract[\s_]*baseline[\s_]*for[\s_]*(?:height|threshold)[\s_]*(?:and[\s_]*)?(?:threshold|height)?|height[\s_]*threshold[\s_]*subtract[\s_]*baseline|baseline[\s_]*correct[\s_]*(?:height|threshold)[\s_]*(?:and[\s_]*)?(?:threshold|height)?)", config_SubtractBaselineForHeightThreshold, 0, 1);
                config_MaxPeakCount = ReadConfigInt(text, @"(?:max[\s_]*peak[\s_]*count|max[\s_]*peaks[\s_]*per[\s_]*chrom(?:atogram)?|max[\s_]*area[\s_]*count)", config_MaxPeakCount, 1, 20);
                // The maximum comes from GetMaxLoadSampleParallelCount; 12 processors allow up to
                // 10.
                config_LoadSampleParallelCount = ReadConfigInt(text, @"(?:load[\s_]*sample[\s_]*parallel[\s_]*count|sample[\s_]*load[\s_]*parallel[\s_]*count|lcd[\s_]*parallel[\s_]*load[\s_]*count)", config_LoadSampleParallelCount, 1, GetMaxLoadSampleParallelCount());
                // 1048576 MB is the largest accepted cache size, and 0 turns the memory cache off.
                config_SampleCacheMaxMb = ReadConfigInt(text, @"(?:sample[\s_]*cache[\s_]*max[\s_]*mb|cache[\s_]*max[\s_]*mb|sample[\s_]*cache[\s_]*size[\s_]*mb)", config_SampleCacheMaxMb, 0, 1048576);
                config_LcdPumpPressure = ReadConfigInt(text, @"(?:lcd[\s_]*pump[\s_]*pressure|show[\s_]*lcd[\s_]*pump[\s_]*pressure|pump[\s_]*pressure[\s_]*lcd|lcd[\s_]*pressure)", config_LcdPumpPressure, 0, 1);
                config_LcdTic = ReadConfigInt(text, @"(?:lcd[\s_]*tic|show[\s_]*lcd[\s_]*tic|tic[\s_]*lcd|total[\s_]*ion[\s_]*chrom(?:atogram)?)", config_LcdTic, 0, 1);
                config_TicRtMergeWidthMinutes = ReadConfigDouble(text, @"(?:tic[\s_]*rt[\s_]*merge[\s_]*width[\s_]*(?:min|minutes)|tic[\s_]*merge[\s_]*rt[\s_]*(?:min|minutes))", config_TicRtMergeWidthMinutes, 0.0, 60.0);
                config_WiffSampleNameMode = ReadConfigInt(text, @"(?:wiff[\s_]*sample[\s_]*name[\s_]*(?:mode|source)|wiff[\s_]*name[\s_]*mode)", config_WiffSampleNameMode, 0, 1);
                config_AutopilotEnabled = ReadConfigInt(text, @"(?:autopilot[\s_]*enabled|enable[\s_]*autopilot|auto[\s_]*pilot[\s_]*enabled)", config_AutopilotEnabled, 0, 1);
                config_CopilotEnabled = ReadConfigInt(text, @"(?:copilot[\s_]*enabled|enable[\s_]*copilot)", config_CopilotEnabled, 0, 1);
                config_AutoPickEnabled = ReadConfigInt(text, @"(?:auto[\s_]*pick[\s_]*enabled|enable[\s_]*auto[\s_]*pick)", config_AutoPickEnabled, 0, 1);
                config_AutoPickFromMin = ReadConfigDouble(text, @"(?:auto[\s_]*pick[\s_]*from[\s_]*min|auto[\s_]*pick[\s_]*from)", config_AutoPickFromMin, 0.0, 100000.0);
                config_AutoPickToMin = ReadConfigDouble(text, @"(?:auto[\s_]*pick[\s_]*to[\s_]*min|auto[\s_]*pick[\s_]*to)", config_AutoPickToMin, 0.0, 100000.0);
                config_AutoPickWidthMin = ReadConfigDouble(text, @"(?:auto[\s_]*pick[\s_]*width[\s_]*min|auto[\s_]*pick[\s_]*width)", config_AutoPickWidthMin, 1.0e-8, 100000.0);
                config_AiPickEnabled = ReadConfigInt(text, @"(?:ai[\s_]*pick[\s_]*enabled|enable[\s_]*ai[\s_]*pick)", config_AiPickEnabled, 0, 1);
                // The MetaPick default depends on the AI Pick value read just before. If
                // ai_pick_enabled is 0 and no meta_pick_enabled line exists, MetaPick becomes 1;
                // with AI Pick on, the reset value 0 stays. These two lines must stay in this
                // order.
                config_MetaPickEnabled = ReadConfigInt(text, @"(?:meta[\s_]*pick[\s_]*enabled|enable[\s_]*meta[\s_]*pick)", config_AiPickEnabled == 0 ? 1 : config_MetaPickEnabled, 0, 1);
                // Trace of the train-mode default. With ai_train_enabled:0 and no
                // meta_train_enabled line, legacy_meta_train_enabled defaults to 1 and the mode
                // default is 2. With ai_train_enabled:0 and meta_train_enabled:0, the mode default
                // is 0. With ai_train_enabled absent or 1, it is 1. An ai_train_mode line
                // overrides all of these.
                config_AiTrainEnabled = ReadConfigInt(text, @"(?:ai[\s_]*train[\s_]*enabled|enable[\s_]*ai[\s_]*train)", config_AiTrainEnabled, 0, 1);
                int legacy_meta_train_enabled = ReadConfigInt(text, @"(?:meta[\s_]*train[\s_]*enabled|enable[\s_]*meta[\s_]*train)", config_AiTrainEnabled == 0 ? 1 : 0, 0, 1);
                // ReadAiTrainMode accepts either digits or words for ai_train_mode.
                config_AiTrainMode = ReadAiTrainMode(text, config_AiTrainEnabled != 0 ? 1 : (legacy_meta_train_enabled != 0 ? 2 : 0));
                // Keeps the flag in step with the mode: 1 only for AI Pick training, 0 for
                // MetaPick training or disabled.
                config_AiTrainEnabled = config_AiTrainMode == 1 ? 1 : 0;
                config_PcaEnabled = ReadConfigInt(text, @"(?:pca[\s_]*enabled|enable[\s_]*pca)", config_PcaEnabled, 0, 1);
                config_PcaScoreMode = ReadConfigInt(text, @"(?:pca[\s_]*score[\s_]*mode|pca[\s_]*target[\s_]*mode|pca[\s_]*scores|pca[\s_]*target)", config_PcaScoreMode, 0, 1);
                config_PcaPreprocessMode = ReadConfigInt(text, @"pca[\s_]*preprocess[\s_]*mode", config_PcaPreprocessMode, 0, 3);
                config_PcaMissingValueMode = ReadConfigInt(text, @"pca[\s_]*missing[\s_]*value[\s_]*mode", config_PcaMissingValueMode, 0, 1);
                config_PcaShowLabels = ReadConfigInt(text, @"pca[\s_]*show[\s_]*labels", config_PcaShowLabels, 0, 1);
                config_PcaGroupMode = ReadConfigInt(text, @"pca[\s_]*group[\s_]*mode", config_PcaGroupMode, 0, 1);
                config_PcaPointSize = ReadConfigInt(text, @"pca[\s_]*point[\s_]*size", config_PcaPointSize, 4, 80);
                config_PcaPointOpacity = ReadConfigInt(text, @"pca[\s_]*point[\s_]*opacity", config_PcaPointOpacity, 0, 100);
                config_SampleGroupCount = ReadConfigInt(text, @"(?:sample[\s_]*group[\s_]*count|pca[\s_]*sample[\s_]*group[\s_]*count)", config_SampleGroupCount, 1, 9);
                // Visits all nine slots, not only the first sample_group_count. Each slot accepts
                // three spellings, e.g. sample_group_color_g3, sample_group_g3_color or
                // pca_group_color_g3. The current color is both the string default and the
                // fallback, so a missing or invalid entry such as red or #12345 keeps it.
                for (int i = 0; i < config_SampleGroupColors.Length; i++)
                {
                    // Group numbers start at 1 while the array index starts at 0, so slot i reads
                    // key suffix i + 1.
                    string suffix = (i + 1).ToString();
                    string raw_color = ReadConfigString(text, @"(?:sample[\s_]*group[\s_]*color[\s_]*g" + suffix + @"|sample[\s_]*group[\s_]*g" + suffix + @"[\s_]*color|pca[\s_]*group[\s_]*color[\s_]*g" + suffix + @")", config_SampleGroupColors[i]);
                    // NormalizeColorHex adds a missing # and upper-cases, so ff8800 becomes
                    // #FF8800.
                    config_SampleGroupColors[i] = NormalizeColorHex(raw_color, config_SampleGroupColors[i]);
                }
                config_DarkMode = ReadConfigInt(text, @"(?:dark[\s_]*mode|show[\s_]*dark[\s_]*mode|ui[\s_]*dark[\s_]*mode)", config_DarkMode, 0, 1);
                config_ShowSampleGroupColumn = ReadConfigInt(text, @"show[\s_]*sample[\s_]*group", config_ShowSampleGroupColumn, 0, 1);
                config_ShowSampleConcColumn = ReadConfigInt(text, @"show[\s_]*sample[\s_]*conc(?:entration)?", config_ShowSampleConcColumn, 0, 1);
                // Compound column flags and decimal digits are read key by key into fresh arrays
                // by the two helpers.
                config_ShowCompoundColumns = ReadShowCompoundColumns(text, config_ShowCompoundColumns);
                config_DisplayDecimalPlaces = ReadDisplayDecimalPlaces(text, config_DisplayDecimalPlaces);
                config_AiTrainEpochs = ReadConfigInt(text, @"ai[\s_]*train[\s_]*epochs", config_AiTrainEpochs, 1, 100000);
                config_AiTrainBatchSize = ReadConfigInt(text, @"ai[\s_]*train[\s_]*batch[\s_]*size", config_AiTrainBatchSize, 1, 1024);
                // len(gth)? accepts both ai_target_len and ai_target_length.
                config_AiTargetLength = ReadConfigInt(text, @"ai[\s_]*target[\s_]*len(gth)?", config_AiTargetLength, 128, 65536);
                config_AiLearningRate = ReadConfigDouble(text, @"ai[\s_]*learning[\s_]*rate", config_AiLearningRate, 0.00000001, 10.0);
                config_AiUseStepLr = ReadConfigInt(text, @"ai[\s_]*use[\s_]*steplr", config_AiUseStepLr, 0, 1);
                config_AiStepSize = ReadConfigInt(text, @"ai[\s_]*step[\s_]*size", config_AiStepSize, 1, 100000);
                config_AiGamma = ReadConfigDouble(text, @"ai[\s_]*gamma", config_AiGamma, 0.00000001, 10.0);
                config_AiMaxFinalLoss = ReadConfigDouble(text, @"ai[\s_]*max[\s_]*final[\s_]*loss", config_AiMaxFinalLoss, 0.00000001, 100.0);
                config_AiRejectByLoss = ReadConfigInt(text, @"ai[\s_]*(?:reject[\s_]*by[\s_]*loss|loss[\s_]*rejection[\s_]*enabled)", config_AiRejectByLoss, 0, 1);
                // 0.0 disables internal validation; values above 0.9 clamp to 0.9.
                config_AiValidationRatio = ReadConfigDouble(text, @"ai[\s_]*validation[\s_]*ratio", config_AiValidationRatio, 0.0, 0.9);
                config_AiAugmentationCopies = ReadConfigInt(text, @"ai[\s_]*augmentation[\s_]*copies", config_AiAugmentationCopies, 0, 100);
                config_AiRtShiftPercent = ReadConfigDouble(text, @"ai[\s_]*rt[\s_]*shift[\s_]*percent", config_AiRtShiftPercent, 0.0, 25.0);
                config_AiMinConfidence = ReadConfigDouble(text, @"ai[\s_]*min[\s_]*confidence", config_AiMinConfidence, 0.01, 0.99);
                config_AiMinSnr = ReadConfigDouble(text, @"ai[\s_]*min[\s_]*snr", config_AiMinSnr, 0.0, 1000.0);
                config_AiUseTrainedPeakWidth = ReadConfigInt(text, @"ai[\s_]*use[\s_]*trained[\s_]*peak[\s_]*width", config_AiUseTrainedPeakWidth, 0, 1);
                // String settings are taken as written after trimming and quote stripping; no
                // range or existence check happens here.
                config_AiOnnxDirectory = ReadConfigString(text, @"ai[\s_]*onnx[\s_]*(directory|folder|dir)", config_AiOnnxDirectory);
                config_ScanXicEnabled = ReadConfigInt(text, @"(?:scan[\s_]*xic[\s_]*(?:enabled|extract)|xic[\s_]*extraction[\s_]*enabled|enable[\s_]*scan[\s_]*xic)", config_ScanXicEnabled, 0, 1);
                // Any of scan_xic_sheet, xic_sheet_path or xic_target_sheet/csv/file sets the
                // sheet path.
                config_XicSheetPath = ReadConfigString(text, @"(?:scan[\s_]*xic[\s_]*sheet|xic[\s_]*sheet[\s_]*path|xic[\s_]*target[\s_]*(sheet|csv|file))", config_XicSheetPath);
                config_AutopilotPath = ReadConfigString(text, @"(?:autopilot[\s_]*(path|file|txt)|auto[\s_]*pilot[\s_]*(path|file|txt))", config_AutopilotPath);
                // A line with an empty value matches too and clears the manual path.
                config_CopilotManualPath = ReadConfigString(text, @"(?:copilot[\s_]*manual[\s_]*(?:path|file|html)|manual[\s_]*html[\s_]*path)", config_CopilotManualPath);
            }
            catch
            {
                // Puts back every default, so a read that fails partway leaves no mix of file
                // values and defaults.
                config_Area_unit = 0;
                config_Legend_mode = 0;
                config_DataCursor_mode = 0;
                config_AreaFillOpacity = 30;
                config_SmoothSigma = 1.8;
                config_SaturationIntensity = 0.0;
                config_UseProcessedChromatogramForQuantitation = 0;
                config_RawChromatogramLineOpacity = 40;
                config_SubtractBaselineForHeightThreshold = 0;
                config_MaxPeakCount = 1;
                config_LoadSampleParallelCount = 1;
                config_SampleCacheMaxMb = 0;
                config_LcdPumpPressure = 0;
                config_LcdTic = 0;
                config_TicRtMergeWidthMinutes = 0.0;
                config_WiffSampleNameMode = 0;
                config_AutopilotEnabled = 1;
                config_CopilotEnabled = 1;
                config_AutoPickEnabled = 1;
                config_AutoPickFromMin = 0.0;
                config_AutoPickToMin = 60.0;
                config_AutoPickWidthMin = 1.0;
                config_AiPickEnabled = 1;
                config_MetaPickEnabled = 0;
                config_AiTrainMode = 1;
                config_AiTrainEnabled = 1;
                config_PcaEnabled = 1;
                config_PcaScoreMode = 0;
                config_PcaPreprocessMode = 1;
                config_PcaMissingValueMode = 0;
                config_PcaShowLabels = 1;
                config_PcaGroupMode = 1;
                config_PcaPointSize = 20;
                config_PcaPointOpacity = 90;
                config_SampleGroupCount = 9;
                config_SampleGroupColors = CreateDefaultSampleGroupColors();
                config_DarkMode = 0;
                config_ShowSampleGroupColumn = 1;
                config_ShowSampleConcColumn = 1;
                config_ShowCompoundColumns = CreateDefaultShowCompoundColumns();
                config_DisplayDecimalPlaces = CreateDefaultDisplayDecimalPlaces();
                config_AiTrainEpochs = 600;
                config_AiTrainBatchSize = 8;
                config_AiTargetLength = 2048;
                config_AiLearningRate = 0.001;
                config_AiUseStepLr = 1;
                config_AiStepSize = 200;
                config_AiGamma = 0.30;
                config_AiMaxFinalLoss = 0.10;
                config_AiRejectByLoss = 1;
                config_AiValidationRatio = 0.20;
                config_AiAugmentationCopies = 2;
                config_AiRtShiftPercent = 2.0;
                config_AiMinConfidence = 0.50;
                config_AiMinSnr = 3.0;
                config_AiUseTrainedPeakWidth = 1;
                config_AiOnnxDirectory = "";
                config_ScanXicEnabled = 1;
                config_XicSheetPath = "";
                config_AutopilotPath = "";
                config_CopilotManualPath = DefaultCopilotManualFileName;
            }
            finally
            {
                // Runs on success, on a missing file and on failure alike, so EnsureLoaded stops
                // calling Load after the first attempt.
                loaded = true;
            }
        }

        /// <summary>
        /// Most getters start here, so the first getter call triggers Load.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (!loaded)
                Load();
        }

        /// <summary>
        /// Bounds the value again to 1-20, the same range Load uses.
        /// </summary>
        public static int GetMaxPeakCount()
        {
            EnsureLoaded();
            return Math.Max(1, Math.Min(config_MaxPeakCount, 20));
        }

        /// <summary>
        /// NaN or infinity fall back to 1.8; other values are bounded to 0.2-10.0, the range
        /// smooth_sigma is loaded with.
        /// </summary>
        public static double GetSmoothSigma()
        {
            EnsureLoaded();
            if (double.IsNaN(config_SmoothSigma) || double.IsInfinity(config_SmoothSigma))
                return 1.8;
            return Math.Max(0.2, Math.Min(10.0, config_SmoothSigma));
        }

        /// <summary>
        /// Zero, negative, NaN or infinite values all give 0.0, which means disabled; any positive
        /// finite value passes through unchanged.
        /// </summary>
        public static double GetSaturationIntensity()
        {
            EnsureLoaded();
            if (double.IsNaN(config_SaturationIntensity) || double.IsInfinity(config_SaturationIntensity) || config_SaturationIntensity <= 0.0)
                return 0.0;
            return config_SaturationIntensity;
        }

        public static bool GetUseProcessedChromatogramForQuantitation()
        {
            EnsureLoaded();
            return config_UseProcessedChromatogramForQuantitation != 0;
        }

        public static int GetRawChromatogramLineOpacity()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_RawChromatogramLineOpacity, 100));
        }

        /// <summary>
        /// Maps the 0-100 percentage onto a 0-255 alpha byte. 40 gives 40*255/100 = 102. 50 gives
        /// 127.5, which Math.Round's default midpoint-to-even rule turns into 128. The outer clamp
        /// keeps the cast within byte range.
        /// </summary>
        public static byte GetRawChromatogramLineAlpha()
        {
            int opacity = GetRawChromatogramLineOpacity();
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(opacity * 255.0 / 100.0)));
        }

        public static bool GetSubtractBaselineForHeightThreshold()
        {
            EnsureLoaded();
            return config_SubtractBaselineForHeightThreshold != 0;
        }

        /// <summary>
        /// Bounded by the processor-based maximum at call time, so a stored 6 on a 4-processor
        /// machine gives 2.
        /// </summary>
        public static int GetLoadSampleParallelCount()
        {
            EnsureLoaded();
            return Math.Max(1, Math.Min(config_LoadSampleParallelCount, GetMaxLoadSampleParallelCount()));
        }

        /// <summary>
        /// Leaves two processors free, with a floor of 1: 8 processors give 6, and 1 to 3
        /// processors give 1. Depends only on the machine, so it doesn't load the config.
        /// </summary>
        public static int GetMaxLoadSampleParallelCount()
        {
            return Math.Max(1, Environment.ProcessorCount - 2);
        }

        public static int GetSampleCacheMaxMb()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_SampleCacheMaxMb, 1048576));
        }

        /// <summary>
        /// The multiplication is done in long (1024L), so the 1048576 MB upper limit times
        /// 1024 × 1024 does not overflow an int.
        /// </summary>
        public static long GetSampleCacheMaxBytes()
        {
            // 512 MB gives 512 * 1024 * 1024 = 536,870,912 bytes; 0 gives 0, meaning no memory
            // cache.
            return GetSampleCacheMaxMb() * 1024L * 1024L;
        }

        public static bool GetLcdPumpPressureEnabled()
        {
            EnsureLoaded();
            return config_LcdPumpPressure != 0;
        }

        public static bool GetLcdTicEnabled()
        {
            EnsureLoaded();
            return config_LcdTic != 0;
        }

        public static double GetTicRtMergeWidthMinutes()
        {
            EnsureLoaded();
            return Math.Max(0.0, Math.Min(config_TicRtMergeWidthMinutes, 60.0));
        }

        /// <summary>
        /// Any stored value other than 1 is reported as 0.
        /// </summary>
        public static int GetWiffSampleNameMode()
        {
            EnsureLoaded();
            return config_WiffSampleNameMode == 1 ? 1 : 0;
        }

        public static bool GetAutopilotEnabled()
        {
            EnsureLoaded();
            return config_AutopilotEnabled != 0;
        }

        public static bool GetCopilotEnabled()
        {
            EnsureLoaded();
            return config_CopilotEnabled != 0;
        }

        public static bool GetAiPickEnabled()
        {
            EnsureLoaded();
            return config_AiPickEnabled != 0;
        }

        public static bool GetAutoPickEnabled()
        {
            EnsureLoaded();
            return config_AutoPickEnabled != 0;
        }

        /// <summary>
        /// From and To are each bounded to 0-100000 on their own; no ordering between them is
        /// applied here.
        /// </summary>
        public static double GetAutoPickFromMin()
        {
            EnsureLoaded();
            return Math.Max(0.0, Math.Min(config_AutoPickFromMin, 100000.0));
        }

        public static double GetAutoPickToMin()
        {
            EnsureLoaded();
            return Math.Max(0.0, Math.Min(config_AutoPickToMin, 100000.0));
        }

        /// <summary>
        /// The lower bound 1.0e-8 keeps the width above zero, matching the load range.
        /// </summary>
        public static double GetAutoPickWidthMin()
        {
            EnsureLoaded();
            return Math.Max(1.0e-8, Math.Min(config_AutoPickWidthMin, 100000.0));
        }

        public static bool GetMetaPickEnabled()
        {
            EnsureLoaded();
            return config_MetaPickEnabled != 0;
        }

        /// <summary>
        /// True if AI Pick or MetaPick is enabled, or both.
        /// </summary>
        public static bool GetAnyPickEnabled()
        {
            EnsureLoaded();
            return config_AiPickEnabled != 0 || config_MetaPickEnabled != 0;
        }

        /// <summary>
        /// Clamps to 0-2: 0 no training, 1 AI Pick training, 2 MetaPick training.
        /// </summary>
        public static int GetAiTrainMode()
        {
            EnsureLoaded();
            if (config_AiTrainMode < 0) return 0;
            if (config_AiTrainMode > 2) return 2;
            return config_AiTrainMode;
        }

        /// <summary>
        /// True only for mode 1. It cannot be true together with GetMetaTrainEnabled, since both
        /// read the same mode.
        /// </summary>
        public static bool GetAiTrainEnabled()
        {
            EnsureLoaded();
            return GetAiTrainMode() == 1;
        }

        public static bool GetMetaTrainEnabled()
        {
            EnsureLoaded();
            return GetAiTrainMode() == 2;
        }

        public static bool GetPcaEnabled()
        {
            EnsureLoaded();
            return config_PcaEnabled != 0;
        }

        public static int GetPcaScoreMode()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_PcaScoreMode, 1));
        }

        public static int GetPcaPreprocessMode()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_PcaPreprocessMode, 3));
        }

        public static int GetPcaMissingValueMode()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_PcaMissingValueMode, 1));
        }

        public static bool GetPcaShowLabels()
        {
            EnsureLoaded();
            return config_PcaShowLabels != 0;
        }

        public static int GetPcaGroupMode()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_PcaGroupMode, 1));
        }

        public static int GetPcaPointSize()
        {
            EnsureLoaded();
            return Math.Max(4, Math.Min(config_PcaPointSize, 80));
        }

        public static int GetPcaPointOpacity()
        {
            EnsureLoaded();
            return Math.Max(0, Math.Min(config_PcaPointOpacity, 100));
        }

        public static int GetSampleGroupCount()
        {
            EnsureLoaded();
            return Math.Max(1, Math.Min(config_SampleGroupCount, 9));
        }

        /// <summary>
        /// The name is trimmed and upper-cased, so " g3 " and "G3" both reach slot 3 (index 2). CC
        /// gets its own fixed dark gray. G followed by 1-9 gets the configured color; anything
        /// else, including null, empty, G0, G10 or X1, gets #808080.
        /// </summary>
        public static string GetSampleGroupColorHex(string groupName)
        {
            EnsureLoaded();
            string g = (groupName ?? "").Trim().ToUpperInvariant();
            if (g == "CC") return "#333333";
            if (g.Length >= 2 && g[0] == 'G')
            {
                int number;
                if (int.TryParse(g.Substring(1), out number) && number >= 1 && number <= 9)
                {
                    // Validated again against the built-in color for the slot, so the result is a
                    // #RRGGBB string even if the stored entry is not.
                    return NormalizeColorHex(config_SampleGroupColors[number - 1], DefaultSampleGroupColors[number - 1]);
                }
            }
            return "#808080";
        }

        /// <summary>
        /// Out-of-range numbers are pulled to 1 or 9: 0 gives group 1's color and 12 gives group
        /// 9's. Doesn't read the config, so it returns the built-in colors even after
        /// customization.
        /// </summary>
        public static string GetDefaultSampleGroupColorHex(int groupNumber)
        {
            if (groupNumber < 1) groupNumber = 1;
            if (groupNumber > 9) groupNumber = 9;
            return DefaultSampleGroupColors[groupNumber - 1];
        }

        public static bool GetShowSampleGroupColumn()
        {
            EnsureLoaded();
            return config_ShowSampleGroupColumn != 0;
        }

        public static bool GetDarkModeEnabled()
        {
            EnsureLoaded();
            return config_DarkMode != 0;
        }

        public static bool GetShowSampleConcColumn()
        {
            EnsureLoaded();
            return config_ShowSampleConcColumn != 0;
        }

        /// <summary>
        /// The requested key and each known key are normalized by stripping non-alphanumerics and
        /// lower-casing, so Peak Start, peak-start and PEAK_START all find peak_start. Unknown keys
        /// return true, so a column with no setting is shown.
        /// </summary>
        public static bool GetShowCompoundColumn(string columnKey)
        {
            EnsureLoaded();
            string target = NormalizeShowColumnKey(columnKey);
            for (int i = 0; i < ShowCompoundColumnKeys.Length; i++)
            {
                if (NormalizeShowColumnKey(ShowCompoundColumnKeys[i]) == target)
                {
                    // If the flags array is missing or shorter than the key list, a known key
                    // reports hidden, not shown.
                    return config_ShowCompoundColumns != null && i < config_ShowCompoundColumns.Length && config_ShowCompoundColumns[i] != 0;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same normalization and linear search as GetShowCompoundColumn. An unknown key
        /// gives 2 digits. A known key gives its configured value bounded to 0-9.
        /// </summary>
        public static int GetDisplayDecimalPlaces(string fieldKey)
        {
            EnsureLoaded();
            string target = NormalizeShowColumnKey(fieldKey);
            for (int i = 0; i < DisplayDecimalKeys.Length; i++)
            {
                if (NormalizeShowColumnKey(DisplayDecimalKeys[i]) == target)
                {
                    // This fallback uses the built-in default for that index, not 2.
                    if (config_DisplayDecimalPlaces == null || i >= config_DisplayDecimalPlaces.Length)
                        return DefaultDisplayDecimalPlaces[i];
                    return Math.Max(0, Math.Min(9, config_DisplayDecimalPlaces[i]));
                }
            }

            return 2;
        }

        /// <summary>
        /// Rounds first with MidpointRounding.AwayFromZero, so halves move away from zero, then
        /// prints exactly that many digits in invariant culture. 1234.5 for height (0 digits)
        /// becomes 1235 and prints as 1235, or as 1,235 with separators. An unknown key uses 2
        /// digits, so 3.14159 prints as 3.14.
        /// </summary>
        public static string FormatDisplayNumber(double value, string fieldKey, bool useThousandsSeparator = false)
        {
            int decimals = GetDisplayDecimalPlaces(fieldKey);
            double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            // F fixes the decimals without grouping; N adds comma group separators under the
            // invariant culture.
            string format = (useThousandsSeparator ? "N" : "F") + decimals.ToString(CultureInfo.InvariantCulture);
            return rounded.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reformats a number held as text. Empty or whitespace input returns an empty string. Text
        /// that none of the parses accept is returned as given, untrimmed.
        /// </summary>
        public static string FormatDisplayNumericText(string value, string fieldKey, bool useThousandsSeparator = false)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0)
                return "";

            double number;
            // Four attempts in order: float style in invariant then current culture, then styles
            // that also allow thousands separators in the same two cultures. Float style rejects
            // group separators, so 1,234.5 is read as 1234.5 only by the third try. Under a
            // comma-decimal current culture, 2,5 is read as 2.5 by the second try, before the
            // third could read it as 25.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number) ||
                double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number) ||
                double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out number))
            {
                return FormatDisplayNumber(number, fieldKey, useThousandsSeparator);
            }

            return value ?? "";
        }

        /// <summary>
        /// A folder named onnx under the executable folder; used when no directory is configured or
        /// when resolving one fails.
        /// </summary>
        public static string GetDefaultAiOnnxDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onnx");
        }

        /// <summary>
        /// Resolution steps: trim; if empty, use the default folder; otherwise expand %VARIABLES%,
        /// anchor a relative path at the executable folder and normalize it with GetFullPath. An
        /// exception, such as one from invalid path characters, falls back to the default folder.
        /// Whether the folder exists isn't checked.
        /// </summary>
        public static string GetAiOnnxDirectory()
        {
            EnsureLoaded();
            string path = (config_AiOnnxDirectory ?? "").Trim();
            if (path.Length == 0)
                return GetDefaultAiOnnxDirectory();

            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return Path.GetFullPath(path);
            }
            catch
            {
                return GetDefaultAiOnnxDirectory();
            }
        }

        /// <summary>
        /// Searches the executable folder and up to six parents for the file. If the file is found
        /// nowhere, it still returns the path next to the executable.
        /// </summary>
        public static string GetDefaultXicSheetPath()
        {
            string found = FindFileUpward(AppDomain.CurrentDomain.BaseDirectory, "XIC_MPST000148.csv", 6);
            if (!string.IsNullOrEmpty(found))
                return found;

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XIC_MPST000148.csv");
        }

        public static bool GetScanXicEnabled()
        {
            EnsureLoaded();
            return config_ScanXicEnabled != 0;
        }

        /// <summary>
        /// Follows the same steps as GetAiOnnxDirectory, but an empty setting and a failure both
        /// return an empty string, leaving the choice of default to the caller.
        /// </summary>
        public static string GetXicSheetPath()
        {
            EnsureLoaded();
            string path = (config_XicSheetPath ?? "").Trim();
            if (path.Length == 0)
                return "";

            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return Path.GetFullPath(path);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns an empty string while Scan XIC is off, so the sheet path is handed out only when
        /// the feature is enabled.
        /// </summary>
        public static string GetXicSheetPathForExtraction()
        {
            return GetScanXicEnabled() ? GetXicSheetPath() : "";
        }

        /// <summary>
        /// Searches upward for Autopilot.txt in the same way as the XIC default, falling back to
        /// the path next to the executable.
        /// </summary>
        public static string GetDefaultAutopilotPath()
        {
            string found = FindFileUpward(AppDomain.CurrentDomain.BaseDirectory, "Autopilot.txt", 6);
            if (!string.IsNullOrEmpty(found))
                return found;

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autopilot.txt");
        }

        /// <summary>
        /// An empty setting falls back to the upward search for Autopilot.txt. A non-empty setting
        /// that fails to resolve returns an empty string instead.
        /// </summary>
        public static string GetAutopilotPath()
        {
            EnsureLoaded();
            string path = (config_AutopilotPath ?? "").Trim();
            if (path.Length == 0)
                return GetDefaultAutopilotPath();

            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return Path.GetFullPath(path);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The built-in manual location; GetCopilotManualPath does not fall back to it.
        /// </summary>
        public static string GetDefaultCopilotManualPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultCopilotManualFileName);
        }

        /// <summary>
        /// Because the setting starts as the built-in file name, a config file with no manual entry
        /// still resolves to that file in the executable folder. An explicitly empty entry, or a
        /// failure, returns an empty string.
        /// </summary>
        public static string GetCopilotManualPath()
        {
            EnsureLoaded();
            string path = (config_CopilotManualPath ?? "").Trim();
            if (path.Length == 0)
                return "";

            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return Path.GetFullPath(path);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks startDirectory and then each parent up to maxDepth levels higher, so maxDepth 6
        /// means at most seven folders; it stops early at the root, where Parent is null. Returns
        /// the first existing candidate, or null if none exists or an exception occurs.
        /// </summary>
        private static string FindFileUpward(string startDirectory, string fileName, int maxDepth)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(startDirectory);
                for (int i = 0; dir != null && i <= maxDepth; dir = dir.Parent, i++)
                {
                    string candidate = Path.Combine(dir.FullName, fileName);
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
            catch
            {
                // Ignore directory traversal errors.
            }

            return null;
        }

        /// <summary>
        /// Builds a line-anchored pattern: optional leading whitespace, the key, optional
        /// whitespace, a colon, spaces or tabs, then an optionally signed integer and only trailing
        /// whitespace. area_fill_opacity: 30 matches; 30.5, 30% or a trailing note don't, and the
        /// default is returned. The key is inserted as regex text, so callers pass patterns, not
        /// plain names.
        /// </summary>
        private static int ReadConfigInt(string text, string keyPattern, int defaultValue, int min, int max)
        {
            // Line start sample:
            // area_fill_opacity:30
            // smooth_sigma:1.8
            // process_chrom_for_quantitation:0
            // raw_chromatogram_line_opacity:40
            var match = Regex.Match(
                text,
                @"(?im)^\s*" + keyPattern + @"\s*:[ \t]*(?<value>[-+]?\d+)\s*$");

            if (!match.Success)
                return defaultValue;

            int value;
            // The regex allows any number of digits, so a value too big for int, such as
            // 99999999999, fails TryParse and gives the default rather than max.
            if (!int.TryParse(match.Groups["value"].Value, out value))
                return defaultValue;

            // With min 0 and max 100, -5 gives 0 and 250 gives 100.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Unlike ReadConfigInt, the value may be any text. Steps: bound the fallback to 0-2, match
        /// the first ai_train_mode line, strip quotes, try an integer (clamped, so 5 gives 2 and -1
        /// gives 0), then try word prefixes. MetaPick gives 2, "ai" gives 1, off gives 0, and train
        /// keeps the fallback.
        /// </summary>
        private static int ReadAiTrainMode(string text, int defaultValue)
        {
            defaultValue = NormalizeAiTrainMode(defaultValue);
            var match = Regex.Match(text ?? "", @"(?im)^\s*ai[\s_]*train[\s_]*mode\s*:[ \t]*(?<value>.+?)\s*$");
            if (!match.Success)
                return defaultValue;

            string rawValue = StripConfigQuotes(match.Groups["value"].Value.Trim());
            int parsed;
            if (int.TryParse(rawValue, out parsed))
                return NormalizeAiTrainMode(parsed);

            string normalized = rawValue.Trim().ToLowerInvariant();
            if (normalized.StartsWith("disable") || normalized.StartsWith("off") || normalized.StartsWith("none"))
                return 0;
            if (normalized.StartsWith("meta"))
                return 2;
            if (normalized.StartsWith("ai"))
                return 1;
            return defaultValue;
        }

        private static int NormalizeAiTrainMode(int value)
        {
            if (value < 0) return 0;
            if (value > 2) return 2;
            return value;
        }

        /// <summary>
        /// Accepts an optional sign, digits, an optional fraction and an optional exponent, such as
        /// 1.8, -0.5 or 2e-3. A leading dot (.5) or a comma decimal (1,8) doesn't match, so the
        /// default is kept.
        /// </summary>
        private static double ReadConfigDouble(string text, string keyPattern, double defaultValue, double min, double max)
        {
            // Line start sample:
            // smooth_sigma:1.8
            // saturation_level:0.0
            var match = Regex.Match(
                text,
                @"(?im)^\s*" + keyPattern + @"\s*:[ \t]*(?<value>[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)\s*$");

            if (!match.Success)
                return defaultValue;

            double value;
            string raw = match.Groups["value"].Value;
            // The regex already limits the text to dot notation; the current-culture parse runs
            // only if the invariant one fails.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return defaultValue;
            }

            // Clamped like ReadConfigInt: smooth_sigma:0.1 gives 0.2.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// The value is everything after the first colon that follows the key, up to trailing
        /// whitespace, so a Windows path with its own colon, such as C:\models\, survives. An empty
        /// value still matches and returns empty, which is how a path setting is cleared. Matching
        /// quotes are removed: "C:\My Models" gives C:\My Models.
        /// </summary>
        private static string ReadConfigString(string text, string keyPattern, string defaultValue)
        {
            // Line start sample:
            // ai_onnx_directory:C:\models\
            var match = Regex.Match(
                text,
                @"(?im)^\s*" + keyPattern + @"\s*:[ \t]*(?<value>.*?)\s*$");

            if (!match.Success)
                return defaultValue;

            return StripConfigQuotes(match.Groups["value"].Value.Trim());
        }

        /// <summary>
        /// Returns a copy, so edits to the result never reach DefaultSampleGroupColors.
        /// </summary>
        private static string[] CreateDefaultSampleGroupColors()
        {
            return (string[])DefaultSampleGroupColors.Clone();
        }

        /// <summary>
        /// One entry per ShowCompoundColumnKeys key, each 1 (shown).
        /// </summary>
        private static int[] CreateDefaultShowCompoundColumns()
        {
            int[] values = new int[ShowCompoundColumnKeys.Length];
            for (int i = 0; i < values.Length; i++) values[i] = 1;
            return values;
        }

        /// <summary>
        /// Starts from a copy of the given flags when their length matches the key list, otherwise
        /// from all-shown defaults, and never writes into the caller's array. For each key it reads
        /// show_compound_&lt;key&gt; with flexible separators, such as show_compound_peak_start or
        /// show compound peak start, and clamps integers to 0 or 1.
        /// </summary>
        private static int[] ReadShowCompoundColumns(string text, int[] defaults)
        {
            int[] values = defaults != null && defaults.Length == ShowCompoundColumnKeys.Length ? (int[])defaults.Clone() : CreateDefaultShowCompoundColumns();
            for (int i = 0; i < ShowCompoundColumnKeys.Length; i++)
            {
                string pattern = @"show[\s_]*compound[\s_]*" + BuildShowColumnKeyPattern(ShowCompoundColumnKeys[i]);
                values[i] = ReadConfigInt(text, pattern, values[i], 0, 1);
            }
            return values;
        }

        /// <summary>
        /// A copy, so later edits leave DefaultDisplayDecimalPlaces unchanged.
        /// </summary>
        private static int[] CreateDefaultDisplayDecimalPlaces()
        {
            return (int[])DefaultDisplayDecimalPlaces.Clone();
        }

        /// <summary>
        /// Reads display_decimal_&lt;key&gt; lines in the same way as ReadShowCompoundColumns,
        /// clamped to 0-9: display_decimal_rt:12 gives 9 and display_decimal_rt:-1 gives 0.
        /// </summary>
        private static int[] ReadDisplayDecimalPlaces(string text, int[] defaults)
        {
            int[] values = defaults != null && defaults.Length == DisplayDecimalKeys.Length ? (int[])defaults.Clone() : CreateDefaultDisplayDecimalPlaces();
            for (int i = 0; i < DisplayDecimalKeys.Length; i++)
            {
                string pattern = @"display[\s_]*decimal[\s_]*" + BuildShowColumnKeyPattern(DisplayDecimalKeys[i]);
                values[i] = ReadConfigInt(text, pattern, values[i], 0, 9);
            }
            return values;
        }

        /// <summary>
        /// Escapes regex characters in the key, then lets each underscore match any run of spaces
        /// or underscores, including none: peak_start becomes peak[\s_]*start. The reader appends
        /// \s*: after the key, so comment doesn't match a comment2 line and area doesn't match
        /// area_value.
        /// </summary>
        private static string BuildShowColumnKeyPattern(string key)
        {
            return Regex.Escape(key ?? "").Replace("_", @"[\s_]*");
        }

        /// <summary>
        /// Drops every non-alphanumeric character and lower-cases: Peak_Start, peak start and
        /// PEAKSTART all become peakstart. Null becomes empty.
        /// </summary>
        private static string NormalizeShowColumnKey(string key)
        {
            return Regex.Replace(key ?? "", @"[^A-Za-z0-9]+", "").ToLowerInvariant();
        }

        /// <summary>
        /// Trims, adds a leading # when missing, requires exactly six hex digits, then upper-cases.
        /// 1e90ff gives #1E90FF. Empty, #FFF, #GGGGGG and eight-digit forms give the fallback.
        /// </summary>
        private static string NormalizeColorHex(string color, string fallback)
        {
            string c = (color ?? "").Trim();
            if (c.Length == 0) return fallback;
            if (!c.StartsWith("#")) c = "#" + c;
            if (!Regex.IsMatch(c, @"^#[0-9A-Fa-f]{6}$")) return fallback;
            return c.ToUpperInvariant();
        }

        /// <summary>
        /// Null gives an empty string. Otherwise trims, removes one pair of matching double or
        /// single quotes and trims again, so "  x  " gives x. A lone quote character or mismatched
        /// quotes such as "x' stay as they are.
        /// </summary>
        internal static string StripConfigQuotes(string value)
        {
            if (value == null)
                return "";

            value = value.Trim();
            if (value.Length >= 2)
            {
                if ((value[0] == '"' && value[value.Length - 1] == '"') ||
                    (value[0] == '\'' && value[value.Length - 1] == '\''))
                {
                    return value.Substring(1, value.Length - 2).Trim();
                }
            }

            return value;
        }
    }
}
