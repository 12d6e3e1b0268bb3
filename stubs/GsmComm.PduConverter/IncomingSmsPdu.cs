// Stand-in for the GsmComm PDU converter library: a small decoder of SMS-DELIVER PDUs
// (3GPP TS 23.040 and 23.038) with only the members GSMPhone calls.
using System;
using System.Text;

namespace GsmComm.PduConverter
{
    /// <summary>
    /// A PDU received from the modem. Decode reads the hex text of an SMS-DELIVER PDU; other
    /// message types are not supported.
    /// </summary>
    public abstract class IncomingSmsPdu
    {
        // GSM 7-bit default alphabet; 0x1B escapes to the extension table below.
        const string Gsm7 = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?"
            + "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        const string Gsm7Escaped = "\f^{}\\[~]|€";
        const string Gsm7EscapeCodes = "\u000a\u0014\u0028\u0029\u002f\u003c\u003d\u003e\u0040\u0065";

        private SmsTimestamp timestamp;

        public bool UserDataHeaderPresent { get; private set; }

        public byte DataCodingScheme { get; private set; }

        /// <summary>
        /// The whole user data as text in the message's alphabet. A user data header is not
        /// removed: in GSM 7-bit, a concatenation header of 6 octets and its fill bit read as the
        /// first 7 characters.
        /// </summary>
        public string UserDataText { get; private set; }

        public SmsTimestamp GetTimestamp()
        {
            return timestamp;
        }

        public static IncomingSmsPdu Decode(string pdu, bool includesSmscData)
        {
            byte[] data = new byte[pdu.Trim().Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(pdu.Trim().Substring(i * 2, 2), 16);

            int pos = includesSmscData ? data[0] + 1 : 0;
            int firstOctet = data[pos++];
            if ((firstOctet & 0x03) != 0)
                throw new NotSupportedException("Only SMS-DELIVER PDUs are decoded.");

            SmsDeliverPdu deliver = new SmsDeliverPdu();
            deliver.MoreMessages = (firstOctet & 0x04) == 0;
            deliver.UserDataHeaderPresent = (firstOctet & 0x40) != 0;

            int digits = data[pos++];
            int typeOfAddress = data[pos++];
            deliver.OriginatingAddress = DecodeAddress(data, pos, digits, typeOfAddress);
            pos += (digits + 1) / 2;

            pos++; // protocol identifier
            deliver.DataCodingScheme = data[pos++];
            int alphabet = Alphabet(deliver.DataCodingScheme);
            deliver.timestamp = new SmsTimestamp(data, pos);
            pos += 7;

            int length = data[pos++];
            if (alphabet == 0)
                deliver.UserDataText = DecodeGsm7(data, pos, length);
            else if (alphabet == 2)
                deliver.UserDataText = Encoding.BigEndianUnicode.GetString(data, pos, length);
            else
                deliver.UserDataText = Encoding.GetEncoding("iso-8859-1").GetString(data, pos, length);
            return deliver;
        }

        /// <summary>
        /// The alphabet a data coding scheme names: 0 GSM 7-bit, 1 8-bit data, 2 UCS2.
        /// </summary>
        private static int Alphabet(int dcs)
        {
            if ((dcs & 0xC0) == 0)
                return (dcs >> 2) & 0x03;
            if ((dcs & 0xF0) == 0xF0)
                return (dcs >> 2) & 0x01;
            return (dcs & 0xF0) == 0xE0 ? 2 : 0;
        }

        private static string DecodeAddress(byte[] data, int pos, int digits, int typeOfAddress)
        {
            int typeOfNumber = (typeOfAddress >> 4) & 0x07;
            if (typeOfNumber == 5) // alphanumeric, in GSM 7-bit
                return DecodeGsm7(data, pos, digits * 4 / 7);

            StringBuilder number = new StringBuilder(typeOfNumber == 1 ? "+" : "");
            for (int i = 0; i < digits; i++)
            {
                int semiOctet = (i % 2 == 0) ? data[pos + i / 2] & 0x0F : data[pos + i / 2] >> 4;
                number.Append("0123456789*#abc"[semiOctet]);
            }
            return number.ToString();
        }

        private static string DecodeGsm7(byte[] data, int pos, int septets)
        {
            StringBuilder text = new StringBuilder();
            bool escaped = false;
            for (int i = 0; i < septets; i++)
            {
                int bit = i * 7;
                int value = data[pos + bit / 8] >> (bit % 8);
                if (bit % 8 > 1)
                    value |= data[pos + bit / 8 + 1] << (8 - bit % 8);
                value &= 0x7F;

                if (escaped)
                {
                    int escape = Gsm7EscapeCodes.IndexOf((char)value);
                    text.Append(escape >= 0 ? Gsm7Escaped[escape] : ' ');
                    escaped = false;
                }
                else if (value == 0x1B)
                    escaped = true;
                else
                    text.Append(Gsm7[value]);
            }
            return text.ToString();
        }
    }

    public class SmsDeliverPdu : IncomingSmsPdu
    {
        public string OriginatingAddress { get; internal set; }

        /// <summary>
        /// True when the service centre has more messages waiting (TP-MMS is 0).
        /// </summary>
        public bool MoreMessages { get; internal set; }
    }

    /// <summary>
    /// The service centre time stamp: year, month, day, hour, minute and second in swapped
    /// decimal semi-octets, then the time zone, which is not applied.
    /// </summary>
    public class SmsTimestamp
    {
        private readonly DateTime time;

        internal SmsTimestamp(byte[] data, int pos)
        {
            int[] fields = new int[6];
            for (int i = 0; i < 6; i++)
                fields[i] = (data[pos + i] & 0x0F) * 10 + (data[pos + i] >> 4);
            time = new DateTime(2000 + fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
        }

        public DateTime ToDateTime()
        {
            return time;
        }
    }
}
