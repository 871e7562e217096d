using System.Globalization;
using System.Resources;

namespace ComponentAnalysisEditor.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager Manager =
            new ResourceManager("ComponentAnalysisEditor.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// A null Culture makes GetString use the current UI culture; setting it changes every
        /// string read afterwards.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        internal static string Error => Manager.GetString("Error", Culture);
        internal static string ExitApplication => Manager.GetString("ExitApplication", Culture);
        internal static string InvalidData => Manager.GetString("InvalidData", Culture);
        internal static string Warning => Manager.GetString("Warning", Culture);
    }
}
