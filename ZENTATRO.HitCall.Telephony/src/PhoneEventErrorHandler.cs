/*
 * Delegate for handlers receiving a phone event error and its details.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneEventErrorHandler(object sender, PhoneEventErrorArgs e);
}
