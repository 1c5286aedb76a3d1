using System.Globalization;

namespace TaldeNo.Converters
{
    /// <summary>
    /// Gives a list group's header its text: the group's key.
    /// </summary>
    public class ListViewHeaderCustomizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
