using System;
using System.Globalization;
using System.IO;
using ZENTATRO.HitCall.Database;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// The application log: one text file in the data folder, shared by every thread. A write
    /// that fails is dropped, so logging never breaks the caller.
    /// </summary>
    public class Log : ILogger
    {
        private const string LOG_NAME = "HitCall.log";

        private static readonly Log _instance = new Log();
        private readonly object _lock = new object();
        private StreamWriter _writer;

        private Log()
        {
        }

        public static Log Instance
        {
            get { return _instance; }
        }

        private string LogFile
        {
            get { return FolderManager.Instance.ApplicationDataFolder + LOG_NAME; }
        }

        /// <summary>
        /// Writes one line with the local time in front; reopens the file if it was closed.
        /// </summary>
        public void WriteLog(string message)
        {
            lock (_lock)
            {
                try
                {
                    OpenLog();
                    _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message);
                    _writer.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes the exception with its type, message, stack trace and inner exceptions.
        /// </summary>
        public void logException(Exception e)
        {
            WriteLog(Convert.ToString(e));
        }

        public string ReadLog()
        {
            lock (_lock)
            {
                if (!File.Exists(LogFile))
                {
                    return string.Empty;
                }
                using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void DeleteLog()
        {
            lock (_lock)
            {
                CloseLog();
                File.Delete(LogFile);
            }
        }

        public void CloseLog()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        public void OpenLog()
        {
            lock (_lock)
            {
                if (_writer == null)
                {
                    _writer = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
                }
            }
        }
    }
}
