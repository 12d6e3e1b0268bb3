// Stand-in GSM modem run on its own: prints the two port paths for the program's port setting,
// then plays the network from commands typed on the console.
using System;
using System.Threading;

namespace Modem
{
    public static class Program
    {
        /// <summary>Argument: the SIM's PIN, if it should ask for one.</summary>
        public static void Main(String[] args)
        {
            using (StandInModem modem = new StandInModem(args.Length > 0 ? args[0] : null))
            {
                modem.Trace = Console.Out;
                Console.WriteLine("command port: " + modem.CommandPortName);
                Console.WriteLine("data port: " + modem.DataPortName);
                Console.WriteLine("type: ring <number> | ring | answer | end [<end status> <cause>] | sms <number> <text> | signal <0-31> | mode <system mode> <sub-mode> | quit");
                String line;
                while ((line = Console.ReadLine()) != "quit")
                {
                    if (line == null)
                    {
                        Thread.Sleep(Timeout.Infinite);
                    }
                    String[] word = line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (word.Length == 0)
                        continue;
                    try
                    {
                        switch (word[0])
                        {
                            case "ring": modem.Ring(word.Length > 1 ? word[1] : null); break;
                            case "answer": modem.RemoteAnswer(); break;
                            case "end": modem.RemoteHangUp(word.Length > 2 ? int.Parse(word[1]) : 104, word.Length > 2 ? int.Parse(word[2]) : 16); break;
                            case "sms": modem.ReceiveSms(word[1], word[2], DateTime.Now); break;
                            case "signal": modem.SetSignal(int.Parse(word[1])); break;
                            case "mode": modem.SetMode(int.Parse(word[1]), int.Parse(word[2])); break;
                            default: Console.WriteLine("?"); break;
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("?");
                    }
                }
            }
        }
    }
}
