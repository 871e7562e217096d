/*
 * Builds an autopilot plan for the scenario runner from a plain-text file: an ordered list of step
 * names plus timing, view and trend-analysis settings. Load reads the file line by line, strips
 * comments and an optional leading dash, and sends each "key: value" line to ApplyKeyValue and
 * each bare line to AddStep. Every step passes through NormalizeStep, so aliases and differences
 * in case, hyphens or spaces end up as one canonical name, and duplicates are dropped. The host
 * queries the finished plan with HasStep, IsStepAfter and IsStepInsideCompoundLoop, and scales its
 * pauses through ScaleAnimationDelay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ComponentAnalysisEditor
{

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Seven colour names in a fixed order, held as a static array on the window.
        /// </summary>
        private static readonly string[] ScenarioColors = new[] { "Blue", "Green", "Orange", "Purple", "Red", "Yellow", "White" };

        private sealed partial class ScenarioAutopilotPlan
        {
            /// <summary>
            /// Set only by CreateEmpty, so it holds the path passed to Load even when that file
            /// does not exist.
            /// </summary>
            public string FilePath { get; private set; }
            public string ProjectPath { get; set; }
            public string WatchFolder { get; set; }
            public bool Repeat { get; private set; }
            public int CycleDelayMs { get; private set; }
            public int CompoundDelayMs { get; private set; }
            public int ZoomPercent { get; private set; }
            public int PanPercent { get; private set; }
            public int AnimationSpeedPercent { get; private set; }
            public int WaitMs { get; private set; }
            /// <summary>
            /// The offsets are kept as raw text and are not parsed or range-checked here.
            /// </summary>
            public string OffsetX { get; private set; }
            public string OffsetY { get; private set; }
            public string CommentText { get; private set; }
            public string ChartStyleName { get; private set; }
            public int WatchSettleMs { get; private set; }
            public int WatchRetryCount { get; private set; }
            public double TrendDistanceThreshold { get; private set; }
            public double TrendCompoundZThreshold { get; private set; }
            public int TrendCompoundCount { get; private set; }
            public int TrendMinimumReferenceSamples { get; private set; }
            /// <summary>
            /// Steps added through AddStep are canonical names, each held once, in the order they
            /// first appeared.
            /// </summary>
            public List<string> Steps { get; private set; }

            /// <summary>
            /// Private so that plans come only from Load and CreateEmpty; these defaults stand for
            /// any setting the file leaves out or gives in an unreadable form.
            /// </summary>
            private ScenarioAutopilotPlan()
            {
                Repeat = true;
                CycleDelayMs = 900;
                CompoundDelayMs = 850;
                ZoomPercent = 12;
                PanPercent = 28;
                AnimationSpeedPercent = 100;
                WaitMs = 500;
                OffsetX = "0.02";
                OffsetY = "3000";
                CommentText = "";
                ChartStyleName = "";
                WatchFolder = "";
                WatchSettleMs = 8000;
                WatchRetryCount = 3;
                TrendDistanceThreshold = 3.0;
                TrendCompoundZThreshold = 3.0;
                TrendCompoundCount = 10;
                TrendMinimumReferenceSamples = 2;
                Steps = new List<string>();
            }

            /// <summary>
            /// The argument is normalized first, so an alias such as "zoom" matches a stored
            /// "peak_zoom".
            /// </summary>
            public bool HasStep(string step)
            {
                var normalized = NormalizeStep(step);
                return Steps.Any(s => string.Equals(s, normalized, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Compares the first index of each normalized name and returns false if either step is
            /// missing. With the default steps, IsStepAfter("trend", "summary") gives index 13 &gt;
            /// 11, so true.
            /// </summary>
            public bool IsStepAfter(string step, string anchorStep)
            {
                var normalizedStep = NormalizeStep(step);
                var normalizedAnchor = NormalizeStep(anchorStep);
                var stepIndex = Steps.FindIndex(s => string.Equals(s, normalizedStep, StringComparison.OrdinalIgnoreCase));
                var anchorIndex = Steps.FindIndex(s => string.Equals(s, normalizedAnchor, StringComparison.OrdinalIgnoreCase));
                return stepIndex >= 0 && anchorIndex >= 0 && stepIndex > anchorIndex;
            }

            /// <summary>
            /// A step counts as inside the loop when it comes after "for_each_compound" and before
            /// "end_for_each_compound". If the end marker is missing, every step after the start
            /// counts as inside. With the default steps, "peak_zoom" (6) lies between 3 and 10, so
            /// true; "summary" (11) gives false.
            /// </summary>
            public bool IsStepInsideCompoundLoop(string step)
            {
                var normalizedStep = NormalizeStep(step);
                var stepIndex = Steps.FindIndex(s => string.Equals(s, normalizedStep, StringComparison.OrdinalIgnoreCase));
                var loopStart = Steps.FindIndex(s => string.Equals(s, "for_each_compound", StringComparison.OrdinalIgnoreCase));
                if (stepIndex < 0 || loopStart < 0 || stepIndex <= loopStart)
                {
                    return false;
                }

                var loopEnd = Steps.FindIndex(s => string.Equals(s, "end_for_each_compound", StringComparison.OrdinalIgnoreCase));
                return loopEnd < 0 || stepIndex < loopEnd;
            }

            /// <summary>
            /// A blank path or a missing file gives the default step list with all default settings
            /// rather than an error.
            /// </summary>
            public static ScenarioAutopilotPlan Load(string filePath)
            {
                var plan = CreateEmpty(filePath);
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    plan.AddDefaultSteps();
                    return plan;
                }

                // Relative paths in the file are resolved against the file's own folder. A bare
                // file name has no directory part, so the application's base directory is used
                // instead.
                var baseDirectory = Path.GetDirectoryName(filePath);
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                }

                foreach (var raw in File.ReadAllLines(filePath, Encoding.UTF8))
                {
                    // Each line is cut at its first '#' or ';' before trimming, so neither
                    // character can appear inside a value.
                    var line = RemoveComment(raw).Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // A leading dash allows list-style lines such as "- peak_zoom" and is removed
                    // before the line is classified.
                    if (line.StartsWith("-", StringComparison.Ordinal))
                    {
                        line = line.Substring(1).Trim();
                    }

                    // Only the first colon splits key from value, so "project: C:\data\run.x"
                    // gives the key "project" and the value "C:\data\run.x".
                    var split = line.IndexOf(':');
                    if (split >= 0)
                    {
                        var key = NormalizeKey(line.Substring(0, split));
                        var value = StripConfigQuotes(line.Substring(split + 1).Trim());
                        ApplyKeyValue(plan, key, value, baseDirectory);
                    }
                    else
                    {
                        // A line with no colon is taken as a step name.
                        plan.AddStep(line);
                    }
                }

                // The defaults are added only when the file yielded no steps at all. A file that
                // sets only watch_folder has already gained that step, so it gets no defaults.
                if (plan.Steps.Count == 0)
                {
                    plan.AddDefaultSteps();
                }

                return plan;
            }

            /// <summary>
            /// Starts from the constructor defaults and sets the source path and empty path fields.
            /// </summary>
            private static ScenarioAutopilotPlan CreateEmpty(string filePath)
            {
                return new ScenarioAutopilotPlan
                {
                    FilePath = filePath,
                    ProjectPath = "",
                    WatchFolder = ""
                };
            }

            /// <summary>
            /// Each key is matched against its accepted aliases, and the first match applies its
            /// value and returns. Unknown keys are ignored without error. Numeric settings fall
            /// back to the current property value, so an unreadable later line keeps an earlier
            /// valid one.
            /// </summary>
            private static void ApplyKeyValue(ScenarioAutopilotPlan plan, string key, string value, string baseDirectory)
            {
                if (key == "project" || key == "project_path" || key == "mcat_project")
                {
                    plan.ProjectPath = ResolveRelativePath(value, baseDirectory);
                    return;
                }
                if (key == "watch_folder" || key == "monitor_folder" || key == "folder")
                {
                    // Naming a watch folder also adds the "watch_folder" step.
                    plan.WatchFolder = ResolveRelativePath(value, baseDirectory);
                    plan.AddStep("watch_folder");
                    return;
                }
                if (key == "watch_settle_ms" || key == "file_settle_ms")
                {
                    // Out-of-range values are clamped, not rejected: 500 becomes 1000 and 900000
                    // becomes 300000.
                    plan.WatchSettleMs = ParseInt(value, plan.WatchSettleMs, 1000, 300000);
                    return;
                }
                if (key == "watch_retry_count" || key == "read_retry_count")
                {
                    plan.WatchRetryCount = ParseInt(value, plan.WatchRetryCount, 0, 20);
                    return;
                }
                if (key == "trend_distance_threshold" || key == "pca_distance_threshold")
                {
                    plan.TrendDistanceThreshold = ParseDouble(value, plan.TrendDistanceThreshold, 0.1, 100.0);
                    return;
                }
                if (key == "trend_compound_z_threshold" || key == "compound_z_threshold")
                {
                    plan.TrendCompoundZThreshold = ParseDouble(value, plan.TrendCompoundZThreshold, 0.1, 100.0);
                    return;
                }
                if (key == "trend_compound_count" || key == "focused_compound_count")
                {
                    plan.TrendCompoundCount = ParseInt(value, plan.TrendCompoundCount, 2, 500);
                    return;
                }
                if (key == "trend_min_reference_samples" || key == "minimum_reference_samples")
                {
                    plan.TrendMinimumReferenceSamples = ParseInt(value, plan.TrendMinimumReferenceSamples, 2, 1000);
                    return;
                }
                if (key == "repeat" || key == "loop")
                {
                    plan.Repeat = ParseBool(value, plan.Repeat);
                    return;
                }
                if (key == "cycle_delay_ms" || key == "delay_ms")
                {
                    plan.CycleDelayMs = ParseInt(value, plan.CycleDelayMs, 0, 60000);
                    return;
                }
                if (key == "compound_delay_ms")
                {
                    plan.CompoundDelayMs = ParseInt(value, plan.CompoundDelayMs, 0, 60000);
                    return;
                }
                if (key == "zoom_percent")
                {
                    plan.ZoomPercent = ParseInt(value, plan.ZoomPercent, 1, 100);
                    return;
                }
                if (key == "pan_percent")
                {
                    plan.PanPercent = ParseInt(value, plan.PanPercent, 0, 100);
                    return;
                }
                if (key == "animation_speed")
                {
                    plan.AnimationSpeedPercent = ParseInt(value, plan.AnimationSpeedPercent, 10, 500);
                    return;
                }
                if (key == "offset_x")
                {
                    plan.OffsetX = value;
                    return;
                }
                if (key == "offset_y")
                {
                    plan.OffsetY = value;
                    return;
                }
                if (key == "wait_ms")
                {
                    plan.WaitMs = ParseInt(value, plan.WaitMs, 0, 60000);
                    return;
                }
                if (key == "comment_text")
                {
                    plan.CommentText = value ?? "";
                    return;
                }
                // A recognized style name is stored and adds the "switch_style" step. With an
                // unrecognized value, only the switch_style and switchstyle keys still add the
                // step, keeping any earlier style name; style and chart_style then do nothing.
                if (key == "style" || key == "chart_style" || key == "switch_style" || key == "switchstyle")
                {
                    var styleName = NormalizeScenarioStyleName(value);
                    if (styleName.Length > 0)
                    {
                        plan.ChartStyleName = styleName;
                        plan.AddStep("switch_style");
                    }
                    else if (key == "switch_style" || key == "switchstyle")
                    {
                        plan.AddStep("switch_style");
                    }
                    return;
                }
                if (key == "step")
                {
                    plan.AddStep(value);
                    return;
                }
                // "steps" replaces the whole list. Steps from earlier lines, including those added
                // by watch_folder or style keys, are discarded, while later lines still append.
                if (key == "steps")
                {
                    plan.Steps.Clear();
                    // Empty items from doubled separators are skipped, and each item is normalized
                    // and de-duplicated by AddStep.
                    foreach (var item in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        plan.AddStep(item);
                    }
                }
            }

            /// <summary>
            /// The default sequence wraps the per-compound view steps between the loop markers,
            /// followed by summary, folder watching and trend analysis.
            /// </summary>
            private void AddDefaultSteps()
            {
                AddStep("select_all_samples");
                AddStep("apply_theme");
                AddStep("legend_on");
                AddStep("for_each_compound");
                AddStep("full_range");
                AddStep("ai_pick");
                AddStep("peak_zoom");
                AddStep("offsets");
                AddStep("pan");
                AddStep("wait");
                AddStep("end_for_each_compound");
                AddStep("summary");
                AddStep("watch_folder");
                AddStep("trend_analysis");
            }

            /// <summary>
            /// The style check runs after normalization, so a style alias is recorded in
            /// ChartStyleName and stored as the single "switch_style" step.
            /// </summary>
            private void AddStep(string step)
            {
                step = NormalizeStep(step);
                string styleName;
                if (TryGetScenarioStyleStep(step, out styleName))
                {
                    ChartStyleName = styleName;
                    step = "switch_style";
                }
                // Blank names are dropped. A name that is already present is not added again and
                // keeps its first position, which the index-based queries depend on.
                if (step.Length == 0)
                {
                    return;
                }
                if (!Steps.Any(s => string.Equals(s, step, StringComparison.OrdinalIgnoreCase)))
                {
                    Steps.Add(step);
                }
            }

            /// <summary>
            /// Keys are normalized first, so "Select All" and "select-all" both become "select_all"
            /// and then "select_all_samples". Names that match no alias pass through unchanged.
            /// </summary>
            private static string NormalizeStep(string step)
            {
                var normalized = NormalizeKey(step);
                if (normalized == "load" || normalized == "load_project_file")
                {
                    return "load_project";
                }
                if (normalized == "select_samples" || normalized == "select_all")
                {
                    return "select_all_samples";
                }
                if (normalized == "theme")
                {
                    return "apply_theme";
                }
                if (normalized == "switchstyle" || normalized == "style_switch" || normalized == "switch_chart_style")
                {
                    return "switch_style";
                }
                if (normalized == "white_style" ||
                    normalized == "paper_style" ||
                    normalized == "style_light" ||
                    normalized == "light_style")
                {
                    return "style_white";
                }
                if (normalized == "black_style" || normalized == "style_black")
                {
                    return "style_black";
                }
                // The smooth black spellings map to the same "style_black" step as the plain black
                // ones.
                if (normalized == "smooth_black_style" ||
                    normalized == "smoothed_black_style" ||
                    normalized == "style_smooth_black" ||
                    normalized == "style_smoothed_black")
                {
                    return "style_black";
                }
                if (normalized == "smooth_white_style" ||
                    normalized == "smoothed_white_style" ||
                    normalized == "white_smooth_style" ||
                    normalized == "white_smoothed_style" ||
                    normalized == "style_smooth_white" ||
                    normalized == "style_smoothed_white" ||
                    normalized == "style_white_smooth" ||
                    normalized == "style_white_smoothed")
                {
                    return "style_smooth_white";
                }
                if (normalized == "dark_style" ||
                    normalized == "gray_style" ||
                    normalized == "grey_style" ||
                    normalized == "style_dark" ||
                    normalized == "style_gray" ||
                    normalized == "style_grey")
                {
                    return "style_dark";
                }
                if (normalized == "legend")
                {
                    return "legend_on";
                }
                if (normalized == "compound_loop" || normalized == "compounds")
                {
                    return "for_each_compound";
                }
                if (normalized == "end_for_each" || normalized == "end_loop" || normalized == "end_compound_loop")
                {
                    return "end_for_each_compound";
                }
                if (normalized == "ai" || normalized == "aipick")
                {
                    return "ai_pick";
                }
                if (normalized == "zoom")
                {
                    return "peak_zoom";
                }
                if (normalized == "monitor" || normalized == "monitor_folder")
                {
                    return "watch_folder";
                }
                if (normalized == "trend" || normalized == "pca_trend" || normalized == "anomaly_analysis")
                {
                    return "trend_analysis";
                }
                return normalized;
            }

            /// <summary>
            /// The delay is divided by the speed as a percentage: 900 ms at speed 200 gives 450,
            /// and at speed 50 gives 1800. Any positive delay returns at least 1, and zero or a
            /// negative delay returns 0.
            /// </summary>
            public int ScaleAnimationDelay(int millisecondsDelay)
            {
                if (millisecondsDelay <= 0)
                {
                    return 0;
                }
                // The speed is clamped again to 10–500, so the divisor is never zero whatever
                // value the property holds.
                var speed = Math.Max(10, Math.Min(500, AnimationSpeedPercent));
                var scaled = (int)Math.Round(millisecondsDelay * 100.0 / speed);
                return Math.Max(1, scaled);
            }

            /// <summary>
            /// Lets code outside the nested class use the same alias mapping when it compares step
            /// names with the plan.
            /// </summary>
            public static string NormalizeStepNameForHost(string step)
            {
                return NormalizeStep(step);
            }

            private static string NormalizeKey(string text)
            {
                // Null becomes empty; hyphens and spaces become underscores after lowercasing, so
                // "Peak-Zoom" becomes "peak_zoom".
                return (text ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            }

            private static string RemoveComment(string line)
            {
                if (line == null)
                {
                    return "";
                }
                // Whichever of '#' and ';' comes first starts the comment. If neither is present,
                // the line is returned whole.
                var hash = line.IndexOf('#');
                var semicolon = line.IndexOf(';');
                var commentIndex = -1;
                if (hash >= 0)
                {
                    commentIndex = hash;
                }
                if (semicolon >= 0)
                {
                    commentIndex = commentIndex < 0 ? semicolon : Math.Min(commentIndex, semicolon);
                }
                return commentIndex >= 0 ? line.Substring(0, commentIndex) : line;
            }

            /// <summary>
            /// Accepts 1/0, true/false, yes/no and on/off in any case. Any other text keeps the
            /// fallback.
            /// </summary>
            private static bool ParseBool(string value, bool fallback)
            {
                var normalized = (value ?? "").Trim().ToLowerInvariant();
                if (normalized == "1" || normalized == "true" || normalized == "yes" || normalized == "on")
                {
                    return true;
                }
                if (normalized == "0" || normalized == "false" || normalized == "no" || normalized == "off")
                {
                    return false;
                }
                return fallback;
            }

            /// <summary>
            /// Uses invariant culture and integer syntax only, so "1,000" or "1.5" fail and return
            /// the fallback. Parsed values are clamped into [min, max].
            /// </summary>
            private static int ParseInt(string value, int fallback, int min, int max)
            {
                int parsed;
                if (!int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    return fallback;
                }
                return Math.Max(min, Math.Min(max, parsed));
            }

            /// <summary>
            /// Invariant culture means a decimal point is required: "2.5" parses, while "2,5" fails
            /// and keeps the fallback. The result is clamped like ParseInt.
            /// </summary>
            private static double ParseDouble(string value, double fallback, double min, double max)
            {
                double parsed;
                if (!double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    return fallback;
                }
                return Math.Max(min, Math.Min(max, parsed));
            }
        }
    }
}
