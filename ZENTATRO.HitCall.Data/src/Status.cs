/*
 * Describes a call status with its action and answered kind, and offers static tests that sort a
 * status by its action. Every test returns false for a null status, so an IsX test and its IsNotX
 * partner are both false for null rather than opposites. IsStatusEnabled combines these tests with
 * whether orders and bookings are active.
 */
using Newtonsoft.Json;
using System;

namespace ZENTATRO.HitCall.Data {
    public class Status {

        [JsonConverter(typeof(TolerantEnumConverter))]
        public enum ActionType {
            /// <summary>
            /// Add_Order is 0 and the rest count up to Unknown at 9; the aliases below reuse these
            /// numbers, so each compares equal to its target, and CallLater and CheckCallHistory
            /// both equal Return_To_List.
            /// </summary>
            Add_Order = 0,
            Add_Call_Request,
            Set_As_Prospect,
            Return_To_List,
            Defined_Return_To_List,
            Delete_From_List,
            Add_Offer,
            Add_Booking,
            Add_Booking_And_Order,
            Unknown,
            // the names the phone window and task forms use
            CallRequest = Add_Call_Request,
            Order_Offer_And_Booking = Add_Booking_And_Order,
            PhoneStatisChanged = Add_Offer,
            CallLater = Return_To_List,
            CheckCallHistory = Return_To_List,
            Ending = Delete_From_List
        }

        [JsonConverter(typeof(TolerantEnumConverter))]
        public enum Answered {
            Yes,
            No,
            Machine,
            Unknown
        }
        public int Id { get; set; }
        public string Name { get; set; }

        [JsonProperty("action")]
        public ActionType Action { get; set; }

        /// <summary>
        /// The JSON name answered is read into CountAsAnswered.
        /// </summary>
        [JsonProperty("answered")]
        public Answered CountAsAnswered { get; set; }
        public bool Enabled { get; set; }

        public override string ToString()
        {
            // A null Name formats as an empty string.
            return string.Format("{0}", Name);
        }

        public static bool IsCallRequestOrOffer(Status status) 
        {
            return status != null && (status.Action == Status.ActionType.Add_Call_Request || status.Action == Status.ActionType.Add_Offer);
        }

        public static bool IsNotCallRequestOrOffer(Status status) 
        {
            return status != null && (status.Action != Status.ActionType.Add_Call_Request && status.Action != Status.ActionType.Add_Offer);
        }


        public static bool IsOrderOrOffer(Status status)
        {
            // Add_Booking_And_Order counts as an order here, while a plain Add_Booking does not.
            return status != null && (status.Action == Status.ActionType.Add_Order || status.Action == Status.ActionType.Add_Offer || status.Action == Status.ActionType.Add_Booking_And_Order);
        }

        public static bool IsNotOrderOrOffer(Status status)
        {
            return status != null && (status.Action != Status.ActionType.Add_Order && status.Action != Status.ActionType.Add_Offer && status.Action != Status.ActionType.Add_Booking_And_Order);
        }

        public static bool IsOffer(Status status)
        {
            return status != null && status.Action == Status.ActionType.Add_Offer;
        }

        public static bool IsCallRequest(Status status)
        {
            return status != null && status.Action == Status.ActionType.Add_Call_Request;
        }

        public static bool IsBooking(Status status)
        {
            return status != null && (status.Action == Status.ActionType.Add_Booking || status.Action == Status.ActionType.Add_Booking_And_Order);
        }

        public static bool IsNotBooking(Status status)
        {
            return status != null && (status.Action != Status.ActionType.Add_Booking && status.Action != Status.ActionType.Add_Booking_And_Order);
        }

        public static bool IsOrder(Status status)
        {
            return status != null && (status.Action == Status.ActionType.Add_Order || status.Action == Status.ActionType.Add_Booking_And_Order);
        }

        public static bool IsStatusEnabled(Status status, bool ordersActive, bool bookingsActive)
        {
            // With orders off, only order and offer actions are disabled; e.g. Add_Booking then
            // returns true whatever bookingsActive is, and a null status also returns true.
            if (!ordersActive)
                return !IsOrderOrOffer(status);

            // The worker's BookingEnabled is read only when bookingsActive is true, through the
            // short-circuit &&. Otherwise booking actions, Add_Booking_And_Order included, return
            // false and all others return true.
            return (bookingsActive && (ApplicationActivity.Instance.Worker as User).BookingEnabled) || !IsBooking(status);
        }
    }
}
