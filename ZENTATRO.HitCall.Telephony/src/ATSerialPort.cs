using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.Telephony
{
    /// <summary>
    /// A serial port of the modem, spoken to with AT commands. The modem's ports are found by their
    /// device names, or named directly by the environment variables HITCALL_COMMAND_PORT ("3G PC UI
    /// Interface") and HITCALL_DATA_PORT ("3G Application Interface"), such as COM5 or /dev/pts/4.
    /// </summary>
    public class ATSerialPort : SerialPort
    {
        private static readonly Dictionary<String, String> portSettings = new Dictionary<String, String>()
        {
            { "3G PC UI Interface", "HITCALL_COMMAND_PORT" },
            { "3G Application Interface", "HITCALL_DATA_PORT" }
        };

        /// <summary>
        /// How often the call list (AT+CLCC) is asked for while it is updated, in milliseconds.
        /// </summary>
        private const int callListInterval = 1000;

        private Timer callListTimer;
        private String unfinishedLines = String.Empty;
        private readonly object readLock = new object();

        public event PhoneATExceptionHandler OnException;

        /// <summary>
        /// While set, only forced commands are written; the others are dropped.
        /// </summary>
        public bool BlockNormalCommands { get; set; }

        public ATSerialPort(String portName, int baudRate)
            : base(portName, baudRate)
        {
        }

        /// <summary>
        /// Returns the name of the port whose device name contains the identifier, or the port the
        /// setting names for it; empty when there is none and "ERROR" when the lookup fails.
        /// </summary>
        public static String PortExists(String identifier)
        {
            String setting;
            if (portSettings.TryGetValue(identifier, out setting) && !String.IsNullOrEmpty(Environment.GetEnvironmentVariable(setting)))
                return Environment.GetEnvironmentVariable(setting);

            try
            {
                // A device name ends in its port, as in "HUAWEI Mobile Connect - 3G PC UI Interface (COM5)".
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_PnPEntity WHERE Caption LIKE '%" + identifier + " (COM%'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        String caption = device["Caption"].ToString();
                        int start = caption.LastIndexOf("(COM") + 1;
                        return caption.Substring(start, caption.IndexOf(')', start) - start);
                    }
                }
                return String.Empty;
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Port lookup failed: " + identifier);
                Log.Instance.logException(e);
                return "ERROR";
            }
        }

        public static ATSerialPort GetPortByIdentifier(String identifier, int baudRate)
        {
            return new ATSerialPort(PortExists(identifier), baudRate);
        }

        public static ATSerialPort GetPortByPortName(String portName, int baudRate)
        {
            return new ATSerialPort(portName, baudRate);
        }

        /// <summary>
        /// Hands on whole lines only: text after the last line break waits for the next read, and
        /// so does a +CMGR or +CMGL header until the PDU line after it has come.
        /// </summary>
        public new String ReadExisting()
        {
            lock (readLock)
            {
                String data = unfinishedLines + base.ReadExisting();
                int end = data.LastIndexOf("\r\n") + 2;
                if (end < 2)
                    end = 0;
                int header = Math.Max(data.LastIndexOf("+CMGR:"), data.LastIndexOf("+CMGL:"));
                if (header >= 0 && header < end && data.IndexOf("\r\n", header) + 2 == end)
                    end = header;

                unfinishedLines = data.Substring(end);
                return data.Substring(0, end);
            }
        }

        /// <summary>
        /// Writes a command. A failed write is logged and reported through OnException.
        /// </summary>
        public void Command(String command, bool force = false)
        {
            if (BlockNormalCommands && !force)
            {
                Log.Instance.WriteLog("Command blocked: " + command);
                return;
            }
            try
            {
                Write(command + "\r");
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Command failed: " + command);
                Log.Instance.logException(e);
                if (OnException != null)
                    OnException(this, new PhoneATExceptionArgs() { exception = e });
            }
        }

        /// <summary>
        /// Dials a voice call; a hidden number is dialled with CLIR (the I modifier).
        /// </summary>
        public void Call(String number, bool hideNumber)
        {
            Command("ATD" + number + (hideNumber ? "I" : "") + ";", true);
        }

        public void Answer()
        {
            Command("ATA", true);
        }

        public void HangUp()
        {
            Command("AT+CHUP", true);
        }

        /// <summary>
        /// Turns on the call's voice (PCM) on the data port.
        /// </summary>
        public void EnableAudio()
        {
            Command("AT^DDSETEX=2", true);
        }

        public void UpdateCallList()
        {
            if (callListTimer == null)
                callListTimer = new Timer(state => Command("AT+CLCC"), null, callListInterval, callListInterval);
        }

        public void stopCallListUpdates()
        {
            if (callListTimer != null)
            {
                callListTimer.Dispose();
                callListTimer = null;
            }
        }

        public void RestartCallListUpdate()
        {
            stopCallListUpdates();
            UpdateCallList();
        }
    }
}
