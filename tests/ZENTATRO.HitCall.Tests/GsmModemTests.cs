/*
 * Tests GSMPhone end to end against a StandInModem that each test creates and points the phone at
 * through the HITCALL port variables. Start hooks every phone event to its own BlockingCollection,
 * so handlers on other threads hand values to the test thread. Take reads one raised value, and
 * WaitUntil polls phone or modem state, both within the shared five-second limit. Each test then
 * drives the phone and the modem from either side and checks the commands, the events and the
 * state that result.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Modem;
using Xunit;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Telephony;
using Status = ZENTATRO.HitCall.Telephony.Phone.PhoneStatus;

namespace ZENTATRO.HitCall.Tests
{
    /// <summary>
    /// GSMPhone's jobs against the stand-in modem (stubs/Modem), which each test starts and names to
    /// GSMPhone through the port setting.
    /// </summary>
    public class GsmModemTests : IDisposable
    {
        /// <summary>
        /// The single time limit for both Take and WaitUntil; a failing test stops here rather than
        /// hanging.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        StandInModem modem;
        GSMPhone phone;
        /// <summary>
        /// Each queue is filled only by the one phone event that Start wires to it, so a test can
        /// take or check events in the order they were raised.
        /// </summary>
        readonly BlockingCollection<string> incoming = new BlockingCollection<string>();
        readonly BlockingCollection<PhoneCallEndedEventArgs> ended = new BlockingCollection<PhoneCallEndedEventArgs>();
        readonly BlockingCollection<SmsMessage> sms = new BlockingCollection<SmsMessage>();
        readonly BlockingCollection<SmsMessage[]> listings = new BlockingCollection<SmsMessage[]>();
        readonly BlockingCollection<int> signals = new BlockingCollection<int>();
        readonly BlockingCollection<PhoneModeEventArgs> modes = new BlockingCollection<PhoneModeEventArgs>();
        readonly BlockingCollection<string> errors = new BlockingCollection<string>();

        /// <summary>The modem is found and opened; without a PIN the phone is set up as after READY.</summary>
        void Start(string pin = null)
        {
            // The getter creates the data folder, so it exists before GSMPhone is made.
            Assert.NotNull(TestEnvironment.DataFolder);
            modem = new StandInModem(pin);
            // The modem's port names go into the environment before the phone is created and
            // connected.
            Environment.SetEnvironmentVariable("HITCALL_COMMAND_PORT", modem.CommandPortName);
            Environment.SetEnvironmentVariable("HITCALL_DATA_PORT", modem.DataPortName);
            phone = new GSMPhone();
            phone.IncomingCall += (s, e) => incoming.Add(e.PhoneNumber);
            phone.CallEnded += (s, e) => ended.Add(e);
            phone.SmsIncoming += (s, e) => sms.Add(e.Data);
            phone.SmsListing += (s, e) => listings.Add(e.Data);
            phone.SignalLevelChanged += (s, e) => signals.Add(e.SignalLevel);
            phone.ModeChanged += (s, e) => modes.Add(e);
            phone.ErrorReceived += (s, e) => errors.Add(e.ErrorMessage);

            // The sound devices are Windows-only: here the check stops at them and Connect opens the
            // command port but reports them.
            Assert.False(phone.IsConnectionPossible());
            // Connect fails on the audio check, so the test cannot rely on it for setup, and
            // Status has to stay Idle.
            Assert.False(phone.Connect());
            Assert.Equal("lng_checkaudiodevice", phone.ConnectionError);
            Assert.Equal(Status.Idle, phone.Status);
            phone.ShowSmsMessages = true;
            if (pin == null)
            {
                // Without a PIN step, nothing reports READY, so the test does what the READY
                // handler in StartAsksForThePin… does, in the other order.
                phone.IsOnline = true;
                phone.SetCommandsAfterPinReady();
                // The tests use AT+CMGF=0 reaching the modem as the sign that the after-READY
                // commands have arrived.
                WaitUntil(() => modem.Commands.Contains("AT+CMGF=0"));
            }
        }

        public void Dispose()
        {
            // xUnit makes a new instance for each test and disposes it afterwards, so each test
            // gets its own phone and modem.
            if (phone != null)
                phone.Disconnect();
            if (modem != null)
                modem.Dispose();
        }

        static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            // TryTake blocks for up to Wait; if nothing arrives, the test fails with a message
            // instead of getting a default value.
            Assert.True(items.TryTake(out item, Wait), "nothing raised in time");
            return item;
        }

        static void WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms; if the condition is still false once the deadline has passed, the
            // assertion fails.
            var deadline = DateTime.Now + Wait;
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "not in time");
                Thread.Sleep(20);
            }
        }

        /// <summary>Dials; the modem reports ^ORIG and ^CONF (the phone turns the voice on).</summary>
        void Dial(string number, bool hideNumber = false)
        {
            phone.Call(number, hideNumber);
            // This command reaching the modem shows that ^CONF was handled; only after that is the
            // status checked as Connecting.
            WaitUntil(() => modem.Commands.Contains("AT^DDSETEX=2"));
            Assert.Equal(Status.Connecting, phone.Status);
        }

        [Fact]
        public void StartAsksForThePinThenReadsTheModemAndSetsItUp()
        {
            Start("1234");
            var attempts = new BlockingCollection<string>();
            // what the login window does with the modem's lines
            phone.DataReceived += (s, e) =>
            {
                // A "SIM PIN" line holds the attempts left after its first comma, so the handler
                // records the text after that comma.
                if (e.Data.Contains("SIM PIN") && e.Data.Contains(","))
                    attempts.Add(e.Data.Split(',')[1]);
                if (e.Data.Contains("READY"))
                {
                    phone.SetCommandsAfterPinReady();
                    phone.IsOnline = true;
                }
            };

            phone.Command("AT^CPIN?");
            Assert.Equal("3", Take(attempts));
            // The wrong PIN brings the attempts left from 3 to 2, which the next query shows.
            phone.Command("AT+CPIN=\"1111\"");
            phone.Command("AT^CPIN?");
            Assert.Equal("2", Take(attempts));
            phone.Command("AT+CPIN=\"1234\"");
            phone.Command("AT^CPIN?");
            phone.Command("ATI");

            // The IMEI comes from the ATI reply, and CMGF=0 comes from the setup that READY
            // started, so the test waits for both.
            WaitUntil(() => phone.Imei != null && modem.Commands.Contains("AT+CMGF=0"));
            Assert.Equal(StandInModem.Imei, phone.Imei);
            Assert.Equal(StandInModem.Model, phone.ModemModel);
            foreach (var command in new[] { "AT+CSSN=1,0", "AT+CLIP=1", "AT+CLVL=5", "AT+CCWA=0,1", "AT+CPMS=\"SM\"", "AT+CNMI=2,1,0,0,0" })
                Assert.Contains(command, modem.Commands);
        }

        [Fact]
        public void AnOutgoingCallConnectsAndEndsOnceWithItsDurationAndEndStatus()
        {
            Start();
            Dial("0401234567");
            modem.RemoteAnswer();
            WaitUntil(() => phone.Status == Status.Connected);
            // Sleeps just over a second, so the reported duration is at least 1; the range up to 3
            // allows for slow timing.
            Thread.Sleep(1100);

            phone.HangUp();
            var end = Take(ended);
            Assert.Equal("0401234567", end.PhoneNumber);
            Assert.InRange(end.Duration, 1, 3);
            Assert.Equal(PhoneCallEndedEventArgs.CallEndStatus.CM_CALL_END_CLIENT_END, end.EndStatus);
            Assert.False(end.CallFailed);
            Assert.False(end.WasIncomingCall);
            Assert.Equal(Status.Idle, phone.Status);
            // A second CallEnded would show up within this pause, so the empty queue proves the
            // call ended only once.
            Thread.Sleep(300);
            Assert.Empty(ended);
        }

        [Fact]
        public void VoiceTurnedOnAgainDuringACallStillEndsTheCall()
        {
            Start();
            Dial("0401234567");
            // the far-side writer of the call is open: the recording keeps its file
            phone.InitWaveOut();
            modem.RemoteAnswer();
            WaitUntil(() => phone.Status == Status.Connected);

            phone.HangUp();
            Assert.Equal("0401234567", Take(ended).PhoneNumber);
        }

        [Fact]
        public void AWithheldCallToABusyLineEndsWithTheNetworkCause()
        {
            Start();
            // the phone window hides the number when the enable_number_hiding setting says so
            Dial("0401234567", true);
            Assert.Contains("ATD0401234567I;", modem.Commands);

            // The test expects the second argument to come back as the USER_BUSY end status.
            modem.RemoteHangUp(100, 17);
            var end = Take(ended);
            Assert.Equal(PhoneCallEndedEventArgs.CallEndStatus.USER_BUSY, end.EndStatus);
            // The call was never answered, so no time is counted.
            Assert.Equal(0, end.Duration);
        }

        [Fact]
        public void DtmfKeysOfAConnectedOutgoingCallReachTheOtherEnd()
        {
            Start();
            Dial("0401234567");
            modem.RemoteAnswer();
            WaitUntil(() => phone.Status == Status.Connected);

            phone.SendDTMFKey("5");
            phone.SendDTMFKey("#");
            WaitUntil(() => modem.Tones == "5#");
        }

        [Fact]
        public void AnIncomingCallRingsIsAnsweredAndASecondOneWaits()
        {
            Start();

            modem.Ring("0401234567");
            Assert.Equal("0401234567", Take(incoming));
            Assert.Equal(Status.Connecting, phone.Status);
            Assert.True(phone.IsIncomingCall);

            phone.Answer();
            Assert.Equal(Status.Connected, phone.Status);
            WaitUntil(() => modem.Commands.Contains("AT^DDSETEX=2"));
            // The key is sent on an answered incoming call; the empty Tones check further down
            // shows that it never reaches the modem.
            phone.SendDTMFKey("1"); // not on an incoming call

            modem.Ring("0409876543");
            phone.UpdateCallList();
            Assert.Equal("0409876543", Take(incoming));
            // After UpdateCallList, the waiting caller is listed under key 2, while the first call
            // stays Connected.
            Assert.Equal("0409876543", phone.WaitingCalls[2]);
            Assert.Equal(Status.Connected, phone.Status);
            Assert.Equal("", modem.Tones);
        }

        [Fact]
        public void ACallFromAWithheldNumberIsAnnouncedAndEndsAsMissed()
        {
            Start();

            modem.Ring(null);
            // When no number is sent, IncomingCall still fires, with an empty string.
            Assert.Equal("", Take(incoming));
            Assert.Equal(Status.Connecting, phone.Status);

            modem.RemoteHangUp();
            Assert.True(Take(ended).WasIncomingCall);
            // A withheld caller who hangs up is not reported as an error.
            Assert.Empty(errors);
        }

        [Fact]
        public void AnSmsIsReadWhenItArrivesAndATwoPartOneIsJoined()
        {
            Start();
            var sent = new DateTime(2024, 3, 15, 14, 30, 5);

            modem.ReceiveSms("+358401234567", "Soita minulle, kiitos!", sent);
            var message = Take(sms);
            Assert.Equal("+358401234567", message.Phone);
            Assert.Equal(sent, message.Date);
            Assert.Equal("Soita minulle, kiitos!", message.Message);

            // Nine 20-character copies make 180 characters, more than one part holds, so the modem
            // sends the text in parts and the phone must join them into a single SmsIncoming.
            var text = string.Concat(Enumerable.Repeat("Tilaus vahvistettu. ", 9));
            modem.ReceiveSms("0401234567", text, sent);
            message = Take(sms);
            Assert.Equal("0401234567", message.Phone);
            Assert.Equal(text, message.Message);
        }

        [Fact]
        public void TheUnreadListingHoldsOnlyTheMessagesNotYetRead()
        {
            Start();
            modem.ReceiveSms("+358401234567", "Luettu", DateTime.Now);
            Take(sms);
            // With ShowSmsMessages off, the second message is not read on arrival, so it stays
            // unread on the SIM.
            phone.ShowSmsMessages = false;
            modem.ReceiveSms("+358501234567", "Lukematon", DateTime.Now);

            // In PDU mode, list status 0 means received unread, so only the second message should
            // be listed.
            phone.Command("AT+CMGL=0");
            var listed = Take(listings);
            Assert.Equal("Lukematon", Assert.Single(listed).Message);
            // A listing comes through SmsListing only; it does not raise SmsIncoming again.
            Assert.Empty(sms);
        }

        [Fact]
        public void SignalAndModeReachThePhoneAndTheModeSettingReachesTheModem()
        {
            Start();

            modem.SetSignal(14);
            Assert.Equal(14, Take(signals));
            // Asking again raises SignalLevelChanged once more with the same level and stores it
            // in LastSignalLevel.
            phone.GetSignalLevel();
            Assert.Equal(14, Take(signals));
            Assert.Equal(14, phone.LastSignalLevel);

            modem.SetMode(5, 4);
            var mode = Take(modes);
            Assert.Equal(5, mode.Mode);
            Assert.Equal("WCDMA", mode.SubMode);

            // the stored setting "system_mode": "0" 2G, "1" 3G, "2" 2G preferred, "3" 3G preferred
            foreach (var (setting, access, order) in new[] { ("0", 13, 1), ("1", 14, 2), ("2", 2, 1), ("3", 2, 2) })
            {
                phone.ChangeSystemMode((SystemMode)int.Parse(setting));
                WaitUntil(() => modem.AccessMode == access && modem.AcquisitionOrder == order);
            }
        }

        [Fact]
        public void ALineThatCannotBeReadLeavesTheRestOfTheRead()
        {
            Start();

            // The first line cannot be read; it raises exactly one error, yet the RSSI line after
            // it still gives level 9.
            modem.Unsolicited("^CONN:", "^RSSI: 9");
            Assert.Equal(9, Take(signals));
            Assert.Single(errors);
        }
    }
}
