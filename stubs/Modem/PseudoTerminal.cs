// Stand-in for one serial interface of the USB modem: a Linux pseudo-terminal pair. The modem
// works the master side; Path is the serial side that the program opens as its port.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Modem
{
    public class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, IntPtr buflen);
        [DllImport("libc", SetLastError = true)] private static extern int open(String path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private readonly int master;
        private readonly int serialSide;
        private readonly Thread reader;
        private volatile bool closed;

        /// <summary>Raised on the reader thread with the bytes the program wrote to its port.</summary>
        public event Action<byte[], int> Received;

        public String Path { get; private set; }

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("Cannot open a pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            byte[] name = new byte[256];
            ptsname_r(master, name, (IntPtr)name.Length);
            Path = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            // The modem keeps the serial side open as well, so the pair stays up while the program
            // closes and opens its port (the data port is opened per call). Raw mode: no echo and no
            // line editing, as on a real serial line.
            serialSide = open(Path, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(serialSide, termios);
            cfmakeraw(termios);
            tcsetattr(serialSide, 0, termios);

            reader = new Thread(Read) { IsBackground = true, Name = "modem " + Path };
            reader.Start();
        }

        private void Read()
        {
            byte[] buffer = new byte[4096];
            PollFd pollFd = new PollFd() { fd = master, events = POLLIN };
            while (!closed)
            {
                pollFd.revents = 0;
                if (poll(ref pollFd, (UIntPtr)1, 100) <= 0)
                    continue;
                if ((pollFd.revents & POLLIN) == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                int count = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (count > 0 && Received != null)
                    Received(buffer, count);
            }
        }

        /// <summary>Writes the text in one write(), so the program reads it as one piece.</summary>
        public void Write(String text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            lock (this)
            {
                write(master, bytes, (IntPtr)bytes.Length);
            }
        }

        public void Dispose()
        {
            closed = true;
            reader.Join();
            close(serialSide);
            close(master);
        }
    }
}
