// Stands in for SpreadsheetGear's WPF workbook control. It holds one workbook, its active sheet and
// selection, the workbook-set lock, and raises the change, selection and calculation events. It
// draws no grid: it shows the sheet tabs and a line about the active sheet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace SpreadsheetGear.Windows.Controls
{
    public class RangeChangedEventArgs : EventArgs
    {
        public RangeChangedEventArgs(IRange range)
        {
            Range = range;
        }

        public IRange Range { get; private set; }
    }

    public class RangeSelectionChangedEventArgs : EventArgs
    {
        public RangeSelectionChangedEventArgs(IRange rangeSelection)
        {
            RangeSelection = rangeSelection;
        }

        public IRange RangeSelection { get; private set; }
    }

    public class CalculateEventArgs : EventArgs
    {
    }

    public class WorkbookView : ContentControl
    {
        private readonly WorkbookSet workbookSet;
        private readonly Workbook workbook;
        private readonly Dictionary<Worksheet, Area[]> selections = new Dictionary<Worksheet, Area[]>();
        private readonly Dictionary<Worksheet, Area> pendingChanges = new Dictionary<Worksheet, Area>();
        private readonly ListBox tabs = new ListBox();
        private readonly TextBlock status = new TextBlock();
        private readonly TextBox goTo = new TextBox();
        private Worksheet activeSheet;
        private int lockDepth;
        private bool calculatePending;
        private bool selectionPending;
        private bool refreshingTabs;
        private bool refreshQueued;

        public WorkbookView()
        {
            workbookSet = new WorkbookSet();
            workbook = workbookSet.AddWorkbook();
            activeSheet = (Worksheet)workbook.Worksheets[0];
            workbook.Changed += OnCellsChanged;
            workbookSet.Calculated += OnCalculated;

            tabs.SelectionChanged += OnTabSelected;
            FrameworkElementFactory tabPanel = new FrameworkElementFactory(typeof(StackPanel));
            tabPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            tabs.ItemsPanel = new ItemsPanelTemplate(tabPanel);
            status.Margin = new Thickness(6);
            status.TextWrapping = TextWrapping.Wrap;
            goTo.Margin = new Thickness(6, 0, 6, 0);
            goTo.ToolTip = "Select cells by address (for example C5 or B2:D9) and press Enter";
            goTo.KeyDown += OnGoToKeyDown;
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(tabs, Dock.Bottom);
            DockPanel.SetDock(goTo, Dock.Top);
            panel.Children.Add(tabs);
            panel.Children.Add(goTo);
            panel.Children.Add(status);
            Content = panel;
            Loaded += (sender, args) => ScheduleRefresh();
        }

        public event EventHandler<RangeSelectionChangedEventArgs> RangeSelectionChanged;

        public event EventHandler<RangeChangedEventArgs> RangeChanged;

        public event EventHandler<CalculateEventArgs> Calculate;

        public IWorkbookSet ActiveWorkbookSet
        {
            get { return workbookSet; }
        }

        public IWorkbook ActiveWorkbook
        {
            get { return workbook; }
        }

        public IWorksheet ActiveWorksheet
        {
            get
            {
                return activeSheet;
            }

            set
            {
                Worksheet sheet = value as Worksheet;
                if (sheet == null || sheet.Owner != workbook)
                {
                    throw new ArgumentException("The worksheet must belong to this view's workbook.", "value");
                }

                if (sheet == activeSheet)
                {
                    return;
                }

                activeSheet = sheet;
                SelectionChanged();
            }
        }

        public IRange ActiveCell
        {
            get
            {
                Area first = SelectionOf(activeSheet)[0];
                return new Range(activeSheet, new Area(first.R1, first.C1, first.R1, first.C1));
            }
        }

        public IRange RangeSelection
        {
            get { return new Range(activeSheet, SelectionOf(activeSheet)); }
        }

        // There is no in-cell editor in this stand-in.
        public bool IsEditing
        {
            get { return false; }
        }

        public void EndEdit()
        {
        }

        // Locks the workbook set for this thread (re-entrant). Events caused while it is held are
        // raised when the outermost lock is released.
        public void GetLock()
        {
            Monitor.Enter(workbookSet.SyncRoot);
            lockDepth++;
        }

        public void ReleaseLock()
        {
            if (lockDepth == 0)
            {
                return;
            }

            lockDepth--;
            Monitor.Exit(workbookSet.SyncRoot);
            if (lockDepth == 0)
            {
                RaisePending();
            }
        }

        private Area[] SelectionOf(Worksheet sheet)
        {
            Area[] selection;
            return selections.TryGetValue(sheet, out selection) ? selection : new[] { new Area(0, 0, 0, 0) };
        }

        private void OnGoToKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            try
            {
                selections[activeSheet] = Area.Parse(goTo.Text);
                goTo.Background = null;
                SelectionChanged();
            }
            catch (ArgumentException)
            {
                goTo.Background = System.Windows.Media.Brushes.MistyRose;
            }
        }

        private void SelectionChanged()
        {
            selectionPending = true;
            if (lockDepth == 0)
            {
                RaisePending();
            }
        }

        private void OnCellsChanged(Worksheet sheet, Area area)
        {
            Area known;
            pendingChanges[sheet] = pendingChanges.TryGetValue(sheet, out known) ? known.Union(area) : area;
            if (lockDepth == 0)
            {
                RaisePending();
            }
        }

        private void OnCalculated(object sender, EventArgs e)
        {
            calculatePending = true;
            if (lockDepth == 0)
            {
                RaisePending();
            }
        }

        private void RaisePending()
        {
            List<KeyValuePair<Worksheet, Area>> changes = new List<KeyValuePair<Worksheet, Area>>(pendingChanges);
            pendingChanges.Clear();
            bool calculated = calculatePending;
            bool selection = selectionPending;
            calculatePending = false;
            selectionPending = false;

            EventHandler<RangeChangedEventArgs> changed = RangeChanged;
            if (changed != null)
            {
                foreach (KeyValuePair<Worksheet, Area> change in changes)
                {
                    changed(this, new RangeChangedEventArgs(new Range(change.Key, change.Value)));
                }
            }

            EventHandler<CalculateEventArgs> calculate = Calculate;
            if (calculated && calculate != null)
            {
                calculate(this, new CalculateEventArgs());
            }

            EventHandler<RangeSelectionChangedEventArgs> selectionChanged = RangeSelectionChanged;
            if (selection && selectionChanged != null)
            {
                selectionChanged(this, new RangeSelectionChangedEventArgs(RangeSelection));
            }

            if (changes.Count > 0 || selection)
            {
                ScheduleRefresh();
            }
        }

        // The display is brought up to date once the dispatcher is idle, not on every cell write.
        private void ScheduleRefresh()
        {
            if (refreshQueued)
            {
                return;
            }

            refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(RefreshDisplay), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshDisplay()
        {
            refreshQueued = false;
            refreshingTabs = true;
            try
            {
                tabs.Items.Clear();
                for (int i = 0; i < workbook.Worksheets.Count; i++)
                {
                    tabs.Items.Add(workbook.Worksheets[i].Name);
                    if (workbook.Worksheets[i] == activeSheet)
                    {
                        tabs.SelectedIndex = i;
                    }
                }
            }
            finally
            {
                refreshingTabs = false;
            }

            int rows = activeSheet.RowNumbers().Count;
            int columns = activeSheet.LastUsedColumn() + 1;
            IRange cell = ActiveCell;
            status.Text = string.Format(
                CultureInfo.CurrentCulture,
                "{0}: {1} rows and {2} columns hold data. Selection {3}; {4} = {5}. This stand-in does not draw the grid.",
                activeSheet.Name,
                rows,
                columns,
                RangeSelection.Address,
                cell.Address,
                cell.Text);
        }

        private void OnTabSelected(object sender, SelectionChangedEventArgs e)
        {
            if (refreshingTabs || tabs.SelectedIndex < 0 || tabs.SelectedIndex >= workbook.Worksheets.Count)
            {
                return;
            }

            ActiveWorksheet = workbook.Worksheets[tabs.SelectedIndex];
        }
    }
}
