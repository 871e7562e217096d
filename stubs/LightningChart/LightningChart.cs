// Stands in for the charting library's LightningChart control (Arction.Wpf.Charting), which no
// registry serves. It is a blank WPF control: it keeps what the code sets and draws nothing.
using System.Windows.Controls;

namespace Arction.Wpf.Charting
{
    public class LightningChart : Control
    {
        /// <summary>The deployment key last registered; it is only kept.</summary>
        public static string DeploymentKey { get; private set; }

        public static void SetDeploymentKey(string key)
        {
            DeploymentKey = key;
        }
    }
}
