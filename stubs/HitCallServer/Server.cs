// Stand-in for the HitCall company server (see README, "Stand-ins"). It keeps real state in memory,
// loaded from the seed data it ships (seed.json) and changed by the requests it gets. Each endpoint
// is one handler in Handlers.cs, registered in Register().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HitCallServer
{
    /// <summary>
    /// A request as a handler sees it: the JSON body (or the form fields of a multipart body as
    /// strings), the uploaded files, the query string and the headers.
    /// </summary>
    public class Call
    {
        public string Path;
        public JObject Body = new JObject();
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public Dictionary<string, string> FileNames = new Dictionary<string, string>();
        public System.Collections.Specialized.NameValueCollection Query;
        public System.Collections.Specialized.NameValueCollection Headers;
    }

    /// <summary>A refused request: answered with {"status":"error","message":...} and the code.</summary>
    public class Refusal : Exception
    {
        public int Code;
        public Refusal(string message, int code = 400) : base(message) { Code = code; }
    }

    /// <summary>Raw bytes to send back instead of JSON (installer, attachments, guides).</summary>
    public class FileReply
    {
        public byte[] Content;
        public string ContentType = "application/octet-stream";
    }

    public partial class Server
    {
        private HttpListener _listener;
        private readonly Dictionary<string, Func<Call, object>> _handlers = new Dictionary<string, Func<Call, object>>();

        /// <summary>All the server's data; lock Lock while reading or changing it.</summary>
        public JObject State { get; private set; }
        public readonly object Lock = new object();
        /// <summary>Stored uploads by file id (the ids are in State["files"]).</summary>
        public readonly Dictionary<int, byte[]> Uploads = new Dictionary<int, byte[]>();
        /// <summary>Issued api keys and the id of the user each belongs to.</summary>
        public readonly Dictionary<string, int> Sessions = new Dictionary<string, int>();

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>Port 0 takes a free port.</summary>
        public Server(int port = 0, string seedFile = null)
        {
            Port = port == 0 ? FreePort() : port;
            State = JObject.Parse(File.ReadAllText(seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
            Register();
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            HttpListener listener = _listener;
            Thread loop = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
            loop.IsBackground = true;
            loop.Start();
        }

        /// <summary>Stops listening; the state stays, so Start serves it again.</summary>
        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            int code = 200;
            object result;
            try
            {
                Call call = Read(context.Request);
                // An exact path first, else a handler for a folder ("installer/") the path is in.
                string key = _handlers.ContainsKey(call.Path) ? call.Path
                    : _handlers.Keys.FirstOrDefault(k => k.EndsWith("/") && call.Path.StartsWith(k) && call.Path.Length > k.Length);
                if (key == null)
                {
                    throw new Refusal("unknown request " + call.Path, 404);
                }
                lock (Lock)
                {
                    result = _handlers[key](call);
                }
            }
            catch (Refusal r)
            {
                code = r.Code;
                // the external CRM (api/...) reports its errors as {"exception": ...}
                result = context.Request.Url.AbsolutePath.StartsWith("/api/") ? new JObject { { "exception", r.Message } }
                    : new JObject { { "status", "error" }, { "message", r.Message } };
            }
            catch (Exception e)
            {
                code = 500;
                result = new JObject { { "status", "error" }, { "message", e.Message } };
            }

            byte[] bytes;
            FileReply file = result as FileReply;
            if (file != null)
            {
                bytes = file.Content;
                response.ContentType = file.ContentType;
            }
            else
            {
                bytes = Encoding.UTF8.GetBytes(((JToken)result).ToString(Formatting.None));
                response.ContentType = "application/json; charset=utf-8";
            }
            try
            {
                response.StatusCode = code;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        private static Call Read(HttpListenerRequest request)
        {
            Call call = new Call
            {
                Path = request.Url.AbsolutePath.TrimStart('/'),
                Query = request.QueryString,
                Headers = request.Headers
            };
            byte[] body;
            using (MemoryStream buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            string type = request.ContentType ?? "";
            if (type.StartsWith("multipart/form-data"))
            {
                ReadMultipart(call, body, type.Substring(type.IndexOf("boundary=") + 9).Trim('"'));
            }
            else if (body.Length > 0)
            {
                call.Body = JObject.Parse(Encoding.UTF8.GetString(body));
            }
            return call;
        }

        /// <summary>Form fields go into Body as strings, file parts into Files.</summary>
        private static void ReadMultipart(Call call, byte[] body, string boundary)
        {
            byte[] marker = Encoding.ASCII.GetBytes("--" + boundary);
            List<int> starts = new List<int>();
            for (int i = IndexOf(body, marker, 0); i >= 0; i = IndexOf(body, marker, i + marker.Length))
            {
                starts.Add(i);
            }
            for (int n = 0; n + 1 < starts.Count; n++)
            {
                int partStart = starts[n] + marker.Length + 2;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                string headers = Encoding.UTF8.GetString(body, partStart, headerEnd - partStart);
                int contentStart = headerEnd + 4;
                byte[] content = new byte[starts[n + 1] - 2 - contentStart];
                Array.Copy(body, contentStart, content, 0, content.Length);

                string name = Attribute(headers, "name");
                string fileName = Attribute(headers, "filename");
                if (fileName != null)
                {
                    call.Files[name] = content;
                    call.FileNames[name] = fileName;
                }
                else
                {
                    call.Body[name] = Encoding.UTF8.GetString(content);
                }
            }
        }

        /// <summary>A Content-Disposition attribute, quoted or not.</summary>
        private static string Attribute(string headers, string attribute)
        {
            Match match = Regex.Match(headers, "(?:;|^)\\s*" + attribute + "=\"?([^\";\r\n]*)\"?");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        // ---- helpers for the handlers ----

        private static JObject Ok(JObject reply = null)
        {
            reply = reply ?? new JObject();
            reply["status"] = "ok";
            return reply;
        }

        private JArray Table(string name)
        {
            if (State[name] == null)
            {
                State[name] = new JArray();
            }
            return (JArray)State[name];
        }

        private JObject Find(string table, int id)
        {
            return Table(table).Children<JObject>().FirstOrDefault(o => (int)o["id"] == id);
        }

        /// <summary>Next id for a table: one above the largest there.</summary>
        private int NextId(string table)
        {
            return Table(table).Children<JObject>().Select(o => (int)o["id"]).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>The user whose api key the request carries; refused without a valid one.</summary>
        private JObject User(Call call)
        {
            string key = (string)call.Body["apikey"];
            if (key == null || !Sessions.ContainsKey(key))
            {
                throw new Refusal("invalid api key", 401);
            }
            return Find("users", Sessions[key]);
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
