/*
 * Carries the details of a finished phone call to event handlers: how it ended, its direction,
 * whether it failed, the number, a file name, an ID and a duration. All data lives in public
 * mutable fields, with no constructor or checks, so the code raising the event fills them after
 * construction and handlers read them directly. The nested CallEndStatus enum lists the end
 * reasons as two groups of codes, split by sign.
 */
namespace ZENTATRO.HitCall.Telephony
{
    using System;

    /// <summary>
    /// Any field the raiser does not set keeps its language default: false for the bools, null for
    /// PhoneNumber and Filename, and 0 for CallID and Duration.
    /// </summary>
    public class PhoneCallEndedEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to 0 when unset, and 0 names CM_CALL_END_OFFLINE, so an unset status cannot be
        /// told apart from a real offline end.
        /// </summary>
        public CallEndStatus EndStatus;
        public bool WasIncomingCall;
        /// <summary>
        /// Kept apart from EndStatus, and nothing here ties the two together, so a handler that
        /// cares about failure has to read both.
        /// </summary>
        public bool CallFailed;
        public string PhoneNumber;
        public string Filename;
        public int CallID;
        public int Duration;

        /// <summary>
        /// Referenced from outside as PhoneCallEndedEventArgs.CallEndStatus. Every CM_-prefixed
        /// member is zero or positive (0, 21 to 31, 34, 99 to 106), and every other member is
        /// negative, so the sign tells the two groups apart. The values have gaps and are not
        /// declared in sorted order. Casting an int outside the list gives an unnamed value whose
        /// ToString is just the number, so check Enum.IsDefined before relying on a name.
        /// </summary>
        public enum CallEndStatus
        {
            /// <summary>没有信道资源</summary>
            NO_CIRCUIT_CHANNEL_AVAILABLE = -34,
            /// <summary>关机中</summary>
            CM_CALL_END_OFFLINE = 0,
            PROTOCOL_ERROR_UNSPECIFIED = -111,
            INTERWORKING_UNSPECIFIED = -127,
            /// <summary>无注册信息</summary>
            CM_CALL_END_NO_SRV = 21,
            /// <summary>衰弱</summary>
            CM_CALL_END_FADE = 22,
            /// <summary>物理信道被拦截</summary>
            CM_CALL_END_INTERCEPT = 23,
            /// <summary>被服务器拒绝</summary>
            CM_CALL_END_REORDER = 24,
            /// <summary>空口正常释放</summary>
            CM_CALL_END_REL_NORMAL = 25,
            CM_CALL_END_REL_SO_REJ = 26,
            /// <summary>来电话，不接</summary>
            CM_CALL_END_INCOM_CALL = 27,
            CM_CALL_END_ALERT_STOP = 28,
            /// <summary>端口从CM接收到END_REQ就会回复此原因，查看CM任务，这里应该是收到了拨打号码的结束呼叫，当设置OKtoconnect 为0时就会返回此值</summary>
            CM_CALL_END_CLIENT_END = 29,
            /// <summary>模块激活</summary>
            CM_CALL_END_ACTIVATION = 30,
            /// <summary>MC ABORT</summary>
            CM_CALL_END_MC_ABORT = 31,
            /// <summary>没有检测到UIM卡</summary>
            CM_CALL_END_RUIM_NOT_PRESENT = 34,
            /// <summary>一般为MCC用户识别卡(R-UIM)未插入</summary>
            CM_CALL_END_NDSS_FAIL = 99,
            /// <summary>没有服务原因，查看呼叫管理状态</summary>
            CM_CALL_END_LL_CAUSE = 100,
            /// <summary>没有服务原因，查看呼叫管理状态</summary>
            CM_CALL_END_CONF_FAILED = 101,
            /// <summary>应该说这是一个呼叫被释放的级别，并非具体的原因，是顶级种类，还包含许多子种类</summary>
            CM_CALL_END_INCOM_REJ = 102,
            /// <summary>Get this returned form power up</summary>
            CM_CALL_END_SETUP_REJ = 103,
            CM_CALL_END_NETWORK_END = 104,
            CM_CALL_END_NO_FUNDS = 105,
            CM_CALL_END_NO_GW_SRV = 106,
            /// <summary>
            /// From here the negative codes run in rising magnitude from -1 to -179. A new member
            /// must not reuse an existing value: C# allows duplicate values, but then two names map
            /// to one status and ToString may return either name.
            /// </summary>
            UNASSIGNED_CAUSE = -1,
            NO_ROUTE_TO_DEST = -3,
            CHANNEL_UNACCEPTABLE = -6,
            OPERATOR_DETERMINED_BARRING = -8,
            /// <summary>对方拒绝</summary>
            NORMAL_CALL_CLEARING = -16,
            USER_BUSY = -17,
            /// <summary>网络异常可见手册P38</summary>
            NO_USER_RESPONDING = -18,
            USER_ALERTING_NO_ANSWER = -19,
            /// <summary>对方拒绝</summary>
            CALL_REJECTED = -21,
            NUMBER_CHANGED = -22,
            NON_SELECTED_USER_CLEARING = -26,
            DESTINATION_OUT_OF_ORDER = -27,
            INVALID_NUMBER_FORMAT = -28,
            FACILITY_REJECTED = -29,
            RESPONSE_TO_STATUS_ENQUIRY = -30,
            NORMAL_UNSPECIFIED = -31,
            NETWORK_OUT_OF_ORDER = -38,
            TEMPORARY_FAILURE = -41,
            SWITCHING_EQUIPMENT_CONGESTION = -42,
            ACCESS_INFORMATION_DISCARDED = -43,
            REQUESTED_CIRCUIT_CHANNEL_NOT_AVAILABLE = -44,
            RESOURCES_UNAVAILABLE_UNSPECIFIED = -47,
            QUALITY_OF_SERVICE_UNAVAILABLE = -49,

