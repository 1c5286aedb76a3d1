using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// Turns a colour name or hex text, such as "Red" or "#12f10f", into a colour; other texts give no colour.
    /// </summary>
    public class StringToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string text && Color.TryParse(text, out var color) ? color : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
