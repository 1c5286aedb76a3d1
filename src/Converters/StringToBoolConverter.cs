using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// Reads the text "True" or "False" as a bool; other texts are false.
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return bool.TryParse(value as string, out var parsed) && parsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString();
        }
    }
}
