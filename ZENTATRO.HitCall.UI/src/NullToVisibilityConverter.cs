/*
 * Shows an element only when its bound value is present. Null collapses it, an empty string hides
 * it but keeps its space, and anything else makes it visible. A true converter parameter inverts
 * the result.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace ZENTATRO.HitCall.UI
{
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            Visibility visibility;

            if(value == null)
            {
                visibility = Visibility.Collapsed;
            }
            else if(value is string && (string)value == string.Empty)
            {
                visibility = Visibility.Hidden;
            }
            else
            {
                visibility = Visibility.Visible;
            }

            bool reverse = false;
            if(parameter != null)
            {
                // Parsed with the invariant culture, so "True" or "False" from XAML works; any
                // other text throws FormatException.
                reverse = System.Convert.ToBoolean(parameter, CultureInfo.InvariantCulture);
            }

            if(reverse)
            {
                // Inverting loses the Hidden/Collapsed distinction: an empty string with parameter
                // True becomes Visible, and any present value becomes Collapsed, never Hidden.
                if(visibility == Visibility.Visible)
                {
                    visibility = Visibility.Collapsed;
                }
                else if(visibility == Visibility.Collapsed || visibility == Visibility.Hidden)
                {
                    visibility = Visibility.Visible;
                }
            }
            return visibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, 
            CultureInfo culture)
        {
            throw new NotImplementedException(); 
        }
    }
}