            REQUESTED_FACILITY_NOT_SUBSCRIBED = -50,
            INCOMING_CALL_BARRED_WITHIN_CUG = -55,
            BEARER_CAPABILITY_NOT_AUTHORISED = -57,
            BEARER_CAPABILITY_NOT_PRESENTLY_AVAILABLE = -58,
            SERVICE_OR_OPTION_NOT_AVAILABLE = -63,
            BEARER_SERVICE_NOT_IMPLEMENTED = -65,
            ACM_GEQ_ACMMAX = -68,
            REQUESTED_FACILITY_NOT_IMPLEMENTED = -69,
            ONLY_RESTRICTED_DIGITAL_INFO_BC_AVAILABLE = -70,
            SERVICE_OR_OPTION_NOT_IMPLEMENTED = -79,
            INVALID_TRANSACTION_ID_VALUE = -81,
            USER_NOT_MEMBER_OF_CUG = -87,
            INCOMPATIBLE_DESTINATION = -88,
            INVALID_TRANSIT_NETWORK_SELECTION = -91,
            SEMANTICALLY_INCORRECT_MESSAGE = -95,
            INVALID_MANDATORY_INFORMATION = -96,
            MESSAGE_TYPE_NON_EXISTENT = -97,
            MESSAGE_TYPE_NOT_COMPATIBLE_WITH_PROT_STATE = -98,
            IE_NON_EXISTENT_OR_NOT_IMPLEMENTED = -99,
            CONDITIONAL_IE_ERROR = -100,
            MESSAGE_NOT_COMPATIBLE_WITH_PROTOCOL_STATE = -101,
            RECOVERY_ON_TIMER_EXPIRY = -102,
            /// <summary>
            /// -160 to -179 form one unbroken run, with one member per value.
            /// </summary>
            REJ_UNSPECIFIED = -160,
            AS_REJ_RR_REL_IND = -161,
            AS_REJ_RR_RANDOM_ACCESS_FAILURE = -162,
            AS_REJ_RRC_REL_IND = -163,
            AS_REJ_RRC_CLOSE_SESSION_IND = -164,
            AS_REJ_RRC_OPEN_SESSION_FAILURE = -165,
            AS_REJ_LOW_LEVEL_FAIL = -166,
            AS_REJ_LOW_LEVEL_FAIL_REDIAL_NOT_ALLOWD = -167,
            MM_REJ_INVALID_SIM = -168,
            MM_REJ_NO_SERVICE = -169,
            MM_REJ_TIMER_T3230_EXP = -170,
            MM_REJ_NO_CELL_AVAILABLE = -171,
            MM_REJ_WRONG_STATE = -172,
            MM_REJ_ACCESS_CLASS_BLOCKED = -173,
            ABORT_MSG_RECEIVED = -174,
            OTHER_CAUSE = -175,
            CNM_REJ_TIMER_T303_EXP = -176,
            CNM_REJ_NO_RESOURCES = -177,
            CNM_MM_REL_PENDING = -178,
            CNM_INVALID_USER_DATA = -179
        }
    }
}
