// Stand-in modem's SMS store format: builds the SMS-DELIVER PDUs (3GPP 23.040, GSM 7-bit text, or
// UCS2 when a character is outside the GSM alphabet) that a modem hands out in PDU mode (+CMGR,
// +CMGL), with the service centre address in front.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Modem
{
    public static class DeliverPdu
    {
        private const String ServiceCentre = "+358405202000";
        private const String Gsm7 = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?"
            + "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        private static int reference;

        /// <summary>
        /// The PDUs of one message: a single one up to 160 characters (70 in UCS2), else parts of
        /// 153 characters (67 in UCS2) with a concatenation header (reference, count, number). Every
        /// part but the last has TP-MMS clear: more messages are waiting.
        /// </summary>
        public static List<String> Encode(String sender, String text, DateTime sent)
        {
            List<String> pdus = new List<String>();
            bool ucs2 = text.Any(c => Gsm7.IndexOf(c) < 0);
            if (text.Length <= (ucs2 ? 70 : 160))
            {
                pdus.Add(Encode(sender, text, sent, null, false, ucs2));
                return pdus;
            }
            int size = ucs2 ? 67 : 153;
            int parts = (text.Length + size - 1) / size;
            byte messageReference = (byte)(++reference);
            for (int i = 0; i < parts; i++)
            {
                byte[] header = { 5, 0, 3, messageReference, (byte)parts, (byte)(i + 1) };
                pdus.Add(Encode(sender, text.Substring(i * size, Math.Min(size, text.Length - i * size)), sent, header, i < parts - 1, ucs2));
            }
            return pdus;
        }

        /// <summary>The length a modem reports for a PDU: its octets without the service centre part.</summary>
        public static int Length(String pdu)
        {
            return pdu.Length / 2 - 1 - Convert.ToInt32(pdu.Substring(0, 2), 16);
        }

        private static String Encode(String sender, String text, DateTime sent, byte[] header, bool more = false, bool ucs2 = false)
        {
            StringBuilder pdu = new StringBuilder();
            String centre = Address(ServiceCentre);
            pdu.AppendFormat("{0:X2}", centre.Length / 2).Append(centre);
            // TP-MTI 00 (deliver); bit 2 TP-MMS set = no more messages; bit 6 = user data header.
            pdu.AppendFormat("{0:X2}", (more ? 0 : 0x04) | (header != null ? 0x40 : 0));
            pdu.AppendFormat("{0:X2}", sender.TrimStart('+').Length).Append(Address(sender));
            pdu.Append(ucs2 ? "0008" : "0000"); // TP-PID, TP-DCS (UCS2 or GSM 7-bit)
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(sent);
            int quarters = (int)Math.Abs(offset.TotalMinutes) / 15;
            foreach (int field in new[] { sent.Year % 100, sent.Month, sent.Day, sent.Hour, sent.Minute, sent.Second })
                pdu.Append(field % 10).Append(field / 10);
            pdu.AppendFormat("{0}{1:X}", quarters % 10, (quarters / 10) | (offset < TimeSpan.Zero ? 8 : 0));

            // UCS2: the header's octets, then two octets a character; the length counts octets.
            if (ucs2)
            {
                byte[] data = (header ?? new byte[0]).Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray();
                return pdu.AppendFormat("{0:X2}", data.Length).Append(BitConverter.ToString(data).Replace("-", "")).ToString();
            }

            // The header takes the first septets (6 octets and a fill bit: 7 septets).
            List<int> septets = new List<int>();
            if (header != null)
                septets.AddRange(new int[7]);
            foreach (char c in text)
                septets.Add(Gsm7.IndexOf(c));
            byte[] packed = new byte[(septets.Count * 7 + 7) / 8];
            for (int i = 0; i < septets.Count; i++)
            {
                int bit = i * 7;
                packed[bit / 8] |= (byte)(septets[i] << (bit % 8));
                if (bit % 8 > 1)
                    packed[bit / 8 + 1] |= (byte)(septets[i] >> (8 - bit % 8));
            }
            if (header != null)
                Array.Copy(header, packed, header.Length);
            pdu.AppendFormat("{0:X2}", septets.Count).Append(BitConverter.ToString(packed).Replace("-", ""));
            return pdu.ToString();
        }

        /// <summary>Type of number (international when it starts with "+") and swapped semi-octets.</summary>
        private static String Address(String number)
        {
            String digits = number.TrimStart('+');
            StringBuilder address = new StringBuilder(number.StartsWith("+") ? "91" : "81");
            if (digits.Length % 2 == 1)
                digits += "F";
            for (int i = 0; i < digits.Length; i += 2)
                address.Append(digits[i + 1]).Append(digits[i]);
            return address.ToString();
        }
    }
}
