/*
 * Backs a settings window that reads a key/value text file beside the executable, shows each value
 * in a control, and writes edited values back into the same file. On load, the license file fills
 * the serial and passcode boxes, the list controls are filled, and the config text is searched key
 * by key with regular expressions. Each value is clamped into range and pushed into its control
 * through SafeSet methods that swallow their own errors; a missing or unreadable file gives the
 * default constants instead. Save reads every control and refuses out-of-range input with a
 * message. It then rewrites or appends one line per key, keeping other lines and the file's
 * newline style, reloads the shared config and refreshes loaded samples and charts.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ComponentAnalysisEditor
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Both files are looked up in AppDomain.CurrentDomain.BaseDirectory, not the working
        /// directory. The license file only fills the serial and passcode boxes and is not written
        /// anywhere in this window.
        /// </summary>
        private const string LicenseFileName = "license.txt";
        /// <summary>
        /// The config file is parsed in LoadConfig and rewritten in SaveButton_Click. Each key is
        /// upserted separately, so lines for keys this window does not handle pass through a save
        /// unchanged.
        /// </summary>
        private const string ConfigFileName = "config.txt";
        private const int DefaultAreaUnitBase = 0; // 0=min, 1=sec
        private const int DefaultLegendMode = 0; // 0=both, 1=sample, 2=compound
        /// <summary>
        /// Uses the index scheme of ParseDataCursorModeFromText: 0 for text starting with same or
        /// both, 1 for sample, 2 for compound. Numbers outside 0..2 fall back to this value.
        /// </summary>
        private const int DefaultDataCursorMode = 0;
        /// <summary>
        /// A percent value, matched against the fill-opacity combo items by their parsed text, such
        /// as 30%. The loader clamps the stored value to 0..100.
        /// </summary>
        private const int DefaultAreaFillOpacity = 30;
        /// <summary>
        /// The loader clamps sigma to 0.2..10.0 and Save rejects input outside that range. Changing
        /// it only triggers area recalculation when processed chromatograms are used for
        /// quantitation both before and after saving.
        /// </summary>
        private const double DefaultSmoothSigma = 1.8;
        /// <summary>
        /// The accepted range is 0 up to 1e300. A negative, NaN or infinite value is replaced by
        /// this default when shown.
        /// </summary>
        private const double DefaultSaturationIntensity = 0.0;
        /// <summary>
        /// Flags are stored as 0 or 1, and the SafeSet methods treat any non-zero value as checked.
        /// </summary>
        private const int DefaultUseProcessedChromatogramForQuantitation = 0;
        private const int DefaultRawLineOpacity = 40;
        private const int DefaultSubtractBaselineForHeightThreshold = 0;
        /// <summary>
        /// The loader and Save both bound this to 1..20. The combo index is the count minus one, so
        /// the combo has to list 1..20 in that order.
        /// </summary>
        private const int DefaultMaxPeakCount = 1;
        /// <summary>
        /// The upper bound comes from AppConfig.GetMaxLoadSampleParallelCount at run time. The
        /// combo is filled with 1 up to that maximum before any config value is applied.
        /// </summary>
        private const int DefaultLoadSampleParallelCount = 1;
        /// <summary>
        /// Megabytes, bounded to 0..1048576 (1024 * 1024). The value is matched against combo item
        /// Tags, and the first item is chosen when no Tag equals it.
        /// </summary>
        private const int DefaultSampleCacheMaxMb = 0;
        private const int DefaultLcdPumpPressure = 0;
        private const int DefaultLcdTic = 0;
        /// <summary>
        /// Minutes, capped at DefaultAutoPickToMin (60) on both load and save. Save also treats an
        /// empty box as this default.
        /// </summary>
        private const double DefaultTicRtMergeWidthMinutes = 0.0;
        private const int DefaultWiffSampleNameMode = 0;
        private const int DefaultScanXicEnabled = 1;
        private const int DefaultAutopilotEnabled = 1;
        private const int DefaultCopilotEnabled = 1;
        private const int DefaultAutoPickEnabled = 1;
        /// <summary>
        /// The auto-pick window is in minutes. From and To accept 0..100000, and Width must be at
        /// least 1e-8.
        /// </summary>
        private const double DefaultAutoPickFromMin = 0.0;
        private const double DefaultAutoPickToMin = 60.0;
        private const double DefaultAutoPickWidthMin = 1.0;
        /// <summary>
        /// When meta_pick_enabled is absent, its default is the inverse of the AI pick flag. So a
        /// file with ai_pick_enabled: 0 and no meta key turns meta pick on.
        /// </summary>
        private const int DefaultAiPickUseAi = 1;
        private const int DefaultAiPickUseMeta = 0;
        /// <summary>
        /// Training mode: 0 = disabled, 1 = AI, 2 = meta, matching the three radio buttons. Values
        /// outside 0..2 are normalized to this default.
        /// </summary>
        private const int DefaultAiTrainMode = 1;
        /// <summary>
        /// The PCA settings are combo positions: score mode 0..1, preprocess mode 0..3,
        /// missing-value mode 0..1 and group mode 0..1. Out-of-range values revert to these
        /// defaults.
        /// </summary>
        private const int DefaultPcaEnabled = 1;
        private const int DefaultPcaScoreMode = 0;
        private const int DefaultPcaPreprocessMode = 1;
        private const int DefaultPcaMissingValueMode = 0;
        private const int DefaultPcaShowLabels = 1;
        private const int DefaultPcaGroupMode = 1;
        /// <summary>
        /// Point size must be 4..80 and opacity 0..100 percent. Both are clamped by the loader and
        /// by SafeSetPcaPointOptions, and rejected by Save.
        /// </summary>
        private const int DefaultPcaPointSize = 20;
        private const int DefaultPcaPointOpacity = 90;
        /// <summary>
        /// A group count of 1..9 selects combo index count minus one. All nine color boxes are
        /// shown and saved regardless of the count.
        /// </summary>
        private const int DefaultSampleGroupCount = 9;
        /// <summary>
        /// Suffixes for show_compound_&lt;key&gt; lines. Their order must match
        /// GetShowCompoundColumnChecks entry for entry, because both loading and saving pair a key
        /// with a checkbox by index.
        /// </summary>
        private static readonly string[] ShowCompoundColumnConfigKeys = new[] {
            "id", "compound", "start", "end", "rt", "height", "area", "ranges", "judgement", "peak_start", "peak_end", "peak_width", "rt_shift", "comment", "q1", "ce", "q3", "color", "istd", "calib", "baseline", "comment2", "area_value", "intensity_threshold" };
        /// <summary>
        /// Suffixes for display_decimal_&lt;key&gt; lines, aligned by index with
        /// GetDisplayDecimalCombos and DefaultDisplayDecimalPlaces; all three hold 15 entries.
        /// </summary>
        private static readonly string[] DisplayDecimalConfigKeys = new[] {
            "sample_conc", "start", "end", "rt", "height", "area", "peak_start", "peak_end", "peak_width", "rt_shift", "q1", "ce", "q3", "baseline", "intensity_threshold" };
        /// <summary>
        /// Default decimal places per key, in the same order: for example sample_conc 4, start 2,
        /// height 0. GetDefaultDisplayDecimalPlaces hands out copies, so callers can overwrite
        /// entries freely.
        /// </summary>
        private static readonly int[] DefaultDisplayDecimalPlaces = new[] { 4, 2, 2, 2, 0, 0, 2, 2, 2, 2, 4, 1, 4, 0, 0 };
        private const int DefaultDarkMode = 0;
        private const int DefaultShowSampleGroup = 1;
        private const int DefaultShowSampleConc = 1;
        /// <summary>
        /// AI training bounds used on load and on save: epochs 1..100000, batch size 1..1024,
        /// target length 128..65536, learning rate and gamma 1e-8..10, step size 1..100000, max
        /// final loss 1e-8..100.
        /// </summary>
        private const int DefaultAiTrainEpochs = 600;
        private const int DefaultAiTrainBatchSize = 8;
        private const int DefaultAiTargetLength = 2048;
        private const double DefaultAiLearningRate = 0.001;
        private const int DefaultAiUseStepLr = 1;
        private const int DefaultAiStepSize = 200;
        private const double DefaultAiGamma = 0.3;
        private const double DefaultAiMaxFinalLoss = 0.1;
        private const int DefaultAiRejectByLoss = 1;
        /// <summary>
        /// Quality bounds: validation ratio 0..0.9, augmentation copies 0..100, RT shift percent
        /// 0..25, minimum confidence 0.01..0.99, minimum S/N 0..1000.
        /// </summary>
        private const double DefaultAiValidationRatio = 0.2;
        private const int DefaultAiAugmentationCopies = 2;
        private const double DefaultAiRtShiftPercent = 2.0;
        private const double DefaultAiMinConfidence = 0.5;
        private const double DefaultAiMinSnr = 3.0;
        private const int DefaultAiUseTrainedPeakWidth = 1;
        /// <summary>
        /// Suggested file names for the new-file dialogs. The manual name is also the loader's
        /// fallback for copilot_manual_path when that key is absent, and it is then resolved
        /// against the application base directory.
        /// </summary>
        private const string DefaultXicSheetFileName = "XIC_MPST000148.csv";
        private const string DefaultAutopilotFileName = "Autopilot.txt";
        private const string DefaultCopilotManualFileName = "Multi-ChromatoAnalysT_manual_ver2_0_1_3.html";
        /// <summary>
        /// The header row written as the only line of a new XIC sheet, followed by
        /// Environment.NewLine.
        /// </summary>
        private const string XicSheetTemplate = "Target Name,Polarity,Mz,ppm,Da,Start,End,MzRef,Mz2,RT,Molecular_formula,Smiles,Precursor_ion";
        /// <summary>
        /// Written unchanged by CreateAutopilotTemplate. Its CRLF line breaks are fixed in the
        /// string rather than taken from the platform newline.
        /// </summary>
        private const string AutopilotTemplate = "# Multi-ChromatoAnalysT AutoPilot procedure\r\n"
            + "# Lines starting with # or ; are comments.\r\n"
            + "# Relative paths are resolved from this Autopilot.txt file.\r\n"
            + "# Steps between for_each_compound and end_for_each_compound run for each compound.\r\n"
            + "project:\r\n"
            + "# Number of compounds retained for the focused G1/G2 comparison.\r\n"
            + "trend_compound_count: 10\r\n"
            + "repeat: true\r\n"
            + "cycle_delay_ms: 900\r\n"
            + "compound_delay_ms: 850\r\n"
            + "zoom_percent: 12\r\n"
            + "pan_percent: 28\r\n"
            + "animation_speed: 100\r\n"
            + "offset_x: 0.02\r\n"
            + "offset_y: 3000\r\n"
            + "wait_ms: 500\r\n"
            + "\r\n"
            + "step: load_project\r\n"
            + "step: select_all_samples\r\n"
            + "step: apply_theme\r\n"
            + "# chart_style: smooth_white\r\n"
            + "# Available chart_style values: dark, white, black, smooth_white. black is the smoothed dark style.\r\n"
            + "# Use step: switch_style to cycle to the next style.\r\n"
            + "step: legend_on\r\n"
            + "step: for_each_compound\r\n"
            + "step: full_range\r\n"
            + "step: ai_pick\r\n"
            + "step: peak_zoom\r\n"
            + "step: offsets\r\n"
            + "step: pan\r\n"
            + "step: end_for_each_compound\r\n"
            + "step: summary\r\n";
        /// <summary>
        /// Ensures the color-box handlers are attached once. Attaching them again would run each
        /// handler twice per edit.
        /// </summary>
        private bool sampleGroupColorBoxesInitialized;
        /// <summary>
        /// Ensures the decimal combos are filled once. Refilling clears Items, which would drop the
        /// current selection.
        /// </summary>
        private bool displayDecimalCombosInitialized;

        /// <summary>
        /// File reading and control filling wait for the Loaded handler. Until then,
        /// ConfigTabs_SelectionChanged ignores selection changes because it checks IsLoaded.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
            this.Loaded += Window1_Loaded;
        }

        /// <summary>
        /// The order of these calls matters. The parallel-count combo is filled, the color-box
        /// handlers are hooked and the decimal combos are filled before LoadConfig runs. The
        /// SafeSet methods select items by index and rely on TextChanged to repaint the color
        /// boxes.
        /// </summary>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadLicense();
                PopulateLoadSampleParallelCountCombo();
                InitializeSampleGroupColorBoxes();
                InitializeDisplayDecimalCombos();
                LoadConfig();
            }
            catch (Exception ex)
            {
                // LoadLicense and LoadConfig catch their own errors, so this path covers failures
                // elsewhere in setup. It blanks the license boxes and applies the same defaults as
                // a missing config file.
                MessageBox.Show("Initialization error: " + ex.Message);
                serialBox.Text = "";
                passcodeBox.Text = "";
                SafeSetAreaUnitBase(DefaultAreaUnitBase);
                SafeSetLegendMode(DefaultLegendMode);
                SafeSetDataCursorMode(DefaultDataCursorMode);
                SafeSetAreaFillOpacity(DefaultAreaFillOpacity);
                SafeSetChromatogramSmoothOptions(DefaultSmoothSigma, DefaultRawLineOpacity);
                SafeSetSaturationIntensity(DefaultSaturationIntensity);
                SafeSetProcessedChromatogramQuantitation(DefaultUseProcessedChromatogramForQuantitation);
                SafeSetSubtractBaselineForHeightThreshold(DefaultSubtractBaselineForHeightThreshold);
                SafeSetMaxPeakCount(DefaultMaxPeakCount);
                SafeSetLoadSampleParallelCount(DefaultLoadSampleParallelCount);
                SafeSetSampleCacheMaxMb(DefaultSampleCacheMaxMb);
                SafeSetLcdOptionalChromatograms(DefaultLcdPumpPressure, DefaultLcdTic, DefaultTicRtMergeWidthMinutes);
                SafeSetWiffSampleNameMode(DefaultWiffSampleNameMode);
                SafeSetAutopilotEnabled(DefaultAutopilotEnabled);
                SafeSetCopilotEnabled(DefaultCopilotEnabled);
                SafeSetAiModes(DefaultAiTrainMode, DefaultAutoPickEnabled, DefaultAiPickUseAi, DefaultAiPickUseMeta);
                SafeSetAutoPickRange(DefaultAutoPickFromMin, DefaultAutoPickToMin, DefaultAutoPickWidthMin);
                SafeSetPcaOptions(DefaultPcaEnabled, DefaultPcaScoreMode, DefaultPcaPreprocessMode,
                    DefaultPcaMissingValueMode, DefaultPcaShowLabels, DefaultPcaGroupMode);
                SafeSetPcaPointOptions(DefaultPcaPointSize, DefaultPcaPointOpacity);
                SafeSetSampleGroups(DefaultSampleGroupCount, GetDefaultSampleGroupColors());
                SafeSetDarkMode(DefaultDarkMode);
                SafeSetShowOptions(DefaultShowSampleGroup, DefaultShowSampleConc, GetDefaultShowCompoundColumns());
                SafeSetDisplayDecimalPlaces(GetDefaultDisplayDecimalPlaces());
                SafeSetAiTrainingValues(DefaultAiTrainEpochs, DefaultAiTrainBatchSize, DefaultAiTargetLength, DefaultAiLearningRate,
                    DefaultAiUseStepLr, DefaultAiStepSize, DefaultAiGamma, DefaultAiMaxFinalLoss, DefaultAiRejectByLoss);
                SafeSetAiQualityValues(DefaultAiValidationRatio, DefaultAiAugmentationCopies, DefaultAiRtShiftPercent,
                    DefaultAiMinConfidence, DefaultAiMinSnr, DefaultAiUseTrainedPeakWidth);
                SafeSetAiOnnxDirectory(AppConfig.GetDefaultAiOnnxDirectory());
                SafeSetScanXicEnabled(DefaultScanXicEnabled);
                SafeSetXicSheetPath("");
                SafeSetAutopilotPath("");
                SafeSetCopilotPath();
                SafeSetCopilotManualPath(AppConfig.GetDefaultCopilotManualPath());
            }

            // Runs whether or not setup failed, so the advice for the initially selected tab
            // appears once when the window opens.
            ShowSelectedConfigTabAdvice();
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so selections in combo boxes inside the
        /// tabs also arrive here. Tab advice is shown only when OriginalSource is ConfigTabs itself
        /// and the window has finished loading.
        /// </summary>
        private void ConfigTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsLoaded || !ReferenceEquals(e.OriginalSource, ConfigTabs))
                return;

            ShowSelectedConfigTabAdvice();
        }

        /// <summary>
        /// The selected tab's Tag text is passed to CopilotService.ShowMessage with this window. A
        /// tab with no Tag, or a blank one, shows nothing.
        /// </summary>
        private void ShowSelectedConfigTabAdvice()
        {
            TabItem selected = (ConfigTabs == null) ? null : ConfigTabs.SelectedItem as TabItem;
            string tag = (selected == null || selected.Tag == null) ? "" : selected.Tag.ToString();
            if (!string.IsNullOrWhiteSpace(tag))
                CopilotService.ShowMessage(tag, this);
        }

        /// <summary>
        /// Reads the serial and passcode from key lines in the license file. A missing file, a
        /// missing key or a read error leaves the box empty, and a read error also shows a message.
        /// </summary>
        private void LoadLicense()
        {
            try
            {
                string licensePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseFileName);
                if (!File.Exists(licensePath))
                {
                    serialBox.Text = "";
                    passcodeBox.Text = "";
                    return;
                }

                string text = File.ReadAllText(licensePath, Encoding.UTF8);
                // The serial must be one token filling the rest of its line, so "serial: ABC 123"
                // does not match and leaves the box empty. The passcode pattern takes everything
                // after the colon up to trailing whitespace, inner spaces included. Both patterns
                // ignore case and use the first matching line.
                Match sm = Regex.Match(text, @"(?i)^\s*serial\s*:[ \t]*(\S+)\s*$", RegexOptions.Multiline);
                Match pm = Regex.Match(text, @"(?i)^\s*passcode\s*:[ \t]*(.+?)\s*$", RegexOptions.Multiline);

                serialBox.Text = sm.Success ? sm.Groups[1].Value.Trim() : "";
                passcodeBox.Text = pm.Success ? pm.Groups[1].Value.Trim() : "";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to read license.txt: " + ex.Message);
                serialBox.Text = "";
                passcodeBox.Text = "";
            }
        }

        /// <summary>
        /// Each setting is found by its own case-insensitive multiline regex over the whole text,
        /// so key order does not matter and the first matching line wins. Values are clamped rather
        /// than rejected, unlike Save, which refuses out-of-range input. Every value is parsed
        /// before any control is set, so a parsing exception leads the catch to apply the defaults
        /// instead of a half-loaded mix.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
                // A missing file is not an error. Defaults are shown, and nothing is written until
                // Save runs.
                if (!File.Exists(path))
                {
                    // default to min
                    SafeSetAreaUnitBase(DefaultAreaUnitBase);
                    SafeSetLegendMode(DefaultLegendMode);
                    SafeSetDataCursorMode(DefaultDataCursorMode);
                    SafeSetAreaFillOpacity(DefaultAreaFillOpacity);
                    SafeSetChromatogramSmoothOptions(DefaultSmoothSigma, DefaultRawLineOpacity);
                    SafeSetSaturationIntensity(DefaultSaturationIntensity);
                    SafeSetProcessedChromatogramQuantitation(DefaultUseProcessedChromatogramForQuantitation);
                    SafeSetSubtractBaselineForHeightThreshold(DefaultSubtractBaselineForHeightThreshold);
                    SafeSetMaxPeakCount(DefaultMaxPeakCount);
                    SafeSetLoadSampleParallelCount(DefaultLoadSampleParallelCount);
                    SafeSetSampleCacheMaxMb(DefaultSampleCacheMaxMb);
                    SafeSetLcdOptionalChromatograms(DefaultLcdPumpPressure, DefaultLcdTic, DefaultTicRtMergeWidthMinutes);
                    SafeSetWiffSampleNameMode(DefaultWiffSampleNameMode);
                    SafeSetAutopilotEnabled(DefaultAutopilotEnabled);
                    SafeSetCopilotEnabled(DefaultCopilotEnabled);
                    SafeSetAiModes(DefaultAiTrainMode, DefaultAutoPickEnabled, DefaultAiPickUseAi, DefaultAiPickUseMeta);
                    SafeSetAutoPickRange(DefaultAutoPickFromMin, DefaultAutoPickToMin, DefaultAutoPickWidthMin);
                    SafeSetPcaOptions(DefaultPcaEnabled, DefaultPcaScoreMode, DefaultPcaPreprocessMode,
                        DefaultPcaMissingValueMode, DefaultPcaShowLabels, DefaultPcaGroupMode);
                    SafeSetPcaPointOptions(DefaultPcaPointSize, DefaultPcaPointOpacity);
                    SafeSetSampleGroups(DefaultSampleGroupCount, GetDefaultSampleGroupColors());
                    SafeSetDarkMode(DefaultDarkMode);
                    SafeSetShowOptions(DefaultShowSampleGroup, DefaultShowSampleConc, GetDefaultShowCompoundColumns());
                    SafeSetDisplayDecimalPlaces(GetDefaultDisplayDecimalPlaces());
                    SafeSetAiTrainingValues(DefaultAiTrainEpochs, DefaultAiTrainBatchSize, DefaultAiTargetLength, DefaultAiLearningRate,
                        DefaultAiUseStepLr, DefaultAiStepSize, DefaultAiGamma, DefaultAiMaxFinalLoss, DefaultAiRejectByLoss);
                    SafeSetAiQualityValues(DefaultAiValidationRatio, DefaultAiAugmentationCopies, DefaultAiRtShiftPercent,
                        DefaultAiMinConfidence, DefaultAiMinSnr, DefaultAiUseTrainedPeakWidth);
                    SafeSetAiOnnxDirectory(AppConfig.GetDefaultAiOnnxDirectory());
                    SafeSetScanXicEnabled(DefaultScanXicEnabled);
                    SafeSetXicSheetPath("");
                    SafeSetAutopilotPath("");
                    SafeSetCopilotPath();
                    SafeSetCopilotManualPath(AppConfig.GetDefaultCopilotManualPath());
                    return;
                }

                string text = File.ReadAllText(path, Encoding.UTF8);

                // Parse area_unit_base (area_unit_base: Min | area_unit_base: Sec)
                Match m = Regex.Match(text, @"(?i)^\s*area[\s_]*unit[\s_]*base\s*:[ \t]*(.+?)\s*$", RegexOptions.Multiline);
                // A missing key keeps minutes. A present value goes through
                // ParseAreaUnitBaseFromText, which gives 1 only for the number 1 or for text
                // starting with sec.
                int areaIdx = DefaultAreaUnitBase;
                if (m.Success)
                {
                    areaIdx = ParseAreaUnitBaseFromText(m.Groups[1].Value.Trim());
                }

                // Matches both legend: and legend_mode:. The optional word mode is group 1, which
                // is why the value is read from group 2.
                Match legendMatch = Regex.Match(text, @"(?i)^\s*legend[\s_]*(mode)?\s*:[ \t]*(.+?)\s*$", RegexOptions.Multiline);
                int legendIdx = DefaultLegendMode;
                if (legendMatch.Success)
                    legendIdx = ParseLegendModeFromText(legendMatch.Groups[2].Value.Trim());

                // Same shape as the legend pattern: data_cursor, data cursor mode and similar
                // spellings all match, with the value in group 2.
                Match cursorMatch = Regex.Match(text, @"(?i)^\s*data[\s_]*cursor[\s_]*(mode)?\s*:[ \t]*(.+?)\s*$", RegexOptions.Multiline);
                int dataCursorIdx = DefaultDataCursorMode;
                if (cursorMatch.Success)
                    dataCursorIdx = ParseDataCursorModeFromText(cursorMatch.Groups[2].Value.Trim());

                // ReadConfigInt needs the whole value to be an integer, so area_fill_opacity: 30%
                // keeps the default instead of reading 30. Numbers outside 0..100 are clamped, so
                // 150 becomes 100.
                int areaFillOpacity = ReadConfigInt(text, @"area[\s_]*fill[\s_]*opacity", DefaultAreaFillOpacity, 0, 100);
                double smoothSigma = ReadConfigDouble(text, SmoothSigmaKeyPattern, DefaultSmoothSigma, 0.2, 10.0);
                // Only negative values change here, raised to the minimum 0. The upper bound is
                // 1e300.
                double saturationIntensity = ReadConfigDouble(text, SaturationIntensityKeyPattern, DefaultSaturationIntensity, 0.0, 1e300);
                int useProcessedChromatogramForQuantitation = ReadConfigInt(text,
                    UseProcessedChromatogramForQuantitationKeyPattern,
                    DefaultUseProcessedChromatogramForQuantitation, 0, 1);
                int rawLineOpacity = ReadConfigInt(text, RawLineOpacityKeyPattern, DefaultRawLineOpacity, 0, 100);
                int subtractBaselineForHeightThreshold = ReadConfigInt(text,
                    SubtractBaselineForHeightThresholdKeyPattern,
                    DefaultSubtractBaselineForHeightThreshold, 0, 1);
                int maxPeakCount = ReadConfigInt(text, MaxPeakCountKeyPattern, DefaultMaxPeakCount, 1, 20);
                // The maximum is read from AppConfig at this point, so a file value above it is
                // lowered to it. For example, 16 becomes 4 when the maximum is 4.
                int loadSampleParallelCount = ReadConfigInt(text, LoadSampleParallelCountKeyPattern, DefaultLoadSampleParallelCount, 1, AppConfig.GetMaxLoadSampleParallelCount());
                // Three spellings are accepted for the cache size. UpsertCacheMaxMbLine replaces
                // the same three when saving and always writes the key as cache_max_mb.
                int sampleCacheMaxMb = ReadConfigInt(text, @"(?:sample[\s_]*cache[\s_]*max[\s_]*mb|cache[\s_]*max[\s_]*mb|sample[\s_]*cache[\s_]*size[\s_]*mb)", DefaultSampleCacheMaxMb, 0, 1024 * 1024);
                int lcdPumpPressure = ReadConfigInt(text, LcdPumpPressureKeyPattern, DefaultLcdPumpPressure, 0, 1);
                int lcdTic = ReadConfigInt(text, LcdTicKeyPattern, DefaultLcdTic, 0, 1);
                // The merge-width cap reuses DefaultAutoPickToMin, so it is 60 minutes.
                double ticRtMergeWidthMinutes = ReadConfigDouble(text, TicRtMergeWidthMinKeyPattern, DefaultTicRtMergeWidthMinutes, 0.0, DefaultAutoPickToMin);
                int wiffSampleNameMode = ReadConfigInt(text, WiffSampleNameModeKeyPattern, DefaultWiffSampleNameMode, 0, 1);
                int autopilotEnabled = ReadConfigInt(text, AutopilotEnabledKeyPattern, DefaultAutopilotEnabled, 0, 1);
                int copilotEnabled = ReadConfigInt(text, CopilotEnabledKeyPattern, DefaultCopilotEnabled, 0, 1);
                int autoPickEnabled = ReadConfigInt(text, AutoPickEnabledKeyPattern, DefaultAutoPickEnabled, 0, 1);
                double autoPickFrom = ReadConfigDouble(text, AutoPickFromMinKeyPattern, DefaultAutoPickFromMin, 0.0, 100000.0);
                double autoPickTo = ReadConfigDouble(text, AutoPickToMinKeyPattern, DefaultAutoPickToMin, 0.0, 100000.0);
                double autoPickWidth = ReadConfigDouble(text, AutoPickWidthMinKeyPattern, DefaultAutoPickWidthMin, 0.00000001, 100000.0);
                int aiPickUseAi = ReadConfigInt(text, AiPickEnabledKeyPattern, DefaultAiPickUseAi, 0, 1);
                // The meta pick default follows the AI pick flag. With no meta key,
                // ai_pick_enabled: 1 gives meta 0, and ai_pick_enabled: 0 gives meta 1.
                int aiPickUseMeta = ReadConfigInt(text, MetaPickEnabledKeyPattern, aiPickUseAi == 0 ? 1 : 0, 0, 1);
                int aiTrainEnabled = ReadConfigInt(text, AiTrainEnabledKeyPattern, DefaultAiTrainMode, 0, 1);
                int metaTrainEnabled = ReadConfigInt(text, MetaTrainEnabledKeyPattern, aiTrainEnabled == 0 ? 1 : 0, 0, 1);
                // ai_train_mode wins when present; the older ai_train_enabled and
                // meta_train_enabled flags only build its fallback. Example: with
                // ai_train_enabled: 0 and no other training keys, meta_train_enabled defaults to
                // 1, so both the fallback and the result are 2 (meta).
                int aiTrainMode = ReadAiTrainMode(text, (aiTrainEnabled != 0) ? 1 : ((metaTrainEnabled != 0) ? 2 : 0));
                int pcaEnabled = ReadConfigInt(text, PcaEnabledKeyPattern, DefaultPcaEnabled, 0, 1);
                int pcaScoreMode = ReadConfigInt(text, PcaScoreModeKeyPattern, DefaultPcaScoreMode, 0, 1);
                int pcaPreprocessMode = ReadConfigInt(text, @"pca[\s_]*preprocess[\s_]*mode", DefaultPcaPreprocessMode, 0, 3);
                int pcaMissingValueMode = ReadConfigInt(text, @"pca[\s_]*missing[\s_]*value[\s_]*mode", DefaultPcaMissingValueMode, 0, 1);
                int pcaShowLabels = ReadConfigInt(text, @"pca[\s_]*show[\s_]*labels", DefaultPcaShowLabels, 0, 1);
                int pcaGroupMode = ReadConfigInt(text, @"pca[\s_]*group[\s_]*mode", DefaultPcaGroupMode, 0, 1);
                int pcaPointSize = ReadConfigInt(text, @"pca[\s_]*point[\s_]*size", DefaultPcaPointSize, 4, 80);
                int pcaPointOpacity = ReadConfigInt(text, @"pca[\s_]*point[\s_]*opacity", DefaultPcaPointOpacity, 0, 100);
                int sampleGroupCount = ReadConfigInt(text, SampleGroupCountKeyPattern, DefaultSampleGroupCount, 1, 9);
                // Returns all nine colors, each taken from its own key or from the AppConfig
                // default for that group.
                string[] sampleGroupColors = ReadSampleGroupColors(text);
                int darkMode = ReadConfigInt(text, DarkModeKeyPattern, DefaultDarkMode, 0, 1);
                int showSampleGroup = ReadConfigInt(text, @"show[\s_]*sample[\s_]*group", DefaultShowSampleGroup, 0, 1);
                int showSampleConc = ReadConfigInt(text, ShowSampleConcKeyPattern, DefaultShowSampleConc, 0, 1);
                // Both arrays are full length and filled with per-key defaults, so a file with
                // only some show or decimal keys still sets every control.
                int[] showCompoundColumns = ReadShowCompoundColumns(text);
                int[] displayDecimalPlaces = ReadDisplayDecimalPlaces(text);
                int aiTrainEpochs = ReadConfigInt(text, @"ai[\s_]*train[\s_]*epochs", DefaultAiTrainEpochs, 1, 100000);
                int aiTrainBatchSize = ReadConfigInt(text, @"ai[\s_]*train[\s_]*batch[\s_]*size", DefaultAiTrainBatchSize, 1, 1024);
                int aiTargetLength = ReadConfigInt(text, AiTargetLengthKeyPattern, DefaultAiTargetLength, 128, 65536);
                double aiLearningRate = ReadConfigDouble(text, @"ai[\s_]*learning[\s_]*rate", DefaultAiLearningRate, 0.00000001, 10.0);
                int aiUseStepLr = ReadConfigInt(text, @"ai[\s_]*use[\s_]*steplr", DefaultAiUseStepLr, 0, 1);
                int aiStepSize = ReadConfigInt(text, @"ai[\s_]*step[\s_]*size", DefaultAiStepSize, 1, 100000);
                double aiGamma = ReadConfigDouble(text, @"ai[\s_]*gamma", DefaultAiGamma, 0.00000001, 10.0);
                double aiMaxFinalLoss = ReadConfigDouble(text, @"ai[\s_]*max[\s_]*final[\s_]*loss", DefaultAiMaxFinalLoss, 0.00000001, 100.0);
                int aiRejectByLoss = ReadConfigInt(text, AiRejectByLossKeyPattern, DefaultAiRejectByLoss, 0, 1);
                double aiValidationRatio = ReadConfigDouble(text, @"ai[\s_]*validation[\s_]*ratio", DefaultAiValidationRatio, 0.0, 0.9);
                int aiAugmentationCopies = ReadConfigInt(text, @"ai[\s_]*augmentation[\s_]*copies", DefaultAiAugmentationCopies, 0, 100);
                double aiRtShiftPercent = ReadConfigDouble(text, @"ai[\s_]*rt[\s_]*shift[\s_]*percent", DefaultAiRtShiftPercent, 0.0, 25.0);
                double aiMinConfidence = ReadConfigDouble(text, @"ai[\s_]*min[\s_]*confidence", DefaultAiMinConfidence, 0.01, 0.99);
                double aiMinSnr = ReadConfigDouble(text, @"ai[\s_]*min[\s_]*snr", DefaultAiMinSnr, 0.0, 1000.0);
                int aiUseTrainedPeakWidth = ReadConfigInt(text, @"ai[\s_]*use[\s_]*trained[\s_]*peak[\s_]*width", DefaultAiUseTrainedPeakWidth, 0, 1);
                // String settings keep the raw text here, and the SafeSet methods resolve it
                // against the application base directory for display. An empty ai_onnx_directory
                // resolves to the default ONNX folder, while empty XIC and autopilot paths stay
                // empty.
                string aiOnnxDirectory = ReadConfigString(text, AiOnnxDirectoryKeyPattern, "");
                int scanXicEnabled = ReadConfigInt(text, ScanXicEnabledKeyPattern, DefaultScanXicEnabled, 0, 1);
                string xicSheetPath = ReadConfigString(text, ScanXicSheetKeyPattern, "");
                string autopilotPath = ReadConfigString(text, AutopilotPathKeyPattern, "");
                // Only the manual path has a non-empty fallback: the default file name, which is
                // then resolved relative to the application base directory.
                string copilotManualPath = ReadConfigString(text, CopilotManualPathKeyPattern, DefaultCopilotManualFileName);

                // Controls are set only after every value is parsed. Each SafeSet call swallows
                // its own errors, so one failing control does not stop the others.
                SafeSetAreaUnitBase(areaIdx);
                SafeSetLegendMode(legendIdx);
                SafeSetDataCursorMode(dataCursorIdx);
                SafeSetAreaFillOpacity(areaFillOpacity);
                SafeSetChromatogramSmoothOptions(smoothSigma, rawLineOpacity);
                SafeSetSaturationIntensity(saturationIntensity);
                SafeSetProcessedChromatogramQuantitation(useProcessedChromatogramForQuantitation);
                SafeSetSubtractBaselineForHeightThreshold(subtractBaselineForHeightThreshold);
                SafeSetMaxPeakCount(maxPeakCount);
                SafeSetLoadSampleParallelCount(loadSampleParallelCount);
                SafeSetSampleCacheMaxMb(sampleCacheMaxMb);
                SafeSetLcdOptionalChromatograms(lcdPumpPressure, lcdTic, ticRtMergeWidthMinutes);
                SafeSetWiffSampleNameMode(wiffSampleNameMode);
                SafeSetAutopilotEnabled(autopilotEnabled);
                SafeSetCopilotEnabled(copilotEnabled);
                SafeSetAiModes(aiTrainMode, autoPickEnabled, aiPickUseAi, aiPickUseMeta);
                SafeSetAutoPickRange(autoPickFrom, autoPickTo, autoPickWidth);
                SafeSetPcaOptions(pcaEnabled, pcaScoreMode, pcaPreprocessMode, pcaMissingValueMode,
                    pcaShowLabels, pcaGroupMode);
                SafeSetPcaPointOptions(pcaPointSize, pcaPointOpacity);
                SafeSetSampleGroups(sampleGroupCount, sampleGroupColors);
                SafeSetDarkMode(darkMode);
                SafeSetShowOptions(showSampleGroup, showSampleConc, showCompoundColumns);
                SafeSetDisplayDecimalPlaces(displayDecimalPlaces);
                SafeSetAiTrainingValues(aiTrainEpochs, aiTrainBatchSize, aiTargetLength, aiLearningRate,
                    aiUseStepLr, aiStepSize, aiGamma, aiMaxFinalLoss, aiRejectByLoss);
                SafeSetAiQualityValues(aiValidationRatio, aiAugmentationCopies, aiRtShiftPercent,
                    aiMinConfidence, aiMinSnr, aiUseTrainedPeakWidth);
                SafeSetAiOnnxDirectory(aiOnnxDirectory);
                SafeSetScanXicEnabled(scanXicEnabled);
                SafeSetXicSheetPath(xicSheetPath);
                SafeSetAutopilotPath(autopilotPath);
                // The assistant file path is not read from config; SafeSetCopilotPath takes it
                // from CopilotService.AdvicePath.
                SafeSetCopilotPath();
                SafeSetCopilotManualPath(copilotManualPath);
            }
            catch (Exception ex)
            {
                // Any exception while reading or parsing discards every parsed value. The user
                // sees a message, and then the defaults are applied.
                MessageBox.Show("Failed to read config.txt: " + ex.Message);
                SafeSetAreaUnitBase(DefaultAreaUnitBase);
                SafeSetLegendMode(DefaultLegendMode);
                SafeSetDataCursorMode(DefaultDataCursorMode);
                SafeSetAreaFillOpacity(DefaultAreaFillOpacity);
                SafeSetChromatogramSmoothOptions(DefaultSmoothSigma, DefaultRawLineOpacity);
                SafeSetSaturationIntensity(DefaultSaturationIntensity);
                SafeSetProcessedChromatogramQuantitation(DefaultUseProcessedChromatogramForQuantitation);
                SafeSetSubtractBaselineForHeightThreshold(DefaultSubtractBaselineForHeightThreshold);
                SafeSetMaxPeakCount(DefaultMaxPeakCount);
                SafeSetLoadSampleParallelCount(DefaultLoadSampleParallelCount);
                SafeSetSampleCacheMaxMb(DefaultSampleCacheMaxMb);
                SafeSetLcdOptionalChromatograms(DefaultLcdPumpPressure, DefaultLcdTic, DefaultTicRtMergeWidthMinutes);
                SafeSetWiffSampleNameMode(DefaultWiffSampleNameMode);
                SafeSetAutopilotEnabled(DefaultAutopilotEnabled);
                SafeSetCopilotEnabled(DefaultCopilotEnabled);
                SafeSetAiModes(DefaultAiTrainMode, DefaultAutoPickEnabled, DefaultAiPickUseAi, DefaultAiPickUseMeta);
                SafeSetAutoPickRange(DefaultAutoPickFromMin, DefaultAutoPickToMin, DefaultAutoPickWidthMin);
                SafeSetPcaOptions(DefaultPcaEnabled, DefaultPcaScoreMode, DefaultPcaPreprocessMode,
                    DefaultPcaMissingValueMode, DefaultPcaShowLabels, DefaultPcaGroupMode);
                SafeSetPcaPointOptions(DefaultPcaPointSize, DefaultPcaPointOpacity);
                SafeSetSampleGroups(DefaultSampleGroupCount, GetDefaultSampleGroupColors());
                SafeSetDarkMode(DefaultDarkMode);
                SafeSetShowOptions(DefaultShowSampleGroup, DefaultShowSampleConc, GetDefaultShowCompoundColumns());
                SafeSetDisplayDecimalPlaces(GetDefaultDisplayDecimalPlaces());
                SafeSetAiTrainingValues(DefaultAiTrainEpochs, DefaultAiTrainBatchSize, DefaultAiTargetLength, DefaultAiLearningRate,
                    DefaultAiUseStepLr, DefaultAiStepSize, DefaultAiGamma, DefaultAiMaxFinalLoss, DefaultAiRejectByLoss);
                SafeSetAiQualityValues(DefaultAiValidationRatio, DefaultAiAugmentationCopies, DefaultAiRtShiftPercent,
                    DefaultAiMinConfidence, DefaultAiMinSnr, DefaultAiUseTrainedPeakWidth);
                SafeSetAiOnnxDirectory(AppConfig.GetDefaultAiOnnxDirectory());
                SafeSetScanXicEnabled(DefaultScanXicEnabled);
                SafeSetXicSheetPath("");
                SafeSetAutopilotPath("");
                SafeSetCopilotPath();
                SafeSetCopilotManualPath(AppConfig.GetDefaultCopilotManualPath());
            }
        }

        /// <summary>
        /// Keeps 0..2 as given. Anything else becomes DefaultAiTrainMode (1), not the caller's
        /// default.
        /// </summary>
        private static int NormalizeAiTrainMode(int mode)
        {
            if (mode < 0 || mode > 2)
                return DefaultAiTrainMode;
            return mode;
        }

        /// <summary>
        /// Accepts a number or a word, after removing surrounding quotes. A number goes through
        /// NormalizeAiTrainMode, so ai_train_mode: 5 gives 1. Words are matched by lowercase prefix
        /// in this order: disable, off or none give 0, meta gives 2, ai gives 1. For example,
        /// "Disabled" gives 0. Unrecognized text returns the normalized default.
        /// </summary>
        private static int ReadAiTrainMode(string text, int defaultValue)
        {
            defaultValue = NormalizeAiTrainMode(defaultValue);
            Match m = Regex.Match(text ?? "", @"(?im)^\s*ai[\s_]*train[\s_]*mode\s*:[ \t]*(?<value>.+?)\s*$");
            if (!m.Success)
                return defaultValue;

            string raw = StripConfigQuotes(m.Groups["value"].Value).Trim();
            int direct;
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out direct))
                return NormalizeAiTrainMode(direct);

            string lower = raw.ToLowerInvariant();
            if (lower.StartsWith("disable") || lower.StartsWith("off") || lower.StartsWith("none"))
                return 0;
            if (lower.StartsWith("meta"))
                return 2;
            if (lower.StartsWith("ai"))
                return 1;
            return defaultValue;
        }

        /// <summary>
        /// Checks the AI radio, then the meta radio. When neither is checked, which includes the
        /// case where the disabled radio is checked, the mode is 0.
        /// </summary>
        private int GetAiTrainModeFromUi()
        {
            if (AiTrainModeAiRadio != null && AiTrainModeAiRadio.IsChecked == true)
                return 1;
            if (AiTrainModeMetaRadio != null && AiTrainModeMetaRadio.IsChecked == true)
                return 2;
            return 0;
        }

        /// <summary>
        /// Any integer other than 1 counts as minutes, so 2 gives 0. Text is matched by prefix:
        /// "seconds" gives 1, while "min" or any other word gives 0. Blank input returns the named
        /// default, which is also 0.
        /// </summary>
        private static int ParseAreaUnitBaseFromText(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DefaultAreaUnitBase;
            int val;
            // numeric: 0=min,1=sec
            if (int.TryParse(s.Trim(), out val))
            {
                return (val == 1) ? 1 : 0;
            }
            string lower = s.Trim().ToLowerInvariant();
            if (lower.StartsWith("sec")) return 1;
            // default to min for "min" or other strings
            return 0;
        }

        /// <summary>
        /// Numbers outside 0..2 and unknown words fall back to DefaultLegendMode. Words are matched
        /// by prefix, so "samples" gives 1 and "compounds" gives 2.
        /// </summary>
        private static int ParseLegendModeFromText(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return DefaultLegendMode;

            int val;
            if (int.TryParse(s.Trim(), out val))
            {
                return (val < 0 || val > 2) ? DefaultLegendMode : val;
            }

            string lower = s.Trim().ToLowerInvariant();
            if (lower.StartsWith("both")) return 0;
            if (lower.StartsWith("sample")) return 1;
            if (lower.StartsWith("compound")) return 2;
            return DefaultLegendMode;
        }

        /// <summary>
        /// Both "same" and "both" select 0; everything else maps like the legend parser.
        /// </summary>
        private static int ParseDataCursorModeFromText(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return DefaultDataCursorMode;

            int val;
            if (int.TryParse(s.Trim(), out val))
            {
                return (val < 0 || val > 2) ? DefaultDataCursorMode : val;
            }

            string lower = s.Trim().ToLowerInvariant();
            if (lower.StartsWith("same")) return 0;
            if (lower.StartsWith("both")) return 0;
            if (lower.StartsWith("sample")) return 1;
            if (lower.StartsWith("compound")) return 2;
            return DefaultDataCursorMode;
        }

        /// <summary>
        /// Any value other than 1 selects index 0. So index 0 must be the minutes entry and index 1
        /// the seconds entry, as the constant's comment states.
        /// </summary>
        private void SafeSetAreaUnitBase(int idx)
        {
            try
            {
                if (AreaUnitBaseCombo != null)
                    AreaUnitBaseCombo.SelectedIndex = (idx == 1) ? 1 : 0;
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Values outside 0..2 are replaced by the default before selecting. When the control is
        /// absent nothing happens, and exceptions are ignored.
        /// </summary>
        private void SafeSetLegendMode(int idx)
        {
            try
            {
                if (LegendModeCombo != null)
                {
                    if (idx < 0 || idx > 2)
                        idx = DefaultLegendMode;
                    LegendModeCombo.SelectedIndex = idx;
                }
            }
            catch { /* ignore */ }
        }

        private void SafeSetDataCursorMode(int idx)
        {
            try
            {
                if (DataCursorModeCombo != null)
                {
                    if (idx < 0 || idx > 2)
                        idx = DefaultDataCursorMode;
                    DataCursorModeCombo.SelectedIndex = idx;
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Selects the item whose text parses to the percent, for example "30%" for 30. Items whose
        /// content is not a string parse to int.MinValue and cannot match the clamped value. When
        /// nothing matches, index 3 is selected.
        /// </summary>
        private void SafeSetAreaFillOpacity(int opacity)
        {
            try
            {
                if (AreaFillOpacityCombo == null) return;
                if (opacity < 0) opacity = 0;
                if (opacity > 100) opacity = 100;
                for (int i = 0; i < AreaFillOpacityCombo.Items.Count; i++)
                {
                    ComboBoxItem item = AreaFillOpacityCombo.Items[i] as ComboBoxItem;
                    int itemValue = ParsePercentText((item == null) ? null : item.Content as string, int.MinValue);
                    if (itemValue == opacity)
                    {
                        AreaFillOpacityCombo.SelectedIndex = i;
                        return;
                    }
                }
                AreaFillOpacityCombo.SelectedIndex = 3;
            }
            catch { }
        }

        /// <summary>
        /// A NaN or infinite sigma becomes the default, and both values are then clamped: sigma 25
        /// shows as 10, and 0.05 shows as 0.2. The format 0.### rounds to three decimals, so
        /// 1.23456 shows as 1.235.
        /// </summary>
        private void SafeSetChromatogramSmoothOptions(double sigma, int rawLineOpacity)
        {
            try
            {
                if (double.IsNaN(sigma) || double.IsInfinity(sigma)) sigma = DefaultSmoothSigma;
                sigma = Math.Max(0.2, Math.Min(10.0, sigma));
                rawLineOpacity = Math.Max(0, Math.Min(100, rawLineOpacity));
                if (SmoothSigmaConfigBox != null)
                    SmoothSigmaConfigBox.Text = sigma.ToString("0.###", CultureInfo.InvariantCulture);
                if (RawLineOpacityBox != null)
                    RawLineOpacityBox.Text = rawLineOpacity.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Formats in the invariant culture, so Save's invariant parse reads the box text back as
        /// the same number.
        /// </summary>
        private void SafeSetSaturationIntensity(double intensity)
        {
            try
            {
                if (double.IsNaN(intensity) || double.IsInfinity(intensity) || intensity < 0.0)
                    intensity = DefaultSaturationIntensity;
                if (SaturationIntensityBox != null)
                    SaturationIntensityBox.Text = intensity.ToString("G", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        private void SafeSetProcessedChromatogramQuantitation(int enabled)
        {
            try
            {
                if (UseProcessedChromatogramForQuantitationCheck != null)
                    UseProcessedChromatogramForQuantitationCheck.IsChecked = (enabled != 0);
            }
            catch { }
        }

        private void SafeSetSubtractBaselineForHeightThreshold(int enabled)
        {
            try
            {
                if (SubtractBaselineForHeightThresholdCheck != null)
                    SubtractBaselineForHeightThresholdCheck.IsChecked = (enabled != 0);
            }
            catch { }
        }

        /// <summary>
        /// Clamps to 1..20 and selects count minus one; for example, 5 selects index 4.
        /// </summary>
        private void SafeSetMaxPeakCount(int count)
        {
            try
            {
                if (MaxPeakCountCombo == null) return;
                if (count < 1) count = 1;
                if (count > 20) count = 20;
                MaxPeakCountCombo.SelectedIndex = count - 1;
            }
            catch { }
        }

        /// <summary>
        /// Clamps to the same maximum that PopulateLoadSampleParallelCountCombo used for its items.
        /// Index count minus one is therefore the item showing that count.
        /// </summary>
        private void SafeSetLoadSampleParallelCount(int count)
        {
            try
            {
                if (LoadSampleParallelCountCombo == null) return;
                int maxCount = AppConfig.GetMaxLoadSampleParallelCount();
                if (count < 1) count = 1;
                if (count > maxCount) count = maxCount;
                LoadSampleParallelCountCombo.SelectedIndex = count - 1;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the items 1..max on every call and selects the first. It must run before
        /// LoadConfig, because index-based selection needs items to exist.
        /// </summary>
        private void PopulateLoadSampleParallelCountCombo()
        {
            try
            {
                if (LoadSampleParallelCountCombo == null) return;
                LoadSampleParallelCountCombo.Items.Clear();
                int maxCount = AppConfig.GetMaxLoadSampleParallelCount();
                for (int i = 1; i <= maxCount; i++)
                    LoadSampleParallelCountCombo.Items.Add(new ComboBoxItem { Content = i.ToString(CultureInfo.InvariantCulture) });
                LoadSampleParallelCountCombo.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Compares against each item's Tag, not its text, so the displayed label can differ from
        /// the stored megabytes. Items without a parseable Tag are skipped, and when nothing
        /// matches index 0 is selected.
        /// </summary>
        private void SafeSetSampleCacheMaxMb(int megabytes)
        {
            try
            {
                if (SampleCacheMaxMbCombo == null) return;
                if (megabytes < 0) megabytes = 0;
                if (megabytes > 1024 * 1024) megabytes = 1024 * 1024;
                for (int i = 0; i < SampleCacheMaxMbCombo.Items.Count; i++)
                {
                    ComboBoxItem item = SampleCacheMaxMbCombo.Items[i] as ComboBoxItem;
                    if (item != null && item.Tag != null)
                    {
                        int itemValue;
                        if (int.TryParse(item.Tag.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out itemValue)
                            && itemValue == megabytes)
                        {
                            SampleCacheMaxMbCombo.SelectedIndex = i;
                            return;
                        }
                    }
                }
                SampleCacheMaxMbCombo.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// The checkboxes treat any non-zero value as on. The merge width is shown without a range
        /// check because the loader has already clamped it.
        /// </summary>
        private void SafeSetLcdOptionalChromatograms(int pumpPressure, int tic, double ticRtMergeWidthMinutes)
        {
            try
            {
                if (LcdPumpPressureCheck != null)
                    LcdPumpPressureCheck.IsChecked = (pumpPressure != 0);
                if (LcdTicCheck != null)
                    LcdTicCheck.IsChecked = (tic != 0);
                if (TicRtMergeWidthBox != null)
                    TicRtMergeWidthBox.Text = ticRtMergeWidthMinutes.ToString("G", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Any mode other than 1 selects index 0.
        /// </summary>
        private void SafeSetWiffSampleNameMode(int mode)
        {
            try
            {
                if (WiffSampleNameModeCombo != null)
                    WiffSampleNameModeCombo.SelectedIndex = (mode == 1) ? 1 : 0;
            }
            catch { }
        }

        /// <summary>
        /// Shows the values as given, without clamping. The loader and the default constants supply
        /// in-range numbers, and Save validates whatever the user types afterwards.
        /// </summary>
        private void SafeSetAiTrainingValues(int epochs, int batchSize, int targetLength, double learningRate,
            int useStepLr, int stepSize, double gamma, double maxFinalLoss, int rejectByLoss)
        {
            try
            {
                if (AiTrainEpochsBox != null)
                    AiTrainEpochsBox.Text = epochs.ToString(CultureInfo.InvariantCulture);

                if (AiTrainBatchSizeBox != null)
                    AiTrainBatchSizeBox.Text = batchSize.ToString(CultureInfo.InvariantCulture);

                if (AiTargetLengthBox != null)
                    AiTargetLengthBox.Text = targetLength.ToString(CultureInfo.InvariantCulture);

                if (AiLearningRateBox != null)
                    AiLearningRateBox.Text = learningRate.ToString("G", CultureInfo.InvariantCulture);

                if (AiUseStepLrCheck != null)
                    AiUseStepLrCheck.IsChecked = (useStepLr != 0);

                if (AiStepSizeBox != null)
                    AiStepSizeBox.Text = stepSize.ToString(CultureInfo.InvariantCulture);

                if (AiGammaBox != null)
                    AiGammaBox.Text = gamma.ToString("G", CultureInfo.InvariantCulture);

                if (AiMaxFinalLossBox != null)
                    AiMaxFinalLossBox.Text = maxFinalLoss.ToString("G", CultureInfo.InvariantCulture);

                if (AiRejectByLossCheck != null)
                    AiRejectByLossCheck.IsChecked = (rejectByLoss != 0);
            }
            catch { }
        }

        private void SafeSetAiQualityValues(double validationRatio, int augmentationCopies, double rtShiftPercent,
            double minConfidence, double minSnr, int useTrainedPeakWidth)
        {
            try
            {
                if (AiValidationRatioBox != null)
                    AiValidationRatioBox.Text = validationRatio.ToString("G", CultureInfo.InvariantCulture);

                if (AiAugmentationCopiesBox != null)
                    AiAugmentationCopiesBox.Text = augmentationCopies.ToString(CultureInfo.InvariantCulture);

                if (AiRtShiftPercentBox != null)
                    AiRtShiftPercentBox.Text = rtShiftPercent.ToString("G", CultureInfo.InvariantCulture);

                if (AiMinConfidenceBox != null)
                    AiMinConfidenceBox.Text = minConfidence.ToString("G", CultureInfo.InvariantCulture);

                if (AiMinSnrBox != null)
                    AiMinSnrBox.Text = minSnr.ToString("G", CultureInfo.InvariantCulture);

                if (AiUseTrainedPeakWidthCheck != null)
                    AiUseTrainedPeakWidthCheck.IsChecked = (useTrainedPeakWidth != 0);
            }
            catch { }
        }

        /// <summary>
        /// Shows the literal "onnx" when the directory resolves to the default ONNX folder, and
        /// otherwise a path relative to the application base directory. Empty input resolves to the
        /// default, so it also shows "onnx".
        /// </summary>
        private void SafeSetAiOnnxDirectory(string directory)
        {
            try
            {
                if (AiOnnxDirectoryBox != null)
                    AiOnnxDirectoryBox.Text = ToConfigDisplayPath(
                        ResolveAiOnnxDirectoryForDisplay(directory),
                        AppConfig.GetDefaultAiOnnxDirectory(),
                        "onnx",
                        true);
            }
            catch { }
        }

        /// <summary>
        /// An empty path stays empty instead of showing the default sheet. A path equal to the
        /// default sheet shows the default's relative form, and any other path is shown relative to
        /// the base directory: with base C:\App\, C:\App\sheets\a.csv shows as sheets\a.csv.
        /// </summary>
        private void SafeSetXicSheetPath(string path)
        {
            try
            {
                if (XicSheetPathBox != null)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        XicSheetPathBox.Text = "";
                    }
                    else
                    {
                        string resolved = ResolveXicSheetPathForDisplay(path);
                        string defaultPath = AppConfig.GetDefaultXicSheetPath();
                        XicSheetPathBox.Text = ToConfigDisplayPath(
                            resolved,
                            defaultPath,
                            MakeRelativePathFromApplicationBase(defaultPath),
                            false);
                    }
                }
            }
            catch { }
        }

        private void SafeSetScanXicEnabled(int enabled)
        {
            try
            {
                if (ScanXicEnabledCheck != null)
                    ScanXicEnabledCheck.IsChecked = (enabled != 0);
            }
            catch { }
        }

        /// <summary>
        /// Uses the same display rules as the XIC sheet path, compared against the default
        /// autopilot file.
        /// </summary>
        private void SafeSetAutopilotPath(string path)
        {
            try
            {
                if (AutopilotPathBox != null)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        AutopilotPathBox.Text = "";
                    }
                    else
                    {
                        string resolved = ResolveAutopilotPathForDisplay(path);
                        string defaultPath = AppConfig.GetDefaultAutopilotPath();
                        AutopilotPathBox.Text = ToConfigDisplayPath(
                            resolved,
                            defaultPath,
                            MakeRelativePathFromApplicationBase(defaultPath),
                            false);
                    }
                }
            }
            catch { }
        }

        private void SafeSetAutopilotEnabled(int enabled)
        {
            try
            {
                if (AutopilotEnabledCheck != null)
                    AutopilotEnabledCheck.IsChecked = (enabled != 0);
            }
            catch { }
        }

        private void SafeSetCopilotEnabled(int enabled)
        {
            try
            {
                if (CopilotEnabledCheck != null)
                    CopilotEnabledCheck.IsChecked = (enabled != 0);
            }
            catch { }
        }

        /// <summary>
        /// The assistant file location comes from CopilotService.AdvicePath. The Open button is
        /// enabled only if that file exists when this method runs.
        /// </summary>
        private void SafeSetCopilotPath()
        {
            try
            {
                if (CopilotPathBox != null)
                    CopilotPathBox.Text = MakeRelativePathFromApplicationBase(CopilotService.AdvicePath);
                if (CopilotOpenButton != null)
                    CopilotOpenButton.IsEnabled = File.Exists(CopilotService.AdvicePath);
            }
            catch { }
        }

        /// <summary>
        /// The box shows the resolved path relative to the application base directory. The Open
        /// button is enabled only when the path is non-empty and the file exists right now.
        /// </summary>
        private void SafeSetCopilotManualPath(string path)
        {
            try
            {
                string resolved = ResolveCopilotManualPathForDisplay(path);
                if (CopilotManualPathBox != null)
                {
                    CopilotManualPathBox.Text = string.IsNullOrWhiteSpace(resolved)
                        ? ""
                        : MakeRelativePathFromApplicationBase(resolved);
                }
                if (CopilotManualOpenButton != null)
                    CopilotManualOpenButton.IsEnabled = !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);
            }
            catch { }
        }

        /// <summary>
        /// Each radio is set explicitly to true or false, so exactly one ends up checked whatever
        /// was checked before. The mode is normalized first, so an invalid value checks the AI
        /// radio.
        /// </summary>
        private void SafeSetAiModes(int aiTrainMode, int autoPickEnabled, int aiPickUseAi, int aiPickUseMeta)
        {
            try
            {
                aiTrainMode = NormalizeAiTrainMode(aiTrainMode);
                if (AiTrainModeDisabledRadio != null)
                    AiTrainModeDisabledRadio.IsChecked = (aiTrainMode == 0);
                if (AiTrainModeAiRadio != null)
                    AiTrainModeAiRadio.IsChecked = (aiTrainMode == 1);
                if (AiTrainModeMetaRadio != null)
                    AiTrainModeMetaRadio.IsChecked = (aiTrainMode == 2);

                if (AutoPickEnabledCheck != null)
                    AutoPickEnabledCheck.IsChecked = (autoPickEnabled != 0);

                if (AiPickUseAiCheck != null)
                    AiPickUseAiCheck.IsChecked = (aiPickUseAi != 0);

                if (AiPickUseMetaCheck != null)
                    AiPickUseMetaCheck.IsChecked = (aiPickUseMeta != 0);
            }
            catch { }
        }

        /// <summary>
        /// Shown without range checks. The loader has already clamped From and To to 0..100000 and
        /// Width to at least 1e-8.
        /// </summary>
        private void SafeSetAutoPickRange(double fromMin, double toMin, double widthMin)
        {
            try
            {
                if (AutoPickFromMinBox != null)
                    AutoPickFromMinBox.Text = fromMin.ToString("G", CultureInfo.InvariantCulture);

                if (AutoPickToMinBox != null)
                    AutoPickToMinBox.Text = toMin.ToString("G", CultureInfo.InvariantCulture);

                if (AutoPickWidthMinBox != null)
                    AutoPickWidthMinBox.Text = widthMin.ToString("G", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Each combo index is checked against its own range and reset to that setting's default
        /// when out of range; for example, preprocess mode 7 selects index 1.
        /// </summary>
        private void SafeSetPcaOptions(int enabled, int scoreMode, int preprocessMode,
            int missingValueMode, int showLabels, int groupMode)
        {
            try
            {
                if (PcaEnabledCheck != null)
                    PcaEnabledCheck.IsChecked = (enabled != 0);

                if (PcaScoreModeCombo != null)
                {
                    if (scoreMode < 0 || scoreMode > 1) scoreMode = DefaultPcaScoreMode;
                    PcaScoreModeCombo.SelectedIndex = scoreMode;
                }

                if (PcaPreprocessModeCombo != null)
                {
                    if (preprocessMode < 0 || preprocessMode > 3) preprocessMode = DefaultPcaPreprocessMode;
                    PcaPreprocessModeCombo.SelectedIndex = preprocessMode;
                }

                if (PcaMissingValueModeCombo != null)
                {
                    if (missingValueMode < 0 || missingValueMode > 1) missingValueMode = DefaultPcaMissingValueMode;
                    PcaMissingValueModeCombo.SelectedIndex = missingValueMode;
                }

                if (PcaShowLabelsCheck != null)
                    PcaShowLabelsCheck.IsChecked = (showLabels != 0);

                if (PcaGroupModeCombo != null)
                {
                    if (groupMode < 0 || groupMode > 1) groupMode = DefaultPcaGroupMode;
                    PcaGroupModeCombo.SelectedIndex = groupMode;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clamps before display: a point size of 2 shows as 4, and an opacity of 150 shows as 100.
        /// </summary>
        private void SafeSetPcaPointOptions(int pointSize, int pointOpacity)
        {
            try
            {
                if (PcaPointSizeBox != null)
                {
                    pointSize = Math.Max(4, Math.Min(80, pointSize));
                    PcaPointSizeBox.Text = pointSize.ToString(CultureInfo.InvariantCulture);
                }

                if (PcaPointOpacityBox != null)
                {
                    pointOpacity = Math.Max(0, Math.Min(100, pointOpacity));
                    PcaPointOpacityBox.Text = pointOpacity.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
        }

        /// <summary>
        /// A null or short color array falls back slot by slot to the AppConfig default. Each color
        /// is normalized with that default as fallback, so "ff8800" shows as #FF8800 while "red"
        /// shows the default. Setting Text fires TextChanged, which repaints the box.
        /// </summary>
        private void SafeSetSampleGroups(int groupCount, string[] colors)
        {
            try
            {
                if (SampleGroupCountCombo != null)
                {
                    groupCount = Math.Max(1, Math.Min(9, groupCount));
                    SampleGroupCountCombo.SelectedIndex = groupCount - 1;
                }

                TextBox[] boxes = GetSampleGroupColorBoxes();
                string[] defaults = GetDefaultSampleGroupColors();
                for (int i = 0; i < boxes.Length; i++)
                {
                    if (boxes[i] != null)
                    {
                        string color = (colors != null && i < colors.Length) ? colors[i] : defaults[i];
                        boxes[i].Text = NormalizeColorHex(color, defaults[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A null or short column array leaves the missing columns at the default of shown (1).
        /// </summary>
        private void SafeSetShowOptions(int sampleGroup, int sampleConc, int[] compoundColumns)
        {
            try
            {
                if (ShowSampleGroupCheck != null)
                    ShowSampleGroupCheck.IsChecked = (sampleGroup != 0);

                if (ShowSampleConcCheck != null)
                    ShowSampleConcCheck.IsChecked = (sampleConc != 0);

                CheckBox[] checks = GetShowCompoundColumnChecks();
                int[] defaults = GetDefaultShowCompoundColumns();
                for (int i = 0; i < checks.Length; i++)
                {
                    if (checks[i] != null)
                    {
                        int value = (compoundColumns != null && i < compoundColumns.Length) ? compoundColumns[i] : defaults[i];
                        checks[i].IsChecked = (value != 0);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills each combo with the items 0..9, so SelectedIndex equals the number of decimals.
        /// Null combos are skipped.
        /// </summary>
        private void InitializeDisplayDecimalCombos()
        {
            if (displayDecimalCombosInitialized)
                return;

            displayDecimalCombosInitialized = true;
            ComboBox[] combos = GetDisplayDecimalCombos();
            for (int i = 0; i < combos.Length; i++)
            {
                if (combos[i] == null)
                    continue;

                combos[i].Items.Clear();
                for (int decimals = 0; decimals <= 9; decimals++)
                    combos[i].Items.Add(decimals.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Initializes first so the index has items to select. Values are clamped to 0..9, and a
        /// null or short array uses the per-column defaults.
        /// </summary>
        private void SafeSetDisplayDecimalPlaces(int[] decimalPlaces)
        {
            try
            {
                InitializeDisplayDecimalCombos();

                ComboBox[] combos = GetDisplayDecimalCombos();
                int[] defaults = GetDefaultDisplayDecimalPlaces();
                for (int i = 0; i < combos.Length; i++)
                {
                    if (combos[i] == null)
                        continue;

                    int value = (decimalPlaces != null && i < decimalPlaces.Length) ? decimalPlaces[i] : defaults[i];
                    combos[i].SelectedIndex = Math.Max(0, Math.Min(9, value));
                }
            }
            catch { }
        }

        /// <summary>
        /// The order must match DisplayDecimalConfigKeys and DefaultDisplayDecimalPlaces, because
        /// load, display and save all pair entries by index.
        /// </summary>
        private ComboBox[] GetDisplayDecimalCombos()
        {
            return new ComboBox[] {
                DecimalSampleConcCombo,
                DecimalCompoundStartCombo,
                DecimalCompoundEndCombo,
                DecimalCompoundRtCombo,
                DecimalCompoundHeightCombo,
                DecimalCompoundAreaCombo,
                DecimalCompoundPeakStartCombo,
                DecimalCompoundPeakEndCombo,
                DecimalCompoundPeakWidthCombo,
                DecimalCompoundRtShiftCombo,
                DecimalCompoundQ1Combo,
                DecimalCompoundCeCombo,
                DecimalCompoundQ3Combo,
                DecimalCompoundBaselineCombo,
                DecimalCompoundIntensityThresholdCombo
            };
        }

        private void SafeSetDarkMode(int enabled)
        {
            try
            {
                if (DarkModeCheck != null)
                    DarkModeCheck.IsChecked = (enabled != 0);
            }
            catch { }
        }

        /// <summary>
        /// The order must match ShowCompoundColumnConfigKeys, because loading and saving pair
        /// checkbox i with key i.
        /// </summary>
        private CheckBox[] GetShowCompoundColumnChecks()
        {
            return new CheckBox[] {
                ShowCompoundIdCheck,
                ShowCompoundCompoundCheck,
                ShowCompoundStartCheck,
                ShowCompoundEndCheck,
                ShowCompoundRtCheck,
                ShowCompoundHeightCheck,
                ShowCompoundAreaCheck,
                ShowCompoundRangesCheck,
                ShowCompoundJudgementCheck,
                ShowCompoundPeakStartCheck,
                ShowCompoundPeakEndCheck,
                ShowCompoundPeakWidthCheck,
                ShowCompoundRtShiftCheck,
                ShowCompoundCommentCheck,
                ShowCompoundQ1Check,
                ShowCompoundCeCheck,
                ShowCompoundQ3Check,
                ShowCompoundColorCheck,
                ShowCompoundIstdCheck,
                ShowCompoundCalibCheck,
                ShowCompoundBaselineCheck,
                ShowCompoundComment2Check,
                ShowCompoundAreaValueCheck,
                ShowCompoundIntensityThresholdCheck
            };
        }

        /// <summary>
        /// The boxes for groups 1..9 in order: index i belongs to group i+1 in the
        /// sample_group_color_g keys.
        /// </summary>
        private TextBox[] GetSampleGroupColorBoxes()
        {
            return new TextBox[] {
                SampleGroupColorG1Box, SampleGroupColorG2Box, SampleGroupColorG3Box,
                SampleGroupColorG4Box, SampleGroupColorG5Box, SampleGroupColorG6Box,
                SampleGroupColorG7Box, SampleGroupColorG8Box, SampleGroupColorG9Box };
        }

        /// <summary>
        /// Attaches repainting and the color picker to each box once. It also paints the current
        /// text right away, so each box shows its color before any edit.
        /// </summary>
        private void InitializeSampleGroupColorBoxes()
        {
            if (sampleGroupColorBoxesInitialized)
                return;

            sampleGroupColorBoxesInitialized = true;
            TextBox[] boxes = GetSampleGroupColorBoxes();
            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i] == null)
                    continue;

                boxes[i].TextChanged += SampleGroupColorBox_TextChanged;
                boxes[i].MouseDoubleClick += SampleGroupColorBox_MouseDoubleClick;
                ApplySampleGroupColorBoxBackground(boxes[i]);
            }
        }

        /// <summary>
        /// Repaints on every keystroke, so a partial color such as #FF0 shows the invalid tint
        /// until all six digits are typed.
        /// </summary>
        private void SampleGroupColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySampleGroupColorBoxBackground(sender as TextBox);
        }

        /// <summary>
        /// Opens a color dialog that starts at the box's color, or white if the text is not
        /// #RRGGBB. On OK, the box receives the chosen color as uppercase #RRGGBB. Alpha is dropped
        /// in both directions.
        /// </summary>
        private void SampleGroupColorBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null)
                return;

            string current;
            if (!TryNormalizeColorHex(box.Text, out current))
                current = "#FFFFFF";

            Color initialColor = ParseWpfColor(current, Colors.White);
            using (Forms.ColorDialog dialog = new Forms.ColorDialog())
            {
                dialog.FullOpen = true;
                dialog.Color = System.Drawing.Color.FromArgb(initialColor.R, initialColor.G, initialColor.B);
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    box.Text = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
                        dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    ApplySampleGroupColorBoxBackground(box);
                }
            }
            // Marks the double click as handled so the event does not route any further after the
            // dialog closes.
            e.Handled = true;
        }

        /// <summary>
        /// Invalid text gets a light red background with black text. A valid color fills the
        /// background, and the text turns white when 0.299R + 0.587G + 0.114B is below 140. For
        /// example, #000080 gives about 14.6, so the text is white, and #FFFF00 gives about 225.9,
        /// so it is black.
        /// </summary>
        private static void ApplySampleGroupColorBoxBackground(TextBox box)
        {
            if (box == null)
                return;

            string normalized;
            if (!TryNormalizeColorHex(box.Text, out normalized))
            {
                box.Background = new SolidColorBrush(Color.FromRgb(255, 224, 224));
                box.Foreground = new SolidColorBrush(Colors.Black);
                return;
            }

            Color color = ParseWpfColor(normalized, Colors.White);
            box.Background = new SolidColorBrush(color);
            double luminance = color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
            box.Foreground = new SolidColorBrush(luminance < 140.0 ? Colors.White : Colors.Black);
        }

        /// <summary>
        /// Validates every control before touching the file. A Read helper that rejects input
        /// throws InvalidOperationException naming the field; the catch shows it, the window stays
        /// open and the file is left unchanged. After writing, the shared config is reloaded, the
        /// loaded data is refreshed and the dialog closes with true.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // These values are captured before AppConfig.Load, so the comparison after saving
                // can tell whether chromatogram processing changed.
                bool oldProcessedChromatogram = AppConfig.GetUseProcessedChromatogramForQuantitation();
                double oldSmoothSigma = AppConfig.GetSmoothSigma();
                double oldSaturationIntensity = AppConfig.GetSaturationIntensity();

                // SelectedIndex is written as is. A -1 from no selection reads back as the
                // default, because the parsers map out-of-range numbers to it.
                int areaIdx = (AreaUnitBaseCombo != null && AreaUnitBaseCombo.SelectedIndex == 1) ? 1 : 0;
                int legendIdx = (LegendModeCombo != null) ? LegendModeCombo.SelectedIndex : DefaultLegendMode;
                int dataCursorIdx = (DataCursorModeCombo != null) ? DataCursorModeCombo.SelectedIndex : DefaultDataCursorMode;
                // The combo and text readers throw on invalid input, which stops the save before
                // the file is read.
                int areaFillOpacity = ReadComboPercent(AreaFillOpacityCombo, "Area fill opacity", 0, 100);
                double smoothSigma = ReadTextBoxDouble((SmoothSigmaConfigBox == null) ? "" : SmoothSigmaConfigBox.Text, "Smooth sigma", 0.2, 10.0);
                double saturationIntensity = ReadTextBoxDouble((SaturationIntensityBox == null) ? "" : SaturationIntensityBox.Text, "Saturation intensity", 0.0, 1e300);
                int useProcessedChromatogramForQuantitation = CheckToInt(UseProcessedChromatogramForQuantitationCheck);
                int rawLineOpacity = ReadTextBoxInt((RawLineOpacityBox == null) ? "" : RawLineOpacityBox.Text, "Raw line opacity", 0, 100);
                int subtractBaselineForHeightThreshold = CheckToInt(SubtractBaselineForHeightThresholdCheck);
                int maxPeakCount = ReadComboInt(MaxPeakCountCombo, "Max peaks / chromatogram", 1, 20);
                int loadSampleParallelCount = ReadComboInt(LoadSampleParallelCountCombo, "Load sample parallel count", 1, AppConfig.GetMaxLoadSampleParallelCount());
                int sampleCacheMaxMb = ReadSampleCacheMaxMb(SampleCacheMaxMbCombo);
                int lcdPumpPressure = (LcdPumpPressureCheck != null && LcdPumpPressureCheck.IsChecked == true) ? 1 : 0;
                int lcdTic = (LcdTicCheck != null && LcdTicCheck.IsChecked == true) ? 1 : 0;
                // An empty TIC merge box saves the default 0 instead of failing validation.
                double ticRtMergeWidthMinutes = string.IsNullOrWhiteSpace((TicRtMergeWidthBox == null) ? "" : TicRtMergeWidthBox.Text)
                    ? DefaultTicRtMergeWidthMinutes
                    : ReadTextBoxDouble(TicRtMergeWidthBox.Text, "TIC merge RT", 0.0, DefaultAutoPickToMin);
                // A selection outside the valid range saves the default instead of failing.
                int wiffSampleNameMode = GetComboSelectedIndex(WiffSampleNameModeCombo, DefaultWiffSampleNameMode, 0, 1);
                int autopilotEnabled = (AutopilotEnabledCheck != null && AutopilotEnabledCheck.IsChecked == true) ? 1 : 0;
                int copilotEnabled = (CopilotEnabledCheck != null && CopilotEnabledCheck.IsChecked == true) ? 1 : 0;
                int autoPickEnabled = (AutoPickEnabledCheck != null && AutoPickEnabledCheck.IsChecked == true) ? 1 : 0;
                double autoPickFrom = ReadTextBoxDouble(AutoPickFromMinBox.Text, "Auto pick From", 0.0, 100000.0);
                double autoPickTo = ReadTextBoxDouble(AutoPickToMinBox.Text, "Auto pick To", 0.0, 100000.0);
                double autoPickWidth = ReadTextBoxDouble(AutoPickWidthMinBox.Text, "Auto pick Width", 0.00000001, 100000.0);
                int aiPickUseAi = (AiPickUseAiCheck != null && AiPickUseAiCheck.IsChecked == true) ? 1 : 0;
                int aiPickUseMeta = (AiPickUseMetaCheck != null && AiPickUseMetaCheck.IsChecked == true) ? 1 : 0;
                // The training mode is saved as ai_train_mode and also as the two older flags
                // derived from it, so the loader's fallback agrees with the mode. For example,
                // mode 2 writes ai_train_enabled 0 and meta_train_enabled 1.
                int aiTrainMode = GetAiTrainModeFromUi();
                int aiTrainEnabled = (aiTrainMode == 1) ? 1 : 0;
                int metaTrainEnabled = (aiTrainMode == 2) ? 1 : 0;
                int pcaEnabled = (PcaEnabledCheck != null && PcaEnabledCheck.IsChecked == true) ? 1 : 0;
                int pcaScoreMode = GetComboSelectedIndex(PcaScoreModeCombo, DefaultPcaScoreMode, 0, 1);
                int pcaPreprocessMode = GetComboSelectedIndex(PcaPreprocessModeCombo, DefaultPcaPreprocessMode, 0, 3);
                int pcaMissingValueMode = GetComboSelectedIndex(PcaMissingValueModeCombo, DefaultPcaMissingValueMode, 0, 1);
                int pcaShowLabels = (PcaShowLabelsCheck != null && PcaShowLabelsCheck.IsChecked == true) ? 1 : 0;
                int pcaGroupMode = GetComboSelectedIndex(PcaGroupModeCombo, DefaultPcaGroupMode, 0, 1);
                int pcaPointSize = ReadTextBoxInt(PcaPointSizeBox.Text, "PCA point size", 4, 80);
                int pcaPointOpacity = ReadTextBoxInt(PcaPointOpacityBox.Text, "PCA point opacity", 0, 100);
                int sampleGroupCount = ReadComboInt(SampleGroupCountCombo, "Sample group count", 1, 9);
                string[] sampleGroupColors = ReadSampleGroupColorsFromUi();
                int darkMode = CheckToInt(DarkModeCheck);
                int showSampleGroup = CheckToInt(ShowSampleGroupCheck);
                int showSampleConc = CheckToInt(ShowSampleConcCheck);
                int[] showCompoundColumns = ReadShowCompoundColumnsFromUi();
                int[] displayDecimalPlaces = ReadDisplayDecimalPlacesFromUi();
                int aiTrainEpochs = ReadTextBoxInt(AiTrainEpochsBox.Text, "AI training Epochs", 1, 100000);
                int aiTrainBatchSize = ReadTextBoxInt(AiTrainBatchSizeBox.Text, "AI training Batch size", 1, 1024);
                int aiTargetLength = ReadTextBoxInt(AiTargetLengthBox.Text, "AI training Target length", 128, 65536);
                double aiLearningRate = ReadTextBoxDouble(AiLearningRateBox.Text, "AI training Learning rate", 0.00000001, 10.0);
                int aiUseStepLr = (AiUseStepLrCheck != null && AiUseStepLrCheck.IsChecked == true) ? 1 : 0;
                int aiStepSize = ReadTextBoxInt(AiStepSizeBox.Text, "AI training Step size", 1, 100000);
                double aiGamma = ReadTextBoxDouble(AiGammaBox.Text, "AI training Gamma", 0.00000001, 10.0);
                double aiMaxFinalLoss = ReadTextBoxDouble(AiMaxFinalLossBox.Text, "AI training Max final loss", 0.00000001, 100.0);
                int aiRejectByLoss = CheckToInt(AiRejectByLossCheck);
                double aiValidationRatio = ReadTextBoxDouble(AiValidationRatioBox.Text, "AI training Validation ratio", 0.0, 0.9);
                int aiAugmentationCopies = ReadTextBoxInt(AiAugmentationCopiesBox.Text, "AI training Augment copies", 0, 100);
                double aiRtShiftPercent = ReadTextBoxDouble(AiRtShiftPercentBox.Text, "AI training RT shift percent", 0.0, 25.0);
                double aiMinConfidence = ReadTextBoxDouble(AiMinConfidenceBox.Text, "AI Pick Minimum confidence", 0.01, 0.99);
                double aiMinSnr = ReadTextBoxDouble(AiMinSnrBox.Text, "AI Pick Minimum S/N", 0.0, 1000.0);
                int aiUseTrainedPeakWidth = CheckToInt(AiUseTrainedPeakWidthCheck);
                // Each path box holds display text. It is resolved to a full path and then turned
                // into the stored form: relative to the application base directory, or the
                // default's own form.
                string aiOnnxDirectoryValue = GetAiOnnxConfigValueForSave(ResolveAiOnnxDirectoryForDisplay((AiOnnxDirectoryBox == null) ? "" : AiOnnxDirectoryBox.Text));
                int scanXicEnabled = CheckToInt(ScanXicEnabledCheck);
                string xicSheetPathValue = GetXicSheetConfigValueForSave(ResolveXicSheetPathForDisplay((XicSheetPathBox == null) ? "" : XicSheetPathBox.Text));
                string autopilotPathValue = GetAutopilotConfigValueForSave(ResolveAutopilotPathForDisplay((AutopilotPathBox == null) ? "" : AutopilotPathBox.Text));
                string copilotManualPathValue = GetCopilotManualConfigValueForSave(ResolveCopilotManualPathForDisplay((CopilotManualPathBox == null) ? "" : CopilotManualPathBox.Text));

                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
                // A missing file starts as empty text, so every key is appended.
                string original = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
                // The first line break in the existing file sets the style for appended lines. An
                // empty file, or one with no line break, uses Environment.NewLine.
                string newline = DetectNewline(original) ?? Environment.NewLine;

                // Upsert area_unit_base
                string newText = UpsertAreaUnitBaseLine(original, areaIdx, newline);
                // Each upsert works on the previous result. Matching lines are rewritten in place,
                // and new keys are appended at the end in the order of these calls.
                newText = UpsertLegendModeLine(newText, legendIdx, newline);
                newText = UpsertDataCursorModeLine(newText, dataCursorIdx, newline);
                newText = UpsertSimpleConfigLine(newText, "area_fill_opacity", areaFillOpacity.ToString(CultureInfo.InvariantCulture), newline);
                // Settings read under several names pass the loader's key pattern, so Save
                // replaces whichever spelling the loader read instead of adding a second line.
                newText = UpsertSimpleConfigLine(newText, "smooth_sigma", smoothSigma.ToString("G", CultureInfo.InvariantCulture), newline, SmoothSigmaKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "saturation_intensity", saturationIntensity.ToString("G", CultureInfo.InvariantCulture), newline, SaturationIntensityKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "use_processed_chromatogram_for_quantitation", useProcessedChromatogramForQuantitation.ToString(CultureInfo.InvariantCulture), newline, UseProcessedChromatogramForQuantitationKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "raw_line_opacity", rawLineOpacity.ToString(CultureInfo.InvariantCulture), newline, RawLineOpacityKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "subtract_baseline_for_height_threshold", subtractBaselineForHeightThreshold.ToString(CultureInfo.InvariantCulture), newline, SubtractBaselineForHeightThresholdKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "max_peak_count", maxPeakCount.ToString(CultureInfo.InvariantCulture), newline, MaxPeakCountKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "load_sample_parallel_count", loadSampleParallelCount.ToString(CultureInfo.InvariantCulture), newline, LoadSampleParallelCountKeyPattern);
                newText = UpsertCacheMaxMbLine(newText, sampleCacheMaxMb, newline);
                newText = UpsertSimpleConfigLine(newText, "lcd_pump_pressure", lcdPumpPressure.ToString(CultureInfo.InvariantCulture), newline, LcdPumpPressureKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "lcd_tic", lcdTic.ToString(CultureInfo.InvariantCulture), newline, LcdTicKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "tic_rt_merge_width_min", ticRtMergeWidthMinutes.ToString("G", CultureInfo.InvariantCulture), newline, TicRtMergeWidthMinKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "wiff_sample_name_mode", wiffSampleNameMode.ToString(CultureInfo.InvariantCulture), newline, WiffSampleNameModeKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "autopilot_enabled", autopilotEnabled.ToString(CultureInfo.InvariantCulture), newline, AutopilotEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "copilot_enabled", copilotEnabled.ToString(CultureInfo.InvariantCulture), newline, CopilotEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "auto_pick_enabled", autoPickEnabled.ToString(CultureInfo.InvariantCulture), newline, AutoPickEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "auto_pick_from_min", autoPickFrom.ToString("G", CultureInfo.InvariantCulture), newline, AutoPickFromMinKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "auto_pick_to_min", autoPickTo.ToString("G", CultureInfo.InvariantCulture), newline, AutoPickToMinKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "auto_pick_width_min", autoPickWidth.ToString("G", CultureInfo.InvariantCulture), newline, AutoPickWidthMinKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "ai_pick_enabled", aiPickUseAi.ToString(CultureInfo.InvariantCulture), newline, AiPickEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "meta_pick_enabled", aiPickUseMeta.ToString(CultureInfo.InvariantCulture), newline, MetaPickEnabledKeyPattern);
                // ai_train_mode has no alias, so only spellings matching ai[\s_]*train[\s_]*mode
                // are replaced, which is the pattern ReadAiTrainMode reads.
                newText = UpsertSimpleConfigLine(newText, "ai_train_mode", aiTrainMode.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_train_enabled", aiTrainEnabled.ToString(CultureInfo.InvariantCulture), newline, AiTrainEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "meta_train_enabled", metaTrainEnabled.ToString(CultureInfo.InvariantCulture), newline, MetaTrainEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "pca_enabled", pcaEnabled.ToString(CultureInfo.InvariantCulture), newline, PcaEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "pca_score_mode", pcaScoreMode.ToString(CultureInfo.InvariantCulture), newline, PcaScoreModeKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "pca_preprocess_mode", pcaPreprocessMode.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "pca_missing_value_mode", pcaMissingValueMode.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "pca_show_labels", pcaShowLabels.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "pca_group_mode", pcaGroupMode.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "pca_point_size", pcaPointSize.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "pca_point_opacity", pcaPointOpacity.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "sample_group_count", sampleGroupCount.ToString(CultureInfo.InvariantCulture), newline, SampleGroupCountKeyPattern);
                // All nine colors are written even when the group count is smaller, each under its
                // own g-number pattern.
                for (int i = 0; i < sampleGroupColors.Length; i++)
                    newText = UpsertSimpleConfigLine(newText, "sample_group_color_g" + (i + 1).ToString(CultureInfo.InvariantCulture), sampleGroupColors[i], newline,
                        SampleGroupColorKeyPattern((i + 1).ToString(CultureInfo.InvariantCulture)));
                newText = UpsertSimpleConfigLine(newText, "dark_mode", darkMode.ToString(CultureInfo.InvariantCulture), newline, DarkModeKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "show_sample_group", showSampleGroup.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "show_sample_conc", showSampleConc.ToString(CultureInfo.InvariantCulture), newline, ShowSampleConcKeyPattern);
                // Both loops stop at the shorter of the two arrays, so a mismatch between the
                // control list and the key list cannot index past either one.
                for (int i = 0; i < showCompoundColumns.Length && i < ShowCompoundColumnConfigKeys.Length; i++)
                    newText = UpsertSimpleConfigLine(newText, "show_compound_" + ShowCompoundColumnConfigKeys[i], showCompoundColumns[i].ToString(CultureInfo.InvariantCulture), newline);
                for (int i = 0; i < displayDecimalPlaces.Length && i < DisplayDecimalConfigKeys.Length; i++)
                    newText = UpsertSimpleConfigLine(newText, "display_decimal_" + DisplayDecimalConfigKeys[i], displayDecimalPlaces[i].ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_train_epochs", aiTrainEpochs.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_train_batch_size", aiTrainBatchSize.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_target_length", aiTargetLength.ToString(CultureInfo.InvariantCulture), newline, AiTargetLengthKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "ai_learning_rate", aiLearningRate.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_use_steplr", aiUseStepLr.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_step_size", aiStepSize.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_gamma", aiGamma.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_max_final_loss", aiMaxFinalLoss.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_reject_by_loss", aiRejectByLoss.ToString(CultureInfo.InvariantCulture), newline, AiRejectByLossKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "ai_validation_ratio", aiValidationRatio.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_augmentation_copies", aiAugmentationCopies.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_rt_shift_percent", aiRtShiftPercent.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_min_confidence", aiMinConfidence.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_min_snr", aiMinSnr.ToString("G", CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_use_trained_peak_width", aiUseTrainedPeakWidth.ToString(CultureInfo.InvariantCulture), newline);
                newText = UpsertSimpleConfigLine(newText, "ai_onnx_directory", aiOnnxDirectoryValue, newline, AiOnnxDirectoryKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "scan_xic_enabled", scanXicEnabled.ToString(CultureInfo.InvariantCulture), newline, ScanXicEnabledKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "scan_xic_sheet", xicSheetPathValue, newline, ScanXicSheetKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "autopilot_path", autopilotPathValue, newline, AutopilotPathKeyPattern);
                newText = UpsertSimpleConfigLine(newText, "copilot_manual_path", copilotManualPathValue, newline, CopilotManualPathKeyPattern);

                File.WriteAllText(path, newText, new UTF8Encoding(false)); // no BOM

                // Reload in-memory config and notify UI
                AppConfig.Load();
                // Errors from the compound-list refresh are ignored, so the follow-up steps and
                // the dialog close still run.
                try { UIManager.Instance.UpdateCompoundListParam(); } catch { }
                bool newProcessedChromatogram = useProcessedChromatogramForQuantitation != 0;
                // Areas are recalculated when the processed-chromatogram flag flips, or when it
                // stays on and sigma or saturation changed. For example, staying on with sigma
                // going from 1.8 to 2.0 recalculates, while staying off with any sigma change does
                // not. The doubles are compared exactly.
                bool chromatogramProcessingChanged = oldProcessedChromatogram != newProcessedChromatogram
                    || (oldProcessedChromatogram && newProcessedChromatogram
                        && (oldSmoothSigma != smoothSigma || oldSaturationIntensity != saturationIntensity));
                if (chromatogramProcessingChanged)
                    RecalculateLoadedAreasForChromatogramProcessing();
                // Every step from here reads the reloaded config. Smoothing is pushed to the
                // chart, group names and each sample's group appearance are refreshed, and the
                // peak limit is applied last.
                ApplyChromatogramSmoothConfigToMainWindow();
                Sample.RefreshAvailableGroupNames();
                RefreshSampleGroupAppearanceForLoadedData();
                ApplyConfiguredPeakLimitToLoadedData();

                // Setting DialogResult throws when the window was not opened with ShowDialog, so
                // the call is wrapped and Close runs either way.
                try { this.DialogResult = true; } catch { }
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save config.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the reloaded sigma into UIManager and redraws the single chart only when one
        /// exists. Errors are ignored.
        /// </summary>
        private static void ApplyChromatogramSmoothConfigToMainWindow()
        {
            try
            {
                UIManager.Instance.SmoothSigma = AppConfig.GetSmoothSigma();
                if (UIManager.Instance.ChartSingle != null)
                    UIManager.Instance.UpdateChartSingle();
            }
            catch { }
        }

        /// <summary>
        /// Recalculates every non-null compound in every loaded sample from its current ranges,
        /// then refreshes the compound list. Exceptions from the recalculation itself propagate to
        /// the caller.
        /// </summary>
        private static void RecalculateLoadedAreasForChromatogramProcessing()
        {
            foreach (Sample sample in DataManager.Instance.Samples)
            {
                if (sample == null || sample.Data == null)
                    continue;

                foreach (CompoundData compound in sample.Data)
                {
                    if (compound != null)
                        compound.RecalculateAreasFromCurrentRanges();
                }
            }

            try { UIManager.Instance.UpdateCompoundListParam(); } catch { }
        }

        /// <summary>
        /// Runs RefreshGroupAppearance on each non-null sample. An exception ends the loop and is
        /// ignored.
        /// </summary>
        private static void RefreshSampleGroupAppearanceForLoadedData()
        {
            try
            {
                foreach (Sample sample in DataManager.Instance.Samples)
                {
                    if (sample != null)
                        sample.RefreshGroupAppearance();
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same DialogResult guard as Save; nothing is written.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try { this.DialogResult = false; } catch { }
            this.Close();
        }

        /// <summary>
        /// Starts the folder dialog at the current resolved directory when it exists. The chosen
        /// folder only updates the box; it is stored in the config file when Save runs.
        /// </summary>
        private void AiOnnxBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Select ONNX folder";
                    dialog.ShowNewFolderButton = true;

                    string current = ResolveAiOnnxDirectoryForDisplay((AiOnnxDirectoryBox == null) ? "" : AiOnnxDirectoryBox.Text);
                    if (Directory.Exists(current))
                        dialog.SelectedPath = current;

                    if (dialog.ShowDialog() == Forms.DialogResult.OK)
                        SafeSetAiOnnxDirectory(dialog.SelectedPath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select the ONNX folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Preselects the current file when it exists. Otherwise the dialog opens in the nearest
        /// existing ancestor folder, or in the application base directory.
        /// </summary>
        private void XicSheetBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Forms.OpenFileDialog dialog = new Forms.OpenFileDialog())
                {
                    dialog.Title = "Select Scan XIC sheet";
                    dialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";

                    string current = ResolveXicSheetPathForDisplay((XicSheetPathBox == null) ? "" : XicSheetPathBox.Text);
                    if (File.Exists(current))
                    {
                        dialog.FileName = current;
                        dialog.InitialDirectory = Path.GetDirectoryName(current);
                    }
                    else
                    {
                        string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                        if (!string.IsNullOrEmpty(directory))
                            dialog.InitialDirectory = directory;
                    }

                    // Only the box changes; the config file is written when Save runs.
                    if (dialog.ShowDialog() == Forms.DialogResult.OK)
                        SafeSetXicSheetPath(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select the XIC sheet: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank box uses the default sheet path. A missing file is created from the header
        /// template only if the user agrees; if the user declines, the method returns without
        /// opening anything.
        /// </summary>
        private void XicSheetOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = ResolveXicSheetPathForDisplay((XicSheetPathBox == null) ? "" : XicSheetPathBox.Text);
                if (string.IsNullOrWhiteSpace(path))
                    path = AppConfig.GetDefaultXicSheetPath();

                if (!File.Exists(path))
                {
                    MessageBoxResult result = MessageBox.Show(
                        "The XIC sheet does not exist. Do you want to create a template and open it?",
                        "Scan XIC",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                        return;

                    CreateXicSheetTemplate(path);
                }

                OpenXicSheetEditor(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the XIC sheet: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a fresh template at the chosen path, replacing any file already there. It then
        /// points the box at the new file and opens it for editing.
        /// </summary>
        private void XicSheetNewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Forms.SaveFileDialog dialog = new Forms.SaveFileDialog())
                {
                    dialog.Title = "Create Scan XIC sheet";
                    dialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    dialog.FileName = DefaultXicSheetFileName;

                    string current = ResolveXicSheetPathForDisplay((XicSheetPathBox == null) ? "" : XicSheetPathBox.Text);
                    string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                    if (!string.IsNullOrEmpty(directory))
                        dialog.InitialDirectory = directory;

                    if (dialog.ShowDialog() != Forms.DialogResult.OK)
                        return;

                    CreateXicSheetTemplate(dialog.FileName);
                    SafeSetXicSheetPath(dialog.FileName);
                    OpenXicSheetEditor(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create the XIC sheet: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as browsing for the XIC sheet, filtered to text files.
        /// </summary>
        private void AutopilotBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Forms.OpenFileDialog dialog = new Forms.OpenFileDialog())
                {
                    dialog.Title = "Select Autopilot.txt";
                    dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

                    string current = ResolveAutopilotPathForDisplay((AutopilotPathBox == null) ? "" : AutopilotPathBox.Text);
                    if (File.Exists(current))
                    {
                        dialog.FileName = current;
                        dialog.InitialDirectory = Path.GetDirectoryName(current);
                    }
                    else
                    {
                        string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                        if (!string.IsNullOrEmpty(directory))
                            dialog.InitialDirectory = directory;
                    }

                    if (dialog.ShowDialog() == Forms.DialogResult.OK)
                        SafeSetAutopilotPath(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select Autopilot.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as opening the XIC sheet, using the default autopilot path and the
        /// autopilot template.
        /// </summary>
        private void AutopilotOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = ResolveAutopilotPathForDisplay((AutopilotPathBox == null) ? "" : AutopilotPathBox.Text);
                if (string.IsNullOrWhiteSpace(path))
                    path = AppConfig.GetDefaultAutopilotPath();

                if (!File.Exists(path))
                {
                    MessageBoxResult result = MessageBox.Show(
                        "Autopilot.txt does not exist. Do you want to create a template and open it?",
                        "AutoPilot",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                        return;

                    CreateAutopilotTemplate(path);
                }

                OpenAutopilotEditor(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open Autopilot.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Works like creating a new XIC sheet, but writes the autopilot template.
        /// </summary>
        private void AutopilotNewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Forms.SaveFileDialog dialog = new Forms.SaveFileDialog())
                {
                    dialog.Title = "Create Autopilot.txt";
                    dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                    dialog.FileName = DefaultAutopilotFileName;

                    string current = ResolveAutopilotPathForDisplay((AutopilotPathBox == null) ? "" : AutopilotPathBox.Text);
                    string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                    if (!string.IsNullOrEmpty(directory))
                        dialog.InitialDirectory = directory;

                    if (dialog.ShowDialog() != Forms.DialogResult.OK)
                        return;

                    CreateAutopilotTemplate(dialog.FileName);
                    SafeSetAutopilotPath(dialog.FileName);
                    OpenAutopilotEditor(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create Autopilot.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the assistant file through the shell, so the program registered for its extension
        /// handles it. When the file is missing, the box and button state are refreshed, which
        /// disables Open.
        /// </summary>
        private void CopilotOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = CopilotService.AdvicePath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MessageBox.Show("Assistant.txt was not found.");
                    SafeSetCopilotPath();
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open Assistant.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Filters for .html and .htm files. The chosen file only updates the box and the state of
        /// its Open button.
        /// </summary>
        private void CopilotManualBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Forms.OpenFileDialog dialog = new Forms.OpenFileDialog())
                {
                    dialog.Title = "Select the Assistant HTML manual";
                    dialog.Filter = "HTML files (*.html;*.htm)|*.html;*.htm|All files (*.*)|*.*";

                    string current = ResolveCopilotManualPathForDisplay((CopilotManualPathBox == null) ? "" : CopilotManualPathBox.Text);
                    if (File.Exists(current))
                    {
                        dialog.FileName = current;
                        dialog.InitialDirectory = Path.GetDirectoryName(current);
                    }
                    else
                    {
                        string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                        if (!string.IsNullOrEmpty(directory))
                            dialog.InitialDirectory = directory;
                    }

                    if (dialog.ShowDialog() == Forms.DialogResult.OK)
                        SafeSetCopilotManualPath(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select the Assistant HTML manual: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the box text. If it no longer points to an existing file, the text is
        /// redisplayed, which disables Open; otherwise the file is opened through the shell.
        /// </summary>
        private void CopilotManualOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = ResolveCopilotManualPathForDisplay((CopilotManualPathBox == null) ? "" : CopilotManualPathBox.Text);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MessageBox.Show("The Assistant HTML manual was not found.");
                    SafeSetCopilotManualPath(path);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the Assistant HTML manual: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the limit from the reloaded config. Compounds with no areas are skipped; every
        /// other compound is trimmed to the limit and then ApplyAreasToSummary runs. The compound
        /// list and the single chart are refreshed afterwards, each in its own try, so one failure
        /// does not skip the other.
        /// </summary>
        private static void ApplyConfiguredPeakLimitToLoadedData()
        {
            try
            {
                int maxAreas = CompoundData.GetConfiguredMaxAreaCount();
                foreach (Sample sample in DataManager.Instance.Samples)
                {
                    if (sample == null || sample.Data == null)
                        continue;
                    foreach (CompoundData compound in sample.Data)
                    {
                        if (compound == null || compound.Areas == null || compound.Areas.Count == 0)
                            continue;
                        compound.TrimAreasToLimit(maxAreas);
                        compound.ApplyAreasToSummary();
                    }
                }
                try { UIManager.Instance.UpdateCompoundListParam(); } catch { }
                try
                {
                    if (UIManager.Instance.ChartSingle != null)
                        UIManager.Instance.UpdateChartSingle();
                }
                catch { }
            }
            catch { }
        }

        // replace area_unit_base line (or append)
        private static string UpsertAreaUnitBaseLine(string original, int areaUnitBase, string newline)
        {
            // Group 1 captures the key as written, and its spelling decides the rewritten key.
            // NormalizeKey turns separators into spaces, so area_unit_base and Area Unit Base both
            // become "Area unit base: 1". Only a key with no separators, such as areaunitbase, is
            // rewritten as area_unit_base. Only the first matching line changes.
            Regex re = new Regex(@"(?im)^[ \t]*(area[\s_]*unit[\s_]*base)\s*:[ \t]*[^\r\n]*");

            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    string origKey = NormalizeKey(m.Groups[1].Value);
                    string val = areaUnitBase.ToString();
                    if (origKey == "Area unit base") return "Area unit base: " + val;
                    return "area_unit_base: " + val;
                }, 1);
            }

            // When no line matches, the key is appended. A newline is added first if the text does
            // not already end with one, so the new key never joins the last line.
            StringBuilder sb = new StringBuilder();
            sb.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r"))
                sb.Append(newline);
            sb.Append(string.Format("area_unit_base: {0}", areaUnitBase));
            sb.Append(newline);
            return sb.ToString();
        }

        private static string UpsertLegendModeLine(string original, int legendMode, string newline)
        {
            // Matches legend: as well as legend_mode:, the same spellings the loader reads, and
            // rewrites the first match as legend_mode.
            Regex re = new Regex(@"(?im)^[ \t]*legend[\s_]*(mode)?\s*:[ \t]*[^\r\n]*");

            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return string.Format("legend_mode: {0}", legendMode.ToString());
                }, 1);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r"))
                sb.Append(newline);
            sb.Append(string.Format("legend_mode: {0}", legendMode));
            sb.Append(newline);
            return sb.ToString();
        }

        private static string UpsertDataCursorModeLine(string original, int dataCursorMode, string newline)
        {
            // Rewrites the first data-cursor spelling as data_cursor_mode. Later duplicate lines
            // stay in the file, but the loader also reads only the first match.
            Regex re = new Regex(@"(?im)^[ \t]*data[\s_]*cursor[\s_]*(mode)?\s*:[ \t]*[^\r\n]*");

            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return string.Format("data_cursor_mode: {0}", dataCursorMode);
                }, 1);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r"))
                sb.Append(newline);
            sb.Append(string.Format("data_cursor_mode: {0}", dataCursorMode));
            sb.Append(newline);
            return sb.ToString();
        }

        /// <summary>
        /// The names a setting is read under. The loader and Save share them, so Save replaces
        /// the line the loader reads.
        /// </summary>
        private const string SmoothSigmaKeyPattern = @"(?:smooth[\s_]*sigma|smoothing[\s_]*sigma|chrom(?:atogram)?[\s_]*smooth[\s_]*sigma)";
        private const string SaturationIntensityKeyPattern = @"(?:saturation[\s_]*(?:intensity|height|level)|chrom(?:atogram)?[\s_]*saturation)";
        private const string UseProcessedChromatogramForQuantitationKeyPattern = @"(?:use[\s_]*processed[\s_]*chrom(?:atogram)?[\s_]*for[\s_]*quantitation|process[\s_]*chrom(?:atogram)?[\s_]*for[\s_]*quantitation|smoothing[\s_]*saturation[\s_]*quantitation)";
        private const string RawLineOpacityKeyPattern = @"(?:raw[\s_]*(?:chrom(?:atogram)?[\s_]*)?line[\s_]*opacity|raw[\s_]*line[\s_]*alpha|raw[\s_]*opacity)";
        /// <summary>
        /// Accepts both word orders, for example subtract_baseline_for_height_and_threshold and
        /// height_threshold_subtract_baseline.
        /// </summary>
        private const string SubtractBaselineForHeightThresholdKeyPattern = @"(?:subtract[\s_]*baseline[\s_]*for[\s_]*(?:height|threshold)[\s_]*(?:and[\s_]*)?(?:threshold|height)?|height[\s_]*threshold[\s_]*subtract[\s_]*baseline|baseline[\s_]*correct[\s_]*(?:height|threshold)[\s_]*(?:and[\s_]*)?(?:threshold|height)?)";
        private const string MaxPeakCountKeyPattern = @"(?:max[\s_]*peak[\s_]*count|max[\s_]*peaks[\s_]*per[\s_]*chrom(?:atogram)?|max[\s_]*area[\s_]*count)";
        private const string LoadSampleParallelCountKeyPattern = @"(?:load[\s_]*sample[\s_]*parallel[\s_]*count|sample[\s_]*load[\s_]*parallel[\s_]*count|lcd[\s_]*parallel[\s_]*load[\s_]*count)";
        private const string LcdPumpPressureKeyPattern = @"(?:lcd[\s_]*pump[\s_]*pressure|show[\s_]*lcd[\s_]*pump[\s_]*pressure|pump[\s_]*pressure[\s_]*lcd|lcd[\s_]*pressure)";
        private const string LcdTicKeyPattern = @"(?:lcd[\s_]*tic|show[\s_]*lcd[\s_]*tic|tic[\s_]*lcd|total[\s_]*ion[\s_]*chrom(?:atogram)?)";
        private const string TicRtMergeWidthMinKeyPattern = @"(?:tic[\s_]*rt[\s_]*merge[\s_]*width[\s_]*(?:min|minutes)|tic[\s_]*merge[\s_]*rt[\s_]*(?:min|minutes))";
        private const string WiffSampleNameModeKeyPattern = @"(?:wiff[\s_]*sample[\s_]*name[\s_]*(?:mode|source)|wiff[\s_]*name[\s_]*mode)";
        private const string AutopilotEnabledKeyPattern = @"(?:autopilot[\s_]*enabled|enable[\s_]*autopilot|auto[\s_]*pilot[\s_]*enabled)";
        private const string CopilotEnabledKeyPattern = @"(?:copilot[\s_]*enabled|enable[\s_]*copilot)";
        private const string AutoPickEnabledKeyPattern = @"(?:auto[\s_]*pick[\s_]*enabled|enable[\s_]*auto[\s_]*pick)";
        private const string AutoPickFromMinKeyPattern = @"(?:auto[\s_]*pick[\s_]*from[\s_]*min|auto[\s_]*pick[\s_]*from)";
        private const string AutoPickToMinKeyPattern = @"(?:auto[\s_]*pick[\s_]*to[\s_]*min|auto[\s_]*pick[\s_]*to)";
        private const string AutoPickWidthMinKeyPattern = @"(?:auto[\s_]*pick[\s_]*width[\s_]*min|auto[\s_]*pick[\s_]*width)";
        private const string AiPickEnabledKeyPattern = @"(?:ai[\s_]*pick[\s_]*enabled|enable[\s_]*ai[\s_]*pick)";
        private const string MetaPickEnabledKeyPattern = @"(?:meta[\s_]*pick[\s_]*enabled|enable[\s_]*meta[\s_]*pick)";
        private const string AiTrainEnabledKeyPattern = @"(?:ai[\s_]*train[\s_]*enabled|enable[\s_]*ai[\s_]*train)";
        private const string MetaTrainEnabledKeyPattern = @"(?:meta[\s_]*train[\s_]*enabled|enable[\s_]*meta[\s_]*train)";
        private const string PcaEnabledKeyPattern = @"(?:pca[\s_]*enabled|enable[\s_]*pca)";
        private const string PcaScoreModeKeyPattern = @"(?:pca[\s_]*score[\s_]*mode|pca[\s_]*target[\s_]*mode|pca[\s_]*scores|pca[\s_]*target)";
        private const string SampleGroupCountKeyPattern = @"(?:sample[\s_]*group[\s_]*count|pca[\s_]*sample[\s_]*group[\s_]*count)";
        private const string DarkModeKeyPattern = @"(?:dark[\s_]*mode|show[\s_]*dark[\s_]*mode|ui[\s_]*dark[\s_]*mode)";
        private const string ShowSampleConcKeyPattern = @"show[\s_]*sample[\s_]*conc(?:entration)?";
        private const string AiTargetLengthKeyPattern = @"ai[\s_]*target[\s_]*len(gth)?";
        private const string AiRejectByLossKeyPattern = @"ai[\s_]*(?:reject[\s_]*by[\s_]*loss|loss[\s_]*rejection[\s_]*enabled)";
        /// <summary>
        /// The value is read by the named group value, so the capture groups in this pattern and in
        /// the path patterns below do not shift it.
        /// </summary>
        private const string AiOnnxDirectoryKeyPattern = @"ai[\s_]*onnx[\s_]*(directory|folder|dir)";
        private const string ScanXicEnabledKeyPattern = @"(?:scan[\s_]*xic[\s_]*(?:enabled|extract)|xic[\s_]*extraction[\s_]*enabled|enable[\s_]*scan[\s_]*xic)";
        private const string ScanXicSheetKeyPattern = @"(?:scan[\s_]*xic[\s_]*sheet|xic[\s_]*sheet[\s_]*path|xic[\s_]*target[\s_]*(sheet|csv|file))";
        private const string AutopilotPathKeyPattern = @"(?:autopilot[\s_]*(path|file|txt)|auto[\s_]*pilot[\s_]*(path|file|txt))";
        private const string CopilotManualPathKeyPattern = @"(?:copilot[\s_]*manual[\s_]*(?:path|file|html)|manual[\s_]*html[\s_]*path)";

        /// <summary>
        /// Underscores in the key become [\s_]*, so "area_fill_opacity" also replaces a line
        /// written "Area Fill Opacity: 30". A setting read under several names passes the
        /// loader's pattern as aliasPattern, so the line the loader reads is the one replaced. The
        /// rewritten line always uses the key exactly as passed. The value is inserted as is,
        /// without quoting.
        /// </summary>
        private static string UpsertSimpleConfigLine(string original, string key, string value, string newline, string aliasPattern = null)
        {
            // When an alias pattern is given, it replaces the escaped key pattern entirely, so it
            // has to match the key being written. Otherwise every save would append another line
            // for that key.
            string keyPattern = aliasPattern ?? Regex.Escape(key).Replace("_", @"[\s_]*");
            Regex re = new Regex(@"(?im)^[ \t]*" + keyPattern + @"\s*:[ \t]*[^\r\n]*");
            // Regex.Replace with a count of 1 rewrites only the first matching line, and the
            // replaced flag enforces the same rule inside the evaluator. Everything after the
            // colon up to the end of that line is replaced, and the line break is kept.
            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return key + ": " + value;
                }, 1);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r"))
                sb.Append(newline);
            sb.Append(key);
            sb.Append(": ");
            sb.Append(value);
            sb.Append(newline);
            return sb.ToString();
        }

        /// <summary>
        /// Replaces any of the loader's three spellings but always writes cache_max_mb, so
        /// sample_cache_size_mb: 512 becomes cache_max_mb: 1024. With no match, it appends through
        /// UpsertSimpleConfigLine, whose own pattern finds no match either.
        /// </summary>
        private static string UpsertCacheMaxMbLine(string original, int value, string newline)
        {
            string keyPattern = @"(?:sample[\s_]*cache[\s_]*max[\s_]*mb|cache[\s_]*max[\s_]*mb|sample[\s_]*cache[\s_]*size[\s_]*mb)";
            Regex re = new Regex(@"(?im)^[ \t]*" + keyPattern + @"\s*:[ \t]*[^\r\n]*");
            string textValue = value.ToString(CultureInfo.InvariantCulture);
            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return "cache_max_mb: " + textValue;
                }, 1);
            }

            return UpsertSimpleConfigLine(original, "cache_max_mb", textValue, newline);
        }

        /// <summary>
        /// The value must be an optional sign and digits filling the rest of the line, so 30%, 3.5
        /// or a trailing note keep the default. Out-of-range values are clamped (with max 20, a
        /// value of 50 becomes 20), and a number too large for int keeps the default.
        /// </summary>
        private static int ReadConfigInt(string text, string keyPattern, int defaultValue, int min, int max)
        {
            Match m = Regex.Match(text, @"(?im)^\s*" + keyPattern + @"\s*:[ \t]*(?<value>[-+]?\d+)\s*$");
            if (!m.Success)
                return defaultValue;

            int value;
            if (!int.TryParse(m.Groups["value"].Value, out value))
                return defaultValue;
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// An out-of-range index, including -1 for no selection, becomes the default, and the
        /// default itself is then clamped into min..max.
        /// </summary>
        private static int GetComboSelectedIndex(ComboBox combo, int defaultValue, int min, int max)
        {
            int value = (combo == null) ? defaultValue : combo.SelectedIndex;
            if (value < min || value > max)
                value = defaultValue;
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Uses the selected item's text, or the combo's own text when the selection is not a
        /// ComboBoxItem. "45 %" and "45%" both parse to 45. A non-number or an out-of-range value
        /// throws with the label.
        /// </summary>
        private static int ReadComboPercent(ComboBox combo, string label, int min, int max)
        {
            string text = null;
            if (combo != null)
            {
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                text = (item == null) ? combo.Text : item.Content as string;
            }

            int value = ParsePercentText(text, int.MinValue);
            if (value == int.MinValue)
                throw new InvalidOperationException(label + " must be a percent number.");
            if (value < min || value > max)
                throw new InvalidOperationException(label + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. Parse failures and
        /// out-of-range values throw with the label, so Save reports which field is wrong.
        /// </summary>
        private static int ReadComboInt(ComboBox combo, string label, int min, int max)
        {
            string text = null;
            if (combo != null)
            {
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                text = (item == null) ? combo.Text : item.Content as string;
            }

            int value;
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                    throw new InvalidOperationException(label + " must be a number.");
            }
            if (value < min || value > max)
                throw new InvalidOperationException(label + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Prefers the selected item's Tag, clamped to 0..1048576. Without a usable Tag, it parses
        /// the displayed text and throws if that fails or is out of range.
        /// </summary>
        private static int ReadSampleCacheMaxMb(ComboBox combo)
        {
            if (combo != null)
            {
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                int value;
                if (item != null && item.Tag != null && int.TryParse(
                    item.Tag.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return Math.Max(0, Math.Min(value, 1024 * 1024));
                }
            }

            return ReadComboInt(combo, "Cache max MB", 0, 1024 * 1024);
        }

        /// <summary>
        /// Trims, removes every % sign, then parses. The fallback value signals failure to callers.
        /// </summary>
        private static int ParsePercentText(string text, int fallback)
        {
            string value = (text ?? "").Trim().Replace("%", "");
            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                && !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
                return fallback;
            return parsed;
        }

        /// <summary>
        /// The value must be a plain decimal with a dot and an optional exponent, such as 0.001 or
        /// 1e-3; "1,5" keeps the default. Out-of-range values are clamped, so ai_min_confidence: 1
        /// becomes 0.99.
        /// </summary>
        private static double ReadConfigDouble(string text, string keyPattern, double defaultValue, double min, double max)
        {
            Match m = Regex.Match(text, @"(?im)^\s*" + keyPattern + @"\s*:[ \t]*(?<value>[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)\s*$");
            if (!m.Success)
                return defaultValue;

            double value;
            string raw = m.Groups["value"].Value;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return defaultValue;
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Takes everything after the colon, trimmed, and removes one pair of matching quotes. A
        /// key with an empty value returns an empty string, not the default; only a missing key
        /// returns the default.
        /// </summary>
        private static string ReadConfigString(string text, string keyPattern, string defaultValue)
        {
            Match m = Regex.Match(text, @"(?im)^\s*" + keyPattern + @"\s*:[ \t]*(?<value>.*?)\s*$");
            if (!m.Success)
                return defaultValue;
            return StripConfigQuotes(m.Groups["value"].Value.Trim());
        }

        /// <summary>
        /// Each group's default is used both when its key is missing and when its value is not a
        /// valid #RRGGBB color.
        /// </summary>
        private static string[] ReadSampleGroupColors(string text)
        {
            string[] colors = GetDefaultSampleGroupColors();
            for (int i = 0; i < colors.Length; i++)
            {
                string number = (i + 1).ToString(CultureInfo.InvariantCulture);
                string value = ReadConfigString(text ?? "", SampleGroupColorKeyPattern(number), colors[i]);
                colors[i] = NormalizeColorHex(value, colors[i]);
            }
            return colors;
        }

        /// <summary>
        /// Every column defaults to shown, with one entry per key in ShowCompoundColumnConfigKeys.
        /// </summary>
        private static int[] GetDefaultShowCompoundColumns()
        {
            int[] values = new int[ShowCompoundColumnConfigKeys.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = 1;
            return values;
        }

        /// <summary>
        /// Each pattern is show_compound_ plus the column key, with flexible separators. The reader
        /// requires \s*: right after the key, so show_compound_comment does not match a
        /// show_compound_comment2 line, and show_compound_area does not match
        /// show_compound_area_value.
        /// </summary>
        private static int[] ReadShowCompoundColumns(string text)
        {
            int[] values = GetDefaultShowCompoundColumns();
            for (int i = 0; i < ShowCompoundColumnConfigKeys.Length; i++)
            {
                string keyPattern = BuildShowColumnKeyPattern(ShowCompoundColumnConfigKeys[i]);
                values[i] = ReadConfigInt(text, @"show[\s_]*compound[\s_]*" + keyPattern, values[i], 0, 1);
            }
            return values;
        }

        /// <summary>
        /// A null checkbox saves 0 (hidden), because CheckToInt treats null as unchecked.
        /// </summary>
        private int[] ReadShowCompoundColumnsFromUi()
        {
            int[] values = GetDefaultShowCompoundColumns();
            CheckBox[] checks = GetShowCompoundColumnChecks();
            for (int i = 0; i < checks.Length && i < values.Length; i++)
                values[i] = CheckToInt(checks[i]);
            return values;
        }

        /// <summary>
        /// Returns a copy, so callers can overwrite entries without changing the static defaults.
        /// </summary>
        private static int[] GetDefaultDisplayDecimalPlaces()
        {
            return (int[])DefaultDisplayDecimalPlaces.Clone();
        }

        /// <summary>
        /// Builds keys the same way as the show columns, with the display_decimal_ prefix, and
        /// clamps values to 0..9.
        /// </summary>
        private static int[] ReadDisplayDecimalPlaces(string text)
        {
            int[] values = GetDefaultDisplayDecimalPlaces();
            for (int i = 0; i < DisplayDecimalConfigKeys.Length; i++)
            {
                string keyPattern = BuildShowColumnKeyPattern(DisplayDecimalConfigKeys[i]);
                values[i] = ReadConfigInt(text, @"display[\s_]*decimal[\s_]*" + keyPattern, values[i], 0, 9);
            }
            return values;
        }

        /// <summary>
        /// A null combo, or one with no selection, keeps that column's default.
        /// </summary>
        private int[] ReadDisplayDecimalPlacesFromUi()
        {
            int[] values = GetDefaultDisplayDecimalPlaces();
            ComboBox[] combos = GetDisplayDecimalCombos();
            for (int i = 0; i < combos.Length && i < values.Length; i++)
            {
                if (combos[i] != null && combos[i].SelectedIndex >= 0)
                    values[i] = Math.Max(0, Math.Min(9, combos[i].SelectedIndex));
            }
            return values;
        }

        private static int CheckToInt(CheckBox check)
        {
            return (check != null && check.IsChecked == true) ? 1 : 0;
        }

        /// <summary>
        /// Three spellings per group; for group 3 they are sample_group_color_g3,
        /// sample_group_g3_color and pca_group_color_g3.
        /// </summary>
        private static string SampleGroupColorKeyPattern(string number)
        {
            return @"(?:sample[\s_]*group[\s_]*color[\s_]*g" + number + @"|sample[\s_]*group[\s_]*g" + number + @"[\s_]*color|pca[\s_]*group[\s_]*color[\s_]*g" + number + @")";
        }

        /// <summary>
        /// Escapes the key, then lets each underscore match any run of spaces or underscores; for
        /// example, peak_start becomes peak[\s_]*start.
        /// </summary>
        private static string BuildShowColumnKeyPattern(string key)
        {
            return Regex.Escape(key ?? "").Replace("_", @"[\s_]*");
        }

        /// <summary>
        /// Validates all nine boxes, and a single bad entry throws and stops the save. A null box
        /// contributes its default color.
        /// </summary>
        private string[] ReadSampleGroupColorsFromUi()
        {
            string[] colors = GetDefaultSampleGroupColors();
            TextBox[] boxes = GetSampleGroupColorBoxes();
            for (int i = 0; i < colors.Length; i++)
            {
                string normalized;
                if (!TryNormalizeColorHex((boxes[i] == null) ? colors[i] : boxes[i].Text, out normalized))
                    throw new InvalidOperationException("Sample group color must be #RRGGBB.");
                colors[i] = normalized;
            }
            return colors;
        }

        /// <summary>
        /// Builds nine defaults from AppConfig for groups 1..9. The array is new on each call, so
        /// callers can modify it.
        /// </summary>
        private static string[] GetDefaultSampleGroupColors()
        {
            string[] colors = new string[9];
            for (int i = 0; i < colors.Length; i++)
                colors[i] = AppConfig.GetDefaultSampleGroupColorHex(i + 1);
            return colors;
        }

        private static string NormalizeColorHex(string color, string fallback)
        {
            string normalized;
            return TryNormalizeColorHex(color, out normalized) ? normalized : fallback;
        }

        /// <summary>
        /// Adds a missing #, then requires exactly six hex digits and uppercases the result: "
        /// 12ab3f" gives #12AB3F, while "#abc" and "#12AB3F80" fail. normalized is empty on
        /// failure.
        /// </summary>
        private static bool TryNormalizeColorHex(string color, out string normalized)
        {
            normalized = "";
            string value = (color ?? "").Trim();
            if (value.Length == 0)
                return false;
            if (!value.StartsWith("#"))
                value = "#" + value;
            if (!Regex.IsMatch(value, @"^#[0-9A-Fa-f]{6}$"))
                return false;
            normalized = value.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Callers pass only normalized #RRGGBB text. If ColorConverter throws or returns something
        /// other than a Color, the fallback is returned.
        /// </summary>
        private static Color ParseWpfColor(string colorHex, Color fallback)
        {
            try
            {
                object converted = System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
                if (converted is Color)
                    return (Color)converted;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Unlike ReadConfigInt, this throws instead of clamping, so Save reports the field instead
        /// of storing a changed value.
        /// </summary>
        private static int ReadTextBoxInt(string text, string label, int min, int max)
        {
            int value;
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                    throw new InvalidOperationException(label + " must be a number.");
            }
            if (value < min || value > max)
                throw new InvalidOperationException(label + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// NumberStyles.Float allows signs, a decimal point and exponents, but no thousands
        /// separators. So "1,000" fails in the invariant culture, and in a culture with comma
        /// decimals it parses as 1.
        /// </summary>
        private static double ReadTextBoxDouble(string text, string label, double min, double max)
        {
            double value;
            if (!double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                if (!double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                    throw new InvalidOperationException(label + " must be a number.");
            }
            if (value < min || value > max)
                throw new InvalidOperationException(label + " must be from " + min.ToString("G", CultureInfo.InvariantCulture) + " to " + max.ToString("G", CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Empty input means the default ONNX folder. Otherwise environment variables such as
        /// %USERPROFILE% are expanded, relative paths are joined to the application base directory,
        /// and the result is made absolute. Any path error returns the default folder.
        /// </summary>
        private static string ResolveAiOnnxDirectoryForDisplay(string value)
        {
            string unquoted = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(unquoted))
                return AppConfig.GetDefaultAiOnnxDirectory();

            try
            {
                unquoted = Environment.ExpandEnvironmentVariables(unquoted.Trim());
                if (!Path.IsPathRooted(unquoted))
                    unquoted = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, unquoted);
                return Path.GetFullPath(unquoted);
            }
            catch
            {
                return AppConfig.GetDefaultAiOnnxDirectory();
            }
        }

        /// <summary>
        /// The default folder is stored as the literal "onnx"; any other folder is stored relative
        /// to the application base directory.
        /// </summary>
        private static string GetAiOnnxConfigValueForSave(string directory)
        {
            string resolved = ResolveAiOnnxDirectoryForDisplay(directory);
            string defaultOnnx = AppConfig.GetDefaultAiOnnxDirectory();
            if (AreSameDirectory(resolved, defaultOnnx))
                return "onnx";
            return MakeRelativePathFromApplicationBase(resolved);
        }

        /// <summary>
        /// Resolves like the ONNX folder, but an empty or invalid path gives an empty string
        /// instead of a default.
        /// </summary>
        private static string ResolveXicSheetPathForDisplay(string value)
        {
            string unquoted = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(unquoted))
                return "";

            try
            {
                unquoted = Environment.ExpandEnvironmentVariables(unquoted.Trim());
                if (!Path.IsPathRooted(unquoted))
                    unquoted = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, unquoted);
                return Path.GetFullPath(unquoted);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A path equal to the default sheet is stored in the default's relative form. An empty
        /// path stays empty, so the key is written with no value.
        /// </summary>
        private static string GetXicSheetConfigValueForSave(string path)
        {
            string resolved = ResolveXicSheetPathForDisplay(path);
            if (string.IsNullOrWhiteSpace(resolved))
                return "";

            string defaultPath = AppConfig.GetDefaultXicSheetPath();
            if (AreSameFile(resolved, defaultPath))
                return MakeRelativePathFromApplicationBase(defaultPath);
            return MakeRelativePathFromApplicationBase(resolved);
        }

        /// <summary>
        /// Resolves the autopilot file with the same rules as the XIC sheet path.
        /// </summary>
        private static string ResolveAutopilotPathForDisplay(string value)
        {
            string unquoted = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(unquoted))
                return "";

            try
            {
                unquoted = Environment.ExpandEnvironmentVariables(unquoted.Trim());
                if (!Path.IsPathRooted(unquoted))
                    unquoted = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, unquoted);
                return Path.GetFullPath(unquoted);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Stores the autopilot path with the same rules as the XIC sheet path, against the default
        /// autopilot file.
        /// </summary>
        private static string GetAutopilotConfigValueForSave(string path)
        {
            string resolved = ResolveAutopilotPathForDisplay(path);
            if (string.IsNullOrWhiteSpace(resolved))
                return "";

            string defaultPath = AppConfig.GetDefaultAutopilotPath();
            if (AreSameFile(resolved, defaultPath))
                return MakeRelativePathFromApplicationBase(defaultPath);
            return MakeRelativePathFromApplicationBase(resolved);
        }

        /// <summary>
        /// Resolves the manual file with the same rules as the XIC sheet path.
        /// </summary>
        private static string ResolveCopilotManualPathForDisplay(string value)
        {
            string unquoted = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(unquoted))
                return "";

            try
            {
                unquoted = Environment.ExpandEnvironmentVariables(unquoted.Trim());
                if (!Path.IsPathRooted(unquoted))
                    unquoted = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, unquoted);
                return Path.GetFullPath(unquoted);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Stores the manual path with the same rules as the XIC sheet path, against the default
        /// manual file.
        /// </summary>
        private static string GetCopilotManualConfigValueForSave(string path)
        {
            string resolved = ResolveCopilotManualPathForDisplay(path);
            if (string.IsNullOrWhiteSpace(resolved))
                return "";

            string defaultPath = AppConfig.GetDefaultCopilotManualPath();
            if (AreSameFile(resolved, defaultPath))
                return MakeRelativePathFromApplicationBase(defaultPath);
            return MakeRelativePathFromApplicationBase(resolved);
        }

        /// <summary>
        /// Used for display: an empty or default path shows defaultRelativePath, and any other path
        /// is shown relative to the application base directory. isDirectory selects which
        /// comparison helper is used.
        /// </summary>
        private static string ToConfigDisplayPath(string resolvedPath, string defaultPath, string defaultRelativePath, bool isDirectory)
        {
            if (string.IsNullOrWhiteSpace(resolvedPath))
                return defaultRelativePath;

            if (isDirectory ? AreSameDirectory(resolvedPath, defaultPath) : AreSameFile(resolvedPath, defaultPath))
                return defaultRelativePath;

            return MakeRelativePathFromApplicationBase(resolvedPath);
        }

        /// <summary>
        /// The base gets a trailing separator so Uri treats it as a folder; without it, the last
        /// folder name would appear in the result. With base C:\App\, C:\App\onnx\m gives onnx\m
        /// and C:\Data\x.csv gives ..\Data\x.csv. Unescaping turns %20 back into spaces. An empty
        /// result becomes ".", and errors return the input unchanged.
        /// </summary>
        private static string MakeRelativePathFromApplicationBase(string path)
        {
            try
            {
                string baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                    !baseDirectory.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    baseDirectory += Path.DirectorySeparatorChar;
                }

                string fullPath = Path.GetFullPath(path ?? "");
                Uri baseUri = new Uri(baseDirectory);
                Uri fullUri = new Uri(fullPath);
                if (!string.Equals(baseUri.Scheme, fullUri.Scheme, StringComparison.OrdinalIgnoreCase))
                    return fullPath;

                string relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString())
                    .Replace('/', Path.DirectorySeparatorChar);
                return string.IsNullOrWhiteSpace(relative) ? "." : relative;
            }
            catch
            {
                return path ?? "";
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively after dropping trailing separators, so
        /// C:\App\x.csv equals c:\app\X.CSV. Path errors count as different. The comparison is on
        /// strings only and does not check that the file exists.
        /// </summary>
        private static bool AreSameFile(string left, string right)
        {
            try
            {
                string a = Path.GetFullPath(left ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(right ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks up from the given folder to the nearest one that exists: if C:\a\b\c is missing
        /// and C:\a exists, it returns C:\a. An empty start or any error returns the application
        /// base directory.
        /// </summary>
        private static string GetExistingDirectoryOrDefault(string directory)
        {
            try
            {
                while (!string.IsNullOrWhiteSpace(directory))
                {
                    if (Directory.Exists(directory))
                        return directory;
                    DirectoryInfo parent = Directory.GetParent(directory);
                    directory = (parent == null) ? null : parent.FullName;
                }
            }
            catch { }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Creates the parent folder if needed, then overwrites any existing file with the header
        /// row and a newline, as UTF-8 without BOM.
        /// </summary>
        private static void CreateXicSheetTemplate(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(path, XicSheetTemplate + Environment.NewLine, new UTF8Encoding(false));
        }

        /// <summary>
        /// Shown modally with this window as owner, so the caller continues only after it closes.
        /// </summary>
        private void OpenXicSheetEditor(string path)
        {
            Window3 editor = new Window3(path);
            editor.Owner = this;
            editor.ShowDialog();
        }

        /// <summary>
        /// Creates the parent folder if needed and writes the template as UTF-8 without BOM,
        /// replacing any existing file.
        /// </summary>
        private static void CreateAutopilotTemplate(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(path, AutopilotTemplate, new UTF8Encoding(false));
        }

        /// <summary>
        /// Shown modally with this window as owner, so the caller continues only after the editor
        /// closes.
        /// </summary>
        private void OpenAutopilotEditor(string path)
        {
            AutoPilotEditorWindow editor = new AutoPilotEditorWindow(path);
            editor.Owner = this;
            editor.ShowDialog();
        }

        /// <summary>
        /// Uses the same comparison as AreSameFile, called where directories are compared.
        /// </summary>
        private static bool AreSameDirectory(string left, string right)
        {
            try
            {
                string a = Path.GetFullPath(left ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(right ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims, then removes one surrounding pair of matching single or double quotes and trims
        /// the inside: "C:\My Data" in double quotes gives C:\My Data. Mismatched quotes, such as a
        /// single quote at the start and a double quote at the end, are left as they are. Null
        /// gives an empty string.
        /// </summary>
        private static string StripConfigQuotes(string value)
        {
            if (value == null)
                return "";

            value = value.Trim();
            if (value.Length >= 2)
            {
                if ((value[0] == '"' && value[value.Length - 1] == '"')
                    || (value[0] == '\'' && value[value.Length - 1] == '\''))
                {
                    return value.Substring(1, value.Length - 2).Trim();
                }
            }

            return value;
        }

        /// <summary>
        /// Turns whitespace runs and underscores into single spaces, then lowercases. "area unit
        /// base" maps to the display spelling, and anything else maps to area_unit_base.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            string k = Regex.Replace(key.Trim(), @"\s+", " ").Replace("_", " ").ToLowerInvariant();
            if (k == "area unit base") return "Area unit base";
            return "area_unit_base"; // default normalized key name
        }

        /// <summary>
        /// Looks only at the first \n: CRLF if a \r comes just before it, LF otherwise, including a
        /// \n at position 0. With no \n, any \r means CR. With no line break at all it returns
        /// null, so the caller uses Environment.NewLine.
        /// </summary>
        private static string DetectNewline(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int idx = text.IndexOf('\n');
            if (idx > 0 && text[idx - 1] == '\r') return "\r\n";
            if (idx >= 0) return "\n";
            if (text.Contains("\r")) return "\r";
            return null;
        }
    }
}
