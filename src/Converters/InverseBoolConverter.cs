using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// Turns true into false and false into true, both ways.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool isTrue && isTrue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool isTrue && isTrue);
        }
    }
}
