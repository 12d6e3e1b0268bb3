/*
 * Maps a nullable boolean to a top-to-bottom gradient brush: grey tones for null, green tones for
 * true and yellow tones for false. Each call builds a new brush, and ConvertBack throws, so it
 * suits one-way bindings only.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;
using System.Globalization;

namespace ZENTATRO.HitCall.UI
{

    public class BoolToGreenOrYellowColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
             LinearGradientBrush borderBackgroundColor = new LinearGradientBrush();
             borderBackgroundColor.StartPoint = new Point(0.5, 0);
             borderBackgroundColor.EndPoint = new Point(0.5, 1);

            // Null still yields a two-stop gradient rather than a solid brush, so a missing value
            // keeps the same look as the other two states.
            if (value == null)
            {
                borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(166, 166, 166), 0.5));
                borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(217, 217, 217), 1));

                return borderBackgroundColor;
            }

            bool isAvailable = System.Convert.ToBoolean(value);

             

            if (isAvailable)
           {
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(46, 94, 0), 0.5));
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(70, 145, 0), 1));
           }
           else
           {
               // All three branches use the same stops: the color at offset 0.5 fills the upper
               // half, then blends into the second color at the bottom edge.
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(255, 185, 0), 0.5));
               borderBackgroundColor.GradientStops.Add(new GradientStop(Color.FromRgb(255, 205, 0), 1));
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
