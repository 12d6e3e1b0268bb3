/*
 * Service modes with fixed codes, from NO_SERVICE at 0 to GPS.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public enum SystemResponseMode
    {
        NO_SERVICE = 0,
        AMPS = 1,
        CDMA = 2,
        G2 = 3,
        HDR = 4,
        G3 = 5,
        GPS = 6,
    }
}
