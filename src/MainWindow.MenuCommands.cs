/*
 * Adds the main window's menu commands. One command opens a file browser built in code, and its
 * picked paths or folders are read into samples through DataFactory and added to DataManager. Area
 * files are imported and exported while the app's windows are locked and the status and taskbar
 * show progress. Spreadsheet windows open only when lisencefile is set. The AutoPilot scenario
 * runner shares scenarioRunning, scenarioPaused, scenarioPauseResumeSource and
 * scenarioCancellationSource with the Escape pause toggle, the stop command and the close handler.
 * The runner's finally block resets all of that state, however the run ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Data;
using ComponentAnalysisEditor.Properties;
using Microsoft.Win32;
using NPOI.Util;
using Action = System.Action;
using Point = System.Windows.Point;
using System.Windows.Markup;
using System.Globalization;
using System.Threading;
using System.Windows.Interop;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml 的相互作用逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a modal browser window in code and returns the full paths the user picked. The
        /// event handlers close the window by putting a List&lt;string&gt; in dialog.Tag and
        /// setting DialogResult. A cancel gives an empty list, never null.
        /// </summary>
        private List<string> SelectOpenDataPaths()
        {
            var dialog = new Window
            {
                Title = "Open Data",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 760,
                Height = 520,
                MinWidth = 640,
                MinHeight = 420,
                ShowInTaskbar = false
            };

            // The path row is docked to the top and the buttons to the bottom, and the list view
            // is added last. With DockPanel's default LastChildFill, the list view takes the
            // remaining space, so keep it as the last child.
            var root = new DockPanel { Margin = new Thickness(10) };
            var pathRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var upButton = new Button { Content = "Up", Width = 58, Height = 26, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(upButton, Dock.Left);
            pathRow.Children.Add(upButton);
            var pathBox = new TextBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            pathRow.Children.Add(pathBox);
            DockPanel.SetDock(pathRow, Dock.Top);
            root.Children.Add(pathRow);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            var openButton = new Button { Content = "Open", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            // IsCancel lets Esc or this button close the dialog without a handler, leaving Tag
            // unset, so the method returns an empty list.
            var cancelButton = new Button { Content = "Cancel", Width = 90, Height = 28, IsCancel = true };
            buttonPanel.Children.Add(openButton);
            buttonPanel.Children.Add(cancelButton);
            root.Children.Add(buttonPanel);

            // Extended selection allows Ctrl and Shift multi-select, so the Open button can return
            // several paths at once.
            var listView = new ListView { SelectionMode = SelectionMode.Extended };
            var gridView = new GridView();
            // The column bindings use the property names of OpenDataDialogItem. Renaming those
            // properties empties the columns without any error.
            gridView.Columns.Add(new GridViewColumn { Header = "Name", DisplayMemberBinding = new Binding("Name"), Width = 360 });
            gridView.Columns.Add(new GridViewColumn { Header = "Type", DisplayMemberBinding = new Binding("Kind"), Width = 130 });
            gridView.Columns.Add(new GridViewColumn { Header = "Modified", DisplayMemberBinding = new Binding("Modified"), Width = 160 });
            listView.View = gridView;
            root.Children.Add(listView);

            dialog.Content = root;
            // The lambdas below capture this variable, and loadDirectory updates it, so the Up
            // button always moves relative to the folder listed last.
            string currentDirectory = GetInitialOpenDataDirectory();

            Action<string> loadDirectory = directory =>
            {
                // A blank or missing directory is ignored, and the current listing and path text
                // stay as they were.
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return;
                }
                // GetFullPath resolves a typed relative path against the process's current
                // directory and shows the normalized form.
                currentDirectory = Path.GetFullPath(directory);
                pathBox.Text = currentDirectory;
                listView.ItemsSource = BuildOpenDataDialogItems(currentDirectory);
            };
            Action acceptSelection = () =>
            {
                // Takes the full paths of every selected row and drops blanks and case-insensitive
                // duplicates, since Windows paths ignore case.
                var selected = listView.SelectedItems
                    .OfType<OpenDataDialogItem>()
                    .Select(item => item.FullPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // With no rows selected, the text in the path box is used as a fallback if it
                // names an existing file or folder.
                if (selected.Count == 0)
                {
                    var typedPath = (pathBox.Text ?? "").Trim();
                    if (File.Exists(typedPath) || Directory.Exists(typedPath))
                    {
                        selected.Add(Path.GetFullPath(typedPath));
                    }
                }
                // If nothing usable was found, the dialog stays open and Open has no effect.
                if (selected.Count > 0)
                {
                    dialog.Tag = selected;
                    dialog.DialogResult = true;
                }
            };

            upButton.Click += (s, e) =>
            {
                try
                {
                    // GetParent returns null at a drive root, so Up does nothing there. The empty
                    // catch keeps a bad currentDirectory from raising out of the click.
                    var parent = Directory.GetParent(currentDirectory);
                    if (parent != null)
                    {
                        loadDirectory(parent.FullName);
                    }
                }
                catch
                {
                }
            };
            pathBox.KeyDown += (s, e) =>
            {
                // Only Enter is acted on, and other keys type normally.
                if (e.Key != Key.Return)
                {
                    return;
                }
                var typedPath = (pathBox.Text ?? "").Trim();
                // A typed folder is listed and a typed file is accepted at once. Any other text is
                // left in place. Marking the key handled stops Enter from reaching anything else.
                if (Directory.Exists(typedPath))
                {
                    loadDirectory(typedPath);
                }
                else if (File.Exists(typedPath))
                {
                    dialog.Tag = new List<string> { Path.GetFullPath(typedPath) };
                    dialog.DialogResult = true;
                }
                e.Handled = true;
            };
            listView.MouseDoubleClick += (s, e) =>
            {
                // SelectedItem is null when nothing is selected, for example on a double-click
                // over empty space with no selection.
                var item = listView.SelectedItem as OpenDataDialogItem;
                if (item == null)
                {
                    return;
                }
                // Folders ending in .d or .raw are returned as data sets rather than browsed into.
                // Any other folder is opened for browsing, and files are returned.
                if (item.IsDirectory && !IsOpenDataDataDirectory(item.FullPath))
                {
                    loadDirectory(item.FullPath);
                    return;
                }
                dialog.Tag = new List<string> { item.FullPath };
                dialog.DialogResult = true;
            };
            openButton.Click += (s, e) => acceptSelection();

            // The first listing is filled before ShowDialog, which blocks until one of the
            // handlers above or Cancel closes the window.
            loadDirectory(currentDirectory);
            // Tag is read only when the dialog ended with true. A cancel or a closed window gives
            // a new empty list.
            return dialog.ShowDialog() == true && dialog.Tag is List<string> paths ? paths : new List<string>();
        }

        /// <summary>
        /// One row of the browser list. Kind and Modified hold text that is already formatted for
        /// display and are not parsed back.
        /// </summary>
        private class OpenDataDialogItem
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsDirectory { get; set; }
            public string Kind { get; set; }
            public string Modified { get; set; }
        }

        /// <summary>
        /// Starts at the user's Desktop, and falls back to the application's base directory when
        /// the Desktop path is empty or missing.
        /// </summary>
        private static string GetInitialOpenDataDirectory()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
            {
                return desktop;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Lists folders first, then files, each sorted by name without case under the current
        /// culture. Any exception, such as access denied, ends the listing and keeps the rows
        /// gathered so far. If GetFiles throws, the folders already added are still returned. In
        /// the "yyyy/MM/dd HH:mm" format, "/" is the culture's date separator.
        /// </summary>
        private static List<OpenDataDialogItem> BuildOpenDataDialogItems(string directory)
        {
            var items = new List<OpenDataDialogItem>();
            try
            {
                var root = new DirectoryInfo(directory);
                foreach (var dir in root.GetDirectories().OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    items.Add(new OpenDataDialogItem
                    {
                        Name = dir.Name,
                        FullPath = dir.FullName,
                        IsDirectory = true,
                        Kind = GetOpenDataDirectoryKind(dir.FullName),
                        Modified = dir.LastWriteTime.ToString("yyyy/MM/dd HH:mm")
                    });
                }
                foreach (var file in root.GetFiles().OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    items.Add(new OpenDataDialogItem
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        IsDirectory = false,
                        Kind = string.IsNullOrEmpty(file.Extension) ? "File" : file.Extension.ToUpperInvariant() + " file",
                        Modified = file.LastWriteTime.ToString("yyyy/MM/dd HH:mm")
                    });
                }
            }
            catch
            {
            }
            return items;
        }

        /// <summary>
        /// True only for an existing directory whose extension is .d or .raw in any case. For
        /// example, "C:\data\run1.D" gives true and a plain "C:\data" gives false.
        /// </summary>
        private static bool IsOpenDataDataDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return false;
            }
            string ext = Path.GetExtension(path);
            return string.Equals(ext, ".d", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".raw", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the Type column label from the folder's extension alone, without checking that the
        /// folder exists.
        /// </summary>
        private static string GetOpenDataDirectoryKind(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.Equals(ext, ".d", StringComparison.OrdinalIgnoreCase))
            {
                return "Agilent .d folder";
            }
            if (string.Equals(ext, ".raw", StringComparison.OrdinalIgnoreCase))
            {
                return "Waters .raw folder";
            }
            return "Folder";
        }

        /// <summary>
        /// Uses the WinForms folder picker, and the using block disposes it. The chosen path goes
        /// to LoadDataSample, and a cancel does nothing.
        /// </summary>
        private void OpenDataFolder(string description)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = description;
                dlg.ShowNewFolderButton = false;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LoadDataSample(dlg.SelectedPath);
                }
            }
        }

        /// <summary>
        /// This command and the one below share OpenDataFolder and differ only in the prompt text.
        /// DataFactory.ReadSamples works out how the chosen folder is read.
        /// </summary>
        private void MenuItemOpenAgilentDataFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenDataFolder("Select Agilent MassHunter .d folder");
        }

        private void MenuItemOpenWatersRawFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenDataFolder("Select Waters MassLynx .raw folder or a parent folder");
        }

        /// <summary>
        /// Reads every sample from the path first, then adds them one by one to DataManager and
        /// shows progress in the status bar. The first status says "0/1" because the count is not
        /// known until ReadSamples returns.
        /// </summary>
        private void LoadDataSample(string path)
        {
            Console.WriteLine(path);
            SetOperationStatus("Loading samples... 0/1: " + Path.GetFileName(path));
            List<Sample> samples = DataFactory.Instance.ReadSamples(path);
            WarnIfDeprecatedAboveBaselineConverted(samples);
            if (samples.Count > 0)
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    // For example, with three samples the status runs "1/3: name", "2/3: name",
                    // "3/3: name".
                    SetOperationStatus("Loading samples... " + (i + 1) + "/" + samples.Count + ": " + samples[i].Name);
                    DataManager.Instance.AddSample(samples[i]);
                }
                // The sample list is refreshed once, after all samples are added, not on each add.
                UIManager.Instance.UpdateSampleList();
                SetOperationStatus("Ready");
                RefreshCopilotAdviceIfRunning();
            }
            else
            {
                // An empty result from ReadSamples is reported as invalid data. Both branches
                // reset the status and refresh the assistant advice.
                MessageBox.Show(Properties.Resources.InvalidData, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                SetOperationStatus("Ready");
                RefreshCopilotAdviceIfRunning();
            }
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            // The unsaved-changes notice is shown in addition to the exit prompt. The Yes/No
            // confirmation appears either way.
            if (HasUnsavedProjectChanges())
            {
                CopilotService.ShowMessage("unsaved_exit_warning", this);
            }
            if (MessageBox.Show(Properties.Resources.ExitApplication, Properties.Resources.Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Imports an area file into the samples already loaded. The handler awaits
        /// Dispatcher.Yield, which lets new clicks arrive during the import, so importInProgress
        /// blocks a second import until the finally block clears it.
        /// </summary>
        private async void MenuItemImport_Click(object sender, RoutedEventArgs e)
        {
            if (importInProgress)
            {
                return;
            }

            OpenFileDialog openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            Console.WriteLine(openFileDialog.FileName);
            // The import writes into DataManager's sample list. With no list there is nothing to
            // update, so the command ends quietly after the file was chosen.
            List<Sample> samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return;
            }

            bool wasUnsaved = HasUnsavedProjectChanges();
            // Takes a snapshot of every compound's state before the import, so
            // CountChangedCompoundStates can count what the import changed.
            Dictionary<CompoundData, string> compoundStatesBeforeImport = CaptureCompoundStates(samples);
            CopilotService.ShowMessage(wasUnsaved ? "import_start_unsaved" : "import_start", this,
                "file", Path.GetFileName(openFileDialog.FileName),
                "samples", samples.Count.ToString(CultureInfo.InvariantCulture),
                "compounds", CountSampleCompounds(samples).ToString(CultureInfo.InvariantCulture));
            bool valid = false;
            Exception importException = null;
            // Starts as an empty list so the finally block always has a value to pass to
            // RestoreApplicationWindows.
            var windowStates = new List<KeyValuePair<Window, bool>>();
            importInProgress = true;
            try
            {
                SetOperationStatus("Importing area file...");
                SetTaskbarIndeterminate();
                Mouse.OverrideCursor = Cursors.Wait;
                windowStates = LockApplicationWindows();
                // Yielding at ApplicationIdle lets the status text, wait cursor and locked windows
                // draw before ReadArea blocks the UI thread.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                valid = DataFactory.Instance.ReadArea(ref samples, openFileDialog.FileName);
                // Set after every ReadArea call that returns, whether it returned true or false.
                // It is skipped only when ReadArea throws.
                sample_name_value = 2;
                if (valid)
                {
                    WarnIfDeprecatedAboveBaselineConverted(samples);
                    UIManager.Instance.UpdateCompoundListParam();
                    SetOperationStatus("Area file imported.");
                }
                else
                {
                    SetOperationStatus("Area file import failed.");
                }
            }
            catch (Exception ex)
            {
                // The exception is kept and not rethrown, so the finally cleanup and the report
                // below still run.
                importException = ex;
                SetOperationStatus("Area file import failed: " + ex.Message);
            }
            finally
            {
                // The second yield lets the final status draw before the windows are unlocked and
                // the cursor is reset. importInProgress is cleared last.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RestoreApplicationWindows(windowStates);
                Mouse.OverrideCursor = null;
                ClearTaskbarProgress();
                importInProgress = false;
            }

            // Changes are counted in every outcome, so the failure messages also report any
            // samples or compounds that changed before the error.
            CountChangedCompoundStates(samples, compoundStatesBeforeImport, out int changedSampleCount, out int changedCompoundCount);
            // The report is chosen in this order: exception, then invalid data, then no compound
            // changes, then success with change counts.
            if (importException != null)
            {
                CopilotService.ShowMessage("import_failed", this,
                    "file", Path.GetFileName(openFileDialog.FileName),
                    "error", importException.Message,
                    "changed_samples", changedSampleCount.ToString(CultureInfo.InvariantCulture),
                    "changed_compounds", changedCompoundCount.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show("An error occurred while importing the area file:\n" + importException.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (!valid)
            {
                CopilotService.ShowMessage("import_failed", this,
                    "file", Path.GetFileName(openFileDialog.FileName),
                    "error", "The file did not contain valid import data.",
                    "changed_samples", changedSampleCount.ToString(CultureInfo.InvariantCulture),
                    "changed_compounds", changedCompoundCount.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show(Properties.Resources.InvalidData, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (changedCompoundCount == 0)
            {
                CopilotService.ShowMessage("import_completed_no_changes", this,
                    "file", Path.GetFileName(openFileDialog.FileName),
                    "samples", samples.Count.ToString(CultureInfo.InvariantCulture),
                    "compounds", CountSampleCompounds(samples).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                CopilotService.ShowMessage("import_completed", this,
                    "file", Path.GetFileName(openFileDialog.FileName),
                    "changed_samples", changedSampleCount.ToString(CultureInfo.InvariantCulture),
                    "changed_compounds", changedCompoundCount.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Exports the selected samples to an .xlsx file. The command does nothing when lisencefile
        /// is false. A null selection becomes an empty list, so the export still goes ahead with
        /// zero samples.
        /// </summary>
        private async void MenuItemExport_Click(object sender, RoutedEventArgs e)
        {
            if (!lisencefile)
            {
                return;
            }

            List<Sample> samples = UIManager.Instance.CurrentSelectedSamples;
            if (samples == null)
            {
                samples = new List<Sample>();
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel File(*.xlsx)|*.xlsx|All Files(*.*)|*.*",
                FilterIndex = 1
            };
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            string fileName = saveFileDialog.FileName;
            // The counts are taken before the export, so the start and completion messages report
            // the same numbers.
            int sampleCount = samples.Count;
            int compoundCount = CountSampleCompounds(samples);
            CopilotService.ShowMessage("export_start", this,
                "file", Path.GetFileName(fileName),
                "samples", sampleCount.ToString(CultureInfo.InvariantCulture),
                "compounds", compoundCount.ToString(CultureInfo.InvariantCulture));
            bool exported = false;
            Exception exportException = null;
            List<KeyValuePair<Window, bool>> windowStates = null;
            try
            {
                SetOperationStatus("Exporting area file...");
                SetTaskbarIndeterminate();
                Mouse.OverrideCursor = Cursors.Wait;
                windowStates = LockApplicationWindows();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                // Success needs all three checks. For example, if WriteArea returns true but
                // leaves a 0-byte file, the export counts as failed.
                exported = DataFactory.Instance.WriteArea(samples, fileName) &&
                    File.Exists(fileName) &&
                    new FileInfo(fileName).Length > 0;
                if (!exported)
                {
                    // Throwing sends every kind of failure through the single catch, which records
                    // the message and sets the status.
                    throw new InvalidOperationException("The area file could not be written.");
                }
                SetOperationStatus("Area file exported.");
            }
            catch (Exception ex)
            {
                exportException = ex;
                SetOperationStatus("Area file export failed: " + ex.Message);
            }
            finally
            {
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RestoreApplicationWindows(windowStates);
                Mouse.OverrideCursor = null;
                ClearTaskbarProgress();
            }

            if (exported)
            {
                // The completion message depends on whether the project still has unsaved changes
                // when the export finishes.
                CopilotService.ShowMessage(HasUnsavedProjectChanges() ? "export_completed_unsaved" : "export_completed", this,
                    "file", Path.GetFileName(fileName),
                    "samples", sampleCount.ToString(CultureInfo.InvariantCulture),
                    "compounds", compoundCount.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                CopilotService.ShowMessage("export_failed", this,
                    "file", Path.GetFileName(fileName),
                    "error", exportException == null ? "Unknown error." : exportException.Message);
            }
        }

        private void MenuItemEditSpreadSheet_Click(object sender, RoutedEventArgs e)
        {
            if (lisencefile)
            {
                // Opens a modeless window owned by the main window, so it stays above the main
                // window and closes with it.
                new Window2
                {
                    Owner = this
                }.Show();
            }
        }

        private void MenuItemResultSpreadSheet_Click(object sender, RoutedEventArgs e)
        {
            if (lisencefile)
            {
                new Window4
                {
                    Owner = this
                }.Show();
            }
        }

        /// <summary>
        /// One menu item both starts and stops AutoPilot. While a run is active, clicking it only
        /// requests cancellation. Otherwise it loads the plan, asks for any missing paths, and runs
        /// the plan until it finishes, fails or is cancelled.
        /// </summary>
        private async void MenuItemRunTestCemsScenario_Click(object sender, RoutedEventArgs e)
        {
            if (!AppConfig.GetAutopilotEnabled())
            {
                RefreshAutopilotMenuState();
                SetOperationStatus("AutoPilot is disabled in Config.");
                return;
            }

            if (scenarioRunning)
            {
                scenarioCancellationSource?.Cancel();
                SetOperationStatus("AutoPilot stop requested.");
                return;
            }

            ScenarioAutopilotPlan plan;
            try
            {
                // If the plan fails to load, the user is told and the method returns before any
                // scenario state is set.
                plan = ScenarioAutopilotPlan.Load(AppConfig.GetAutopilotPath());
                SetOperationStatus("AutoPilot plan: " + (string.IsNullOrWhiteSpace(plan.FilePath) ? "(default)" : plan.FilePath) + " Steps: " + string.Join(", ", plan.Steps));
            }
            catch (Exception ex)
            {
                SetOperationStatus("AutoPilot plan load failed: " + ex.Message);
                MessageBox.Show("Failed to load Autopilot.txt:\n" + ex.Message, "AutoPilot", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool watchFolderAutomatic = plan.HasStep("watch_folder");
            bool hasConfiguredProject = !string.IsNullOrWhiteSpace(plan.ProjectPath);
            // && binds tighter than ||. A project file is asked for when load_project is in the
            // plan and either no project is set and watch_folder is absent, or a project is set
            // but its file is missing. For example, load_project plus watch_folder with no
            // ProjectPath asks nothing, and the runner then skips loading a project.
            if (plan.HasStep("load_project") && (!watchFolderAutomatic && !hasConfiguredProject || hasConfiguredProject && !File.Exists(plan.ProjectPath)))
            {
                string selectedProject = SelectAutopilotProjectFile(plan.ProjectPath);
                if (string.IsNullOrEmpty(selectedProject))
                {
                    SetOperationStatus("AutoPilot start canceled.");
                    return;
                }
                plan.ProjectPath = selectedProject;
            }
            // The watch folder must exist. If it does not, the user picks one, and cancelling
            // aborts before the run starts.
            if (plan.HasStep("watch_folder") && (string.IsNullOrWhiteSpace(plan.WatchFolder) || !Directory.Exists(plan.WatchFolder)))
            {
                string selectedWatchFolder = SelectAutopilotWatchFolder(plan.WatchFolder);
                if (string.IsNullOrEmpty(selectedWatchFolder))
                {
                    SetOperationStatus("AutoPilot start canceled.");
                    return;
                }
                plan.WatchFolder = selectedWatchFolder;
            }

            // The flags are set before the await, so a second click cancels the run and Escape can
            // pause it while it runs.
            scenarioRunning = true;
            scenarioCancellationSource = new CancellationTokenSource();
            SetTaskbarIndeterminate();
            // While the run lasts, automation messages from CopilotService go to the on-screen
            // AutoPilot comment. The finally block removes this sink.
            CopilotService.SetAutomationMessageSink(message => ShowScenarioCatMessage("AutoPilot", message));
            ShowScenarioCatMessage("AutoPilot", "AutoPilot is running.");
            try
            {
                await RunTestCemsScenarioAsync(plan, scenarioCancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a stop, not shown as an error dialog.
                SetOperationStatus("AutoPilot stopped.");
            }
            catch (Exception ex)
            {
                SetOperationStatus("AutoPilot failed: " + ex.Message);
                MessageBox.Show("An error occurred in AutoPilot:\n" + ex.Message, "AutoPilot", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Resets every piece of scenario state. TrySetResult releases any code still
                // waiting on a pause, and the token source is disposed only after that.
                StopAutoPilotFolderWatcher();
                CopilotService.SetAutomationMessageSink(null);
                scenarioRunning = false;
                scenarioPaused = false;
                scenarioPauseResumeSource?.TrySetResult(true);
                scenarioPauseResumeSource = null;
                scenarioCancellationSource?.Dispose();
                scenarioCancellationSource = null;
                HideScenarioCatComment();
                RefreshCopilotAdviceIfRunning();
                ClearTaskbarProgress();
            }
        }

        /// <summary>
        /// Only requests cancellation. The running handler's finally block resets the flags once
        /// the scenario task ends.
        /// </summary>
        private void MenuItemStopScenario_Click(object sender, RoutedEventArgs e)
        {
            if (!scenarioRunning)
            {
                SetOperationStatus("AutoPilot is not running.");
                return;
            }
            scenarioCancellationSource?.Cancel();
            HideScenarioCatComment();
            SetOperationStatus("AutoPilot stop requested.");
        }

        private void MenuItemStartCopilot_Click(object sender, RoutedEventArgs e)
        {
            // Because of short-circuit evaluation, CopilotService.Start is called only when the
            // config enables the assistant.
            if (!AppConfig.GetCopilotEnabled() || !CopilotService.Start(this))
            {
                RefreshAutopilotMenuState();
                SetOperationStatus("Assistant is disabled or Assistant.txt was not found.");
                return;
            }
            ShowCopilotAdvice();
            SetOperationStatus("Assistant started.");
        }

        private void MenuItemEndCopilot_Click(object sender, RoutedEventArgs e)
        {
            CopilotService.Stop();
        }

        /// <summary>
        /// The Stopped event may be raised off the UI thread, so the status update is moved to the
        /// dispatcher when needed.
        /// </summary>
        private void CopilotService_Stopped(object sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                SetOperationStatus("Assistant ended.");
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => SetOperationStatus("Assistant ended.")));
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            scenarioCancellationSource?.Cancel();
            StopAutoPilotFolderWatcher();
            CopilotService.SetAutomationMessageSink(null);
            HideScenarioCatComment();
            // The handler is removed before Stop, so a Stopped event raised by this Stop does not
            // reach this closing window.
            CopilotService.Stopped -= CopilotService_Stopped;
            CopilotService.Stop();
        }

        /// <summary>
        /// Escape pauses or resumes only while AutoPilot runs. Marking it handled keeps other
        /// controls from acting on that Escape.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || !scenarioRunning)
            {
                return;
            }
            ToggleScenarioPause();
            e.Handled = true;
        }

        /// <summary>
        /// Pausing creates a TaskCompletionSource that WaitIfScenarioPausedAsync waits on. On
        /// resume, scenarioPaused is cleared before the source is completed, so a waiter that
        /// continues at once sees the scenario as no longer paused and leaves its loop.
        /// </summary>
        private void ToggleScenarioPause()
        {
            if (!scenarioRunning)
            {
                return;
            }
            if (scenarioPaused)
            {
                scenarioPaused = false;
                var source = scenarioPauseResumeSource;
                scenarioPauseResumeSource = null;
                source?.TrySetResult(true);
                SetTaskbarIndeterminate();
                SetOperationStatus("AutoPilot resumed.");
            }
            else
            {
                scenarioPaused = true;
                scenarioPauseResumeSource = new TaskCompletionSource<bool>();
                // The taskbar progress is cleared while paused and set back to indeterminate on
                // resume.
                ClearTaskbarProgress();
                SetOperationStatus("AutoPilot paused. Press ESC to resume, or use Stop to cancel.");
            }
        }

        /// <summary>
        /// Returns at once when not paused. The infinite delay finishes only on cancellation, so
        /// WhenAny wakes on either resume or cancel, and cancel becomes an
        /// OperationCanceledException. The loop checks again in case the scenario was paused again
        /// before this code resumed. Paused with no source is treated as not paused.
        /// </summary>
        private async Task WaitIfScenarioPausedAsync(CancellationToken cancellationToken)
        {
            while (scenarioPaused)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Task resumeTask = scenarioPauseResumeSource?.Task;
                if (resumeTask == null)
                {
                    return;
                }
                Task cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
                await Task.WhenAny(resumeTask, cancellationTask);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// The delay itself keeps running during a pause, and the pause is checked before and after
        /// it. For example, if a pause comes partway through a 5000 ms delay, the delay finishes
        /// and then the method waits for the resume.
        /// </summary>
        private async Task ScenarioDelayAsync(int millisecondsDelay, CancellationToken cancellationToken)
        {
            await WaitIfScenarioPausedAsync(cancellationToken);
            await Task.Delay(millisecondsDelay, cancellationToken);
            await WaitIfScenarioPausedAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the chosen project path, or null on cancel. A configured file that exists is
        /// preselected. Otherwise the dialog opens in the AutoPilot start folder.
        /// </summary>
        private string SelectAutopilotProjectFile(string configuredProjectPath)
        {
            var dialog = new OpenFileDialog
            {
                Title = "AutoPilot project file",
                Filter = "MCAT project (*.mcatproj)|*.mcatproj|XML (*.xml)|*.xml",
                FilterIndex = 1,
                DefaultExt = ".mcatproj",
                CheckFileExists = true
            };

            if (!string.IsNullOrWhiteSpace(configuredProjectPath) && File.Exists(configuredProjectPath))
            {
                dialog.FileName = configuredProjectPath;
                dialog.InitialDirectory = Path.GetDirectoryName(configuredProjectPath);
            }
            else
            {
                string initial = GetAutopilotInitialDirectory();
                if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
                {
                    dialog.InitialDirectory = initial;
                }
            }

            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Returns the chosen watch folder, or null on cancel. It starts at the configured folder
        /// if that folder exists, otherwise at the AutoPilot start folder.
        /// </summary>
        private string SelectAutopilotWatchFolder(string configuredWatchFolder)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select the folder AutoPilot will monitor for new analytical data.";
                dialog.ShowNewFolderButton = false;
                if (!string.IsNullOrWhiteSpace(configuredWatchFolder) && Directory.Exists(configuredWatchFolder))
                {
                    dialog.SelectedPath = configuredWatchFolder;
                }
                else
                {
                    string initial = GetAutopilotInitialDirectory();
                    if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
                    {
                        dialog.SelectedPath = initial;
                    }
                }
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Uses the "WPF58" folder on the Desktop when it exists, and otherwise the application's
        /// base directory.
        /// </summary>
        private static string GetAutopilotInitialDirectory()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string wpf58 = string.IsNullOrEmpty(desktop) ? null : Path.Combine(desktop, "WPF58");
            return !string.IsNullOrEmpty(wpf58) && Directory.Exists(wpf58) ? wpf58 : AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Has two modes. With watch_folder, it loads the project if one is set, then hands control
        /// to folder monitoring and returns when monitoring returns, without the "finished" status.
        /// Otherwise it runs the scenario once, or, when Repeat is set, waits CycleDelayMs between
        /// runs until cancelled. Cancellation during waits throws OperationCanceledException, so
        /// "AutoPilot finished" appears after a single run or when cancellation is seen at the loop
        /// check.
        /// </summary>
        private async Task RunTestCemsScenarioAsync(ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            if (plan == null)
            {
                throw new InvalidOperationException("AutoPilot plan is empty.");
            }

            if (plan.HasStep("watch_folder"))
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                if (plan.HasStep("load_project") && !string.IsNullOrWhiteSpace(plan.ProjectPath))
                {
                    await LoadScenarioProjectFileAsync(plan.ProjectPath, cancellationToken);
                }
                SetOperationStatus("AutoPilot: starting folder synchronization.");
                await RunAutoPilotFolderMonitoringAsync(plan, cancellationToken);
                return;
            }

            do
            {
                await WaitIfScenarioPausedAsync(cancellationToken);
                await RunTestCemsScenarioOnceAsync(plan, cancellationToken);
                if (!plan.Repeat)
                {
                    break;
                }
                await ScenarioDelayAsync(plan.CycleDelayMs, cancellationToken);
            } while (!cancellationToken.IsCancellationRequested);

            SetOperationStatus("AutoPilot finished.");
        }
    }
}
