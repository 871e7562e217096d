/*
 * Builds Window2's toolbar, its IsChecked bulk buttons and its spreadsheet view in code, and
 * supplies helpers that turn per-area text into CompoundData areas and copy sample data into named
 * workbook sheets. InitializeComponent must run before RefreshPredictionSheets, because it is what
 * creates workbookView. ApplyAreaRangeText parses range text, uses GetIndexedText to pick an area
 * value and threshold for each range index, normalizes both and rebuilds data.Areas.
 * RefreshPredictionSheets fills eight sheets under the view's lock, one column per sample in name
 * order. It colors each range cell by the most pressing Ja state among that row's areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Security.Cryptography;
using SpreadsheetGear;
using System.Windows.Threading;
using System.Dynamic;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window2.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        // The controls InitializeComponent builds in code (there is no Window2.xaml).
        private SpreadsheetGear.Windows.Controls.WorkbookView workbookView;
        private Button ButtonReflect;
        private Button ButtonAutoPick;
        private Button ButtonAI;
        private Button ButtonAIInspector;
        private Button ButtonAITrain;
        private Border IsCheckedTools;
        private TextBlock TextBlockAIStatus;
        private TextBlock TextBlockAutoPickRange;
        private TextBox TextboxUpdate;
        /// <summary>
        /// Guards InitializeComponent, so a second call returns at once instead of building a
        /// second set of controls.
        /// </summary>
        private bool _contentLoaded;

        /// <summary>
        /// Fourteen text metadata key names, kept in a fixed order.
        /// </summary>
        private static readonly string[] OnnxTextMetadataKeys =
        {
            "Comment", "Comment2",
            "Q1", "Q2", "Q3",
            "Chromato_color", "ISTD", "Area_value", "Intensity_threshold", "Calib",
            "IsChecked", "Range_Start_End", "Start", "End"
        };

        /// <summary>
        /// Immutable outcome record: a null detail or log path is stored as an empty string, so
        /// readers never need a null check on them.
        /// </summary>
        private sealed class AiTrainingProcessResult
        {
            public AiTrainingProcessResult(int exitCode, string detail, string logPath, int savedCount, int rejectedCount, int skippedCount)
            {
                ExitCode = exitCode;
                Detail = detail ?? "";
                LogPath = logPath ?? "";
                SavedCount = savedCount;
                RejectedCount = rejectedCount;
                SkippedCount = skippedCount;
            }

            public int ExitCode { get; private set; }
            public string Detail { get; private set; }
            public string LogPath { get; private set; }
            public int SavedCount { get; private set; }
            public int RejectedCount { get; private set; }
            public int SkippedCount { get; private set; }
        }

        /// <summary>
        /// Path and compound name become empty strings when null, and a null dictionary becomes a
        /// new empty one, so TextMetadata is never null; a non-null dictionary is stored as the
        /// same reference, not copied.
        /// </summary>
        private sealed class OnnxMetadataUpdate
        {
            public OnnxMetadataUpdate(string path, string compoundName, bool createIfMissing, Dictionary<string, string> textMetadata)
            {
                Path = path ?? "";
                CompoundName = compoundName ?? "";
                CreateIfMissing = createIfMissing;
                TextMetadata = textMetadata ?? new Dictionary<string, string>();
            }

            public string Path { get; private set; }
            public string CompoundName { get; private set; }
            public bool CreateIfMissing { get; private set; }
            public Dictionary<string, string> TextMetadata { get; private set; }
        }

        private class AiPredictionRange
        {
            public double TimeFrom { get; set; }
            public double TimeTo { get; set; }
        }

        /// <summary>
        /// An index pair with a score; nothing here enforces Start &lt;= End.
        /// </summary>
        private class ScoredIndexRange
        {
            public int Start { get; set; }
            public int End { get; set; }
            public double Score { get; set; }
        }

        /// <summary>
        /// Explicit values fix each scope's integer value independently of the member order.
        /// </summary>
        private enum IsCheckedBulkScope
        {
            All = 0,
            Rows = 1,
            Columns = 2,
        }

        /// <summary>
        /// Both top-docked panels are added before the workbook view, so the view, as the
        /// DockPanel's last child, fills the space that remains under the two bars.
        /// </summary>
        public void InitializeComponent()
        {
            if ( _contentLoaded )
            {
                return;
            }
            _contentLoaded = true;

            DockPanel root = new DockPanel();

            StackPanel toolBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            DockPanel.SetDock(toolBar, Dock.Top);

            ButtonReflect = new Button { Content = "Reflect", Margin = new Thickness(2) };
            ButtonReflect.Click += ButtonReflect_Click;
            toolBar.Children.Add(ButtonReflect);

            ButtonAutoPick = new Button { Content = "AutoPick", Margin = new Thickness(2) };
            ButtonAutoPick.Click += ButtonAutoPick_Click;
            toolBar.Children.Add(ButtonAutoPick);

            TextBlockAutoPickRange = new TextBlock { Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            toolBar.Children.Add(TextBlockAutoPickRange);

            ButtonAITrain = new Button { Content = "AI Train", Margin = new Thickness(2) };
            ButtonAITrain.Click += ButtonAITrain_Click;
            toolBar.Children.Add(ButtonAITrain);

            ButtonAI = new Button { Content = "AI", Margin = new Thickness(2) };
            ButtonAI.Click += ButtonAI_Click;
            toolBar.Children.Add(ButtonAI);

            ButtonAIInspector = new Button { Content = "AI Inspector", Margin = new Thickness(2) };
            ButtonAIInspector.Click += ButtonAIInspector_Click;
            toolBar.Children.Add(ButtonAIInspector);

            Button buttonSave = new Button { Content = "Save", Margin = new Thickness(2) };
            buttonSave.Click += Button_save_Click;
            toolBar.Children.Add(buttonSave);

            TextboxUpdate = new TextBox { MinWidth = 80, Margin = new Thickness(2) };
            toolBar.Children.Add(TextboxUpdate);

            TextBlockAIStatus = new TextBlock { Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            toolBar.Children.Add(TextBlockAIStatus);

            root.Children.Add(toolBar);

            StackPanel isCheckedPanel = new StackPanel { Orientation = Orientation.Horizontal };
            isCheckedPanel.Children.Add(CreateIsCheckedButton("All On", IsCheckedAllOn_Click));
            isCheckedPanel.Children.Add(CreateIsCheckedButton("All Off", IsCheckedAllOff_Click));
            isCheckedPanel.Children.Add(CreateIsCheckedButton("Row On", IsCheckedRowOn_Click));
            isCheckedPanel.Children.Add(CreateIsCheckedButton("Row Off", IsCheckedRowOff_Click));
            isCheckedPanel.Children.Add(CreateIsCheckedButton("Column On", IsCheckedColumnOn_Click));
            isCheckedPanel.Children.Add(CreateIsCheckedButton("Column Off", IsCheckedColumnOff_Click));

            IsCheckedTools = new Border { Child = isCheckedPanel, Margin = new Thickness(4) };
            DockPanel.SetDock(IsCheckedTools, Dock.Top);
            root.Children.Add(IsCheckedTools);

            workbookView = new SpreadsheetGear.Windows.Controls.WorkbookView();
            root.Children.Add(workbookView);

            Content = root;
        }

        /// <summary>
        /// Shared factory for the six IsChecked buttons, so they all get the same margin and differ
        /// only in caption and click handler.
        /// </summary>
        private static Button CreateIsCheckedButton(string caption, RoutedEventHandler handler)
        {
            Button button = new Button { Content = caption, Margin = new Thickness(2) };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Returns false without touching data when data is null, or when the range text is blank
        /// and clearWhenEmpty is off; otherwise it replaces all areas and returns true.
        /// </summary>
        private static bool ApplyAreaRangeText(
            CompoundData data,
            string rangeText,
            string areaValueText,
            string thresholdText,
            bool clearWhenEmpty)
        {
            if ( data == null )
            {
                return false;
            }

            if ( ( rangeText == null || rangeText.Trim().Length == 0 ) && !clearWhenEmpty )
            {
                return false;
            }

            if ( data.Areas == null )
            {
                data.Areas = new List<AreaData>();
            }

            // Fallbacks come from the first entry (index 0) of each text, or from the compound's
            // current value when that text is blank; later indexes that have no entry of their own
            // reuse them.
            string fallbackArea = CompoundData.NormalizeAreaValueForUse(GetIndexedText(areaValueText, 0, data.Area_value));
            string fallbackThreshold = NormalizeThreshold(GetIndexedText(thresholdText, 0, data.Intensity_threshold));

            List<Tuple<double, double>> ranges = ParseAreaRanges(rangeText);
            // Old areas are dropped before parsing results are applied, so the result never mixes
            // old and new ranges.
            data.Areas.Clear();
            if ( ranges.Count == 0 )
            {
                // No parsable ranges means the compound is reset through ClearAreas, still
                // carrying the fallback threshold and area value.
                data.ClearAreas(fallbackThreshold, fallbackArea);
                return true;
            }

            int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
            // Ranges past the configured maximum are silently dropped. Example: three ranges with
            // area text "1:A;2:B" give A and B for the first two ranges; index 2 finds no key 3
            // and only two entries, so it falls back to A.
            for ( int i = 0; i < ranges.Count && i < maxAreaCount; i++ )
            {
                string area = CompoundData.NormalizeAreaValueForUse(GetIndexedText(areaValueText, i, fallbackArea));
                string threshold = NormalizeThreshold(GetIndexedText(thresholdText, i, fallbackThreshold));
                data.AddArea(ranges[i].Item1, ranges[i].Item2, threshold, area);
            }

            // Pushes the rebuilt areas into the compound's summary fields; this step runs only
            // when at least one range was added.
            data.ApplyAreasToSummary();
            return true;
        }

        /// <summary>
        /// Picks the entry for a zero-based index from text whose entries are separated by ';' or
        /// new lines, and which may be keyed as "n:value" with n 1-based. Blank text returns the
        /// fallback.
        /// </summary>
        private static string GetIndexedText(string text, int index, string fallback)
        {
            if ( string.IsNullOrWhiteSpace(text) )
            {
                return fallback ?? "";
            }

            // Full-width semicolons and ideographic commas count as separators, and CR is turned
            // into LF, so Japanese-typed and Windows-pasted lists split the same way.
            string normalized = text.Replace("；", ";").Replace("、", ";").Replace("\r", "\n");
            string[] parts = normalized.Split(new char[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A single entry with no colon is returned whole for every index, so one plain value
            // applies to all areas.
            if ( parts.Length <= 1 && !normalized.Contains(":") )
            {
                return text.Trim();
            }

            List<string> ordered = new List<string>();
            foreach ( string part in parts )
            {
                string trimmed = part.Trim();
                int colon = trimmed.IndexOf(':');
                if ( colon >= 0 )
                {
                    string key = trimmed.Substring(0, colon).Trim();
                    string value = trimmed.Substring(colon + 1).Trim();
                    int parsedKey;
                    // Example: "2:5;1:3" at index 0 checks key 2 first and queues "5", then
                    // matches key 1 and returns "3".
                    if ( int.TryParse(key, out parsedKey) && parsedKey == index + 1 )
                    {
                        return value;
                    }
                    // Keyed entries that do not match, including those with non-numeric keys,
                    // still join the positional list as their value part, so keyed and unkeyed
                    // entries can mix.
                    ordered.Add(value);
                }
                else
                {
                    ordered.Add(trimmed);
                }
            }

            // Positional lookup: the index-th entry in the order written, or the fallback when
            // there are too few entries.
            if ( index >= 0 && index < ordered.Count )
            {
                return ordered[index];
            }

            return fallback ?? "";
        }

        /// <summary>
        /// Returns the number in invariant form, e.g. "1e3" becomes "1000"; text that does not
        /// parse, including null or empty, becomes "0".
        /// </summary>
        private static string NormalizeThreshold(string text)
        {
            double value;
            if ( TryParseDoubleFlexible(text, out value) )
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
            return "0";
        }

        /// <summary>
        /// Invariant culture is tried first and the current culture second, so "1.5" is read as 1.5
        /// even where the comma is the decimal separator; null is treated as empty and fails.
        /// </summary>
        private static bool TryParseDoubleFlexible(string text, out double value)
        {
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    || double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Midpoint values round away from zero, so 2.5 with 0 digits gives "3" and -2.5 gives
        /// "-3", not the banker's rounding result.
        /// </summary>
        private static string FormatDouble(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Severity runs "1" &gt; "2" &gt; "3" &gt; "4": the first "1" returns at once, and
        /// otherwise the highest state seen wins, e.g. areas "3" and "2" give "2". When no area has
        /// one of these four values, the compound's own Ja is returned.
        /// </summary>
        private static string GetWorstJaState(CompoundData data)
        {
            List<AreaData> areas = GetSheetAreas(data);
            bool hasNotBackToBaseline = false;
            bool hasOk = false;
            bool hasNoPeak = false;
            foreach ( AreaData area in areas )
            {
                if ( area.Ja == "1" )
                {
                    return "1";
                }
                else if ( area.Ja == "2" )
                {
                    hasNotBackToBaseline = true;
                }
                else if ( area.Ja == "3" )
                {
                    hasOk = true;
                }
                else if ( area.Ja == "4" )
                {
                    hasNoPeak = true;
                }
            }
            if ( hasNotBackToBaseline )
            {
                return "2";
            }
            if ( hasOk )
            {
                return "3";
            }
            if ( hasNoPeak )
            {
                return "4";
            }
            return data.Ja;
        }

        /// <summary>
        /// Any other value, including null, paints the cell white, which also clears a color left
        /// from an earlier refresh.
        /// </summary>
        private static void SetRangeCellColor(SpreadsheetGear.IRange cell, string ja)
        {
            switch ( ja )
            {
                case "1":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 220, 220);
                    break;
                case "2":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 210);
                    break;
                case "3":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(230, 255, 230);
                    break;
                case "4":
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(200, 200, 200);
                    break;
                default:
                    cell.Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                    break;
            }
        }

        /// <summary>
        /// Writes into the workbook the view already holds; workbookView must already exist, and
        /// each sheet named below is looked up by its exact name.
        /// </summary>
        private void RefreshPredictionSheets(List<Sample> samples)
        {
            // The lock is released in the finally block, so an exception while writing cannot
            // leave the view locked.
            workbookView.GetLock();
            try
            {
                // Workbook を新規作成するのではなく、既存の Workbook に対して各シートを埋める。
                IWorkbook currentBook = workbookView.ActiveWorkbook;
                IWorksheet rangeStartSheet = currentBook.Worksheets["Range Start - End"];
                IWorksheet commentSheet = currentBook.Worksheets["comment"];
                IWorksheet comment2Sheet = currentBook.Worksheets["comment2"];
                IWorksheet istdSheet = currentBook.Worksheets["ISTD"];
                IWorksheet calibSheet = currentBook.Worksheets["Calibration"];
                IWorksheet areaValueSheet = currentBook.Worksheets["Area_value"];
                IWorksheet thresholdSheet = currentBook.Worksheets["Intensity_threshold"];
                IWorksheet isCheckedSheet = currentBook.Worksheets["IsChecked"];

                IRange rangeStartCells = rangeStartSheet.Cells;
                IRange commentCells = commentSheet.Cells;
                IRange comment2Cells = comment2Sheet.Cells;
                IRange istdCells = istdSheet.Cells;
                IRange calibCells = calibSheet.Cells;
                IRange areaValueCells = areaValueSheet.Cells;
                IRange thresholdCells = thresholdSheet.Cells;
                IRange isCheckedCells = isCheckedSheet.Cells;

                // ヘッダーを更新
                WriteTwoColumnSheetHeaders(commentCells);
                WriteTwoColumnSheetHeaders(comment2Cells);
                WriteThreeColumnSheetHeaders(rangeStartCells);
                WriteThreeColumnSheetHeaders(istdCells);
                WriteThreeColumnSheetHeaders(calibCells);
                WriteThreeColumnSheetHeaders(areaValueCells);
                WriteThreeColumnSheetHeaders(thresholdCells);
                WriteThreeColumnSheetHeaders(isCheckedCells);

                // Advances only for samples that are actually written, so skipped null samples
                // leave no empty column.
                int sampleIndex = 0;

                // Null samples sort first under a null key and are then skipped, so sheet columns
                // follow name order.
                foreach ( Sample sample in samples.OrderBy(a => a?.Name) )
                {
                    if ( sample == null || sample.Data == null )
                    {
                        continue;
                    }

                    // The two comment sheets have two fixed columns (ID, Compound name) and the
                    // others have three, so sample 0 lands in column 2 or 3 respectively.
                    int twoColumnSheetColumn = sampleIndex + 2;
                    int threeColumnSheetColumn = sampleIndex + 3;

                    // サンプル名をヘッダーに
                    rangeStartCells[0, threeColumnSheetColumn].Formula = sample.Name;
                    commentCells[0, twoColumnSheetColumn].Formula = sample.Name;
                    comment2Cells[0, twoColumnSheetColumn].Formula = sample.Name;
                    istdCells[0, threeColumnSheetColumn].Formula = sample.Name;
                    calibCells[0, threeColumnSheetColumn].Formula = sample.Name;
                    areaValueCells[0, threeColumnSheetColumn].Formula = sample.Name;
                    thresholdCells[0, threeColumnSheetColumn].Formula = sample.Name;
                    isCheckedCells[0, threeColumnSheetColumn].Formula = sample.Name;

                    for ( int r = 0; r < sample.Data.Count; r++ )
                    {
                        CompoundData data = sample.Data[r];
                        if ( data == null || data.Compound == null )
                        {
                            continue;
                        }

                        // Row 0 holds headers, so compound r goes to row r+1; a skipped compound
                        // leaves its row untouched, keeping rows aligned by index in sample.Data.
                        int dataRow = r + 1;
                        WriteTwoColumnSheetRow(commentCells, dataRow, data);
                        WriteTwoColumnSheetRow(comment2Cells, dataRow, data);
                        WriteThreeColumnSheetRow(rangeStartCells, dataRow, data);
                        WriteThreeColumnSheetRow(istdCells, dataRow, data);
                        WriteThreeColumnSheetRow(calibCells, dataRow, data);
                        WriteThreeColumnSheetRow(areaValueCells, dataRow, data);
                        WriteThreeColumnSheetRow(thresholdCells, dataRow, data);
                        // The fixed ID and name columns are rewritten for every sample, so when
                        // samples list compounds differently the values of the last sample written
                        // remain.
                        WriteThreeColumnSheetRow(isCheckedCells, dataRow, data);

                        // Range Start - End
                        rangeStartCells[dataRow, threeColumnSheetColumn].Formula = FormatAreaRanges(data, 3);
                        commentCells[dataRow, twoColumnSheetColumn].Formula = data.Comment;
                        comment2Cells[dataRow, twoColumnSheetColumn].Formula = data.Comment2;

                        // ISTD
                        istdCells[dataRow, threeColumnSheetColumn].Formula = data.ISTD;

                        // Calib
                        calibCells[dataRow, threeColumnSheetColumn].Formula = data.Calib;

                        // Area_value: joined from all areas
                        areaValueCells[dataRow, threeColumnSheetColumn].Formula = FormatAreaStrings(data, a => a.Area_value);

                        // Intensity_threshold: joined from all areas
                        thresholdCells[dataRow, threeColumnSheetColumn].Formula = FormatAreaStrings(data, a => a.Intensity_threshold);

                        // IsChecked
                        isCheckedCells[dataRow, threeColumnSheetColumn].Value = data.IsChecked;

                        // 行内のエリアすべてを精査し最も注目すべき状態で色を付ける
                        SetRangeCellColor(rangeStartCells[dataRow, threeColumnSheetColumn], GetWorstJaState(data));
                    }

                    // Moves to the next sample column only after a sample's rows are done.
                    sampleIndex += 1;
                }
            }
            finally
            {
                workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Headers for the comment and comment2 sheets, whose sample columns start at column 2.
        /// </summary>
        private static void WriteTwoColumnSheetHeaders(SpreadsheetGear.IRange cells)
        {
            cells[0, 0].Formula = "ID";
            cells[0, 1].Formula = "Compound name";
        }

        /// <summary>
        /// Headers for the other six sheets; the extra third column holds the compound comment, so
        /// sample columns start at column 3.
        /// </summary>
        private static void WriteThreeColumnSheetHeaders(SpreadsheetGear.IRange cells)
        {
            cells[0, 0].Formula = "ID";
            cells[0, 1].Formula = "Compound name";
            cells[0, 2].Formula = "comment";
        }

        private static void WriteTwoColumnSheetRow(SpreadsheetGear.IRange cells, int row, CompoundData data)
        {
            cells[row, 0].Formula = Convert.ToString(data.Compound.Id);
            cells[row, 1].Formula = data.Compound.Name;
        }

        /// <summary>
        /// Also repeats the compound's Comment in column 2, which places the comment beside the ID
        /// in each three-column sheet.
        /// </summary>
        private static void WriteThreeColumnSheetRow(SpreadsheetGear.IRange cells, int row, CompoundData data)
        {
            cells[row, 0].Formula = Convert.ToString(data.Compound.Id);
            cells[row, 1].Formula = data.Compound.Name;
            cells[row, 2].Formula = data.Comment;
        }
    }
}
