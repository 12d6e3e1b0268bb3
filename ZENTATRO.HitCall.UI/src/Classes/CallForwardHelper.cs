using System;
using System.Collections.Generic;
using System.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Telephony;

namespace ZENTATRO.HitCall.UI.Classes
{
    /// <summary>
    /// Reads and sets the SIM's call forwarding with AT+CCFC through the GSM phone: query
    /// "AT+CCFC=reason,2" (answered "+CCFC: status,class[,"number",type]"), erase "AT+CCFC=reason,4",
    /// register "AT+CCFC=reason,3,"number",145". The reason codes are the CallForwardMode values.
    /// The modem's replies come back line by line through GSMPhone.DataReceived; while a command
    /// waits for its OK or ERROR, the phone's other commands are held back. Callbacks run on a
    /// worker thread.
    /// </summary>
    public class CallForwardHelper
    {
        // The network is asked, which may take several seconds.
        private const int REPLY_TIMEOUT = 20000;

        // The modes the settings page offers, in the order they are asked.
        private static readonly CallForwardMode[] QUERIED_MODES = { CallForwardMode.All, CallForwardMode.NoReply, CallForwardMode.NotReachable };

        /// <summary>
        /// Gives the first active forwarding for voice calls, or a Disabled setting with an empty
        /// number when none is active; null when the modem could not be read.
        /// </summary>
        public void CheckCallForward(Action<CallForwardSetting> callback)
        {
            Thread query = new Thread(() =>
            {
                CallForwardSetting current = new CallForwardSetting(CallForwardMode.Disabled, string.Empty);
                foreach (CallForwardMode mode in QUERIED_MODES)
                {
                    List<string> lines = Send(string.Format("AT+CCFC={0},2", (int)mode));
                    if (lines == null)
                    {
                        callback(null);
                        return;
                    }
                    string number = ActiveVoiceNumber(lines);
                    if (number != null)
                    {
                        current = new CallForwardSetting(mode, number);
                        break;
                    }
                }
                callback(current);
            });
            query.IsBackground = true;
            query.Start();
        }

        /// <summary>
        /// Erases the forwarding of currentModeToClear (if given), then registers toSet (if
        /// given); true when the modem accepted every command.
        /// </summary>
        public void SetCallForwardSettings(CallForwardSetting toSet, int? currentModeToClear, Action<bool> callback)
        {
            Thread save = new Thread(() =>
            {
                bool success = true;
                if (currentModeToClear.HasValue)
                {
                    success = Send(string.Format("AT+CCFC={0},4", currentModeToClear.Value)) != null;
                }
                if (success && toSet != null)
                {
                    success = Send(string.Format("AT+CCFC={0},3,\"{1}\",145", (int)toSet.Mode, toSet.Phone)) != null;
                }
                callback(success);
            });
            save.IsBackground = true;
            save.Start();
        }

        /// <summary>
        /// The number of a "+CCFC: 1,class,"number",..." line whose class includes voice (bit 1),
        /// or null when forwarding is not active.
        /// </summary>
        private static string ActiveVoiceNumber(List<string> lines)
        {
            foreach (string line in lines)
            {
                string[] fields = line.Substring(line.IndexOf(':') + 1).Split(',');
                int status, serviceClass;
                if (fields.Length > 2 && int.TryParse(fields[0].Trim(), out status) && int.TryParse(fields[1].Trim(), out serviceClass)
                    && status == 1 && (serviceClass & 1) == 1)
                {
                    return fields[2].Trim().Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// Sends one command and waits for its final reply. Returns the "+CCFC" lines, or null on
        /// ERROR, on a timeout, or when there is no GSM phone. A query's OK counts only after its
        /// "+CCFC" lines: an OK before them ends another command, such as the call-list poll.
        /// </summary>
        private static List<string> Send(string command)
        {
            GSMPhone phone = App.Phone as GSMPhone;
            if (phone == null) return null;

            List<string> lines = new List<string>();
            bool query = command.EndsWith(",2");
            bool ok = false;
            ManualResetEvent done = new ManualResetEvent(false);
            PhoneEventHandler handler = (sender, e) =>
            {
                string line = e.Data.Trim();
                lock (lines)
                {
                    if (line.StartsWith("+CCFC"))
                    {
                        lines.Add(line);
                    }
                    else if (line == "OK" && (!query || lines.Count > 0))
                    {
                        ok = true;
                        done.Set();
                    }
                    else if (line.Contains("ERROR"))
                    {
                        done.Set();
                    }
                }
            };

            phone.DataReceived += handler;
            try
            {
                phone.SetCommandPortBlock(true);
                phone.Command(command, true);
                if (!done.WaitOne(REPLY_TIMEOUT))
                {
                    Log.Instance.WriteLog("No reply to " + command);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.logException(ex);
            }
            finally
            {
                phone.DataReceived -= handler;
                phone.SetCommandPortBlock(false);
            }

            lock (lines)
            {
                Log.Instance.WriteLog(command + (ok ? " OK " + string.Join(" ", lines) : " failed"));
                return ok ? lines : null;
            }
        }
    }
}
