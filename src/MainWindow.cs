/*
 * Partial MainWindow code covering four areas: change fingerprints for compound data, merging a
 * loaded project's samples into the current list, constructor start-up, and per-column and theme
 * presentation. BuildCompoundStateSignature folds every listed field through the
 * AppendSignatureValue overloads into one string, so two states can be compared as plain text. The
 * project helpers trim names and compare them ignoring case, so collision reports, the
 * confirmation text and the merge all treat the same samples as matches. The constructor wires
 * UIManager, the views and the chart, captures column widths before hiding any, themes the window,
 * and then settles the license state from a hardware key or a license file. ApplyDarkMode runs
 * again from OnSourceInitialized, because the title-bar step needs a window handle that does not
 * exist during construction.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ComponentAnalysisEditor
{
    partial class MainWindow
    {
        /// <summary>
        /// Builds a text fingerprint of a compound row and all its areas; equal strings mean every
        /// field listed here is equal. A null argument gives a fixed sentinel instead of throwing.
        /// A missing Compound is encoded as id 0 with an empty name, which makes it
        /// indistinguishable from a real compound that has id 0 and an empty name.
        /// </summary>
        private static string BuildCompoundStateSignature(CompoundData data)
        {
            if (data == null)
            {
                return "<null-compound>";
            }

            // Field order is fixed and must stay the same on both sides of any comparison. Adding,
            // removing or reordering a field changes every signature built after the change.
            var builder = new System.Text.StringBuilder();
            AppendSignatureValue(builder, data.Compound == null ? 0 : data.Compound.Id);
            AppendSignatureValue(builder, data.Compound == null ? null : data.Compound.Name);
            AppendSignatureValue(builder, data.Name);
            AppendSignatureValue(builder, data.TimeFrom);
            AppendSignatureValue(builder, data.TimeMiddle);
            AppendSignatureValue(builder, data.TimeTo);
            AppendSignatureValue(builder, data.Integral);
            AppendSignatureValue(builder, data.RT);
            AppendSignatureValue(builder, data.Maxvalue);
            AppendSignatureValue(builder, data.RT_From);
            AppendSignatureValue(builder, data.RT_To);
            AppendSignatureValue(builder, data.RT_From_y);
            AppendSignatureValue(builder, data.RT_To_y);
            AppendSignatureValue(builder, data.Peak_Width);
            AppendSignatureValue(builder, data.Baseline);
            AppendSignatureValue(builder, data.Hantei);
            AppendSignatureValue(builder, data.Comment);
            AppendSignatureValue(builder, data.Comment2);
            AppendSignatureValue(builder, data.Ja);
            AppendSignatureValue(builder, data.Q1);
            AppendSignatureValue(builder, data.Q2);
            AppendSignatureValue(builder, data.Q3);
            AppendSignatureValue(builder, data.Chromato_color);
            AppendSignatureValue(builder, data.Alignment);
            AppendSignatureValue(builder, data.Alignmentt);
            AppendSignatureValue(builder, data.Y_Alignment);
            AppendSignatureValue(builder, data.Y_Alignmentt);
            AppendSignatureValue(builder, data.Smoothing);
            AppendSignatureValue(builder, data.Chromato_line);
            AppendSignatureValue(builder, data.ISTD);
            AppendSignatureValue(builder, data.Samplename);
            AppendSignatureValue(builder, data.Area_value);
            AppendSignatureValue(builder, data.Intensity_threshold);
            AppendSignatureValue(builder, data.Calib);
            AppendSignatureValue(builder, data.IsChecked);
            // The area count is written before the areas themselves. Without it, a compound with
            // no areas and one whose areas list is null would both end here with "0|". With it,
            // area fields cannot run on into a neighbouring compound's values.
            AppendSignatureValue(builder, data.Areas == null ? 0 : data.Areas.Count);

            if (data.Areas != null)
            {
                foreach (AreaData area in data.Areas)
                {
                    // A null entry still leaves a token, so [null, X] and [X, null] give different
                    // signatures.
                    if (area == null)
                    {
                        AppendSignatureValue(builder, "<null-area>");
                        continue;
                    }

                    AppendSignatureValue(builder, area.TimeFrom);
                    AppendSignatureValue(builder, area.TimeTo);
                    AppendSignatureValue(builder, area.Integral);
                    AppendSignatureValue(builder, area.RT);
                    AppendSignatureValue(builder, area.Maxvalue);
                    AppendSignatureValue(builder, area.RT_From);
                    AppendSignatureValue(builder, area.RT_To);
                    AppendSignatureValue(builder, area.RT_From_y);
                    AppendSignatureValue(builder, area.RT_To_y);
                    AppendSignatureValue(builder, area.Peak_Width);
                    AppendSignatureValue(builder, area.Baseline);
                    AppendSignatureValue(builder, area.Ja);
                    AppendSignatureValue(builder, area.Area_value);
                    AppendSignatureValue(builder, area.Intensity_threshold);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Strings are length-prefixed, so separators inside the text cannot cause ambiguity. For
        /// example, the single value "a|b" encodes as "3:a|b|", while the two values "a" and "b"
        /// encode as "1:a|1:b|". Null and empty both encode as "0:|" and therefore compare equal.
        /// </summary>
        private static void AppendSignatureValue(System.Text.StringBuilder builder, string value)
        {
            string text = value ?? string.Empty;
            builder.Append(text.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(text);
            builder.Append('|');
        }

        /// <summary>
        /// A double is written as its raw 64-bit pattern in 16 hex digits, which makes the text
        /// exact and independent of culture. For example, 1.0 becomes "3FF0000000000000|". 0.0 and
        /// -0.0 give different text ("0000000000000000" vs "8000000000000000"), so they count as a
        /// change even though they are numerically equal.
        /// </summary>
        private static void AppendSignatureValue(System.Text.StringBuilder builder, double value)
        {
            builder.Append(BitConverter.DoubleToInt64Bits(value).ToString("X16", CultureInfo.InvariantCulture));
            builder.Append('|');
        }

        /// <summary>
        /// Invariant culture keeps the digits free of culture-specific group separators or other
        /// formatting.
        /// </summary>
        private static void AppendSignatureValue(System.Text.StringBuilder builder, int value)
        {
            builder.Append(value.ToString(CultureInfo.InvariantCulture));
            builder.Append('|');
        }

        private static void AppendSignatureValue(System.Text.StringBuilder builder, bool value)
        {
            builder.Append(value ? '1' : '0');
            builder.Append('|');
        }

        /// <summary>
        /// The conversion itself happens in CompoundData.ReplaceDeprecatedAboveBaselineAreaValues.
        /// This method only reports it. The modal dialog appears only when the count is positive,
        /// and the count is returned in every case, so a caller can tell whether the samples were
        /// altered.
        /// </summary>
        private int WarnIfDeprecatedAboveBaselineConverted(System.Collections.Generic.List<Sample> samples)
        {
            int convertedCount = CompoundData.ReplaceDeprecatedAboveBaselineAreaValues(samples);
            if (convertedCount <= 0)
            {
                return convertedCount;
            }

            System.Windows.MessageBox.Show(
                "The loaded data contains deprecated Area value 'above_baseline'. It was changed to 'above_zero'. Count: " + convertedCount.ToString(CultureInfo.InvariantCulture),
                "Area value changed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Exclamation);
            return convertedCount;
        }

        /// <summary>
        /// Null samples and samples whose Compounds list is null add nothing. A null project, or
        /// one with no sample list, gives 0.
        /// </summary>
        private static int CountProjectCompounds(ProjectData project)
        {
            if (project == null || project.Samples == null)
            {
                return 0;
            }

            return project.Samples
                .Where(s => s != null && s.Compounds != null)
                .Sum(s => s.Compounds.Count);
        }

        /// <summary>
        /// Returns the display names of project samples whose trimmed name, ignoring case, matches
        /// an existing sample or an earlier project sample. Each clashing name is listed once. For
        /// example, existing {"A"} and project {" a ", "a", "B", "b"} yields ["a", "b"]: " a " hits
        /// "A", the second "a" is already reported, "B" is new, and "b" hits "B".
        /// </summary>
        private static System.Collections.Generic.List<string> FindProjectSampleNameCollisions(System.Collections.Generic.IEnumerable<Sample> existingSamples, System.Collections.Generic.IEnumerable<Sample> projectSamples)
        {
            // knownNames is seeded with the existing samples and then grows with each project
            // name. reportedNames stops one name from being listed twice.
            var knownNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var reportedNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var collisions = new System.Collections.Generic.List<string>();

            if (existingSamples != null)
            {
                foreach (Sample existing in existingSamples)
                {
                    if (existing != null)
                    {
                        knownNames.Add(NormalizeProjectSampleName(existing.Name));
                    }
                }
            }

            if (projectSamples == null)
            {
                return collisions;
            }

            foreach (Sample projectSample in projectSamples)
            {
                if (projectSample == null)
                {
                    continue;
                }

                string normalizedName = NormalizeProjectSampleName(projectSample.Name);
                // HashSet.Add returns false when the name is already present, so a name seen
                // before is reported only on its first repeat.
                if (!knownNames.Add(normalizedName) && reportedNames.Add(normalizedName))
                {
                    // The entry shows the sample's own trimmed spelling, not the normalized key. A
                    // blank or whitespace-only name is shown as "(unnamed sample)", and all such
                    // names clash with each other because they all normalize to "".
                    collisions.Add(string.IsNullOrWhiteSpace(projectSample.Name) ? "(unnamed sample)" : projectSample.Name.Trim());
                }
            }

            return collisions;
        }

        /// <summary>
        /// Adds or replaces target samples in place, in project order. A match uses the same trim
        /// and case-insensitive rule as FindProjectSampleNameCollisions. If either list is null,
        /// the fresh result is returned with nothing changed.
        /// </summary>
        private static ProjectSampleMergeResult MergeProjectSamples(System.Collections.Generic.List<Sample> targetSamples, System.Collections.Generic.IEnumerable<Sample> projectSamples)
        {
            var result = new ProjectSampleMergeResult();
            if (targetSamples == null || projectSamples == null)
            {
                return result;
            }

            foreach (Sample projectSample in projectSamples)
            {
                if (projectSample == null)
                {
                    continue;
                }

                string normalizedName = NormalizeProjectSampleName(projectSample.Name);
                // Only the first matching target is replaced, keeping its position in the list. A
                // project sample appended earlier in this same loop can itself be matched and
                // replaced by a later project sample with the same name.
                int existingIndex = -1;
                for (int i = 0; i < targetSamples.Count; i++)
                {
                    Sample target = targetSamples[i];
                    if (target != null && string.Equals(NormalizeProjectSampleName(target.Name), normalizedName, StringComparison.OrdinalIgnoreCase))
                    {
                        existingIndex = i;
                        break;
                    }
                }

                if (existingIndex < 0)
                {
                    targetSamples.Add(projectSample);
                    result.AddedCount++;
                }
                else
                {
                    // After the replacement, any later targets with the same name are removed,
                    // leaving one entry per name. For example, target [A, B, a] with project [a']
                    // becomes [a', B], and OverwrittenCount rises by 1.
                    targetSamples[existingIndex] = projectSample;
                    // The loop walks backwards so that each RemoveAt leaves the indices still to
                    // be visited unchanged.
                    for (int i = targetSamples.Count - 1; i > existingIndex; i--)
                    {
                        Sample duplicate = targetSamples[i];
                        if (duplicate != null && string.Equals(NormalizeProjectSampleName(duplicate.Name), normalizedName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetSamples.RemoveAt(i);
                        }
                    }

                    result.OverwrittenCount++;
                }
            }

            return result;
        }

        /// <summary>
        /// Only trims the name. Case folding is left to the comparers at each call site, so this
        /// must not be used as a case-insensitive key on its own.
        /// </summary>
        private static string NormalizeProjectSampleName(string sampleName)
        {
            return (sampleName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Lists at most 20 names, then a summary line for the rest. For example, 25 names give 20
        /// "- name" lines and then "- ... and 5 more". A null list gives just the header and the
        /// question.
        /// </summary>
        private static string BuildProjectOverwriteConfirmationMessage(System.Collections.Generic.IList<string> duplicateNames)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("The following sample names already exist.");
            builder.AppendLine("Loading this project will overwrite their current data:");
            builder.AppendLine();

            int listedCount = Math.Min(duplicateNames == null ? 0 : duplicateNames.Count, 20);
            for (int i = 0; i < listedCount; i++)
            {
                builder.Append("- ");
                builder.AppendLine(duplicateNames[i]);
            }

            if (duplicateNames != null && duplicateNames.Count > listedCount)
            {
                builder.Append("- ... and ");
                builder.Append((duplicateNames.Count - listedCount).ToString(CultureInfo.InvariantCulture));
                builder.AppendLine(" more");
            }

            builder.AppendLine();
            builder.Append("Continue loading the project?");
            return builder.ToString();
        }

        /// <summary>
        /// Runs after the sample view reports a load. The set of samples known to the analysis
        /// windows is rebuilt from a snapshot of the non-null samples in DataManager.
        /// </summary>
        private void SampleView_SamplesLoaded(object sender, EventArgs e)
        {
            System.Collections.Generic.List<Sample> currentSamples = DataManager.Instance.Samples != null
                ? DataManager.Instance.Samples.Where(sample => sample != null).ToList()
                : new System.Collections.Generic.List<Sample>();

            // Only a newly appearing sample counts as a change, judged by the HashSet's equality
            // for Sample. Removing samples alone does not close any windows. The check must run
            // before the set is rebuilt, because the rebuild overwrites the previous contents it
            // compares against.
            bool openDocumentSetChanged = currentSamples.Any(sample => !samplesKnownToAnalysisWindows.Contains(sample));

            samplesKnownToAnalysisWindows.Clear();
            foreach (Sample sample in currentSamples)
            {
                samplesKnownToAnalysisWindows.Add(sample);
            }

            if (openDocumentSetChanged)
            {
                CloseReportAndStatisticsWindowsForNewSamples();
            }

            // Copilot advice is refreshed on every load, whether or not the sample set changed.
            RefreshCopilotAdviceIfRunning();
        }

        /// <summary>
        /// Closes every open PcaScatterWindow and Window4. When there is no running Application, it
        /// returns without clearing autoPilotReportWindow.
        /// </summary>
        private void CloseReportAndStatisticsWindowsForNewSamples()
        {
            System.Windows.Application app = System.Windows.Application.Current;
            if (app == null)
            {
                return;
            }

            // ToList takes a copy first, because closing a window changes Application.Windows
            // while it is being enumerated. An exception from one Close is swallowed so the
            // remaining windows are still closed.
            foreach (PcaScatterWindow window in app.Windows.OfType<PcaScatterWindow>().ToList())
            {
                try
                {
                    window.Close();
                }
                catch
                {
                }
            }

            foreach (Window4 window in app.Windows.OfType<Window4>().ToList())
            {
                try
                {
                    window.Close();
                }
                catch
                {
                }
            }

            // The reference is dropped so that later code does not reuse a report window closed
            // above.
            autoPilotReportWindow = null;
        }

        private System.Collections.Generic.List<Arction.Wpf.Charting.SeriesXY.Band> areaBandsSingle = new System.Collections.Generic.List<Arction.Wpf.Charting.SeriesXY.Band>();

        private int scenarioSelectedCompoundIndex = -1;
        /// <summary>
        /// These path-keyed dictionaries and sets compare keys ignoring case, so two paths that
        /// differ only in letter case share one entry.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> autoPilotWatchCandidates = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> autoPilotWatchRetryCounts = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> autoPilotProcessedPaths = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AutoPilotPathState> autoPilotObservedPathStates = new System.Collections.Concurrent.ConcurrentDictionary<string, AutoPilotPathState>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.HashSet<string> autoPilotInitialDataPaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.HashSet<string> autoPilotLoadedDataSourcePaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.HashSet<Sample> autoPilotG1Samples = new System.Collections.Generic.HashSet<Sample>();
        private readonly System.Collections.Generic.HashSet<Sample> autoPilotG2Samples = new System.Collections.Generic.HashSet<Sample>();
        /// <summary>
        /// This holds the samples seen by the last SampleView_SamplesLoaded. It is compared with
        /// the next load to decide whether the analysis windows must close.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Sample> samplesKnownToAnalysisWindows = new System.Collections.Generic.HashSet<Sample>();
        /// <summary>
        /// Stores each column's width from before it was first hidden, so
        /// SetConfiguredColumnVisible can restore it. The first recorded value is never
        /// overwritten.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumn, double> configuredColumnOriginalWidths = new System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumn, double>();
        private readonly System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumnHeader, object> originalHeaderBackgrounds = new System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumnHeader, object>();
        private readonly System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumnHeader, object> originalHeaderForegrounds = new System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumnHeader, object>();
        private readonly System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumnHeader, object> originalHeaderBorderBrushes = new System.Collections.Generic.Dictionary<System.Windows.Controls.GridViewColumnHeader, object>();

        /// <summary>
        /// The order here matters. InitializeComponent must run first so the named controls exist.
        /// Column widths are captured before visibility is applied, so a hidden column's 0 width is
        /// never recorded as its original. The license check comes last, and the early return on a
        /// hardware key skips only the license-file branch.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            CopilotService.Stopped += CopilotService_Stopped;
            Closed += MainWindow_Closed;
            LoadAutoPilotCatImage();

            // UIManager receives the status callback and both views before any sample loads can
            // fire SamplesLoaded.
            UIManager.Instance.OperationStatusUpdater = SetOperationStatus;
            var sampleView = new WpfSampleView(listViewSamples);
            sampleView.SamplesLoaded += SampleView_SamplesLoaded;
            UIManager.Instance.SampleView = sampleView;
            UIManager.Instance.CompoundView = new WpfCompoundView(listViewCompound);
            // Added after the view's redraw handler, so the axes fit the traces just drawn.
            listViewCompound.SelectionChanged += (sender, e) => FitChartToTraces();
            UIManager.Instance.threshold = TextBoxIntensityThreshold;
            CaptureConfiguredColumnWidths();
            ApplyConfiguredColumnVisibility();
            // This first theming pass has no window handle yet, so only the title-bar step does
            // nothing. OnSourceInitialized repeats the pass once the handle exists.
            ApplyDarkMode();

            InitializeChart();

            // The chart objects are handed to UIManager only after InitializeChart has run.
            UIManager.Instance.ChartSingle = chartSingle;
            UIManager.Instance.LineSeriesSingle = lineSeriesSingle;
            RefreshAutopilotMenuState();

            PreviewKeyDown += MainWindow_PreviewKeyDown;

            // The freshly built, empty state is marked as saved, so later state comparisons start
            // from it.
            MarkCurrentProjectStateSaved();

            // The license state starts unlicensed and is switched to true only by a successful key
            // or file check below.
            lisencefile = false;
            datetime_limit = DateTime.MinValue;
            sample_name_value = 0;

            // A hardware key is tried first. RY2_Find must report a positive value, and RY2_Open
            // must return 0 for the key to count.
            int? rocky22_number = 0;
            int passwd = -1246884231;
            int lm_handle = 0;
            bool dongleDetected = false;

            try
            {
                rocky22_number = RY2_Find();
                if (rocky22_number.HasValue && rocky22_number.Value > 0)
                    dongleDetected = RY2_Open(rocky22_number.Value, passwd, ref lm_handle) == 0;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            catch (BadImageFormatException) { }

            if (dongleDetected)
            {
                lisencefile = true;
                return;
            }

            // "license.txt" is opened relative to the current working directory. The text is split
            // on ':'. The second part supplies an 8-character serial, and the third part is split
            // on '-' into the passcode fields, of which the first four are used.
            try
            {
                using (StreamReader sr = new StreamReader("license.txt", System.Text.Encoding.GetEncoding("ASCII")))
                {
                    string[] lines = sr.ReadToEnd().ToString().Split(':');
                    string serialnumber = lines[1].Substring(0, 8);
                    string[] errornumber = lines[2].Split('-');
                    // The physical address of the first interface that is up is stored in str. If
                    // none is up, str keeps whatever it held before.
                    foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && ni.GetPhysicalAddress() != null)
                        {
                            var address = ni.GetPhysicalAddress();
                            str = address.ToString();
                            break;
                        }
                    }

                    // The first twelve characters of the address text are taken as their character
                    // codes. Combined in pairs with fixed offsets, they give the checksum that the
                    // serial must equal.
                    long sum_num_1 = Convert.ToInt64(str[0]);
                    long sum_num_2 = Convert.ToInt64(str[1]);
                    long sum_num_3 = Convert.ToInt64(str[2]);
                    long sum_num_4 = Convert.ToInt64(str[3]);
                    long sum_num_5 = Convert.ToInt64(str[4]);
                    long sum_num_6 = Convert.ToInt64(str[5]);
                    long sum_num_7 = Convert.ToInt64(str[6]);
                    long sum_num_8 = Convert.ToInt64(str[7]);
                    long sum_num_9 = Convert.ToInt64(str[8]);
                    long sum_num_10 = Convert.ToInt64(str[9]);
                    long sum_num_11 = Convert.ToInt64(str[10]);
                    long sum_num_12 = Convert.ToInt64(str[11]);
                    string sum_num_1_all = (sum_num_1 + sum_num_12 + 10).ToString();
                    string sum_num_2_all = (sum_num_2 + sum_num_11 + 90).ToString();
                    string sum_num_3_all = (sum_num_3 + sum_num_10 + 70).ToString();
                    string sum_num_4_all = (sum_num_4 + sum_num_9 + 20).ToString();
                    string sum_num_5_all = (sum_num_5 + sum_num_8).ToString();
                    string sum_num_6_all = (sum_num_6 + sum_num_7 + 80).ToString();
                    string sum_num_7_all = (sum_num_4 + sum_num_6).ToString();
                    string sum_num_8_all = (sum_num_4 + sum_num_9 + 50).ToString();
                    string sum_all_A = sum_num_1_all[1].ToString() + sum_num_2_all[1].ToString() + sum_num_3_all[1].ToString() + sum_num_4_all[1].ToString() + sum_num_5_all[1].ToString() + sum_num_6_all[1].ToString() + sum_num_7_all[1].ToString() + sum_num_8_all[1].ToString();
                    string sum_all_B = sum_all_A[4].ToString() + sum_all_A[5].ToString() + sum_all_A[6].ToString() + sum_all_A[7].ToString();
                    long sum_1 = Math.Abs(long.Parse(sum_all_A[0].ToString() + sum_all_A[1].ToString() + sum_all_A[2].ToString() + sum_all_A[3].ToString()));
                    long sum_2 = Math.Abs(long.Parse(sum_all_B));
                    long sum_all_final = Math.Abs(sum_1) * 10000 + sum_2;
                    // serner holds whether the serial in the file equals the checksum computed
                    // from this machine's address.
                    bool serner = long.Parse(serialnumber) == sum_all_final;

                    // The current time comes from the network where possible, and is cached for
                    // later checks.
                    DateTime datenow = GetLicenseCheckLocalTime();
                    DateTime datetime2023 = new DateTime(2023, 3, 1, 3, 0, 0);
                    DateTime datetimeset = new DateTime(2021, 11, 13, 3, 0, 0);
                    // The licensed limit is the fourth passcode field times 10 hours after a fixed
                    // start. Another 30 days are allowed past that limit before renewal is
                    // requested.
                    datetime_limit = datetimeset.AddHours(long.Parse(errornumber[3]) * 10);
                    DateTime extra30days = datetime_limit.AddDays(30);
                    long limit_abs_minus_sum = Math.Abs(Math.Abs(sum_1 - sum_2) - 1972);
                    long result = Math.Abs(limit_abs_minus_sum - long.Parse(errornumber[3]) - 1972);
                    // All three passcode fields must equal the expected values: a fixed number,
                    // and two values derived from the checksum halves and the fourth field.
                    bool pass = long.Parse(errornumber[0]) == 100 &&
                        long.Parse(errornumber[1]) == limit_abs_minus_sum &&
                        long.Parse(errornumber[2]) == result;
                    bool serlimit = datenow <= extra30days && datenow >= datetime2023;
                    // The checks run in a fixed order: serial, then passcode, then date. Only the
                    // first failure is reported, and the flag is set only when all three pass.
                    if (!serner)
                        System.Windows.MessageBox.Show("The serial number is wrong.");
                    else if (!pass)
                        System.Windows.MessageBox.Show("The passcode is different.");
                    else if (!serlimit)
                        System.Windows.MessageBox.Show("Please renew your license.");
                    else
                        lisencefile = true;
                }
            }
            catch
            {
                // Any exception here, such as a missing file, too few fields, a short address or a
                // parse failure, leaves the window unlicensed and shows the read-only notice.
                lisencefile = false;
                System.Windows.MessageBox.Show("A valid passcode or Rocky2 dongle is required. Start in read-only mode.");
            }
        }

        /// <summary>
        /// The first result is stored in licenseCheckLocalTime and returned on every later call. A
        /// fallback to DateTime.Now is cached too, so the network is not queried again.
        /// </summary>
        private DateTime GetLicenseCheckLocalTime()
        {
            if (licenseCheckLocalTime.HasValue)
            {
                return licenseCheckLocalTime.Value;
            }

            DateTime localTime;
            if (!TryGetNetworkLocalTime(out localTime))
            {
                localTime = DateTime.Now;
            }

            licenseCheckLocalTime = localTime;
            return localTime;
        }

        /// <summary>
        /// Sends a single NTP request over UDP from any free local port, with 3-second send and
        /// receive timeouts. Any socket error or timeout returns false rather than throwing.
        /// </summary>
        private static bool TryGetNetworkLocalTime(out DateTime localTime)
        {
            localTime = DateTime.MinValue;

            try
            {
                var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                using (var client = new System.Net.Sockets.UdpClient(endpoint))
                {
                    client.Client.SendTimeout = 3000;
                    client.Client.ReceiveTimeout = 3000;

                    // An NTP request packet is 48 bytes. The first byte carries the header flags
                    // that mark it as a client request, and the rest stay zero.
                    var ntpData = new byte[48];
                    ntpData[0] = 0x1B;
                    client.Send(ntpData, ntpData.Length, "time.windows.com", 123);
                    var data = client.Receive(ref endpoint);
                    // A reply shorter than 44 bytes cannot hold the seconds field read below, so
                    // it is rejected.
                    if (data == null || data.Length < 44)
                    {
                        return false;
                    }

                    // Bytes 40–43 are the big-endian seconds part of the NTP transmit timestamp,
                    // counted from 1900-01-01 UTC. The fraction bytes are ignored, so the result
                    // has one-second precision.
                    ulong seconds = ((ulong)data[40] << 24) | ((ulong)data[41] << 16) | ((ulong)data[42] << 8) | data[43];
                    var utcTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
                    localTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, TimeZoneInfo.Local);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The window handle exists from this point, so repeating ApplyDarkMode lets the title-bar
        /// colour apply, which the constructor's pass could not do.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyDarkMode();
        }

        /// <summary>
        /// This list of columns must stay in step with ApplyConfiguredColumnVisibility. A column
        /// that is missing here is still registered lazily, but only when it is first shown or
        /// hidden.
        /// </summary>
        private void CaptureConfiguredColumnWidths()
        {
            RegisterConfiguredColumnWidth(SampleGroupColumn);
            RegisterConfiguredColumnWidth(SampleConcColumn);
            RegisterConfiguredColumnWidth(CompoundIdColumn);
            RegisterConfiguredColumnWidth(CompoundNameColumn);
            RegisterConfiguredColumnWidth(CompoundStartColumn);
            RegisterConfiguredColumnWidth(CompoundEndColumn);
            RegisterConfiguredColumnWidth(CompoundRtColumn);
            RegisterConfiguredColumnWidth(CompoundHeightColumn);
            RegisterConfiguredColumnWidth(CompoundAreaColumn);
            RegisterConfiguredColumnWidth(CompoundRangesColumn);
            RegisterConfiguredColumnWidth(CompoundJudgementColumn);
            RegisterConfiguredColumnWidth(CompoundPeakStartColumn);
            RegisterConfiguredColumnWidth(CompoundPeakEndColumn);
            RegisterConfiguredColumnWidth(CompoundPeakWidthColumn);
            RegisterConfiguredColumnWidth(CompoundRtShiftColumn);
            RegisterConfiguredColumnWidth(CompoundCommentColumn);
            RegisterConfiguredColumnWidth(CompoundQ1Column);
            RegisterConfiguredColumnWidth(CompoundCeColumn);
            RegisterConfiguredColumnWidth(CompoundQ3Column);
            RegisterConfiguredColumnWidth(CompoundColorColumn);
            RegisterConfiguredColumnWidth(CompoundIstdColumn);
            RegisterConfiguredColumnWidth(CompoundCalibColumn);
            RegisterConfiguredColumnWidth(CompoundBaselineColumn);
            RegisterConfiguredColumnWidth(CompoundComment2Column);
            RegisterConfiguredColumnWidth(CompoundAreaValueColumn);
            RegisterConfiguredColumnWidth(CompoundIntensityThresholdColumn);
        }

        /// <summary>
        /// The first registration wins, so a column later hidden to width 0 keeps its original
        /// width on record. An auto width (NaN) or a non-positive width falls back to ActualWidth.
        /// Before layout that is usually 0, which gives the default of 80.
        /// </summary>
        private void RegisterConfiguredColumnWidth(System.Windows.Controls.GridViewColumn column)
        {
            if (column == null || configuredColumnOriginalWidths.ContainsKey(column))
            {
                return;
            }

            double originalWidth = column.Width;
            if (double.IsNaN(originalWidth) || originalWidth <= 0)
            {
                originalWidth = column.ActualWidth > 0 ? column.ActualWidth : 80;
            }

            configuredColumnOriginalWidths[column] = originalWidth;
        }

        /// <summary>
        /// Each column's visibility is read from AppConfig. An exception in any lookup stops the
        /// remaining columns silently, leaving the ones already set as they are.
        /// </summary>
        private void ApplyConfiguredColumnVisibility()
        {
            try
            {
                SetConfiguredColumnVisible(SampleGroupColumn, AppConfig.GetShowSampleGroupColumn());
                SetConfiguredColumnVisible(SampleConcColumn, AppConfig.GetShowSampleConcColumn());
                SetConfiguredColumnVisible(CompoundIdColumn, AppConfig.GetShowCompoundColumn("id"));
                SetConfiguredColumnVisible(CompoundNameColumn, AppConfig.GetShowCompoundColumn("compound"));
                SetConfiguredColumnVisible(CompoundStartColumn, AppConfig.GetShowCompoundColumn("start"));
                SetConfiguredColumnVisible(CompoundEndColumn, AppConfig.GetShowCompoundColumn("end"));
                SetConfiguredColumnVisible(CompoundRtColumn, AppConfig.GetShowCompoundColumn("rt"));
                SetConfiguredColumnVisible(CompoundHeightColumn, AppConfig.GetShowCompoundColumn("height"));
                SetConfiguredColumnVisible(CompoundAreaColumn, AppConfig.GetShowCompoundColumn("area"));
                SetConfiguredColumnVisible(CompoundRangesColumn, AppConfig.GetShowCompoundColumn("ranges"));
                SetConfiguredColumnVisible(CompoundJudgementColumn, AppConfig.GetShowCompoundColumn("judgement"));
                SetConfiguredColumnVisible(CompoundPeakStartColumn, AppConfig.GetShowCompoundColumn("peak_start"));
                SetConfiguredColumnVisible(CompoundPeakEndColumn, AppConfig.GetShowCompoundColumn("peak_end"));
                SetConfiguredColumnVisible(CompoundPeakWidthColumn, AppConfig.GetShowCompoundColumn("peak_width"));
                SetConfiguredColumnVisible(CompoundRtShiftColumn, AppConfig.GetShowCompoundColumn("rt_shift"));
                SetConfiguredColumnVisible(CompoundCommentColumn, AppConfig.GetShowCompoundColumn("comment"));
                SetConfiguredColumnVisible(CompoundQ1Column, AppConfig.GetShowCompoundColumn("q1"));
                SetConfiguredColumnVisible(CompoundCeColumn, AppConfig.GetShowCompoundColumn("ce"));
                SetConfiguredColumnVisible(CompoundQ3Column, AppConfig.GetShowCompoundColumn("q3"));
                SetConfiguredColumnVisible(CompoundColorColumn, AppConfig.GetShowCompoundColumn("color"));
                SetConfiguredColumnVisible(CompoundIstdColumn, AppConfig.GetShowCompoundColumn("istd"));
                SetConfiguredColumnVisible(CompoundCalibColumn, AppConfig.GetShowCompoundColumn("calib"));
                SetConfiguredColumnVisible(CompoundBaselineColumn, AppConfig.GetShowCompoundColumn("baseline"));
                SetConfiguredColumnVisible(CompoundComment2Column, AppConfig.GetShowCompoundColumn("comment2"));
                SetConfiguredColumnVisible(CompoundAreaValueColumn, AppConfig.GetShowCompoundColumn("area_value"));
                SetConfiguredColumnVisible(CompoundIntensityThresholdColumn, AppConfig.GetShowCompoundColumn("intensity_threshold"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hiding works by setting the width to 0, since a GridViewColumn has no visibility
        /// property. Registering first guarantees the original width is captured before it is
        /// zeroed.
        /// </summary>
        private void SetConfiguredColumnVisible(System.Windows.Controls.GridViewColumn column, bool visible)
        {
            if (column == null)
            {
                return;
            }

            RegisterConfiguredColumnWidth(column);
            if (visible)
            {
                double width;
                // If no usable width was recorded, the column is shown at 80 rather than staying
                // collapsed.
                if (!configuredColumnOriginalWidths.TryGetValue(column, out width) || width <= 0 || double.IsNaN(width))
                {
                    width = 80;
                }

                column.Width = width;
            }
            else
            {
                column.Width = 0;
            }
        }

        /// <summary>
        /// Reads the dark-mode setting once and themes the shell, both list views and the comment
        /// editor. Any exception ends theming quietly, so some parts may keep the previous theme.
        /// </summary>
        private void ApplyDarkMode()
        {
            try
            {
                bool darkModeEnabled = AppConfig.GetDarkModeEnabled();
                ApplyShellTheme(darkModeEnabled);
                ApplyListViewTheme(listViewSamples, darkModeEnabled, false, System.Windows.HorizontalAlignment.Center);
                ApplyListViewTheme(listViewCompound, darkModeEnabled, true, System.Windows.HorizontalAlignment.Left);
                ApplyComment2EditorTheme(darkModeEnabled);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The brushes are stored in the window's resources under fixed keys, so anything that
        /// looks those keys up picks up the new theme.
        /// </summary>
        private void ApplyComment2EditorTheme(bool darkMode)
        {
            System.Windows.Media.Brush editBackground = darkMode ? MakeBrush(28, 28, 28) : System.Windows.Media.Brushes.White;
            System.Windows.Media.Brush editForeground = darkMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
            System.Windows.Media.Brush editBorderBrush = darkMode ? MakeBrush(96, 96, 96) : MakeBrush(122, 122, 122);

            Resources["CompoundComment2EditorBackgroundBrush"] = editBackground;
            Resources["CompoundComment2EditorForegroundBrush"] = editForeground;
            Resources["CompoundComment2EditorBorderBrush"] = editBorderBrush;
        }

        /// <summary>
        /// The title bar is themed first. Each named panel is null-checked before it is coloured.
        /// The menu receives styles keyed by the MenuItem and Separator types, which WPF applies
        /// implicitly to those items inside the menu.
        /// </summary>
        private void ApplyShellTheme(bool darkMode)
        {
            ApplyWindowTitleBarTheme(darkMode);

            System.Windows.Media.Brush shellBackground = darkMode ? MakeBrush(24, 24, 24) : System.Windows.Media.Brushes.White;
            System.Windows.Media.Brush shellSurface = darkMode ? MakeBrush(22, 22, 22) : MakeBrush(240, 240, 240);
            System.Windows.Media.Brush shellElevated = darkMode ? MakeBrush(30, 30, 30) : MakeBrush(232, 232, 232);
            System.Windows.Media.Brush shellForeground = darkMode ? MakeBrush(235, 235, 235) : System.Windows.Media.Brushes.Black;

            if (MainDockPanel != null)
            {
                MainDockPanel.Background = shellBackground;
            }

            if (MainRootGrid != null)
            {
                MainRootGrid.Background = shellSurface;
            }

            if (MainMenu != null)
            {
                MainMenu.Background = darkMode ? MakeBrush(30, 30, 30) : CreateLightMenuBackground();
                MainMenu.Foreground = shellForeground;
                ApplyMenuSystemColorResources(MainMenu, darkMode);
                MainMenu.Resources[typeof(System.Windows.Controls.MenuItem)] = CreateMenuItemStyle(darkMode);
                MainMenu.Resources[typeof(System.Windows.Controls.Separator)] = CreateSeparatorStyle(darkMode);
            }

            if (MainStatusBar != null)
            {
                MainStatusBar.Background = shellElevated;
                MainStatusBar.Foreground = shellForeground;
            }

            if (TextBlockOperationStatus != null)
            {
                TextBlockOperationStatus.Foreground = shellForeground;
            }

            ApplySplitterTheme(darkMode);
            ApplyScrollBarTheme(darkMode);
        }

        /// <summary>
        /// A zero handle means the window has not been sourced yet, so nothing is set and
        /// OnSourceInitialized is relied on to call this again. The same value is written under
        /// both attribute ids, and their results are ignored.
        /// </summary>
        private void ApplyWindowTitleBarTheme(bool darkMode)
        {
            try
            {
                IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero)
                {
                    return;
                }

                int enabled = darkMode ? 1 : 0;
                // DwmSetWindowAttribute is passed the byte size of the int value, so size is the
                // marshalled size of int.
                int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(int));
                DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, size);
                DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeBefore20h1, ref enabled, size);
            }
            catch
            {
            }
        }

    }
}
