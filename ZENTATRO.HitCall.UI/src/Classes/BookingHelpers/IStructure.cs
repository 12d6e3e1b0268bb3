/*
 * Contract that turns booking time limits into ListBoxItem lists for a week, for weekdays or for
 * one day. The two week builders also take a selected date, which may be null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI.Classes.BookingHelpers
{
    interface IStructure
    {
        List<ListBoxItem> BuildWeek(BookingTimeLimits timeLimits, DateTime? selectedDate);

        List<ListBoxItem> BuildWeekdays(BookingTimeLimits timeLimits, DateTime? selectedDate);
        
        List<ListBoxItem> BuildDay(BookingTimeLimits timeLimits);
    }
}
