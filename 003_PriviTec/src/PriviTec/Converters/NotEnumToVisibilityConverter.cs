/*
 * Hides an element when the bound enum value's name matches any name in the comma-separated
 * converter parameter, and shows it otherwise.
 */
using System;
using System.Windows;

namespace PriviTec.Converters
{
    public class NotEnumToVisibilityConverter : AOneWayValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value, a null parameter or a non-enum value collapses the element.
            if (value == null || parameter == null || !(value is Enum)) return Visibility.Collapsed;

            string currentValue = value.ToString();
            string paramValue = parameter.ToString();

            bool visible = false;

            foreach (var param in paramValue.Split(','))
            {
                // Example: value Idle with parameter "Busy, Idle" fails on "Busy", matches the
                // trimmed second entry, and the element is Collapsed.
                visible = currentValue == param.Trim();
                if (visible)
                    break;
            }

            return visible ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
