using System.Windows;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public delegate void VerifyEndedEventHandler(object sender, VerifyResults e);
    /// <summary>
    /// Timeout is value zero, so an unset result reads as Timeout rather than Success or Error.
    /// </summary>
    public enum VerifyResults { Timeout, Success, Error }


    /// <summary>
    /// None is zero, so a default TaskErrorType means no error.
    /// </summary>
    public enum TaskErrorType { None, NotFound, InvalidCallTime, TaskIsLocked, TaskHasChanged }
}
