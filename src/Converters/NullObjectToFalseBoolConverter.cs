/*
 * Gives true for any non-null bound value and false for null, so a control can depend on whether
 * something is set. Converting back always throws NotSupportedException.
 */
using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// False for null, true for any value.
    /// </summary>
    public class NullObjectToFalseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
