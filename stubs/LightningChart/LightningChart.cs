// Stands in for the charting library's LightningChart control (Arction.Wpf.Charting), which no
// registry serves. It is a blank WPF control: it keeps what the code sets and draws nothing.
using System.Windows.Controls;
using Arction.Wpf.Charting.Fills;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting
{
    public class LightningChart : Control
    {
        private int updateDepth;

        /// <summary>The deployment key last registered; it is only kept.</summary>
        public static string DeploymentKey { get; private set; }

        public static void SetDeploymentKey(string key)
        {
            DeploymentKey = key;
        }

        public ChartRenderOptions ChartRenderOptions { get; } = new ChartRenderOptions();

        public ColorTheme ColorTheme { get; set; }

        public Fill ChartBackground { get; } = new Fill();

        public Title Title { get; } = new Title();

        public ViewXY ViewXY { get; } = new ViewXY();

        /// <summary>Starts a batch of changes; calls nest.</summary>
        public void BeginUpdate()
        {
            updateDepth++;
        }

        /// <summary>Ends one level of BeginUpdate; an unmatched call does nothing.</summary>
        public void EndUpdate()
        {
            if (updateDepth > 0)
            {
                updateDepth--;
            }
        }
    }

    public class ChartRenderOptions
    {
        public ChartUpdateTypes UpdateType { get; set; }
    }
}
