/*
 * Delegate for serial-port pin-change handlers, using System.IO.Ports event arguments.
 */
using System.IO.Ports;

namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PinChangedHandler(object sender, SerialPinChangedEventArgs e);
}
