namespace ZENTATRO.HitCall.Telephony
{
    /// <summary>
    /// Delegate for handlers told a waiting call is pending, sender only.
    /// </summary>
    public delegate void PhoneWaitingCallPendingEventHandler(object sender);
}
