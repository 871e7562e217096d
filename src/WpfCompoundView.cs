using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// The compound list of the main window: the compounds of the selected samples. Selecting a
    /// compound redraws the chart; an edit of Comment2 in the list goes to the compound through
    /// its binding.
    /// </summary>
    public class WpfCompoundView
    {
        private readonly ListView listView;

        public WpfCompoundView(ListView listView)
        {
            this.listView = listView;
            listView.SelectionChanged += (sender, e) => UIManager.Instance.UpdateChartSingle();
        }

        public CompoundData SelectedCompound
        {
            get { return listView.SelectedItem as CompoundData; }
        }

        /// <summary>
        /// Lists the compounds of the samples and keeps the selected compound (by Id) when it is
        /// still there.
        /// </summary>
        public void Update(List<Sample> samples)
        {
            CompoundData selected = SelectedCompound;
            List<CompoundData> rows = samples.Where(s => s != null && s.Data != null).SelectMany(s => s.Data).Where(d => d != null).ToList();
            listView.ItemsSource = rows;
            if (selected != null && selected.Compound != null)
                listView.SelectedItem = rows.FirstOrDefault(d => d == selected) ?? rows.FirstOrDefault(d => d.Compound != null && d.Compound.Id == selected.Compound.Id);
        }
    }
}
