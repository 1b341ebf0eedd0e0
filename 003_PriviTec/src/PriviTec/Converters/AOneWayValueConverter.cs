/*
 * Base class for WPF converters that only bind from source to target. Subclasses supply Convert,
 * and ConvertBack always throws NotImplementedException.
 */
using System;
using System.Windows.Data;

namespace PriviTec.Converters
{
    public abstract class AOneWayValueConverter : IValueConverter
    {
      public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException("This is a one-way value converter. ConvertBack method is not supported.");
    }
}
