// Stand-in for a Huawei-style 3G USB modem with its SIM and network: a command port and a PCM
// voice port on pseudo-terminals. It answers the AT commands that GSMPhone and the UI send from the
// state it holds (SIM and PIN, calls, SMS store, signal, call waiting and forwarding), and writes
// each answer whole. Tests call Ring, RemoteAnswer, RemoteHangUp, ReceiveSms, SetSignal, SetMode
// and Unsolicited as the network would; Program.cs runs it on its own. Voice written to the data
// port is discarded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Modem
{
    public class StandInModem : IDisposable
    {
        public const String Model = "E173";
        public const String Imei = "356789012345678";

        private class Call
        {
            public int Id;
            public bool Incoming;
            /// <summary>+CLCC stat: 0 active, 3 alerting, 4 incoming, 5 waiting.</summary>
            public int State;
            /// <summary>Null when the caller withholds it.</summary>
            public String Number;
            public DateTime Connected;
        }

        private class Sms
        {
            /// <summary>+CMGL stat: 0 received unread, 1 received read.</summary>
            public int Status;
            public String Pdu;
        }

        private readonly object sync = new object();
        private readonly PseudoTerminal commandPort = new PseudoTerminal();
        private readonly PseudoTerminal dataPort = new PseudoTerminal();
        private readonly StringBuilder input = new StringBuilder();
        private readonly List<String> commands = new List<String>();
        private readonly List<Call> calls = new List<Call>();
        private readonly SortedDictionary<int, Sms> messages = new SortedDictionary<int, Sms>();
        private readonly String[] forwardNumber = new String[4];
        private readonly bool[] forwardActive = new bool[4];
        private readonly StringBuilder tones = new StringBuilder();
        private bool simReady;
        private bool callerId;
        private bool messageIndications;
        private bool callWaiting = true;
        private int signal = 17;

        /// <summary>A SIM that asks for this PIN, or none when null.</summary>
        public StandInModem(String pin = null)
        {
            Pin = pin;
            PinAttempts = 3;
            SimInserted = true;
            simReady = pin == null;
            AccessMode = 2;
            AcquisitionOrder = 2;
            commandPort.Received += CommandPortReceived;
        }

        public String CommandPortName { get { return commandPort.Path; } }
        public String DataPortName { get { return dataPort.Path; } }
        public String Pin { get; private set; }
        public int PinAttempts { get; private set; }
        public bool SimInserted { get; set; }
        /// <summary>The ^SYSCFG mode (2 auto, 13 GSM only, 14 WCDMA only) and order (1 GSM first, 2 WCDMA first).</summary>
        public int AccessMode { get; private set; }
        public int AcquisitionOrder { get; private set; }
        /// <summary>When set, each command and answer is written here.</summary>
        public TextWriter Trace { get; set; }

        /// <summary>Every command received, in order.</summary>
        public String[] Commands
        {
            get { lock (commands) return commands.ToArray(); }
        }

        /// <summary>The DTMF keys that reached the far side of connected calls.</summary>
        public String Tones
        {
            get { lock (sync) return tones.ToString(); }
        }

        #region The network's side

        /// <summary>A call comes in (number null: withheld). During a call it waits, if call waiting is on.</summary>
        public void Ring(String number)
        {
            lock (sync)
            {
                bool busy = Find(0, 3, 4) != null;
                if (!simReady || (busy && !callWaiting))
                    return;
                calls.Add(new Call() { Id = FreeId(), Incoming = true, Number = number, State = busy ? 5 : 4 });
                List<String> lines = new List<String>();
                if (!busy)
                    Announce(number, lines);
                Send(lines);
            }
        }

        /// <summary>The called party answers the outgoing call.</summary>
        public void RemoteAnswer()
        {
            lock (sync)
            {
                Call call = Find(3);
                if (call != null)
                {
                    call.State = 0;
                    call.Connected = DateTime.Now;
                    Send(String.Format("^CONN: {0},0", call.Id));
                }
            }
        }

        /// <summary>The other party or the network ends the current call (or else a waiting one).
        /// End status 100 with cause 17 is a busy line.</summary>
        public void RemoteHangUp(int endStatus = 104, int cause = 16)
        {
            lock (sync)
            {
                Call call = Find(0, 3, 4) ?? Find(5);
                List<String> lines = new List<String>();
                if (call != null)
                    End(call, endStatus, cause, lines);
                Send(lines);
            }
        }

        /// <summary>An SMS arrives and is stored on the SIM, in parts when it is long.</summary>
        public void ReceiveSms(String sender, String text, DateTime sent)
        {
            lock (sync)
            {
                foreach (String pdu in DeliverPdu.Encode(sender, text, sent))
                {
                    int index = 0;
                    while (messages.ContainsKey(index))
                        index++;
                    messages[index] = new Sms() { Pdu = pdu };
                    if (messageIndications)
                        Send(String.Format("+CMTI: \"SM\",{0}", index));
                }
            }
        }

        /// <summary>The received signal changes (0-31, 99 unknown).</summary>
        public void SetSignal(int rssi)
        {
            lock (sync)
            {
                signal = rssi;
                Send("^RSSI: " + rssi);
            }
        }

        /// <summary>The network mode changes (system mode 3 GSM, 5 WCDMA; sub-mode as ^MODE).</summary>
        public void SetMode(int systemMode, int subMode)
        {
            lock (sync)
                Send(String.Format("^MODE: {0},{1}", systemMode, subMode));
        }

        /// <summary>Lines the modem sends on its own, in one write and as they are given, such as a
        /// line cut short by noise on the line.</summary>
        public void Unsolicited(params String[] lines)
        {
            lock (sync)
                commandPort.Write(String.Concat(lines.Select(x => "\r\n" + x + "\r\n")));
        }

        #endregion

        private void CommandPortReceived(byte[] buffer, int count)
        {
            foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
            {
                if (c != '\r' && c != '\n')
                {
                    input.Append(c);
                    continue;
                }
                String command = input.ToString().Trim();
                input.Clear();
                if (!command.StartsWith("AT", StringComparison.OrdinalIgnoreCase))
                    continue;
                lock (commands)
                    commands.Add(command);
                if (Trace != null)
                    Trace.WriteLine("> " + command);
                lock (sync)
                {
                    List<String> then = new List<String>();
                    String[] answer;
                    try
                    {
                        answer = Answer(command, then);
                    }
                    catch (Exception)
                    {
                        answer = new String[] { "ERROR" };
                    }
                    Send(answer);
                    Send(then);
                }
            }
        }

        /// <summary>The answer to one command: information lines, then the final result. Lines that
        /// follow the answer unsolicited go to then.</summary>
        private String[] Answer(String command, List<String> then)
        {
            String upper = command.ToUpperInvariant();
            String[] args = upper.IndexOf('=') < 0 ? new String[0] : command.Substring(upper.IndexOf('=') + 1).Split(',');
            if (upper == "AT" || upper == "ATE" || upper == "ATE0" || upper == "AT^DDSETEX=2" || upper.StartsWith("AT+CSSN=")
                || upper.StartsWith("AT+CLVL=") || upper.StartsWith("AT+CFUN=") || upper.StartsWith("AT+CMGF="))
                return Ok();
            if (upper == "ATI")
                return Ok("Manufacturer: huawei", "Model: " + Model, "Revision: 11.126.85.00.209", "IMEI: " + Imei, "+GCAP: +CGSM,+DS,+ES");
            if (upper == "AT^U2DIAG?")
                return Ok("^U2DIAG: 0");
            if (upper == "AT+CSQ")
                return Ok(String.Format("+CSQ: {0},99", signal));
            if (upper == "AT^SYSCFG?")
                return Ok(String.Format("^SYSCFG:{0},{1},3FFFFFFF,1,2", AccessMode, AcquisitionOrder));
            if (upper.StartsWith("AT^SYSCFG="))
            {
                AccessMode = int.Parse(args[0]);
                AcquisitionOrder = int.Parse(args[1]);
                return Ok();
            }
            if (upper.StartsWith("AT+CLIP="))
            {
                callerId = args[0] == "1";
                return Ok();
            }
            if (upper.StartsWith("AT+CNMI="))
            {
                messageIndications = args[1] != "0";
                return Ok();
            }

            if (!SimInserted)
                return new String[] { "+CME ERROR: SIM failure" };
            String simState = simReady ? "READY" : PinAttempts > 0 ? "SIM PIN" : "SIM PUK";
            if (upper == "AT+CPIN?")
                return Ok("+CPIN: " + simState);
            if (upper == "AT^CPIN?")
                return Ok(String.Format("^CPIN: {0},{1},10,{2},10,3", simState, simReady ? "" : PinAttempts > 0 ? PinAttempts.ToString() : "10", PinAttempts));
            if (upper.StartsWith("AT+CPIN="))
            {
                if (simReady || PinAttempts == 0)
                    return new String[] { "+CME ERROR: operation not allowed" };
                if (args[0].Trim('"') == Pin)
                {
                    simReady = true;
                    PinAttempts = 3;
                    return Ok();
                }
                PinAttempts--;
                return new String[] { PinAttempts == 0 ? "+CME ERROR: SIM PUK required" : "+CME ERROR: incorrect password" };
            }
            if (!simReady)
                return new String[] { "+CME ERROR: SIM PIN required" };

            if (upper.StartsWith("AT+CCWA="))
            {
                if (args.Length > 1 && args[1] == "2")
                    return Ok(String.Format("+CCWA: {0},1", callWaiting ? 1 : 0));
                if (args.Length > 1)
                    callWaiting = args[1] == "1";
                return Ok();
            }
            if (upper.StartsWith("AT+CPMS="))
                return Ok(String.Format("+CPMS: {0},30,{0},30,{0},30", messages.Count));
            if (upper.StartsWith("AT+CMGR="))
            {
                Sms sms = messages[int.Parse(args[0])];
                String[] answer = Ok(String.Format("+CMGR: {0},,{1}", sms.Status, DeliverPdu.Length(sms.Pdu)), sms.Pdu);
                sms.Status = 1;
                return answer;
            }
            if (upper.StartsWith("AT+CMGL="))
            {
                int wanted = int.Parse(args[0]);
                List<String> lines = new List<String>();
                foreach (KeyValuePair<int, Sms> sms in messages.Where(x => wanted == 4 || x.Value.Status == wanted))
                {
                    lines.Add(String.Format("+CMGL: {0},{1},,{2}", sms.Key, sms.Value.Status, DeliverPdu.Length(sms.Value.Pdu)));
                    lines.Add(sms.Value.Pdu);
                    sms.Value.Status = 1;
                }
                lines.Add("OK");
                return lines.ToArray();
            }
            if (upper.StartsWith("AT+CMGD="))
            {
                // Delete flag: 0 the index only, 1-3 every read message, 4 all; with a flag the index is ignored.
                int flag = args.Length > 1 ? int.Parse(args[1]) : 0;
                int index = flag == 0 ? int.Parse(args[0]) : -1;
                foreach (int key in messages.Keys.ToList())
                    if (key == index || flag == 4 || (flag > 0 && messages[key].Status == 1))
                        messages.Remove(key);
                return Ok();
            }

            if (upper.StartsWith("ATD"))
            {
                if (Find(0, 3, 4) != null)
                    return new String[] { "ERROR" };
                // ATD<number>; or ATD<number>I; (number withheld)
                Call call = new Call() { Id = FreeId(), Number = command.Substring(3).TrimEnd(';', 'I', 'i'), State = 3 };
                calls.Add(call);
                then.Add(String.Format("^ORIG: {0},0", call.Id));
                then.Add(String.Format("^CONF: {0}", call.Id));
                return Ok();
            }
            if (upper == "ATA")
            {
                Call call = Find(4);
                if (call == null)
                    return new String[] { "ERROR" };
                call.State = 0;
                call.Connected = DateTime.Now;
                then.Add(String.Format("^CONN: {0},0", call.Id));
                return Ok();
            }
            if (upper == "AT+CHUP" || upper == "ATH" || upper == "ATH0")
            {
                Call call = Find(0, 3, 4);
                if (call != null)
                    End(call, 29, 16, then);
                return Ok();
            }
            if (upper.StartsWith("AT^DTMF="))
            {
                Call call = Find(0);
                if (call == null || call.Id != int.Parse(args[0]))
                    return new String[] { "ERROR" };
                tones.Append(args[1]);
                return Ok();
            }
            if (upper == "AT+CLCC")
            {
                List<String> lines = calls.Select(x => String.Format("+CLCC: {0},{1},{2},0,0", x.Id, x.Incoming ? 1 : 0, x.State)
                    + (x.Number == null ? "" : String.Format(",\"{0}\",{1}", x.Number, NumberType(x.Number)))).ToList();
                lines.Add("OK");
                return lines.ToArray();
            }
            if (upper.StartsWith("AT+CCFC="))
            {
                // Reason 0 unconditional, 1 busy, 2 no reply, 3 not reachable; mode 0 disable,
                // 1 enable, 2 query, 3 register, 4 erase.
                int reason = int.Parse(args[0]);
                int mode = int.Parse(args[1]);
                String number = forwardNumber[reason];
                if (mode == 2)
                    return Ok(forwardActive[reason] ? String.Format("+CCFC: 1,1,\"{0}\",{1}", number, NumberType(number)) : "+CCFC: 0,7");
                if (mode == 3)
                    forwardNumber[reason] = args[2].Trim('"');
                else if (mode == 4)
                    forwardNumber[reason] = null;
                else if (mode == 1 && number == null)
                    return new String[] { "ERROR" };
                forwardActive[reason] = mode == 1 || mode == 3;
                return Ok();
            }
            return new String[] { "ERROR" };
        }

        private void Announce(String number, List<String> lines)
        {
            lines.Add("RING");
            if (callerId)
                lines.Add(number == null ? "+CLIP: \"\",128,,,,1" : String.Format("+CLIP: \"{0}\",{1},,,,0", number, NumberType(number)));
        }

        /// <summary>Ends a call with ^CEND (id, seconds connected, end status, cause); a waiting call then rings.</summary>
        private void End(Call call, int endStatus, int cause, List<String> lines)
        {
            calls.Remove(call);
            int seconds = call.State == 0 ? (int)(DateTime.Now - call.Connected).TotalSeconds : 0;
            lines.Add(String.Format("^CEND: {0},{1},{2},{3}", call.Id, seconds, endStatus, cause));
            Call waiting = Find(5);
            if (waiting != null && Find(0, 3, 4) == null)
            {
                waiting.State = 4;
                Announce(waiting.Number, lines);
            }
        }

        private Call Find(params int[] states)
        {
            return calls.FirstOrDefault(x => states.Contains(x.State));
        }

        private int FreeId()
        {
            int id = 1;
            while (calls.Any(x => x.Id == id))
                id++;
            return id;
        }

        private static int NumberType(String number)
        {
            return number.StartsWith("+") ? 145 : 129;
        }

        private static String[] Ok(params String[] information)
        {
            return information.Concat(new String[] { "OK" }).ToArray();
        }

        /// <summary>One answer in one write: the information lines as one block, then the final result.</summary>
        private void Send(params String[] lines)
        {
            if (lines.Length == 0)
                return;
            String text = "\r\n" + lines[lines.Length - 1] + "\r\n";
            if (lines.Length > 1)
                text = "\r\n" + String.Join("\r\n", lines, 0, lines.Length - 1) + "\r\n" + text;
            if (Trace != null)
                Trace.WriteLine("< " + String.Join(" | ", lines));
            commandPort.Write(text);
        }

        /// <summary>Unsolicited lines, each written on its own.</summary>
        private void Send(List<String> lines)
        {
            foreach (String line in lines)
                Send(line);
        }

        public void Dispose()
        {
            commandPort.Dispose();
            dataPort.Dispose();
        }
    }
}
