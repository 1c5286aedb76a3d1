using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// True while an entry uses any keyboard other than the default one.
    /// </summary>
    public class KeyboardToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Keyboard keyboard && keyboard != Keyboard.Default;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
