/*
 * Network technologies with fixed codes; no member has value 7 or 8.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public enum SubSystems
    {
        GSM = 1,
        GPRS = 2,
        EDGE = 3,
        WCDMA = 4,
        HSDPA = 5,
        HSUPA = 6,
        HSPA_PLUS = 9,
    }
}
