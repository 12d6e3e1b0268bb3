using System;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// A chat message between users. owner is 1 for the user's own message, Read is 1 once read.
    /// </summary>
    public class Message
    {
        public int owner { get; set; }
        public DateTime Datetime { get; set; }
        public int To { get; set; }
        public string Body { get; set; }
        public int Read { get; set; }

        public bool IsReaded
        {
            get { return Read == 1; }
        }

        public bool IsOwner
        {
            get { return owner == 1; }
        }
    }
}
