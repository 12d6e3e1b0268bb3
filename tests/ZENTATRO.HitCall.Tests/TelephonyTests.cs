/*
 * Tests the program's VoIP phone, its SMS decoding and its AT command port through the real
 * classes, collecting events raised on other threads in blocking queues whose Take fails the test
 * after five seconds. VoipRun subscribes to the phone before connecting and configuring it, so
 * events raised during startup are already queued. The VoIP tests reach the phone's private SDK
 * object by reflection to raise an incoming call and read the digits it sent. The SMS tests invoke
 * a private conversion method the same way. The port test writes bytes into a pseudo-terminal and
 * checks which whole lines ATSerialPort passes on after each write.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SIPVoipSDK;
using Xunit;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Telephony;

namespace ZENTATRO.HitCall.Tests
{
    public class TelephonyTests
    {
        /// <summary>
        /// Upper bound shared by BlockingQueue.Take and PseudoTerminal.Send for anything raised or
        /// received asynchronously.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>A VoIP phone started as the program starts it, and what it has raised.</summary>
        class VoipRun
        {
            /// <summary>
            /// Queues filled by the handlers wired in the constructor, in the order the events
            /// arrive.
            /// </summary>
            public readonly VoIPPhone Phone = new VoIPPhone();
            public readonly BlockingQueue<string> Errors = new BlockingQueue<string>();
            public readonly BlockingQueue<Phone.PhoneStatus> Statuses = new BlockingQueue<Phone.PhoneStatus>();
            public readonly BlockingQueue<PhoneCallEndedEventArgs> Ended = new BlockingQueue<PhoneCallEndedEventArgs>();
            public readonly BlockingQueue<string> Incoming = new BlockingQueue<string>();

            /// <summary>
            /// Handlers are attached before Connect and VoipPhoneConfiguration, so a registration
            /// error raised during configuration still reaches Errors; an empty voipUser is how the
            /// registration failure test gets one.
            /// </summary>
            public VoipRun(string voipUser)
            {
                Directory.CreateDirectory(TestEnvironment.DataFolder);
                Phone.VoipErrorReceived += (s, e) => Errors.Add(e.ErrorMessage);
                // Stores Phone.Status as read when the handler runs, since the event arguments are
                // not used.
                Phone.StatusChanged += (s, e) => Statuses.Add(Phone.Status);
                Phone.CallEnded += (s, e) => Ended.Add(e);
                Phone.IncomingCall += (s, e) => Incoming.Add(e.PhoneNumber);
                Phone.Connect(); // false here: the audio devices are Windows-only
                var user = new User() { Name = "Agent Smith", VoIPUserInfo = new VoIPUser() { User = voipUser, Password = "secret", SipAddress = "sip.hitcall.test" } };
                Phone.VoipPhoneConfiguration(user, TransportProtocol.UDP, "1.0");
            }

            public CAbtoPhone Sdk
            {
                // Reads the private AbtoPhone field of VoIPPhone by reflection; if that field is
                // renamed, GetField returns null and this getter throws.
                get { return (CAbtoPhone)typeof(VoIPPhone).GetField("AbtoPhone", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Phone); }
            }

            public void WaitFor(Phone.PhoneStatus status)
            {
                // Consumes and discards statuses until the wanted one arrives, so a later WaitFor
                // only sees newer statuses; the test fails once no status at all is raised for
                // five seconds.
                while (Statuses.Take() != status) { }
            }
        }

        [Fact]
        public void AVoipCallIsPlacedConnectsAndEndsWithItsDuration()
        {
            var run = new VoipRun("agent");

            run.Phone.Call("0401234567", false);
            run.WaitFor(Phone.PhoneStatus.Connected);
            // past the 1.5 s "Connecting" timer, which must not undo Connected
            Thread.Sleep(1700);
            Assert.Equal(Phone.PhoneStatus.Connected, run.Phone.Status);

            run.Phone.HangUp();
            var ended = run.Ended.Take();
            Assert.Equal("0401234567", ended.PhoneNumber);
            // The expected duration of 1 rests on the 1.7 s sleep between Connected and HangUp.
            Assert.Equal(1, ended.Duration);
            Assert.False(ended.CallFailed);
            Assert.False(ended.WasIncomingCall);
            // A call that ended normally is expected to leave a file at the path it reports.
            Assert.True(File.Exists(ended.Filename));
            run.WaitFor(Phone.PhoneStatus.Idle);
            // No VoIP error may have been queued at any point in the call, including during
            // registration.
            Assert.Equal(0, run.Errors.Count);
            Assert.True(run.Phone.IsOnline);
        }

        [Fact]
        public void AnIncomingVoipCallIsAnnouncedAnsweredAndCarriesDtmf()
        {
            var run = new VoipRun("agent");

            // The SDK is made to receive a SIP URI, and the phone is expected to announce only the
            // part between "sip:" and "@".
            run.Sdk.ReceiveCall("sip:0501234567@sip.hitcall.test");
            Assert.Equal("0501234567", run.Incoming.Take());
            // Before Answer, an incoming call is expected to leave the phone in Connecting.
            Assert.Equal(Phone.PhoneStatus.Connecting, run.Phone.Status);

            run.Phone.Answer();
            run.WaitFor(Phone.PhoneStatus.Connected);
            run.Phone.SendDTMFKey("5");
            run.Phone.SendDTMFKey("#");
            // DigitsSent is expected to hold every key sent, in order, as one string.
            Assert.Equal("5#", run.Sdk.DigitsSent);

            run.Phone.HangUp();
            Assert.True(run.Ended.Take().WasIncomingCall);
        }

        [Fact]
        public void ASecondVoipCallDuringACallWaitsUnderItsConnectionId()
        {
            var run = new VoipRun("agent");
            run.Phone.Call("0401234567", false);
            run.WaitFor(Phone.PhoneStatus.Connected);

            run.Sdk.ReceiveCall("sip:0501234567@sip.hitcall.test");
            Assert.Equal("0501234567", run.Incoming.Take());
            var waiting = Assert.Single(run.Phone.WaitingCalls);
            // The waiting call is keyed by its connection id; with the first call active, the
            // second call is expected to get id 2.
            Assert.Equal(2, waiting.Key);
            Assert.Equal("0501234567", waiting.Value);
        }

        [Fact]
        public void AFailedVoipRegistrationIsReported()
        {
            var run = new VoipRun("");

            // The error text from the failed registration must match exactly.
            Assert.Equal("Registration failed: 400 Bad Request", run.Errors.Take());
        }

        /// <summary>A received SMS as GSMPhone turns its PDU (with the service centre) into a message.</summary>
        static SmsMessage Receive(string pdu)
        {
            // The program's data folder must exist before GSMPhone is constructed.
            Directory.CreateDirectory(TestEnvironment.DataFolder);
            var convert = typeof(GSMPhone).GetMethod("ConvertPduToSmsMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            // Any exception from the conversion surfaces wrapped in a TargetInvocationException.
            return (SmsMessage)convert.Invoke(new GSMPhone(), new object[] { pdu, true });
        }

        [Theory]
        [InlineData("0791534850020200040C915348103254760000423051410350801ED3779A1E06B5D3EE3A9B5D060140B19A0E066381D6E934FD3D0F01",
            "+358401234567", "Soita minulle @ 15:00, kiitos!", false, false)]
        [InlineData("0791534850020200040B919761214365F700084230514103508016041F04400438043204350442002C0020043C04380440",
            "+79161234567", "Привет, мир", false, false)]
        [InlineData("0791534850020200400C91534810325476000042305141035080160500032A02018AEE79BADDDEA7DD6537E83D0F03",
            "+358401234567", "Ensimmäinen osa", true, true)]
        [InlineData("0791534850020200400B919761214365F70008423051410350801C0500032A0201041F04400438043204350442002C0020043C04380440",
            "+79161234567", "Привет, мир", true, true)]
        public void AnSmsPduGivesItsSenderTimeAndText(string pdu, string sender, string text, bool multipart, bool more)
        {
            // All four rows expect the same timestamp. The last two rows expect IsMultipart and
            // MoreMessages to be true, while the first two expect both to be false.
            var message = Receive(pdu);

            Assert.Equal(sender, message.Phone);
            Assert.Equal(new DateTime(2024, 3, 15, 14, 30, 5), message.Date);
            Assert.Equal(text, message.Message);
            Assert.Equal(multipart, message.IsMultipart);
            Assert.Equal(more, message.MoreMessages);
        }

        [Fact]
        public void TheCommandPortHandsOnWholeLinesOnly()
        {
            // PseudoTerminal calls libc, so this test needs a Unix-like system.
            using (var modem = new PseudoTerminal())
            using (var port = ATSerialPort.GetPortByPortName(modem.PortName, 9600))
            {
                port.Open();

                // The trailing "^CE" has no line end, so only the complete lines before it come
                // out; the next write completes it into "^CEND..." and that whole line comes out.
                Assert.Equal("\r\nOK\r\n\r\n", modem.Send(port, "\r\nOK\r\n\r\n^CE"));
                Assert.Equal("^CEND: 1,5,104,16\r\n", modem.Send(port, "ND: 1,5,104,16\r\n"));
                // an SMS header waits for the PDU line after it
                Assert.Equal("\r\n", modem.Send(port, "\r\n+CMGR: 0,,24\r\n"));
                // The held "+CMGR" header comes out only together with its PDU line and the lines
                // that follow it.
                Assert.Equal("+CMGR: 0,,24\r\n0791534850\r\n\r\nOK\r\n", modem.Send(port, "0791534850\r\n\r\nOK\r\n"));
            }
        }

        /// <summary>The modem's end of a pseudo-terminal; PortName is the end a SerialPort opens.</summary>
        sealed class PseudoTerminal : IDisposable
        {
            [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
            [DllImport("libc")] static extern int grantpt(int fd);
            [DllImport("libc")] static extern int unlockpt(int fd);
            [DllImport("libc")] static extern IntPtr ptsname(int fd);
            [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc")] static extern int close(int fd);

            readonly int master;
            public readonly string PortName;

            public PseudoTerminal()
            {
                master = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
                // grantpt and unlockpt must both succeed before the other end can be opened by
                // name.
                Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
                // ptsname gives the path of the other end, which ATSerialPort opens as an ordinary
                // serial device.
                PortName = Marshal.PtrToStringAnsi(ptsname(master));
            }

            /// <summary>Writes text to the port and returns what the port's ReadExisting hands on.</summary>
            public string Send(ATSerialPort port, string text)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                write(master, bytes, (IntPtr)bytes.Length);
                var deadline = DateTime.Now + Wait;
                // Polls every 10 ms until as many bytes are readable as were written or five
                // seconds pass; it then returns whatever ReadExisting yields, even if that is
                // shorter.
                while (port.BytesToRead < bytes.Length && DateTime.Now < deadline)
                    Thread.Sleep(10);
                return port.ReadExisting();
            }

            public void Dispose()
            {
                // Closing this end closes the pseudo-terminal for the port side as well.
                close(master);
            }
        }

        /// <summary>Items raised on other threads, taken in order; Take fails after five seconds.</summary>
        class BlockingQueue<T>
        {
            /// <summary>
            /// A BlockingCollection created without a backing collection uses a ConcurrentQueue, so
            /// Take returns items in the order they were added.
            /// </summary>
            readonly System.Collections.Concurrent.BlockingCollection<T> items = new System.Collections.Concurrent.BlockingCollection<T>();

            public int Count
            {
                // Lets a test check that nothing was raised without blocking.
                get { return items.Count; }
            }

            public void Add(T item)
            {
                items.Add(item);
            }

            public T Take()
            {
                T item;
                // Waits up to Wait for an item; on timeout the assertion fails with this message
                // instead of blocking forever.
                Assert.True(items.TryTake(out item, Wait), "nothing raised in time");
                return item;
            }
        }
    }
}
