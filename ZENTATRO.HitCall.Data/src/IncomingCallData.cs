/*
 * Tracks the contact id, task and history item of an incoming call. ResetData clears all three,
 * and the Has methods test which of them are set.
 */
namespace ZENTATRO.HitCall.Data
{
    public class IncomingCallData
    {

        public int ContactId { get; set; }
        public Task IncomingTask { get; set; }
        public CallHistoryItem HistoryItem { get; set; }

        public IncomingCallData()
        {
        }

        public void ResetData()
        {
            this.ContactId = 0;
            this.IncomingTask = null;
            this.HistoryItem = null;
        }

        public bool HasTask()
        {
            return this.ContactId > 0 && this.IncomingTask != null;
        }
        public bool HasTask(int contactId)
        {
            // The stored contact id must be positive and equal to the argument, so passing 0 gives
            // false even when nothing is stored.
            return this.ContactId > 0 && contactId == this.ContactId && this.IncomingTask != null;
        }
        public bool TaskIsRedial()
        {
            // A task counts as a redial when DialAfter holds anything other than
            // DateTime.MinValue. With no task, the result is false.
            return this.IncomingTask != null ? !this.IncomingTask.DialAfter.Equals(System.DateTime.MinValue) : false;
        }
        public bool HasHistoryItem()
        {
            return this.HistoryItem != null;
        }

    }
}
