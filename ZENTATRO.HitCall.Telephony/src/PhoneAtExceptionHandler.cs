/*
 * Delegate for handlers receiving a phone AT exception and its arguments.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneATExceptionHandler(object sender, PhoneATExceptionArgs e);
}
