/*
 * Turns a boolean binding value into a text brush, white for false and orange for true, and turns
 * the brush back into a boolean.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace PriviTec.Converters
{
    public class BoolToFontColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws if the value is null or not a bool.
            bool push_here = (bool)value;
            if (!push_here) { return Brushes.White; }
            else            { return Brushes.Orange; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            System.Windows.Media.Brush buff = (System.Windows.Media.Brush)value;
            // This compares references, so only the shared Brushes.Orange instance gives true; any
            // other brush gives false.
            if (buff == Brushes.Orange) { return true; }
            else                        { return false; }
        }
    }
}
