using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// The sample list of the main window: shows DataManager's samples; a change of the selection
    /// refreshes the compound list.
    /// </summary>
    public class WpfSampleView
    {
        private readonly ListView listView;

        public event EventHandler SamplesLoaded;

        public WpfSampleView(ListView listView)
        {
            this.listView = listView;
            listView.SelectionChanged += (sender, e) => UIManager.Instance.UpdateCompoundListParam();
        }

        public List<Sample> SelectedSamples
        {
            get { return listView.SelectedItems.OfType<Sample>().ToList(); }
        }

        /// <summary>
        /// Shows the loaded samples again, keeps the selection of those still there (or selects
        /// all), and raises SamplesLoaded.
        /// </summary>
        public void Update(List<Sample> samples)
        {
            List<Sample> selected = SelectedSamples;
            listView.ItemsSource = null;
            listView.ItemsSource = samples.Where(s => s != null).ToList();
            List<Sample> keep = selected.Where(samples.Contains).ToList();
            foreach (Sample sample in keep.Count > 0 ? keep : samples.Where(s => s != null))
                listView.SelectedItems.Add(sample);
            SamplesLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
