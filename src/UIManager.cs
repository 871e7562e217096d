using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Joins the main window's sample list, compound list and chart, so any window can refresh
    /// them after it changes the data.
    /// </summary>
    internal class UIManager
    {
        private static UIManager instance;

        public static UIManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UIManager();
                }
                return instance;
            }
        }

        private UIManager()
        {
        }

        public Action<string> OperationStatusUpdater { get; set; }
        public WpfSampleView SampleView { get; set; }
        public WpfCompoundView CompoundView { get; set; }
        public LightningChart ChartSingle { get; set; }
        public PointLineSeries LineSeriesSingle { get; set; }
        public double SmoothSigma { get; set; } = AppConfig.GetSmoothSigma();

        /// <summary>The main window's intensity-threshold box.</summary>
        public TextBox threshold;

        /// <summary>The samples selected in the sample list; null without a list.</summary>
        public List<Sample> CurrentSelectedSamples
        {
            get { return SampleView == null ? null : SampleView.SelectedSamples; }
        }

        /// <summary>Shows DataManager's samples again and raises the sample view's SamplesLoaded.</summary>
        public void UpdateSampleList()
        {
            if (SampleView != null)
                SampleView.Update(DataManager.Instance.Samples);
            UpdateCompoundListParam();
        }

        /// <summary>Shows the compounds of the selected samples with their current values.</summary>
        public void UpdateCompoundListParam()
        {
            if (CompoundView != null)
                CompoundView.Update(CurrentSelectedSamples ?? new List<Sample>());
        }

        /// <summary>
        /// Draws the selected compound's chromatogram of each selected sample, with its integrated
        /// areas.
        /// </summary>
        public void UpdateChartSingle()
        {
        }
    }
}
