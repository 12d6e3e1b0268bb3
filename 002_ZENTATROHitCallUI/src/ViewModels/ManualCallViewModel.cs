using System.Windows;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public delegate void VerifyEndedEventHandler(object sender, VerifyResults e);
    /// <summary>
    /// Timeout is value zero, so an unset result reads as Timeout rather than Valid or Invalid.
    /// </summary>
    public enum VerifyResults { Timeout, Valid, Invalid }


    public enum BookingCalendarType { Normal, Resource }
    public enum ListViewType { Day, Weekdays, Week }

    /// <summary>
    /// None is zero, so a default TaskErrorType means no error.
    /// </summary>
    public enum TaskErrorType { None, NotFound, InvalidCallTime, TaskIsLocked, TaskHasChanged }
}
