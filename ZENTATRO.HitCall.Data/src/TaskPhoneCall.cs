using System;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// One call made or taken for a task, held in memory while the call and its outcome are
    /// handled. Times are MySQL text, "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public class TaskPhoneCall
    {
        public int RequestItemId { get; set; }
        public int SavedCallId { get; set; }
        public int VektoriCallId { get; set; }
        public int SaleId { get; set; }
        public int BookingId { get; set; }
        public string PhoneNumber { get; set; }
        public string CallStartTime { get; set; }
        public string CallEndTime { get; set; }
        public string CallDuration { get; set; }
        public string OnlineDuration { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Null or empty when no call request is set.
        /// </summary>
        public string CallRequestDateTime { get; set; }
        public bool IsIncoming { get; set; }
        public bool Answered { get; set; }
        public bool IsPersonalCallRequest { get; set; }
        public bool FromCallHistory { get; set; }
        public Status Status { get; set; }
        public string AudioFile { get; set; }
        public DateTime AudioFileCreated { get; set; }
    }
}
