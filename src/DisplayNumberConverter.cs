using System;
using System.Globalization;
using System.Windows.Data;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Shows a number of the compound list with the decimal places set in Config for the column
    /// whose key is the converter parameter ("area", "rt", ...); other text passes unchanged.
    /// </summary>
    public class DisplayNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return AppConfig.FormatDisplayNumericText(System.Convert.ToString(value, CultureInfo.InvariantCulture), parameter as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
