/*
 * Moves per-compound metadata between the SpreadsheetGear workbook view and the in-memory samples,
 * and runs the AutoPick, AI Train, AI/Meta Pick and AI Inspector buttons of the edit window. Every
 * sheet access takes the workbookView lock and releases it in a finally block. Samples are always
 * ordered by Name, and the 1-based position num in that order picks the sheet column: column num
 * on "Compound name", num+1 on the comment sheets, num+2 elsewhere. Row 0 holds headers and row
 * n+1 holds compound n. The AI handlers disable the buttons, run their work on Task.Run while
 * reporting through a Progress<string> to SetAiStatus, and restore the buttons from config in
 * finally.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.SeriesXY;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;




namespace ComponentAnalysisEditor
{
    /// <summary>
    /// ウィンドウ２.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        /// <summary>
        /// Ends a cell edit still in progress so the typed text is in the cell before it is read.
        /// Nothing happens when the view is null or not editing.
        /// </summary>
        private void CommitPendingSpreadsheetEdit()
        {
            if (workbookView != null && workbookView.IsEditing)
            {
                workbookView.EndEdit();
            }
        }

        /// <summary>
        /// Formats the cell's Value with the invariant culture instead of using its display text.
        /// For example, a numeric value of 1.5 becomes "1.5" whatever the current culture is. A
        /// null cell, a null value or a null conversion result each give "".
        /// </summary>
        private static string ReadCellValueText(SpreadsheetGear.IRange cell)
        {
            if (cell == null || cell.Value == null)
            {
                return "";
            }

            return Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Copies the values edited in the comment, comment2, ISTD, Area_value,
        /// Intensity_threshold, Calibration, IsChecked and range sheets back into each
        /// CompoundData. It then refreshes the compound list. The pending edit is committed first,
        /// so it happens even when there are no samples.
        /// </summary>
        private void ApplySpreadsheetMetadataToCompounds()
        {
            CommitPendingSpreadsheetEdit();

            SpreadsheetGear.IWorkbook Workbook = workbookView.ActiveWorkbook;
            List<Sample> samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return;
            }

            // Columns are matched to samples only through this Name ordering. It must stay the
            // same as the ordering used when the sheets are written and when the inspector maps a
            // column back to a sample.
            var orderedSamples = samples.OrderBy(a => a.Name);

            // The lock covers every cell read. The finally block releases it even if a sheet
            // lookup or conversion throws partway through.
            workbookView.GetLock();
            try
            {
                var worksheetComment = Workbook.Worksheets["comment"].Cells;
                var worksheetComment2 = Workbook.Worksheets["comment2"].Cells;
                var worksheetIstd = Workbook.Worksheets["ISTD"].Cells;
                var worksheetRange = Workbook.Worksheets["Range Start - End"].Cells;
                var worksheetArea = Workbook.Worksheets["Area_value"].Cells;
                var worksheetThreshold = Workbook.Worksheets["Intensity_threshold"].Cells;
                var worksheetCalibration = Workbook.Worksheets["Calibration"].Cells;
                var worksheetIsChecked = Workbook.Worksheets["IsChecked"].Cells;

                // num is the sample's 1-based position. For example, the second sample (num=2)
                // reads comment column 3 and ISTD/Area/Calibration column 4, and compound n is on
                // row n+1.
                int num = 1;
                foreach (Sample item in orderedSamples)
                {
                    // num still advances for a null sample or null data so that later samples keep
                    // their columns.
                    if (item == null || item.Data == null)
                    {
                        num++;
                        continue;
                    }

                    for (int n = 0; n < item.Data.Count; n++)
                    {
                        CompoundData d = item.Data[n];
                        // Skipping a compound does not shift the rows, because the row always
                        // comes from n.
                        if (d == null || d.Compound == null)
                        {
                            continue;
                        }

                        // Comment uses the cell's display text, while Comment2 goes through
                        // ReadCellValueText and gets the invariant-formatted value.
                        d.Comment = worksheetComment[n + 1, num + 1].Text;
                        d.Comment2 = ReadCellValueText(worksheetComment2[n + 1, num + 1]);
                        // ISTD and Calib are taken from the cell's Formula, not its displayed
                        // result.
                        d.ISTD = worksheetIstd[n + 1, num + 2].Formula;
                        // The raw area and threshold texts are kept in locals because
                        // ApplyAreaRangeText receives them again together with the range text. The
                        // current Area_value and Intensity_threshold are passed to GetIndexedText
                        // for index 0.
                        string areaText = worksheetArea[n + 1, num + 2].Text;
                        string thresholdText = worksheetThreshold[n + 1, num + 2].Text;
                        d.Area_value = CompoundData.NormalizeAreaValueForUse(GetIndexedText(areaText, 0, d.Area_value));
                        d.Intensity_threshold = NormalizeThreshold(GetIndexedText(
                            thresholdText,
                            0,
                            d.Intensity_threshold));
                        d.Calib = worksheetCalibration[n + 1, num + 2].Formula;
                        // Text that is not a recognised boolean leaves IsChecked as it was.
                        d.IsChecked = ParseSpreadsheetBoolean(
                            worksheetIsChecked[n + 1, num + 2].Text,
                            d.IsChecked);
                        ApplyAreaRangeText(
                            d,
                            worksheetRange[n + 1, num + 2].Text,
                            areaText,
                            thresholdText,
                            true);
                    }

                    num++;
                }
            }
            finally
            {
                workbookView.ReleaseLock();
            }

            // Runs after the lock is released, so the compound list shows the values just copied.
            UIManager.Instance.UpdateCompoundListParam();
        }

        /// <summary>
        /// Compares the trimmed text case-insensitively. TRUE, 1 or YES give true, and FALSE, 0 or
        /// NO give false. Blank or any other text returns fallback, so " yes " gives true and "2"
        /// keeps the fallback.
        /// </summary>
        private static bool ParseSpreadsheetBoolean(string text, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            string normalized = text.Trim();
            if (string.Equals(normalized, "TRUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "YES", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(normalized, "FALSE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "NO", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return fallback;
        }

        /// <summary>
        /// Re-derives peak windows. A compound whose range cell ends in "_0" is reset to the
        /// configured from–to window. Every compound that is not kept for having several areas is
        /// recomputed. Compounds sitting on the configured window are then narrowed to the
        /// configured width around the found RT. Results, comments, ISTD and calibration are
        /// written between the sheets and the data. Config is reloaded on each click, and the user
        /// must confirm because the old ranges are overwritten.
        /// </summary>
        private void ButtonAutoPick_Click(object sender, EventArgs e)
        {
            AppConfig.Load();
            if (!AppConfig.GetAutoPickEnabled())
            {
                System.Windows.Forms.MessageBox.Show(
                    "Auto pick is disabled in Config.",
                    "Auto pick disabled",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Refreshes the on-screen range from the freshly loaded config before the same values
            // are read below, so the label matches what is applied.
            RefreshAutoPickRangeDisplay();
            double autoPickFromMin = AppConfig.GetAutoPickFromMin();
            double autoPickToMin = AppConfig.GetAutoPickToMin();
            double autoPickWidthMin = AppConfig.GetAutoPickWidthMin();
            // Swaps the bounds so that from <= to, the same way RefreshAutoPickRangeDisplay does.
            // For example, from 5 and to 2 become 2–5.
            if (autoPickFromMin > autoPickToMin)
            {
                double swap = autoPickFromMin;
                autoPickFromMin = autoPickToMin;
                autoPickToMin = swap;
            }

            // Cancel leaves both data and sheets untouched. After OK there is no undo.
            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show("Once AutoPick, you cannot go back.", "AutoPick", MessageBoxButton.OKCancel);
            if (messageBoxResult != MessageBoxResult.OK)
            {
                return;
            }
            this.TextboxUpdate.Text = "AutoPick " + DateTime.Now.ToString();
            SpreadsheetGear.IWorkbook Workbook = workbookView.ActiveWorkbook; // SpreadsheetGear.Windows.Controls.WorkbookView.ActiveWorkbook Property

            // A null sample list is treated as empty. The lock is still taken and released, and
            // the compound list is still refreshed.
            var orderedSamples = (DataManager.Instance.Samples ?? new List<Sample>()).OrderBy(a => a.Name);


            workbookView.GetLock();
            try
            {
                var rangeCells = Workbook.Worksheets["Range Start - End"].Cells;
                var commentCells = Workbook.Worksheets["comment"].Cells;
                var comment2Cells = Workbook.Worksheets["comment2"].Cells;
                var alignmentCells = Workbook.Worksheets["Alignment"].Cells;
                var compoundNameCells = Workbook.Worksheets["Compound name"].Cells;
                var istdCells = Workbook.Worksheets["ISTD"].Cells;
                var calibrationCells = Workbook.Worksheets["Calibration"].Cells;
                // num sets the columns here in the same way as in
                // ApplySpreadsheetMetadataToCompounds.
                int num = 1;
                foreach (var sample in orderedSamples)
                {
                    // On "Compound name", row 0 of column num takes the sample name. Column 0 gets
                    // the compound Id and column num gets the compound name for each row.
                    compoundNameCells[0, num].Value = sample.Name;
                    for (int n = 0; n < sample.Data.Count; n++)
                    {
                        // Alignment is parsed with the current culture from the Alignment sheet at
                        // column num+2. Empty or non-numeric text throws here, after the lock has
                        // been taken; the finally block releases it.
                        sample.Data[n].Alignment = double.Parse(alignmentCells[n + 1, num + 2].Text);
                        compoundNameCells[n + 1, 0].Formula = Convert.ToString(sample.Data[n].Compound.Id);
                        compoundNameCells[n + 1, num].Formula = sample.Data[n].Compound.Name;
                    }

                    rangeCells[0, num + 2].Value = sample.Name;
                    for (int n = 0; n < sample.Data.Count; n++)
                    {
                        // Only text with an underscore after its first character is split. For
                        // example, "2.1_0" has a second part of "0", so that compound's window is
                        // reset to the configured from–to.
                        if (rangeCells[n + 1, num + 2].Text.IndexOf("_") > 0)
                        {
                            string[] timeSplit = rangeCells[n + 1, num + 2].Text.Split('_');
                            try
                            {
                                if (timeSplit[1].Trim() == "0")
                                {
                                    sample.Data[n].TimeFrom = autoPickFromMin;
                                    sample.Data[n].TimeTo = autoPickToMin;
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Column 2 gets Comment as it stood before the comment sheet is read
                        // further down in this loop.
                        rangeCells[n + 1, 1].Formula = sample.Data[n].Compound.Name;
                        rangeCells[n + 1, 2].Formula = sample.Data[n].Comment;
                    }

                    for (int i = 0; i < sample.Data.Count; i++)
                    {
                        // A compound with several areas that is not marked for auto pick keeps
                        // them; the recalculation below would leave only its first area.
                        if (sample.Data[i].Areas != null && sample.Data[i].Areas.Count > 1
                            && !(sample.Data[i].TimeFrom == autoPickFromMin && sample.Data[i].TimeTo == autoPickToMin))
                        {
                            continue;
                        }
                        // First pass on the current window: the baseline comes from
                        // TimeFrom/TimeTo and Area_value. The 11-slot array stays all zero unless
                        // the window passes the intensity threshold and CalculateAll fills it.
                        sample.Data[i].Baseline = sample.Data[i].CalculateBaseline(
                            sample.Data[i].TimeFrom,
                            sample.Data[i].TimeTo,
                            sample.Data[i].Area_value);
                        double[] rt_fr_to_width = new double[11];
                        // Intensity_threshold is parsed with the invariant culture it is stored in;
                        // non-numeric text throws here.
                        double intensityThresholdPercent = double.Parse(sample.Data[i].Intensity_threshold, CultureInfo.InvariantCulture);
                        if (sample.Data[i].PassesIntensityThreshold(
                            sample.Data[i].TimeFrom,
                            sample.Data[i].TimeTo,
                            intensityThresholdPercent,
                            sample.Data[i].Baseline))
                        {
                            sample.Data[i].CalculateAll(
                                sample.Data[i].TimeFrom,
                                sample.Data[i].TimeTo,
                                CompoundData.GetAreaCalculationThreshold(sample.Data[i].Area_value, sample.Data[i].Baseline),
                                rt_fr_to_width,
                                sample.Data[i].Area_value,
                                sample.Data[i].Baseline);
                        }

                        // The exact equality test catches compounds reset above and any whose
                        // window already equals the configured one. With an RT of 3.4 and a width
                        // of 0.6, the window becomes 3.1–3.7. An RT of 0 means nothing was found,
                        // and the window becomes 0–0.
                        if (sample.Data[i].TimeFrom == autoPickFromMin && sample.Data[i].TimeTo == autoPickToMin)
                        {
                            if (rt_fr_to_width[0] != 0)
                            {
                                sample.Data[i].TimeFrom = rt_fr_to_width[0] - (autoPickWidthMin / 2d);
                                sample.Data[i].TimeTo = rt_fr_to_width[0] + (autoPickWidthMin / 2d);
                            }
                            else
                            {
                                sample.Data[i].TimeFrom = 0;
                                sample.Data[i].TimeTo = 0;
                            }

                            // Baseline and peak are recomputed on the narrowed window into a fresh
                            // zeroed array, so no values from the wide window remain.
                            sample.Data[i].Baseline = sample.Data[i].CalculateBaseline(
                            sample.Data[i].TimeFrom,
                            sample.Data[i].TimeTo,
                            sample.Data[i].Area_value);
                            rt_fr_to_width = new double[11];
                            if (sample.Data[i].PassesIntensityThreshold(
                            sample.Data[i].TimeFrom,
                            sample.Data[i].TimeTo,
                            intensityThresholdPercent,
                            sample.Data[i].Baseline))
                            {
                                sample.Data[i].CalculateAll(
                                sample.Data[i].TimeFrom,
                                sample.Data[i].TimeTo,
                                CompoundData.GetAreaCalculationThreshold(sample.Data[i].Area_value, sample.Data[i].Baseline),
                                rt_fr_to_width,
                                sample.Data[i].Area_value,
                                sample.Data[i].Baseline);
                            }
                        }


                        // Slots read here: [3] start, [5] end, [7] peak width, [0] RT, [1] the
                        // value turned into a height against the baseline, and [2] the integral.
                        // ApplyAreaYValues receives the whole array.
                        sample.Data[i].RT_From = rt_fr_to_width[3];
                        sample.Data[i].RT_To = rt_fr_to_width[5];
                        sample.Data[i].Peak_Width = rt_fr_to_width[7];
                        sample.Data[i].RT = rt_fr_to_width[0];
                        sample.Data[i].Maxvalue = CompoundData.CalculateHeightValue(rt_fr_to_width[1], sample.Data[i].Baseline);
                        sample.Data[i].Integral = rt_fr_to_width[2];
                        ApplyAreaYValues(sample.Data[i], rt_fr_to_width);
                        // Baseline is recomputed last from the final TimeFrom/TimeTo, which may
                        // have been narrowed or zeroed above.
                        sample.Data[i].Baseline = sample.Data[i].CalculateBaseline(
                            sample.Data[i].TimeFrom,
                            sample.Data[i].TimeTo,
                            sample.Data[i].Area_value);
                        sample.Data[i].UpdateJaFromCurrentValues();
                        // The compound's areas are replaced by this single result. That is why
                        // compounds with several areas outside the auto window were skipped before
                        // any recalculation.
                        sample.Data[i].ReplaceAreasWithCurrentResult();
                    }

                    // The comment sheets use column num+1. The sheet text wins here: Comment and
                    // Comment2 are read from the sheet into the data, while column 1 is
                    // overwritten with the compound name.
                    commentCells[0, num + 1].Value = sample.Name;
                    comment2Cells[0, num + 1].Value = sample.Name;
                    for (int n = 0; n < sample.Data.Count; n++)
                    {
                        sample.Data[n].Comment = commentCells[n + 1, num + 1].Text;
                        commentCells[n + 1, 1].Formula = sample.Data[n].Compound.Name;
                        sample.Data[n].Comment2 = comment2Cells[n + 1, num + 1].Text;
                        comment2Cells[n + 1, 1].Formula = sample.Data[n].Compound.Name;
                        // The range cell is overwritten with the formatted result ranges
                        // (FormatAreaRanges is passed 3) and coloured by the worst Ja state of the
                        // compound.
                        rangeCells[n + 1, num + 2].Formula = FormatAreaRanges(sample.Data[n], 3);
                        SetRangeCellColor(rangeCells[n + 1, num + 2], GetWorstJaState(sample.Data[n]));
                    }
                    // ISTD and Calibration first rewrite the name and comment columns. They then
                    // read column num+2 back into the data, so a user's formula there is kept and
                    // applied.
                    istdCells[0, num + 2].Value = sample.Name;
                    for (int q = 0; q < sample.Data.Count; q++)
                    {
                        istdCells[q + 1, 2].Formula = sample.Data[q].Comment;
                        istdCells[q + 1, 1].Formula = sample.Data[q].Compound.Name;

                        sample.Data[q].ISTD = istdCells[q + 1, num + 2].Formula;

                    }
                    calibrationCells[0, num + 2].Value = sample.Name;
                    for (int a = 0; a < sample.Data.Count; a++)
                    {
                        calibrationCells[a + 1, 2].Formula = sample.Data[a].Comment;
                        calibrationCells[a + 1, 1].Formula = sample.Data[a].Compound.Name;

                        sample.Data[a].Calib = calibrationCells[a + 1, num + 2].Formula;

                    }
                    num++;

                }
            }
            finally
            {
                workbookView.ReleaseLock();
            }

            // Runs after the lock is released so the compound list reflects the new windows and
            // results.
            UIManager.Instance.UpdateCompoundListParam();
        }

        /// <summary>
        /// Trains from checked chromatograms. Mode 0 stops with a message, mode 2 runs the metadata
        /// training, and any other mode exports the targets to a JSON file, runs the training
        /// process off the UI thread and reports the result. The confirmation dialog defaults to
        /// No.
        /// </summary>
        private async void ButtonAITrain_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.Load();
            int trainMode = AppConfig.GetAiTrainMode();
            if (trainMode == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "AI Train / Meta Train is disabled in Config.",
                    "Training disabled",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // The assistant message goes out before the mode split and names meta_train only for
            // mode 2.
            CopilotService.ShowMessage(trainMode == 2 ? "meta_train" : "ai_train", this);

            if (trainMode == 2)
            {
                await RunMetadataTrainModeAsync();
                return;
            }

            System.Windows.Forms.DialogResult startConfirm = System.Windows.Forms.MessageBox.Show(
                "Checked chromatograms with peak ranges are positive examples.\n" +
                "Checked chromatograms without peak ranges are negative examples.\n" +
                "Do you want to run AI Train?",
                "AI training setup check",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button2);
            if (startConfirm != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            // With no targets nothing is exported, so nothing needs cleaning up.
            List<CompoundData> targets = GetAiTrainingTargetCompounds();
            if (targets.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "There are no checked chromatograms to train. Check the required rows and specify at least one positive peak range.",
                    "AI training",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            string modelDir;
            try
            {
                modelDir = GetAiModelDirectory();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Could not create the ONNX output folder.\nCheck the ONNX folder in Help > Config.\n\n" + ex.Message,
                    "AI training",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            string inputPath;
            int trainRecordCount;
            int trainCompoundCount;
            try
            {
                // Export failures are shown and end the click. After this point inputPath is
                // assigned, so the finally block below can always delete it.
                inputPath = ExportSelectedTrainingJson(targets, GetAiWorkDirectory(), out trainRecordCount, out trainCompoundCount);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message,
                    "AI training",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Both buttons are disabled and the taskbar shows busy before the await. The finally
            // block re-enables them, and RefreshAiButtonAvailability then restores the "Train..."
            // label from config.
            SetAiButtonsEnabled(false);
            ButtonAITrain.Content = "Train...";
            SetTaskbarIndeterminate();
            string lossRejectText = AppConfig.config_AiRejectByLoss != 0
                ? "Loss rejection limit: " + AppConfig.config_AiMaxFinalLoss.ToString("G", CultureInfo.InvariantCulture)
                : "Loss rejection: Off";
            SetAiStatus("AI training started. Checked compounds: " + trainCompoundCount + ", Records: " + trainRecordCount + ", " + lossRejectText);

            try
            {
                // Progress<string> is created on the UI thread, so reports from the background
                // process are posted back there to SetAiStatus.
                Progress<string> progress = new Progress<string>(SetAiStatus);
                AiTrainingProcessResult processResult = await Task.Run(() => RunAiTrainingProcess(inputPath, modelDir, progress));
                // A non-zero exit code becomes an exception so that the single catch below shows
                // it. The exception message includes the log path and detail when present.
                if (processResult.ExitCode != 0)
                {
                    string failMessage = "AI training failed. Exit code: " + processResult.ExitCode;
                    if (!string.IsNullOrWhiteSpace(processResult.LogPath))
                    {
                        failMessage += "\nLog: " + processResult.LogPath;
                    }
                    if (!string.IsNullOrWhiteSpace(processResult.Detail))
                    {
                        failMessage += "\n\n" + processResult.Detail;
                    }
                    throw new InvalidOperationException(failMessage);
                }

                // A negative SavedCount is treated as not reported and falls back to the
                // checked-compound count. For example, -1 with 4 compounds shows 4.
                int savedCountForDisplay = processResult.SavedCount >= 0 ? processResult.SavedCount : trainCompoundCount;
                SetAiStatus("AI training finished. Saved: " + savedCountForDisplay + ", Rejected: " + processResult.RejectedCount + ", Skipped: " + processResult.SkippedCount + ", Folder: " + modelDir);
                System.Windows.Forms.MessageBox.Show(
                    "AI training finished.\n\n" +
                    "Saved folder: " + modelDir + "\n" +
                    "Checked compounds: " + trainCompoundCount + "\n" +
                    "Training records: " + trainRecordCount + "\n" +
                    "Models saved: " + savedCountForDisplay + "\n" +
                    "Rejected by loss: " + processResult.RejectedCount + "\n" +
                    "Skipped: " + processResult.SkippedCount,
                    "AI training",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    processResult.RejectedCount > 0 || processResult.SkippedCount > 0
                        ? System.Windows.Forms.MessageBoxIcon.Warning
                        : System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                SetAiStatus("AI training error: " + ex.Message);
                System.Windows.Forms.MessageBox.Show(
                    ex.ToString(),
                    "AI training error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // The exported training file is removed whether training succeeded or failed.
                SafeDeleteFile(inputPath);
                ClearTaskbarProgress();
                SetAiButtonsEnabled(true);
                RefreshAiButtonAvailability();
            }
        }

        /// <summary>
        /// Keeps a single inspector window. A visible one is restored if minimised and brought to
        /// front. Otherwise a new window is opened for the compound under the active cell, falling
        /// back to the first training target and then the first AI target.
        /// </summary>
        private void ButtonAIInspector_Click(object sender, RoutedEventArgs e)
        {
            if (aiInspectorWindow != null && aiInspectorWindow.IsVisible)
            {
                if (aiInspectorWindow.WindowState == WindowState.Minimized)
                {
                    aiInspectorWindow.WindowState = WindowState.Normal;
                }

                aiInspectorWindow.Activate();
                return;
            }

            CompoundData preferredTarget = GetAiInspectorTargetFromActiveCell()
                ?? GetAiTrainingTargetCompounds().FirstOrDefault()
                ?? GetAiTargetCompounds().FirstOrDefault();
            // The sample is found by reference, by looking for the sample whose Data contains the
            // chosen compound.
            Sample preferredSample = preferredTarget == null
                ? null
                : (DataManager.Instance.Samples ?? new List<Sample>())
                    .FirstOrDefault(sample => sample != null && sample.Data != null && sample.Data.Contains(preferredTarget));

            CopilotService.ShowMessage("ai_inspector", this,
                "sample", preferredSample == null ? "-" : preferredSample.Name,
                "compound", preferredTarget == null || preferredTarget.Compound == null ? "-" : preferredTarget.Compound.Name);

            aiInspectorWindow = new AiInspectorWindow(preferredTarget)
            {
                Owner = this
            };
            // Clearing the field on close lets the next click create a new window instead of
            // activating a closed one.
            aiInspectorWindow.Closed += delegate(object closedSender, EventArgs closedArgs)
            {
                aiInspectorWindow = null;
            };
            aiInspectorWindow.Show();
        }

        /// <summary>
        /// Maps the active cell to a compound. The sheet name gives the first sample column, row 0
        /// of the column gives the sample name, and on the selected row column 0 gives the compound
        /// Id and column 1 the compound name. It returns null when nothing fits or reading the
        /// sheet throws.
        /// </summary>
        private CompoundData GetAiInspectorTargetFromActiveCell()
        {
            List<Sample> orderedSamples = (DataManager.Instance.Samples ?? new List<Sample>())
                .Where(sample => sample != null && sample.Data != null)
                .OrderBy(sample => sample.Name)
                .ToList();
            if (orderedSamples.Count == 0 || workbookView == null)
            {
                return null;
            }

            int row = -1;
            int column = -1;
            int firstSampleColumn = 3;
            string sampleHeader = "";
            string rowNumberText = "";
            string compoundName = "";
            // Set only after GetLock succeeds, so the finally block never releases a lock it did
            // not take.
            bool sheetWasLocked = false;

            try
            {
                workbookView.GetLock();
                sheetWasLocked = true;

                SpreadsheetGear.IWorksheet worksheet = workbookView.ActiveWorksheet;
                // Uses the active cell and falls back to the range selection.
                SpreadsheetGear.IRange selection = workbookView.ActiveCell ?? workbookView.RangeSelection;
                if (worksheet == null || selection == null)
                {
                    return null;
                }

                row = selection.Row;
                column = selection.Column;
                firstSampleColumn = GetAiInspectorFirstSampleColumn(worksheet.Name);
                sampleHeader = GetSpreadsheetCellText(worksheet.Cells[0, column]);
                if (row > 0)
                {
                    rowNumberText = GetSpreadsheetCellText(worksheet.Cells[row, 0]);
                    compoundName = GetSpreadsheetCellText(worksheet.Cells[row, 1]);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (sheetWasLocked)
                {
                    workbookView.ReleaseLock();
                }
            }

            Sample targetSample = null;
            // For example, column 5 on the ISTD sheet minus first column 3 gives index 2, the
            // third sample by name. If the header names a different sample, the name match wins,
            // and it may be null.
            int sampleIndex = column - firstSampleColumn;
            if (sampleIndex >= 0 && sampleIndex < orderedSamples.Count)
            {
                targetSample = orderedSamples[sampleIndex];
                if (!string.IsNullOrWhiteSpace(sampleHeader) &&
                    !string.Equals(targetSample.Name, sampleHeader, StringComparison.CurrentCulture))
                {
                    targetSample = orderedSamples.FirstOrDefault(sample =>
                        string.Equals(sample.Name, sampleHeader, StringComparison.CurrentCulture));
                }
            }

            int? compoundId = null;
            // A number in column 0 becomes the compound Id. Other text leaves it null so that only
            // the name is used.
            if (int.TryParse(rowNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCompoundId))
            {
                compoundId = parsedCompoundId;
            }

            if (targetSample != null)
            {
                // Tries the row position first, because row n+1 holds compound n. It is used only
                // if that compound can be inspected.
                if (row > 0 && row <= targetSample.Data.Count)
                {
                    CompoundData byRowIndex = targetSample.Data[row - 1];
                    if (CanInspectAiCompound(byRowIndex))
                    {
                        return byRowIndex;
                    }
                }

                CompoundData byCompoundInSample = FindAiInspectorCompound(targetSample, compoundId, compoundName);
                if (byCompoundInSample != null)
                {
                    return byCompoundInSample;
                }

                // If neither row nor Id/name matches, it takes the first checked compound that can
                // be inspected, then any that can. The result can still be null.
                return targetSample.Data.FirstOrDefault(data => CanInspectAiCompound(data) && data.IsChecked)
                    ?? targetSample.Data.FirstOrDefault(CanInspectAiCompound);
            }

            // When no sample matched the column, every sample is searched in name order and the
            // first Id/name match is returned.
            if (row > 0)
            {
                foreach (Sample sample in orderedSamples)
                {
                    CompoundData byCompound = FindAiInspectorCompound(sample, compoundId, compoundName);
                    if (byCompound != null)
                    {
                        return byCompound;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the write offsets: Compound name uses num (first sample at column 1), comment
        /// and comment2 use num+1 (column 2), and all other sheets use num+2 (column 3). Sheet
        /// names are compared case-insensitively.
        /// </summary>
        private static int GetAiInspectorFirstSampleColumn(string worksheetName)
        {
            if (string.Equals(worksheetName, "Compound name", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(worksheetName, "comment", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(worksheetName, "comment2", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 3;
        }

        private static string GetSpreadsheetCellText(SpreadsheetGear.IRange cell)
        {
            if (cell == null)
            {
                return "";
            }

            object value = cell.Value;
            // A cell with no Value falls back to its Formula text. The result is trimmed and is
            // never null.
            string text = value == null ? cell.Formula : Convert.ToString(value, CultureInfo.InvariantCulture);
            return (text ?? "").Trim();
        }

        /// <summary>
        /// Looks only among compounds that can be inspected. It matches by Id first, then by exact
        /// current-culture name, and returns null if neither matches.
        /// </summary>
        private static CompoundData FindAiInspectorCompound(Sample sample, int? compoundId, string compoundName)
        {
            if (sample == null || sample.Data == null)
            {
                return null;
            }

            IEnumerable<CompoundData> eligible = sample.Data.Where(CanInspectAiCompound);
            if (compoundId.HasValue)
            {
                CompoundData byId = eligible.FirstOrDefault(data => data.Compound.Id == compoundId.Value);
                if (byId != null)
                {
                    return byId;
                }
            }

            if (!string.IsNullOrWhiteSpace(compoundName))
            {
                return eligible.FirstOrDefault(data => string.Equals(data.Compound.Name, compoundName, StringComparison.CurrentCulture));
            }

            return null;
        }

        private static bool CanInspectAiCompound(CompoundData data)
        {
            // A compound can be inspected only with a compound record and at least 10 series
            // points.
            return data != null &&
                data.Compound != null &&
                data.SeriesPoints != null &&
                data.SeriesPoints.Length >= 10;
        }

        /// <summary>
        /// Applies picks. With only Meta Pick enabled it runs the metadata pick. Otherwise it runs
        /// every unet1d_*.onnx model in the model folder on all target compounds, with metadata
        /// also used when Meta Pick is on. It then refreshes the sheets, list and chart.
        /// </summary>
        private async void ButtonAI_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.Load();
            bool aiEnabled = AppConfig.GetAiPickEnabled();
            bool useMetaPick = AppConfig.GetMetaPickEnabled();
            if (!aiEnabled && !useMetaPick)
            {
                System.Windows.Forms.MessageBox.Show(
                    "AI Pick / Meta Pick is disabled in Config.",
                    "Pick disabled",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // The message key is ai_meta_pick when both are on, ai_pick for AI only and meta_pick
            // for Meta only.
            CopilotService.ShowMessage(aiEnabled && useMetaPick ? "ai_meta_pick" : (aiEnabled ? "ai_pick" : "meta_pick"), this);

            if (!aiEnabled && useMetaPick)
            {
                await RunMetadataPickModeAsync();
                return;
            }

            List<CompoundData> selectedCompounds = GetAiTargetCompounds();
            if (selectedCompounds.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "There are no chromatograms for AI range assignment. Load sample and compound data first.",
                    "AI prediction",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            string modelDir;
            try
            {
                modelDir = GetAiModelDirectory();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Could not create the ONNX search folder.\nCheck the ONNX folder in Help > Config.\n\n" + ex.Message,
                    "AI prediction",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Only the top level of the folder is searched. A missing folder gives an empty list
            // and the message below.
            string[] modelFiles = Directory.Exists(modelDir)
                ? Directory.GetFiles(modelDir, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                : new string[0];

            if (modelFiles.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "No trained AI ONNX file was found.\nRun AI Train first.\n\nSearch folder: " + modelDir,
                    "AI prediction",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            SetAiButtonsEnabled(false);
            ButtonAI.Content = useMetaPick ? "AI/Meta..." : "AI...";
            SetTaskbarIndeterminate();
            SetAiStatus((useMetaPick ? "AI/Meta prediction" : "AI prediction") + " started. All samples/compounds: " + selectedCompounds.Count + ", Model files: " + modelFiles.Length);
            try
            {
                Progress<string> progress = new Progress<string>(SetAiStatus);
                // The main intensity threshold text is read before Task.Run and passed in, so the
                // worker receives one fixed value.
                string targetIntensityThresholdText = GetMainIntensityThresholdText();
                int updated = await Task.Run(() => ApplyOnnxPredictions(
                    selectedCompounds,
                    modelFiles,
                    progress,
                    useMetaPick,
                    targetIntensityThresholdText));

                SetAiStatus((useMetaPick ? "AI/Meta prediction" : "AI prediction") + " finished. All samples/compounds: " + selectedCompounds.Count + ", Models: " + modelFiles.Length + ", Updated: " + updated);
                // After the await this runs back on the UI thread, so sheets, compound list and
                // chart are refreshed from the updated data.
                RefreshPredictionSheets(DataManager.Instance.Samples);

                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();

                System.Windows.Forms.MessageBox.Show(
                    (useMetaPick
                        ? "AI predictions or ONNX metadata were applied.\n\n"
                        : "AI predictions were applied.\n\n") +
                    "Target chromatograms: " + selectedCompounds.Count + "\n" +
                    "Models: " + modelFiles.Length + "\n" +
                    "Updated: " + updated,
                    "AI prediction",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                SetAiStatus("AI prediction error: " + ex.Message);
                System.Windows.Forms.MessageBox.Show(
                    ex.ToString(),
                    "AI prediction error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                ClearTaskbarProgress();
                SetAiButtonsEnabled(true);
                RefreshAiButtonAvailability();
            }
        }

        /// <summary>
        /// Disabling always disables. Enabling also requires the config to allow picking or
        /// training, so a button stays off when its feature is off.
        /// </summary>
        private void SetAiButtonsEnabled(bool enabled)
        {
            AppConfig.Load();
            if (ButtonAI != null)
            {
                ButtonAI.IsEnabled = enabled && AppConfig.GetAnyPickEnabled();
            }
            if (ButtonAITrain != null)
            {
                ButtonAITrain.IsEnabled = enabled && AppConfig.GetAiTrainMode() != 0;
            }
        }

        /// <summary>
        /// The status line of the AI jobs; also the Progress&lt;string&gt; callback of the workers.
        /// </summary>
        private void SetAiStatus(string message)
        {
            // A null message shows as empty text.
            if (TextBlockAIStatus != null)
            {
                TextBlockAIStatus.Text = message ?? "";
            }
        }

        /// <summary>
        /// Creates the taskbar info on first use. ClearTaskbarProgress does nothing if it was never
        /// created.
        /// </summary>
        private void SetTaskbarIndeterminate()
        {
            if (TaskbarItemInfo == null)
            {
                TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
            }
            TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
        }

        private void ClearTaskbarProgress()
        {
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            }
        }

        /// <summary>
        /// Reloads config and sets each button's enabled state and label, which replaces the busy
        /// labels set during a run. It also sets the window title.
        /// </summary>
        private void RefreshAiButtonAvailability()
        {
            AppConfig.Load();
            bool aiPickEnabled = AppConfig.GetAiPickEnabled();
            bool metaPickEnabled = AppConfig.GetMetaPickEnabled();
            int aiTrainMode = AppConfig.GetAiTrainMode();

            if (ButtonAI != null)
            {
                ButtonAI.IsEnabled = aiPickEnabled || metaPickEnabled;
                if (aiPickEnabled && metaPickEnabled)
                {
                    ButtonAI.Content = "AI/Meta Pick";
                }
                else if (aiPickEnabled)
                {
                    ButtonAI.Content = "AI Pick";
                }
                else if (metaPickEnabled)
                {
                    ButtonAI.Content = "Meta Pick";
                }
                else
                {
                    ButtonAI.Content = "Pick disabled";
                }
            }

            if (ButtonAITrain != null)
            {
                ButtonAITrain.IsEnabled = aiTrainMode != 0;
                // Mode 2 is Meta Train, mode 1 is AI Train, and any other mode, including 0, reads
                // "Train disabled", while only 0 disables the button.
                ButtonAITrain.Content = aiTrainMode == 2
                    ? "Meta Train"
                    : (aiTrainMode == 1
                        ? "AI Train"
                        : "Train disabled");
            }

            this.Title = "Edit Sheet";
        }

        /// <summary>
        /// Changes only the enabled state of the AutoPick button.
        /// </summary>
        private void RefreshAutoPickButtonAvailability()
        {
            AppConfig.Load();
            if (ButtonAutoPick != null)
            {
                ButtonAutoPick.IsEnabled = AppConfig.GetAutoPickEnabled();
            }
        }

        /// <summary>
        /// Shows the window as "from-to min width w min" after the same swap ButtonAutoPick_Click
        /// uses. For example, from 5, to 2 and width 0.5 display "2-5min width 0.5min".
        /// </summary>
        private void RefreshAutoPickRangeDisplay()
        {
            AppConfig.Load();
            if (TextBlockAutoPickRange == null)
            {
                return;
            }

            double fromMin = AppConfig.GetAutoPickFromMin();
            double toMin = AppConfig.GetAutoPickToMin();
            if (fromMin > toMin)
            {
                double swap = fromMin;
                fromMin = toMin;
                toMin = swap;
            }

            double widthMin = AppConfig.GetAutoPickWidthMin();
            TextBlockAutoPickRange.Text = FormatAutoPickNumber(fromMin) + "-"
                + FormatAutoPickNumber(toMin) + "min width "
                + FormatAutoPickNumber(widthMin) + "min";
        }

        /// <summary>
        /// Uses general format with the invariant culture, so the decimal separator is always '.'.
        /// </summary>
        private static string FormatAutoPickNumber(double value)
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }
    }
}
