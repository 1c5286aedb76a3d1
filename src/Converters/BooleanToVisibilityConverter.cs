/*
 * Gives true only when the bound value is the boolean true. Null, false and values of any other
 * type give false, and ConvertBack applies the same test.
 */
using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// Shows a view while the value is true.
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool visible && visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool visible && visible;
        }
    }
}
