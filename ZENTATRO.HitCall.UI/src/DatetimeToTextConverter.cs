/*
 * Formats a DateTime for display. A time on the current local day reads as the localized word for
 * today, the clock word and a short time. Any other day reads as a full localized date and time.
 */
using System;
using System.Windows.Data;
using System.Globalization;

using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI
{

    public sealed class DatetimeToTextConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxes directly, so a null or non-DateTime value throws instead of falling back.
            DateTime datetime = (DateTime)value;
            string result = "";
            string time = "";

            // Only the calendar dates are compared with the local clock, so 23:59 yesterday
            // already takes the full-date branch.
            if(datetime.Date == DateTime.Now.Date)
            {
                string hours = App.DialogService.Lang("lng_clock", null);
                time = Utils.ToLocalizedShortTimeString(datetime);
                result = string.Format("{0} {1} {2}", App.DialogService.Lang("lng_today", null), App.DialogService.Lang("lng_clock", null), time);
            }
            else
            {
                result = Utils.ToLocalizedDateTimeString(datetime);
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
