using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ZENTATRO.HitCall.Net
{
    /// <summary>
    /// One queued outgoing web request; the constructor leaves Files and Request empty but never
    /// null, and retryCounter at zero.
    /// </summary>
    public class RequestQueueItem
    {
        public int Id;
        public string Url;
        public List<RequestQueueItemFile> Files;
        public JObject Request;
        public DateTime Created;
        public bool WaitAction;
        public bool WaitFiles;
        public int ResourceId;
        public int retryCounter { get; set; }
        public bool RequestFailed;
        public string VektoriStatus;

        public JToken ClosureFileName { get; set; }

        /// <summary>
        /// Numeric form of WaitAction, 1 for true and 0 for false, for storage that keeps flags as
        /// numbers.
        /// </summary>
        public int waitActionInt
        {
            get
            {
                if (WaitAction) return 1;
                else return 0;
            }
        }
        public int waitFilesInt
        {
            get
            {
                if (WaitFiles) return 1;
                else return 0;
            }
        }
        /// <summary>
        /// Same 1/0 mapping as waitActionInt, for RequestFailed.
        /// </summary>
        public int RequestFailedInt
        {
            get
            {
                if (RequestFailed) return 1;
                else return 0;
            }
        }

        public RequestQueueItem()
        {
            Files = new List<RequestQueueItemFile>();
            Request = new JObject();
            retryCounter = 0;
        }
    }

    public class ClosureInfo
    {
        public JToken StartPosition { get; set; }
        public JToken EndPosition { get; set; }
        public JToken FileName { get; set; }

        /// <summary>
        /// Both positions and the file name must be set; any one left null makes this false.
        /// </summary>
        public bool HasAllValues { get { return HasFileNameValue && HasPositions; } }
        /// <summary>
        /// The cast to object compares the reference itself, so JToken operator overloads play no
        /// part in the null check.
        /// </summary>
        public bool HasFileNameValue { get { return (object)FileName != null; } }
        public bool HasPositions { get { return (object)StartPosition != null && (object)EndPosition != null; } }
        
    }

    public class RequestQueueItemFile
    {
        public string fileName;
        public ClosureInfo ClosureInfo { get; set; }
        public JObject Request;
        public int FileId;
    }

    public delegate void RequestQueueItemProcessedEventHandler(object sender, RequestQueueItemProcessedEventArgs e);

    public class RequestQueueItemProcessedEventArgs : EventArgs
    {
        public int RequestItemId;
        public int InsertedEntryId;
        public bool WasSuccessful;
        public string Url;
        public int RemainingItems;
    }

    public delegate void RequestQueueNotRespondingEventHandler(object sender, EventArgs e);
}
