/*
 * Declares the activity states and a contract that produces an Activity record for each login,
 * logout, task, call and worktime event; the worktime methods take the status being entered or
 * left.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Database;
using System.Diagnostics;
namespace ZENTATRO.HitCall.Data
{
    public enum ActivityStates
    {
        Login, Logout, Worktime, OutgoingCall, IncomingCall, ViewingTask
    }
 
    public interface IApplicationActivity
    {
        Activity Login();
        Activity LogOut();
        Activity TaskAssigned();
        Activity TaskCompleted();
        Activity OutgoingCall();
        Activity OutgoingCallEnd();
        Activity IncomingCall();
        Activity IncomingCallEnd();
        Activity Worktime(WorktimeStatus status);
        Activity WorktimeEnd(WorktimeStatus status);
 
    }
}
