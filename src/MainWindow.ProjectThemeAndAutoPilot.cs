/*
 * Handles project files, themes and AutoPilot runs for the main window. Opening a project reads it
 * off the UI thread into a separate list, asks before samples of the same name are replaced, then
 * merges; saving and loading record a signature of the samples so later changes can be spotted.
 * The AutoPilot walks a plan's steps in order, sending each to one dispatcher that drives the
 * compound list, the chart and the report window, and checks the pause gate and cancellation token
 * before each step. In folder-watch mode, a one-second poll and a FileSystemWatcher feed shared
 * candidate dictionaries. Each path that stays unchanged is loaded once as reference G1 or
 * evaluation G2 data, and each new G2 path runs the cycle again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using Microsoft.Win32;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute that turn on a dark title bar; the second id
        /// serves Windows 10 builds older than 20H1.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaUseImmersiveDarkModeBefore20h1 = 19;
        /// <summary>
        /// Two filter entries, project files first, so the open and save dialogs start on
        /// *.mcatproj.
        /// </summary>
        private const string ProjectFileFilter = "Project files (*.mcatproj)|*.mcatproj|XML files (*.xml)|*.xml";
        /// <summary>
        /// The order matters: ApplyScenarioChartStyle steps through these by index when a
        /// switch_style step names no style, and the plan's style names are checked against this
        /// list.
        /// </summary>
        private static readonly string[] ScenarioChartStyles = new[] { "dark", "white", "black", "smooth_white" };

        /// <summary>
        /// True when licensed; when false the window works read-only, so project saving, report
        /// saving and the licensed AutoPilot steps are skipped.
        /// </summary>
        private bool lisencefile;
        private DateTime datetime_limit;
        private string str = "";
        private int sample_name_value;
        private DateTime? licenseCheckLocalTime;
        private bool importInProgress;
        private bool scenarioRunning;
        private bool scenarioPaused;
        /// <summary>
        /// Cancels the current AutoPilot run and also identifies it, because
        /// LoadScenarioProjectFileAsync compares this instance by reference to tell whether an
        /// overwrite was already confirmed in the same run.
        /// </summary>
        private CancellationTokenSource scenarioCancellationSource;
        private TaskCompletionSource<bool> scenarioPauseResumeSource;
        /// <summary>
        /// One report window shared by the summary and trend steps; its Closed handler sets this
        /// back to null, and a watch cycle saves a report only while it is set.
        /// </summary>
        private Window4 autoPilotReportWindow;
        private PointLineSeries lineSeriesSingle;
        /// <summary>
        /// Signature taken at the last save or project load; HasUnsavedProjectChanges compares the
        /// current samples against it.
        /// </summary>
        private string savedProjectStateSignature;
        /// <summary>
        /// Starts at -1 so the first unnamed switch_style step moves to index 0, which is "dark".
        /// </summary>
        private int scenarioChartStyleIndex = -1;
        private FileSystemWatcher autoPilotFolderWatcher;
        /// <summary>
        /// Path of the last data loaded by the folder watch; the trend step uses it as its source
        /// path in preference to the project path.
        /// </summary>
        private string autoPilotLastLoadedPath;
        /// <summary>
        /// This run and the path below record where a project overwrite was confirmed, so later
        /// cycles of the same run can load that project again without a prompt.
        /// </summary>
        private CancellationTokenSource scenarioProjectOverwriteConfirmedRun;
        private string scenarioProjectOverwriteConfirmedPath;

        /// <summary>
        /// attrValue is passed by reference and attrSize gives its size in bytes, as the DWM call
        /// expects for an int attribute.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        // The Rocky2 (Feitian ROCKEY2) dongle library; App puts the lib folder first in the DLL
        // search path.
        [DllImport("Rockey2.dll")]
        private static extern int RY2_Find();

        [DllImport("Rockey2.dll")]
        private static extern int RY2_Open(int mode, int uid, ref int hid);

        /// <summary>
        /// The state of a watched data path between two polls: it has settled when two polls see
        /// the same state.
        /// </summary>
        private sealed class AutoPilotPathState
        {
            public long Length { get; private set; }
            public long LastWriteUtcTicks { get; private set; }
            /// <summary>
            /// 1 for a single file, the number of files for a folder, and -1 for a capture that
            /// failed.
            /// </summary>
            public int FileCount { get; private set; }

            /// <summary>
            /// Null when the path is gone. A folder sums its files; a read error gives a state that
            /// never equals the last one, so the path waits on.
            /// </summary>
            public static AutoPilotPathState Capture(string path)
            {
                try
                {
                    // A file is checked first, so a path that is a file never goes on to the
                    // folder scan.
                    if (File.Exists(path))
                    {
                        var file = new FileInfo(path);
                        return new AutoPilotPathState { Length = file.Length, LastWriteUtcTicks = file.LastWriteTimeUtc.Ticks, FileCount = 1 };
                    }
                    // Neither a file nor a folder: the caller reads null as a vanished path and
                    // drops it.
                    if (!Directory.Exists(path))
                    {
                        return null;
                    }
                    var state = new AutoPilotPathState();
                    // Goes through every file in all subfolders, so adding, growing or rewriting
                    // any file inside changes the state. For example, files of 100 and 50 bytes
                    // give Length 150 and FileCount 2, with the newer of the two write times.
                    foreach (FileInfo file in new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories))
                    {
                        state.Length += file.Length;
                        state.LastWriteUtcTicks = Math.Max(state.LastWriteUtcTicks, file.LastWriteTimeUtc.Ticks);
                        state.FileCount++;
                    }
                    return state;
                }
                catch
                {
                    // FileCount -1 makes SameAs return false for this capture, so a path that
                    // keeps failing to read never settles and its wait restarts on each poll.
                    return new AutoPilotPathState { LastWriteUtcTicks = DateTime.UtcNow.Ticks, FileCount = -1 };
                }
            }

            public bool SameAs(AutoPilotPathState other)
            {
                // A capture counts as equal only if the other state exists, this capture did not
                // fail, and all three values match. Two captures of an empty folder (0, 0, 0) are
                // therefore equal, so an empty folder can settle too.
                return other != null && FileCount >= 0 && Length == other.Length && LastWriteUtcTicks == other.LastWriteUtcTicks && FileCount == other.FileCount;
            }
        }

        private sealed partial class ScenarioAutopilotPlan
        {
            private static string StripConfigQuotes(string value)
            {
                return AppConfig.StripConfigQuotes(value);
            }

            /// <summary>
            /// A relative path is taken from baseDirectory; a blank value gives "".
            /// </summary>
            private static string ResolveRelativePath(string value, string baseDirectory)
            {
                // Whitespace-only input counts as blank as well.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return "";
                }

                // Environment variables are expanded before the rooted test, so a variable that
                // holds an absolute path keeps the result absolute.
                string path = Environment.ExpandEnvironmentVariables(value.Trim());
                if (!Path.IsPathRooted(path))
                {
                    // Without a base directory the application folder is used. GetFullPath then
                    // resolves "." and ".." segments; for example, "data" with base "plans"
                    // becomes the full path of plans\data.
                    path = Path.Combine(baseDirectory ?? AppDomain.CurrentDomain.BaseDirectory, path);
                }
                return Path.GetFullPath(path);
            }

            /// <summary>
            /// dark, white, black or smooth_white (aliases as for the style steps); "" when unknown.
            /// </summary>
            private static string NormalizeScenarioStyleName(string value)
            {
                // A value that normalizes to an empty key gives "" at once.
                string key = NormalizeKey(value);
                if (key.Length == 0)
                {
                    return "";
                }
                // A plain style name such as "black" is returned as it is.
                if (ScenarioChartStyles.Contains(key))
                {
                    return key;
                }
                string styleName;
                // Otherwise the value is tried as a style step: "style_" is added if it is
                // missing, the result goes through NormalizeStep, and TryGetScenarioStyleStep
                // supplies the name it finds or "" if it finds none.
                return TryGetScenarioStyleStep(NormalizeStep(key.StartsWith("style_", StringComparison.Ordinal) ? key : "style_" + key), out styleName) ? styleName : "";
            }

            /// <summary>
            /// style_dark, style_white, style_black and style_smooth_white name a style.
            /// </summary>
            private static bool TryGetScenarioStyleStep(string normalizedStep, out string styleName)
            {
                // styleName is cleared first, so every false result leaves it empty.
                styleName = "";
                if (normalizedStep == null || !normalizedStep.StartsWith("style_", StringComparison.Ordinal))
                {
                    return false;
                }
                // For example, "style_smooth_white" gives "smooth_white", which must then be one
                // of ScenarioChartStyles.
                string name = normalizedStep.Substring("style_".Length);
                if (!ScenarioChartStyles.Contains(name))
                {
                    return false;
                }
                styleName = name;
                return true;
            }
        }

        private void SetOperationStatus(string text)
        {
            // Calls from other threads are posted to the UI thread without waiting, so the text
            // may appear after the caller has moved on.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetOperationStatus(text)));
                return;
            }
            // Guards calls that arrive before the status control exists; null text clears the
            // status.
            if (TextBlockOperationStatus != null)
            {
                TextBlockOperationStatus.Text = text ?? "";
            }
        }

        private void InitializeChart()
        {
            // Sets up the single-chart view with one line series on the first X and Y axes and
            // keeps that series in lineSeriesSingle.
            ViewXY view = chartSingle.ViewXY;
            view.XAxes[0].Title.Text = "Time [min]";
            view.YAxes[0].Title.Text = "Intensity";
            lineSeriesSingle = new PointLineSeries(view, view.XAxes[0], view.YAxes[0]);
            lineSeriesSingle.LineVisible = true;
            view.PointLineSeries.Add(lineSeriesSingle);
        }

        private void MenuItemConfig_Click(object sender, RoutedEventArgs e)
        {
            // Save closes the settings with DialogResult true; the window then shows the new
            // settings.
            if (new Window1 { Owner = this }.ShowDialog() == true)
            {
                // After the settings are saved, column visibility, theme and AutoPilot menus are
                // applied again, in that order, before the number formatting.
                ApplyConfiguredColumnVisibility();
                ApplyDarkMode();
                RefreshAutopilotMenuState();
                // The lists read their numbers again with the saved decimal places.
                foreach (Sample sample in (DataManager.Instance.Samples ?? new List<Sample>()).Where(s => s != null))
                {
                    // Each sample formats its numbers again with the new decimal places, and the
                    // list refresh then rebuilds its rows so the bound text changes.
                    sample.RefreshDisplayFormatting();
                }
                listViewCompound.Items.Refresh();
            }
        }

        /// <summary>
        /// A Comment2 edited in the compound list goes to the comment2 sheet of every open sheet
        /// editor too.
        /// </summary>
        private void CompoundComment2Editor_LostFocus(object sender, RoutedEventArgs e)
        {
            // The handler is attached only to the Comment2 TextBox, so the cast holds.
            var editor = (TextBox)sender;
            var data = editor.DataContext as CompoundData;
            // The owning sample is found by which sample's Data contains this row; the result is
            // null when the row is not a CompoundData or no loaded sample holds it.
            Sample sample = data == null ? null : (DataManager.Instance.Samples ?? new List<Sample>()).FirstOrDefault(s => s != null && s.Data != null && s.Data.Contains(data));
            if (sample != null)
            {
                // The row's index in its sample's Data is what the sheet editors use to find the
                // matching comment2 cell.
                Window2.UpdateOpenComment2Cells(sample, sample.Data.IndexOf(data), editor.Text);
            }
        }

        private void MenuItemOpenData_Click(object sender, RoutedEventArgs e)
        {
            // Each chosen path is loaded in turn; cancelling the dialog gives no paths and nothing
            // happens.
            foreach (string path in SelectOpenDataPaths())
            {
                LoadDataSample(path);
            }
        }

        /// <summary>
        /// An async void handler catches its own exceptions so they are reported here; without this
        /// they would reach the dispatcher.
        /// </summary>
        private async void MenuItemOpenProject_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = ProjectFileFilter, DefaultExt = ".mcatproj", CheckFileExists = true };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // A manual load passes no token. While no AutoPilot run is active,
                // scenarioCancellationSource is null, so a manual load always asks before
                // overwriting.
                await LoadScenarioProjectFileAsync(dialog.FileName, CancellationToken.None);
            }
            catch (Exception ex)
            {
                SetOperationStatus("Project load failed: " + ex.Message);
                MessageBox.Show("The project could not be loaded:\n" + ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void MenuItemSaveProject_Click(object sender, RoutedEventArgs e)
        {
            // Saving is writing, like the export: read-only mode does not save.
            if (!lisencefile)
            {
                return;
            }
            var dialog = new SaveFileDialog { Filter = ProjectFileFilter, DefaultExt = ".mcatproj" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // The whole sample list is built into project data and written; the status
                // callback reports progress.
                ProjectIO.Save(ProjectIO.BuildFromApp(DataManager.Instance.Samples, SetOperationStatus, null), dialog.FileName);
                // Marked as saved only after a successful write, so a failed save still counts as
                // unsaved.
                MarkCurrentProjectStateSaved();
                SetOperationStatus("Project saved: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                SetOperationStatus("Project save failed: " + ex.Message);
                MessageBox.Show("The project could not be saved:\n" + ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Reads a project file and merges its samples into the loaded ones by name, after asking
        /// before samples of the same name are overwritten. Once an AutoPilot run has loaded its
        /// project, its later cycles load it again without asking.
        /// </summary>
        private async Task LoadScenarioProjectFileAsync(string path, CancellationToken cancellationToken)
        {
            // Cancellation is checked before any status or file work starts.
            cancellationToken.ThrowIfCancellationRequested();
            SetOperationStatus("Loading project: " + Path.GetFileName(path));
            // The file is read on a pool thread; the token only stops the task if it has not
            // started yet.
            ProjectData project = await Task.Run(() => ProjectIO.Load(path), cancellationToken);
            var projectSamples = new List<Sample>();
            // The project's samples go into a new list, so the loaded samples stay untouched until
            // the merge below; the callback lets ApplyToApp stop when the run is cancelled.
            ProjectIO.ApplyToApp(project, projectSamples, SetOperationStatus, () => cancellationToken.IsCancellationRequested);
            cancellationToken.ThrowIfCancellationRequested();

            List<string> duplicateNames = FindProjectSampleNameCollisions(DataManager.Instance.Samples, projectSamples);
            // Counts as confirmed only while a run is active, when the recorded run is this same
            // CancellationTokenSource instance and the path matches, ignoring case. A new run has
            // a new source and asks again.
            bool confirmedInThisRun = scenarioCancellationSource != null &&
                ReferenceEquals(scenarioProjectOverwriteConfirmedRun, scenarioCancellationSource) &&
                string.Equals(scenarioProjectOverwriteConfirmedPath, path, StringComparison.OrdinalIgnoreCase);
            // Without name collisions there is no prompt at all.
            if (duplicateNames.Count > 0 && !confirmedInThisRun)
            {
                if (MessageBox.Show(BuildProjectOverwriteConfirmationMessage(duplicateNames), "Open project", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    SetOperationStatus("Project loading canceled.");
                    return;
                }
            }

            ProjectSampleMergeResult result = MergeProjectSamples(DataManager.Instance.Samples, projectSamples);
            // Recorded after every merge; for a manual load this stores a null run, which never
            // satisfies the check above.
            scenarioProjectOverwriteConfirmedRun = scenarioCancellationSource;
            scenarioProjectOverwriteConfirmedPath = path;
            UIManager.Instance.UpdateSampleList();
            // A freshly loaded project counts as saved, so the unsaved-changes advice starts
            // clean.
            MarkCurrentProjectStateSaved();
            SetOperationStatus("Project loaded: " + Path.GetFileName(path) + " (" + result.AddedCount + " added, " + result.OverwrittenCount + " overwritten, " + CountProjectCompounds(project) + " compounds)");
        }

        private static Dictionary<CompoundData, string> CaptureCompoundStates(List<Sample> samples)
        {
            // Keyed by the compound objects themselves; a compound that appears twice gives one
            // entry.
            var states = new Dictionary<CompoundData, string>();
            foreach (CompoundData data in EnumerateSampleCompounds(samples))
            {
                states[data] = BuildCompoundStateSignature(data);
            }
            return states;
        }

        /// <summary>
        /// A compound counts as changed when its signature differs from the captured one or it was
        /// not captured; a sample counts when any of its compounds changed.
        /// </summary>
        private static void CountChangedCompoundStates(List<Sample> samples, Dictionary<CompoundData, string> statesBefore, out int changedSamples, out int changedCompounds)
        {
            // For example, a sample with three compounds, two of which changed, adds 2 to
            // changedCompounds and 1 to changedSamples; with no captured states every compound
            // counts.
            changedSamples = 0;
            changedCompounds = 0;
            foreach (Sample sample in samples ?? new List<Sample>())
            {
                if (sample == null || sample.Data == null)
                {
                    continue;
                }
                int changed = 0;
                foreach (CompoundData data in sample.Data.Where(d => d != null))
                {
                    string before;
                    if (statesBefore == null || !statesBefore.TryGetValue(data, out before) || before != BuildCompoundStateSignature(data))
                    {
                        changed++;
                    }
                }
                changedCompounds += changed;
                if (changed > 0)
                {
                    changedSamples++;
                }
            }
        }

        private static int CountSampleCompounds(List<Sample> samples)
        {
            // Counts only non-null compounds of non-null samples with data.
            return EnumerateSampleCompounds(samples).Count();
        }

        private static IEnumerable<CompoundData> EnumerateSampleCompounds(List<Sample> samples)
        {
            // A null list, null samples, null Data and null compounds are all skipped rather than
            // failing.
            return (samples ?? new List<Sample>())
                .Where(s => s != null && s.Data != null)
                .SelectMany(s => s.Data)
                .Where(d => d != null);
        }

        /// <summary>
        /// The saved state of the loaded samples: names, groups, concentrations and compound
        /// signatures in list order.
        /// </summary>
        private static string BuildProjectStateSignature(List<Sample> samples)
        {
            // Values are appended in list order, so reordering samples or compounds also changes
            // the signature.
            var builder = new System.Text.StringBuilder();
            foreach (Sample sample in (samples ?? new List<Sample>()).Where(s => s != null))
            {
                AppendSignatureValue(builder, sample.Name);
                AppendSignatureValue(builder, sample.GroupName);
                AppendSignatureValue(builder, sample.CalibrationConcentrationText);
                // The compound count goes in before the compounds; a sample with null Data adds
                // only a count of 0.
                AppendSignatureValue(builder, sample.Data == null ? 0 : sample.Data.Count);
                foreach (CompoundData data in sample.Data ?? new List<CompoundData>())
                {
                    builder.Append(BuildCompoundStateSignature(data));
                }
            }
            return builder.ToString();
        }

        private void MarkCurrentProjectStateSaved()
        {
            // Called after a save or a project load; later edits make the two signatures differ.
            savedProjectStateSignature = BuildProjectStateSignature(DataManager.Instance.Samples);
        }

        private bool HasUnsavedProjectChanges()
        {
            // Until the first save or load the stored signature is null, which differs from every
            // built string, so this returns true.
            return savedProjectStateSignature != BuildProjectStateSignature(DataManager.Instance.Samples);
        }

        private void SetTaskbarIndeterminate()
        {
            // The taskbar info is created on first use, so no XAML declaration is needed.
            if (TaskbarItemInfo == null)
            {
                TaskbarItemInfo = new TaskbarItemInfo();
            }
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
        }

        private void ClearTaskbarProgress()
        {
            // Without taskbar info there is no progress to clear.
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            }
        }

        /// <summary>
        /// Disables every window of the application and returns each one with its former
        /// IsEnabled.
        /// </summary>
        private List<KeyValuePair<Window, bool>> LockApplicationWindows()
        {
            // Each entry keeps the window's earlier IsEnabled, so RestoreApplicationWindows can
            // bring back windows that were already disabled as they were; with no Application the
            // list is empty.
            var states = new List<KeyValuePair<Window, bool>>();
            if (Application.Current == null)
            {
                return states;
            }
            // Works on a copy of the window collection taken before any window is disabled.
            foreach (Window window in Application.Current.Windows.OfType<Window>().ToList())
            {
                states.Add(new KeyValuePair<Window, bool>(window, window.IsEnabled));
                window.IsEnabled = false;
            }
            return states;
        }

        private void RestoreApplicationWindows(List<KeyValuePair<Window, bool>> windowStates)
        {
            if (windowStates == null)
            {
                return;
            }
            foreach (KeyValuePair<Window, bool> state in windowStates)
            {
                // Each window is restored on its own, so one failing window does not stop the
                // rest.
                try
                {
                    state.Key.IsEnabled = state.Value;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tells the assistant what fits the loaded data: how to begin, what is loaded, or that
        /// there are unsaved changes.
        /// </summary>
        private void ShowCopilotAdvice()
        {
            List<Sample> samples = DataManager.Instance.Samples ?? new List<Sample>();
            int sampleCount = samples.Count(s => s != null);
            // No samples comes first; otherwise unsaved changes win over the plain loaded advice.
            string key = sampleCount == 0 ? "advice_no_samples" : HasUnsavedProjectChanges() ? "advice_unsaved" : "advice_samples_loaded";
            // Placeholders and values alternate as name and value, with counts written in
            // invariant culture.
            CopilotService.ShowMessage(key, this,
                "samples", sampleCount.ToString(CultureInfo.InvariantCulture),
                "compounds", CountSampleCompounds(samples).ToString(CultureInfo.InvariantCulture));
        }

        private void RefreshCopilotAdviceIfRunning()
        {
            if (CopilotService.IsRunning)
            {
                ShowCopilotAdvice();
            }
        }

        private void LoadAutoPilotCatImage()
        {
            try
            {
                // Loads the image from the application's resources; if that fails the image stays
                // empty and the window carries on.
                ImageAutoPilotCat.Source = new BitmapImage(new Uri("pack://application:,,,/Images/AutoPilotCat.png", UriKind.Absolute));
            }
            catch
            {
            }
        }

        private void ShowScenarioCatMessage(string title, string message)
        {
            // The automation sink may be called off the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowScenarioCatMessage(title, message)));
                return;
            }
            // Null title or text shows as empty rather than failing.
            TextBlockScenarioCatTitle.Text = title ?? "";
            TextBlockScenarioCatMessage.Text = message ?? "";
            BorderScenarioCatComment.Visibility = Visibility.Visible;
        }

        private void HideScenarioCatComment()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(HideScenarioCatComment));
                return;
            }
            BorderScenarioCatComment.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the AutoPilot menu and cat area, and the Assistant menu, as the config enables
        /// them.
        /// </summary>
        private void RefreshAutopilotMenuState()
        {
            // The config is read again on every call, so the settings dialog can switch the menus
            // at once.
            Visibility autopilot = AppConfig.GetAutopilotEnabled() ? Visibility.Visible : Visibility.Collapsed;
            MenuItemAutoPilot.Visibility = autopilot;
            PanelAutoPilotCat.Visibility = autopilot;
            MenuItemCopilot.Visibility = AppConfig.GetCopilotEnabled() ? Visibility.Visible : Visibility.Collapsed;
        }

        private static Brush MakeBrush(int r, int g, int b)
        {
            // A frozen brush cannot be changed and can be shared across threads; all the values
            // passed here fit in a byte.
            var brush = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
            brush.Freeze();
            return brush;
        }

        private static Brush CreateLightMenuBackground()
        {
            // A vertical gradient from near-white down to light grey.
            var brush = new LinearGradientBrush(Color.FromRgb(252, 252, 252), Color.FromRgb(232, 232, 232), 90);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The menu's popups take their colours from the system colour keys; dark mode overrides
        /// them in the menu's resources, light mode removes the overrides.
        /// </summary>
        private static void ApplyMenuSystemColorResources(Menu menu, bool darkMode)
        {
            // These are exactly the keys set for dark mode below; light mode removes the same keys
            // so the system colours apply again, so the two lists must stay in step.
            object[] keys = { SystemColors.MenuBrushKey, SystemColors.MenuBarBrushKey, SystemColors.MenuTextBrushKey, SystemColors.MenuHighlightBrushKey, SystemColors.HighlightBrushKey, SystemColors.HighlightTextBrushKey, SystemColors.ControlBrushKey, SystemColors.ControlTextBrushKey };
            if (!darkMode)
            {
                foreach (object key in keys)
                {
                    menu.Resources.Remove(key);
                }
                return;
            }
            menu.Resources[SystemColors.MenuBrushKey] = MakeBrush(30, 30, 30);
            menu.Resources[SystemColors.MenuBarBrushKey] = MakeBrush(30, 30, 30);
            menu.Resources[SystemColors.MenuTextBrushKey] = MakeBrush(235, 235, 235);
            menu.Resources[SystemColors.MenuHighlightBrushKey] = MakeBrush(62, 62, 64);
            menu.Resources[SystemColors.HighlightBrushKey] = MakeBrush(62, 62, 64);
            menu.Resources[SystemColors.HighlightTextBrushKey] = MakeBrush(255, 255, 255);
            menu.Resources[SystemColors.ControlBrushKey] = MakeBrush(30, 30, 30);
            menu.Resources[SystemColors.ControlTextBrushKey] = MakeBrush(235, 235, 235);
        }

        private static Style CreateMenuItemStyle(bool darkMode)
        {
            var style = new Style(typeof(MenuItem));
            // Light mode sets only a black foreground and leaves the background to the default.
            style.Setters.Add(new Setter(Control.ForegroundProperty, darkMode ? MakeBrush(235, 235, 235) : Brushes.Black));
            if (darkMode)
            {
                style.Setters.Add(new Setter(Control.BackgroundProperty, MakeBrush(30, 30, 30)));
            }
            return style;
        }

        private static Style CreateSeparatorStyle(bool darkMode)
        {
            var style = new Style(typeof(Separator));
            style.Setters.Add(new Setter(Control.BackgroundProperty, darkMode ? MakeBrush(70, 70, 70) : MakeBrush(200, 200, 200)));
            return style;
        }

        private void ApplySplitterTheme(bool darkMode)
        {
            // Only the logical tree under MainRootGrid is searched, so splitters that exist only
            // inside templates are not reached.
            foreach (GridSplitter splitter in FindLogicalChildren<GridSplitter>(MainRootGrid))
            {
                splitter.Background = darkMode ? MakeBrush(45, 45, 45) : MakeBrush(220, 220, 220);
            }
        }

        private void ApplyScrollBarTheme(bool darkMode)
        {
            if (!darkMode)
            {
                // Removing the style stored under the ScrollBar type brings the default scroll
                // bars back.
                Resources.Remove(typeof(ScrollBar));
                return;
            }
            var style = new Style(typeof(ScrollBar));
            style.Setters.Add(new Setter(Control.BackgroundProperty, MakeBrush(40, 40, 40)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, MakeBrush(110, 110, 110)));
            // Stored under the type, the style applies implicitly to every scroll bar within this
            // window.
            Resources[typeof(ScrollBar)] = style;
        }

        /// <summary>
        /// Colours a list and its column headers. The compound list's cells stretch, so the
        /// Comment2 editor fills its column.
        /// </summary>
        private void ApplyListViewTheme(ListView listView, bool darkMode, bool compoundList, HorizontalAlignment headerAlignment)
        {
            // A missing list is ignored, so callers can pass a list that is not created yet.
            if (listView == null)
            {
                return;
            }
            listView.Background = darkMode ? MakeBrush(28, 28, 28) : Brushes.White;
            listView.Foreground = darkMode ? MakeBrush(235, 235, 235) : Brushes.Black;
            listView.BorderBrush = darkMode ? MakeBrush(60, 60, 60) : MakeBrush(171, 173, 179);

            // A new header style is built on each call and replaces the old one, so switching
            // themes leaves no dark setters behind.
            var headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, headerAlignment));
            if (darkMode)
            {
                headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, MakeBrush(45, 45, 45)));
                headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, MakeBrush(235, 235, 235)));
                headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, MakeBrush(70, 70, 70)));
            }
            var gridView = listView.View as GridView;
            if (gridView != null)
            {
                // Header styling applies only to a list whose view is a GridView.
                gridView.ColumnHeaderContainerStyle = headerStyle;
            }

            var itemStyle = new Style(typeof(ListViewItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, darkMode ? MakeBrush(235, 235, 235) : Brushes.Black));
            if (compoundList)
            {
                itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            }
            listView.ItemContainerStyle = itemStyle;
        }

        private static IEnumerable<T> FindLogicalChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            // Walks the tree depth first and returns a parent before its children; children that
            // are not DependencyObjects, such as plain strings, are skipped.
            if (parent == null)
            {
                yield break;
            }
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                var element = child as DependencyObject;
                if (element == null)
                {
                    continue;
                }
                if (element is T)
                {
                    yield return (T)element;
                }
                foreach (T descendant in FindLogicalChildren<T>(element))
                {
                    yield return descendant;
                }
            }
        }

        // ---- AutoPilot ----

        private Task RunTestCemsScenarioOnceAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            // A run outside watch mode always goes through every step.
            return RunScenarioCycleAsync(plan, false, cancellationToken);
        }

        /// <summary>
        /// Runs the plan's steps in order; the steps inside the compound loop run once for each
        /// compound. The first pass of a folder watch runs only the steps before watch_folder.
        /// </summary>
        private async Task RunScenarioCycleAsync(ScenarioAutopilotPlan plan, bool initialWatchPass, CancellationToken cancellationToken)
        {
            // In watch mode the project and the folder are handled by the monitoring code, so the
            // cycle skips those steps.
            bool watchMode = plan.HasStep("watch_folder");
            // Works on a copy of the steps, so the plan's list is not read while steps run.
            foreach (string step in plan.Steps.ToList())
            {
                // Each step first waits at the pause gate, which also lets a cancellation end the
                // run between steps.
                await WaitIfScenarioPausedAsync(cancellationToken);
                string name = ScenarioAutopilotPlan.NormalizeStepNameForHost(step);
                // On the first watch pass only the steps before watch_folder run, for example
                // theme and selection, and not the analysis steps.
                if (initialWatchPass && plan.IsStepAfter(name, "watch_folder"))
                {
                    continue;
                }
                // The project and the folder are handled before the folder watch starts.
                if (watchMode && (name == "load_project" || name == "watch_folder"))
                {
                    continue;
                }
                if (name == "for_each_compound")
                {
                    // The loop marker runs every inner step for each compound.
                    await RunScenarioCompoundLoopAsync(plan, cancellationToken);
                    continue;
                }
                // Inner steps are skipped in the outer pass because the loop has already run them.
                // For example, [select_all_samples, for_each_compound, peak_zoom,
                // end_for_each_compound, summary] runs select_all_samples, then peak_zoom once per
                // compound, then summary.
                if (name == "end_for_each_compound" || name == "watch_folder" || plan.IsStepInsideCompoundLoop(name))
                {
                    continue;
                }
                await RunScenarioStepAsync(plan, name, cancellationToken);
            }
        }

        private async Task RunScenarioCompoundLoopAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            // Inner step names are normalized the same way as the outer ones so the step switch
            // matches them.
            List<string> loopSteps = plan.Steps.Where(s => plan.IsStepInsideCompoundLoop(s)).Select(ScenarioAutopilotPlan.NormalizeStepNameForHost).ToList();
            // One row per compound id: the chart shows that compound of every selected sample.
            List<CompoundData> compounds = listViewCompound.Items.OfType<CompoundData>()
                .Where(d => d.Compound != null)
                .GroupBy(d => d.Compound.Id)
                .Select(g => g.First())
                .ToList();
            try
            {
                for (int i = 0; i < compounds.Count; i++)
                {
                    await WaitIfScenarioPausedAsync(cancellationToken);
                    // The row's index is looked up again each time, since earlier steps can
                    // refresh the list; a row that has gone is skipped.
                    scenarioSelectedCompoundIndex = listViewCompound.Items.IndexOf(compounds[i]);
                    if (scenarioSelectedCompoundIndex < 0)
                    {
                        continue;
                    }
                    // Selecting the row is what the chart and the later steps work from;
                    // scenarioSelectedCompoundIndex also tells the AI Pick step that it is inside
                    // the loop.
                    listViewCompound.SelectedIndex = scenarioSelectedCompoundIndex;
                    listViewCompound.ScrollIntoView(compounds[i]);
                    SetOperationStatus("AutoPilot: compound " + (i + 1) + "/" + compounds.Count + ": " + compounds[i].Name);
                    foreach (string step in loopSteps)
                    {
                        await WaitIfScenarioPausedAsync(cancellationToken);
                        await RunScenarioStepAsync(plan, step, cancellationToken);
                    }
                    // A pause after each compound, scaled by the plan's animation speed.
                    await ScenarioDelayAsync(plan.ScaleAnimationDelay(plan.CompoundDelayMs), cancellationToken);
                }
            }
            finally
            {
                // Reset even on cancellation or error, so a later AI Pick outside the loop goes
                // back to all compounds.
                scenarioSelectedCompoundIndex = -1;
            }
        }

        private async Task RunScenarioStepAsync(ScenarioAutopilotPlan plan, string step, CancellationToken cancellationToken)
        {
            // Each step checks cancellation first, so a cancelled run stops before its next step.
            cancellationToken.ThrowIfCancellationRequested();
            switch (step)
            {
                case "load_project":
                    // A plan with no project path skips this step.
                    if (!string.IsNullOrWhiteSpace(plan.ProjectPath))
                    {
                        await LoadScenarioProjectFileAsync(plan.ProjectPath, cancellationToken);
                    }
                    break;
                case "select_all_samples":
                    // The compound list is rebuilt for the new selection before any compound step
                    // runs.
                    listViewSamples.SelectAll();
                    UIManager.Instance.UpdateCompoundListParam();
                    break;
                case "apply_theme":
                    ApplyDarkMode();
                    ApplyScenarioColors();
                    break;
                case "switch_style":
                    ApplyScenarioChartStyle(plan.ChartStyleName);
                    break;
                case "legend_on":
                    // Turns every legend box on; nothing turns them off here.
                    foreach (LegendBoxXY legend in chartSingle.ViewXY.LegendBoxes)
                    {
                        legend.Visible = true;
                    }
                    break;
                case "full_range":
                    await ShowScenarioFullRangeAsync(plan, cancellationToken);
                    break;
                case "ai_pick":
                    await RunScenarioAiPickAsync(cancellationToken);
                    break;
                case "peak_zoom":
                    await ZoomScenarioPeakAsync(plan, cancellationToken);
                    break;
                case "offsets":
                    ApplyScenarioOffsets(plan);
                    break;
                case "pan":
                    await PanScenarioChartAsync(plan, cancellationToken);
                    break;
                case "wait":
                    await ScenarioDelayAsync(plan.ScaleAnimationDelay(plan.WaitMs), cancellationToken);
                    break;
                case "comment":
                    ShowScenarioCatMessage("AutoPilot", plan.CommentText);
                    break;
                case "summary":
                    // Licensed steps report a skip in the status bar and let the run go on.
                    if (RequireScenarioLicense("summary"))
                    {
                        await GetAutoPilotReportWindow().ShowScenarioSummaryAsync(cancellationToken);
                    }
                    break;
                case "trend_analysis":
                    if (RequireScenarioLicense("trend analysis"))
                    {
                        // The trend source is the last watched path, then the project path, then
                        // "".
                        var options = new AutoPilotTrendOptions
                        {
                            SourcePath = autoPilotLastLoadedPath ?? plan.ProjectPath ?? "",
                            PcaDistanceThreshold = plan.TrendDistanceThreshold,
                            CompoundZThreshold = plan.TrendCompoundZThreshold,
                            FocusedCompoundCount = plan.TrendCompoundCount,
                            MinimumReferenceSamples = plan.TrendMinimumReferenceSamples
                        };
                        AutoPilotTrendReport report = await GetAutoPilotReportWindow().ShowAutoPilotTrendAnalysisAsync(options, cancellationToken);
                        // A null report leaves the status and the cat message unchanged.
                        if (report != null)
                        {
                            SetOperationStatus("AutoPilot: " + report.StatusMessage);
                            ShowScenarioCatMessage("AutoPilot", report.StatusMessage);
                        }
                    }
                    break;
                default:
                    // An unknown step does not stop the run; it is only reported.
                    SetOperationStatus("AutoPilot: unknown step '" + step + "' skipped.");
                    break;
            }
        }

        /// <summary>
        /// The report and sheet-editor steps need the licence, as their menu items do.
        /// </summary>
        private bool RequireScenarioLicense(string stepText)
        {
            // Without the licence this returns false and leaves a status message naming the step.
            if (lisencefile)
            {
                return true;
            }
            SetOperationStatus("AutoPilot: " + stepText + " needs a licence (read-only mode); skipped.");
            return false;
        }

        private Window4 GetAutoPilotReportWindow()
        {
            // The window is created on first use, shown without blocking, and owned by this
            // window.
            if (autoPilotReportWindow == null)
            {
                var window = new Window4 { Owner = this };
                window.Closed += (sender, e) =>
                {
                    // The field is cleared only if it still holds this window, so closing an older
                    // window cannot clear a newer one.
                    if (ReferenceEquals(autoPilotReportWindow, window))
                    {
                        autoPilotReportWindow = null;
                    }
                };
                autoPilotReportWindow = window;
                window.Show();
            }
            return autoPilotReportWindow;
        }

        /// <summary>
        /// Gives each selected sample's chromatograms its own colour from ScenarioColors.
        /// </summary>
        private void ApplyScenarioColors()
        {
            // Colours follow each sample's position in the selection and wrap around: with four
            // colours, the fifth sample takes the first colour again.
            List<Sample> samples = UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>();
            for (int i = 0; i < samples.Count; i++)
            {
                foreach (CompoundData data in samples[i].Data ?? new List<CompoundData>())
                {
                    if (data != null)
                    {
                        data.Chromato_color = ScenarioColors[i % ScenarioColors.Length];
                    }
                }
            }
            // The list and the chart are refreshed so the new colours show.
            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();
        }

        /// <summary>
        /// Sets the named chart style; without a name, the next of dark, white, black and
        /// smooth_white.
        /// </summary>
        private void ApplyScenarioChartStyle(string styleName)
        {
            if (string.IsNullOrEmpty(styleName))
            {
                // Without a name the style moves on in a cycle: -1 goes to 0 (dark), then white,
                // black, smooth_white, and back to dark.
                scenarioChartStyleIndex = (scenarioChartStyleIndex + 1) % ScenarioChartStyles.Length;
                styleName = ScenarioChartStyles[scenarioChartStyleIndex];
            }
            else
            {
                // A named style sets the index to its position, so the next unnamed step continues
                // after it; an unknown name gives -1, and the next unnamed step starts again at
                // dark.
                scenarioChartStyleIndex = Array.IndexOf(ScenarioChartStyles, styleName);
            }

            // white and smooth_white get the same colours here; black is pure black, and any other
            // name gets dark grey.
            bool white = styleName == "white" || styleName == "smooth_white";
            Color background = white ? Colors.White : styleName == "black" ? Colors.Black : Color.FromRgb(30, 30, 30);
            Color labels = white ? Colors.Black : Color.FromRgb(235, 235, 235);
            chartSingle.ChartBackground.Color = background;
            chartSingle.ViewXY.GraphBackground.Color = background;
            foreach (var axis in chartSingle.ViewXY.XAxes)
            {
                axis.LabelsColor = labels;
            }
            foreach (var axis in chartSingle.ViewXY.YAxes)
            {
                axis.LabelsColor = labels;
            }
            SetOperationStatus("AutoPilot: chart style " + styleName);
        }

        private bool TryGetScenarioChartBounds(double fromX, double toX, out double minX, out double maxX, out double maxY)
        {
            // Starts at opposite extremes, so the first point in range sets every value.
            minX = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;
            foreach (PointLineSeries series in chartSingle.ViewXY.PointLineSeries)
            {
                foreach (SeriesPoint point in series.Points ?? new SeriesPoint[0])
                {
                    // Only points whose X lies in [fromX, toX] count, across every series on the
                    // chart.
                    if (point.X < fromX || point.X > toX)
                    {
                        continue;
                    }
                    minX = Math.Min(minX, point.X);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }
            // True only with at least two different X values; no points or a single X gives false,
            // and then callers leave the axes as they are.
            return maxX > minX;
        }

        /// <summary>
        /// Moves the axes to the new ranges in a few frames; the frame time follows the plan's
        /// animation speed.
        /// </summary>
        private async Task AnimateScenarioAxesAsync(ScenarioAutopilotPlan plan, double minX, double maxX, double minY, double maxY, CancellationToken cancellationToken)
        {
            var xAxis = chartSingle.ViewXY.XAxes[0];
            var yAxis = chartSingle.ViewXY.YAxes[0];
            // The current ranges are the starting points for the animation.
            double startMinX = xAxis.Minimum, startMaxX = xAxis.Maximum, startMinY = yAxis.Minimum, startMaxY = yAxis.Maximum;
            const int frames = 10;
            for (int frame = 1; frame <= frames; frame++)
            {
                // Linear steps of one tenth: going from X 0 to 10, frame 5 sets 5, and frame 10
                // lands exactly on the target.
                double t = frame / (double)frames;
                // Both axes change in one update so each frame is drawn once.
                chartSingle.BeginUpdate();
                xAxis.SetRange(startMinX + (minX - startMinX) * t, startMaxX + (maxX - startMaxX) * t);
                yAxis.SetRange(startMinY + (minY - startMinY) * t, startMaxY + (maxY - startMaxY) * t);
                chartSingle.EndUpdate();
                // Each frame waits 30 ms scaled by the plan; a cancellation during the wait leaves
                // the axes part of the way there.
                await ScenarioDelayAsync(plan.ScaleAnimationDelay(30), cancellationToken);
            }
        }

        private async Task ShowScenarioFullRangeAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            // The chart is first redrawn from the data, which removes any earlier offsets.
            UIManager.Instance.UpdateChartSingle();
            double minX, maxX, maxY;
            if (TryGetScenarioChartBounds(double.MinValue, double.MaxValue, out minX, out maxX, out maxY))
            {
                // The Y axis runs from 0 to 5% above the highest point and at least 1. For
                // example, a highest point of 2000 gives 2100, and 0.5 gives 1.
                await AnimateScenarioAxesAsync(plan, minX, maxX, 0, Math.Max(1, maxY * 1.05), cancellationToken);
            }
        }

        /// <summary>
        /// Shows the whole of the drawn traces, the Y axis from 0 as the full_range step does.
        /// </summary>
        private void FitChartToTraces()
        {
            double minX, maxX, maxY;
            // Works on the series as they are drawn now, without redrawing or animating.
            if (TryGetScenarioChartBounds(double.MinValue, double.MaxValue, out minX, out maxX, out maxY))
            {
                chartSingle.BeginUpdate();
                chartSingle.ViewXY.XAxes[0].SetRange(minX, maxX);
                chartSingle.ViewXY.YAxes[0].SetRange(0, Math.Max(1, maxY * 1.05));
                chartSingle.EndUpdate();
            }
        }

        /// <summary>
        /// Zooms around the selected compound's peak to ZoomPercent of the whole time range.
        /// </summary>
        private async Task ZoomScenarioPeakAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            CompoundData selected = listViewCompound.SelectedItem as CompoundData;
            double minX, maxX, maxY;
            if (selected == null || !TryGetScenarioChartBounds(double.MinValue, double.MaxValue, out minX, out maxX, out maxY))
            {
                return;
            }
            // The centre is RT when it is positive; otherwise the middle of a valid RT range,
            // otherwise the middle of TimeFrom and TimeTo. Alignment is then taken away to match
            // the drawn traces.
            double center = selected.RT > 0 ? selected.RT : selected.RT_To > selected.RT_From ? (selected.RT_From + selected.RT_To) / 2 : (selected.TimeFrom + selected.TimeTo) / 2;
            center -= selected.Alignment;
            // Dividing by 200 makes the whole window ZoomPercent of the span. For example, a span
            // of 0–40 min at 10% gives a half width of 2 and a window of 4 min.
            double halfWidth = (maxX - minX) * plan.ZoomPercent / 200.0;
            double peakMinX, peakMaxX, peakMaxY;
            // The Y top comes from the points inside the window; if there are not two distinct X
            // values there, the whole chart's highest point is used.
            if (!TryGetScenarioChartBounds(center - halfWidth, center + halfWidth, out peakMinX, out peakMaxX, out peakMaxY))
            {
                peakMaxY = maxY;
            }
            // The peak is given 10% headroom, and the Y axis always starts at 0.
            await AnimateScenarioAxesAsync(plan, center - halfWidth, center + halfWidth, 0, Math.Max(1, peakMaxY * 1.1), cancellationToken);
        }

        /// <summary>
        /// Pans right by PanPercent of the visible time range, then back.
        /// </summary>
        private async Task PanScenarioChartAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            var xAxis = chartSingle.ViewXY.XAxes[0];
            var yAxis = chartSingle.ViewXY.YAxes[0];
            double minX = xAxis.Minimum, maxX = xAxis.Maximum;
            // For example, a 10 min visible range at PanPercent 20 moves 2 min to the right, and
            // the second animation returns; the Y range stays the same throughout.
            double shift = (maxX - minX) * plan.PanPercent / 100.0;
            await AnimateScenarioAxesAsync(plan, minX + shift, maxX + shift, yAxis.Minimum, yAxis.Maximum, cancellationToken);
            await AnimateScenarioAxesAsync(plan, minX, maxX, yAxis.Minimum, yAxis.Maximum, cancellationToken);
        }

        /// <summary>
        /// Draws the samples' traces apart by OffsetX and OffsetY per sample, on the chart only.
        /// A trace, the raw trace drawn just before it and its area outlines move together.
        /// </summary>
        private void ApplyScenarioOffsets(ScenarioAutopilotPlan plan)
        {
            double offsetX, offsetY;
            // A value that does not parse stays 0, so there is no shift on that axis.
            double.TryParse(plan.OffsetX, NumberStyles.Float, CultureInfo.InvariantCulture, out offsetX);
            double.TryParse(plan.OffsetY, NumberStyles.Float, CultureInfo.InvariantCulture, out offsetY);
            // Redrawing first makes offsets replace each other instead of adding up over repeated
            // steps.
            UIManager.Instance.UpdateChartSingle();
            List<PointLineSeries> series = chartSingle.ViewXY.PointLineSeries;
            bool rawTraces = AppConfig.GetUseProcessedChromatogramForQuantitation();
            var sampleIndexes = new int[series.Count];
            int sampleIndex = -1;
            // A titled series starts the next sample; untitled series belong to the last titled
            // one, and those before any title get 0. For example, titles [A, "", B, ""] give
            // indexes 0, 0, 1, 1.
            for (int i = 0; i < series.Count; i++)
            {
                if (!string.IsNullOrEmpty(series[i].Title.Text))
                {
                    sampleIndex++;
                }
                sampleIndexes[i] = Math.Max(0, sampleIndex);
            }
            chartSingle.BeginUpdate();
            for (int i = 0; i < series.Count; i++)
            {
                // With processed chromatograms, an untitled series just before a titled one is
                // that sample's raw trace and takes its index. For example, in [raw, A, outline,
                // raw, B] the second raw gets B's index 1 instead of 0.
                bool rawTrace = rawTraces && string.IsNullOrEmpty(series[i].Title.Text) && i + 1 < series.Count && !string.IsNullOrEmpty(series[i + 1].Title.Text);
                int index = rawTrace ? sampleIndexes[i + 1] : sampleIndexes[i];
                // New point arrays are shifted by index times offset; the samples' data is not
                // changed. For example, an OffsetX of 0.5 moves sample index 2 by 1.0.
                series[i].Points = (series[i].Points ?? new SeriesPoint[0]).Select(p => new SeriesPoint(p.X + index * offsetX, p.Y + index * offsetY)).ToArray();
            }
            chartSingle.EndUpdate();
        }

        /// <summary>
        /// AI Pick on the selected compound of each selected sample, or on all their compounds
        /// outside the compound loop. A pick that fails is reported and the run goes on.
        /// </summary>
        private async Task RunScenarioAiPickAsync(CancellationToken cancellationToken)
        {
            if (!RequireScenarioLicense("AI Pick"))
            {
                return;
            }
            List<Sample> samples = UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>();
            CompoundData selected = scenarioSelectedCompoundIndex >= 0 ? listViewCompound.SelectedItem as CompoundData : null;
            // Inside the loop, with a selected compound that has a Compound, the targets are that
            // compound in each selected sample that has it; otherwise they are every compound of
            // the selection.
            List<CompoundData> targets = selected != null && selected.Compound != null
                ? samples.Select(s => s.GetCompoundData(selected.Compound.Id)).Where(d => d != null).ToList()
                : EnumerateSampleCompounds(samples).ToList();
            // The threshold text is read on the UI thread before the work moves to the pool.
            string thresholdText = TextBoxIntensityThreshold.Text;
            // Created on the UI thread, so progress reports are posted back there.
            var progress = new Progress<string>(SetOperationStatus);
            try
            {
                // The pick runs on a pool thread; the token only stops it from starting.
                int updated = await Task.Run(() => Window2.ApplyAiPickForScenario(targets, progress, thresholdText), cancellationToken);
                SetOperationStatus("AutoPilot: AI Pick updated " + updated + " compounds.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the run instead of being reported as a
                // failed pick.
                throw;
            }
            catch (Exception ex)
            {
                SetOperationStatus("AutoPilot: AI Pick failed: " + ex.Message);
                ShowScenarioCatMessage("AutoPilot", "AI Pick failed: " + ex.Message);
            }
            // The list and chart are refreshed whether the pick succeeded or failed.
            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();
        }

        /// <summary>
        /// Watches plan.WatchFolder: each data path in it is loaded once, after it stayed unchanged
        /// for WatchSettleMs. The data there at the start (and new data while fewer G1 samples than
        /// the trend's minimum are loaded) become the reference G1, later data the evaluation G2;
        /// each new G2 runs the cycle and saves the report in the folder's Result.
        /// </summary>
        private async Task RunAutoPilotFolderMonitoringAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            // A full path keeps keys comparable with the entries and the watcher's paths.
            string watchFolder = Path.GetFullPath(plan.WatchFolder);
            // Any earlier watcher is stopped and all watch state is cleared, so each run starts
            // again from the folder's present contents.
            StopAutoPilotFolderWatcher();
            autoPilotWatchCandidates.Clear();
            autoPilotWatchRetryCounts.Clear();
            autoPilotProcessedPaths.Clear();
            autoPilotObservedPathStates.Clear();
            autoPilotInitialDataPaths.Clear();
            autoPilotLoadedDataSourcePaths.Clear();
            autoPilotG1Samples.Clear();
            autoPilotG2Samples.Clear();
            autoPilotLastLoadedPath = null;

            foreach (string path in GetAutoPilotWatchEntries(watchFolder))
            {
                autoPilotInitialDataPaths.Add(path);
                autoPilotObservedPathStates[path] = AutoPilotPathState.Capture(path);
                // Entries that already exist get their state captured now and a MinValue time, so
                // they can settle on the first poll that finds them unchanged, without waiting
                // WatchSettleMs.
                autoPilotWatchCandidates[path] = DateTime.MinValue;
            }

            // Subfolders are included; MarkAutoPilotWatchCandidate maps every change to its
            // top-level entry.
            autoPilotFolderWatcher = new FileSystemWatcher(watchFolder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            // The handlers run on the watcher's threads, which is why the shared dictionaries are
            // used through TryAdd, TryRemove and AddOrUpdate.
            autoPilotFolderWatcher.Created += (sender, e) => MarkAutoPilotWatchCandidate(watchFolder, e.FullPath);
            autoPilotFolderWatcher.Changed += (sender, e) => MarkAutoPilotWatchCandidate(watchFolder, e.FullPath);
            autoPilotFolderWatcher.Renamed += (sender, e) => MarkAutoPilotWatchCandidate(watchFolder, e.FullPath);
            // Events start only after all handlers are attached.
            autoPilotFolderWatcher.EnableRaisingEvents = true;
            SetOperationStatus("AutoPilot: watching " + watchFolder);

            bool initialPassDone = false;
            // The loop has no exit; the run ends when the token throws, whether from the pause
            // wait, a load or the delay.
            while (true)
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                // A poll also finds what the watcher missed (network folders).
                foreach (string path in GetAutoPilotWatchEntries(watchFolder))
                {
                    if (!autoPilotProcessedPaths.ContainsKey(path))
                    {
                        // TryAdd keeps an existing time, so a poll does not restart a candidate's
                        // wait.
                        autoPilotWatchCandidates.TryAdd(path, DateTime.Now);
                    }
                }

                foreach (string path in GetSettledAutoPilotPaths(plan))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Settled paths load one at a time in sorted order.
                    bool newEvaluationData = await LoadAutoPilotWatchPathAsync(plan, path, cancellationToken);
                    // Before the first pass is done, new G2 data only loads; the cycle for it
                    // comes with that first pass.
                    if (newEvaluationData && initialPassDone)
                    {
                        await RunAutoPilotWatchCycleAsync(plan, watchFolder, false, cancellationToken);
                    }
                }

                // The first pass comes once no starting path is still a candidate, that is, each
                // has been loaded, dropped or skipped.
                if (!initialPassDone && !autoPilotInitialDataPaths.Any(p => autoPilotWatchCandidates.ContainsKey(p)))
                {
                    initialPassDone = true;
                    // The short first pass (steps before watch_folder) runs only if no G2 data has
                    // arrived yet; otherwise the full cycle runs.
                    await RunAutoPilotWatchCycleAsync(plan, watchFolder, autoPilotG2Samples.Count == 0, cancellationToken);
                }

                // Polls once a second; the delay also notices cancellation.
                await ScenarioDelayAsync(1000, cancellationToken);
            }
        }

        private async Task RunAutoPilotWatchCycleAsync(ScenarioAutopilotPlan plan, string watchFolder, bool initialWatchPass, CancellationToken cancellationToken)
        {
            // The time is taken before the cycle so the report carries when it started.
            DateTime executedAt = DateTime.Now;
            await RunScenarioCycleAsync(plan, initialWatchPass, cancellationToken);
            // A report is saved only after a full pass, when a summary or trend step has opened
            // the report window and the licence is present.
            if (!initialWatchPass && autoPilotReportWindow != null && lisencefile)
            {
                string reportPath = autoPilotReportWindow.SaveAutoPilotReport(watchFolder, executedAt);
                SetOperationStatus("AutoPilot report saved: " + reportPath);
            }
            ShowScenarioCatMessage("AutoPilot", "Waiting for new data in " + watchFolder);
        }

        /// <summary>
        /// The candidates whose state stayed the same for WatchSettleMs; a changed state restarts
        /// the wait, a vanished path is dropped.
        /// </summary>
        private List<string> GetSettledAutoPilotPaths(ScenarioAutopilotPlan plan)
        {
            var settled = new List<string>();
            // Works on a copy, since the watcher's threads change the dictionary during the scan.
            foreach (KeyValuePair<string, DateTime> candidate in autoPilotWatchCandidates.ToArray())
            {
                DateTime ignored;
                AutoPilotPathState ignoredState;
                // Paths already loaded or skipped are only removed.
                if (autoPilotProcessedPaths.ContainsKey(candidate.Key))
                {
                    autoPilotWatchCandidates.TryRemove(candidate.Key, out ignored);
                    continue;
                }
                AutoPilotPathState state = AutoPilotPathState.Capture(candidate.Key);
                // A vanished path loses both its candidate entry and its saved state.
                if (state == null)
                {
                    autoPilotWatchCandidates.TryRemove(candidate.Key, out ignored);
                    autoPilotObservedPathStates.TryRemove(candidate.Key, out ignoredState);
                    continue;
                }
                AutoPilotPathState previous;
                // A new or changed state is stored and restarts the wait, so a path first seen by
                // the watcher needs at least two polls before it can settle.
                if (!autoPilotObservedPathStates.TryGetValue(candidate.Key, out previous) || !state.SameAs(previous))
                {
                    autoPilotObservedPathStates[candidate.Key] = state;
                    autoPilotWatchCandidates[candidate.Key] = DateTime.Now;
                    continue;
                }
                // For example, with WatchSettleMs 5000, a candidate marked 3 s ago keeps waiting
                // and one marked 5 s ago settles; a MinValue time settles as soon as its state
                // matches.
                if (candidate.Value == DateTime.MinValue || (DateTime.Now - candidate.Value).TotalMilliseconds >= plan.WatchSettleMs)
                {
                    settled.Add(candidate.Key);
                }
            }
            // Sorted ignoring case so paths load in a stable name order.
            settled.Sort(StringComparer.OrdinalIgnoreCase);
            return settled;
        }

        /// <summary>
        /// Loads one settled path; true when it gave new evaluation (G2) samples. A path that
        /// gives no sample is tried again after another settle time, up to WatchRetryCount times.
        /// </summary>
        private async Task<bool> LoadAutoPilotWatchPathAsync(ScenarioAutopilotPlan plan, string path, CancellationToken cancellationToken)
        {
            DateTime ignored;
            SetOperationStatus("AutoPilot: loading " + Path.GetFileName(path));
            List<Sample> samples = null;
            string error = "no sample was read";
            try
            {
                // Reading runs on a pool thread; an error other than cancellation becomes the
                // reported reason.
                samples = await Task.Run(() => DataFactory.Instance.ReadSamples(path), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (samples == null || samples.Count == 0)
            {
                // For example, with WatchRetryCount 3, failures 1 to 3 are retried and the fourth
                // marks the path as processed and skips it for good.
                int retries = autoPilotWatchRetryCounts.AddOrUpdate(path, 1, (key, count) => count + 1);
                if (retries > plan.WatchRetryCount)
                {
                    autoPilotProcessedPaths[path] = 0;
                    autoPilotWatchCandidates.TryRemove(path, out ignored);
                    SetOperationStatus("AutoPilot: " + Path.GetFileName(path) + " skipped: " + error);
                }
                else
                {
                    // A new time means the next try comes only after another full settle time.
                    autoPilotWatchCandidates[path] = DateTime.Now;
                    SetOperationStatus("AutoPilot: " + Path.GetFileName(path) + " not readable yet (" + retries + "/" + plan.WatchRetryCount + "): " + error);
                }
                return false;
            }

            // Marked as processed, so later events and polls never add it again.
            autoPilotProcessedPaths[path] = 0;
            autoPilotWatchCandidates.TryRemove(path, out ignored);
            autoPilotLoadedDataSourcePaths.Add(path);
            autoPilotLastLoadedPath = path;
            WarnIfDeprecatedAboveBaselineConverted(samples);

            // Reference data is a path that was there at the start, or any path that arrives while
            // fewer G1 samples are loaded than the trend minimum. The count is taken before these
            // samples are added, so all samples from one path join the same group.
            bool reference = autoPilotInitialDataPaths.Contains(path) ||
                DataManager.Instance.Samples.Count(s => s != null && string.Equals(s.GroupName, "G1", StringComparison.OrdinalIgnoreCase)) < plan.TrendMinimumReferenceSamples;
            foreach (Sample sample in samples)
            {
                // The group read from the file is replaced by G1 or G2.
                sample.GroupName = reference ? "G1" : "G2";
                (reference ? autoPilotG1Samples : autoPilotG2Samples).Add(sample);
                DataManager.Instance.AddSample(sample);
            }
            UIManager.Instance.UpdateSampleList();
            SetOperationStatus("AutoPilot: " + Path.GetFileName(path) + " loaded as " + (reference ? "reference G1" : "evaluation G2") + ".");
            // Only G2 data asks the caller to run a cycle.
            return !reference;
        }

        /// <summary>
        /// The data paths at the top of the watch folder, without its Result folder.
        /// </summary>
        private static List<string> GetAutoPilotWatchEntries(string watchFolder)
        {
            try
            {
                // Only the top level is listed, files and folders alike, without the Result folder
                // where reports go.
                return Directory.GetFileSystemEntries(watchFolder)
                    .Where(path => !IsAutoPilotResultFolder(watchFolder, path))
                    .Select(Path.GetFullPath)
                    .ToList();
            }
            catch
            {
                // An unreadable folder gives no entries, and the poll simply tries again later.
                return new List<string>();
            }
        }

        private static bool IsAutoPilotResultFolder(string watchFolder, string path)
        {
            // The full path, without a trailing separator, is compared with watchFolder\Result,
            // ignoring case.
            return string.Equals(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), Path.Combine(watchFolder, "Result"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A change anywhere under a top-level entry marks that entry; runs on the watcher's
        /// thread.
        /// </summary>
        private void MarkAutoPilotWatchCandidate(string watchFolder, string fullPath)
        {
            // The prefix ends in one separator, so a sibling such as "data2" does not match the
            // watch folder "data".
            string prefix = watchFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (fullPath == null || !fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The first segment below the folder picks the top-level entry; for example,
            // run1\sub\a.raw marks run1.
            string first = fullPath.Substring(prefix.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            string entry = Path.Combine(watchFolder, first);
            // An empty segment (the folder itself), the Result folder and paths already loaded are
            // ignored.
            if (first.Length == 0 || IsAutoPilotResultFolder(watchFolder, entry) || autoPilotProcessedPaths.ContainsKey(entry))
            {
                return;
            }
            // The time is overwritten, so each event restarts that entry's settle wait.
            autoPilotWatchCandidates[entry] = DateTime.Now;
        }

        private void StopAutoPilotFolderWatcher()
        {
            // The field is cleared before disposing, so the same watcher cannot be stopped twice;
            // events are turned off before Dispose.
            FileSystemWatcher watcher = autoPilotFolderWatcher;
            autoPilotFolderWatcher = null;
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }
    }
}
