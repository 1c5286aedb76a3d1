using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// False for a null or empty text, true otherwise.
    /// </summary>
    public class ListViewNullOrEmptyStringToFalseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
