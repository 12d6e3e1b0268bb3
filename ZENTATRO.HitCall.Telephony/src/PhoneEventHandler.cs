/*
 * Delegate for general phone event handlers taking a PhoneEventArgs payload.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneEventHandler(object sender, PhoneEventArgs e);
}
