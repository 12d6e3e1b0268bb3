using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI.Classes
{
    /// <summary>
    /// Named-pipe server through which another program hands the running application a contact to
    /// show or call. The client writes one line of URL query text, for example
    /// "telnumber=0401234567&amp;call=true&amp;firstname=Matti", optionally after "...?" as in a
    /// link; each key/value pair is passed on to OnRequest, on the pipe's own thread.
    /// </summary>
    public class NamedPipe
    {
        /// <summary>
        /// The pipe's name is "HitCall" followed by the type's name, e.g. HitCallEnsureNoMultiClients.
        /// </summary>
        public enum NameTypes
        {
            EnsureNoMultiClients
        }

        public delegate void Request(List<KeyValuePair<string, string>> urlData);

        public event Request OnRequest;

        // The instance that gets each pipe's requests: the last one started, as a new phone window
        // (after a new sign-in) starts its own while the pipe's thread keeps running.
        private static readonly Dictionary<string, NamedPipe> _receivers = new Dictionary<string, NamedPipe>();

        private string _pipeName;

        public NamedPipe(NameTypes nameType)
        {
            _pipeName = "HitCall" + nameType.ToString();
        }

        /// <summary>
        /// Serves one client at a time, for the life of the application; started again, the pipe's
        /// requests go to this instance instead.
        /// </summary>
        public void Start()
        {
            lock (_receivers)
            {
                bool listening = _receivers.ContainsKey(_pipeName);
                _receivers[_pipeName] = this;
                if (listening) return;
            }
            Thread listener = new Thread(Listen);
            listener.Name = "NamedPipe " + _pipeName;
            listener.IsBackground = true;
            listener.Start();
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        string line;
                        using (StreamReader reader = new StreamReader(server))
                        {
                            line = reader.ReadLine();
                        }
                        List<KeyValuePair<string, string>> urlData = ParseQuery(line);
                        Request receiver;
                        lock (_receivers)
                        {
                            receiver = _receivers[_pipeName].OnRequest;
                        }
                        if (urlData.Count > 0 && receiver != null)
                        {
                            receiver(urlData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Named pipe " + _pipeName + " failed");
                    Log.Instance.logException(ex);
                    // A pipe that cannot be created (another program holds it) is not retried at
                    // full speed.
                    Thread.Sleep(5000);
                }
            }
        }

        private static List<KeyValuePair<string, string>> ParseQuery(string line)
        {
            List<KeyValuePair<string, string>> urlData = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(line)) return urlData;

            string query = line.Trim();
            if (query.Contains("?"))
            {
                query = query.Substring(query.IndexOf('?') + 1);
            }
            foreach (string pair in query.Split('&'))
            {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                if (keyValue[0].Length > 0)
                {
                    urlData.Add(new KeyValuePair<string, string>(
                        Uri.UnescapeDataString(keyValue[0]),
                        keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1].Replace('+', ' ')) : string.Empty));
                }
            }
            return urlData;
        }
    }
}
