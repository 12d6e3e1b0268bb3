/*
 * Turns a boolean binding value into a top-to-bottom, two-stop gradient brush, green-toned when
 * true and red-toned when false, with a solid white brush for null. ConvertBack throws, so it
 * suits one-way bindings only.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;
using System.Globalization;

namespace ZENTATRO.HitCall.UI
{

    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (value == null)
            {
                return new SolidColorBrush(Colors.White);
            }

            // System.Convert accepts any IConvertible, so 0 gives false, 1 gives true and the
            // string "True" gives true; a value of another type throws.
            bool isAvailable = System.Convert.ToBoolean(value);

             LinearGradientBrush borderBackgroundColor = new LinearGradientBrush();
             borderBackgroundColor.StartPoint = new Point(0.5, 0);
             borderBackgroundColor.EndPoint = new Point(0.5, 1);

            if (isAvailable)
           {
               // With the first stop at offset 0.5, the upper half stays the darker color and only
               // the lower half blends into the lighter one.
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(46, 94, 0), 0.5));
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(70, 145, 0), 1));
           }
           else
           {
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(183, 0, 0), 0.5));
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(234, 0, 0), 1));
           }
           return borderBackgroundColor;
        }

      public object ConvertBack(object value, Type targetType, object parameter, 
        CultureInfo culture)
      {
          throw new NotImplementedException(); 
      }
   }
}
