/*
 * Bundles a phone number and message text with a campaign id and an optional contact id.
 */
namespace ZENTATRO.HitCall.Data
{
    public class SmsMessageContent
    {
        public string Phone { get; set; }
        public string Message { get; set; }
        public int ContactId { get; set; }
        public int CampaignId { get; set; }

        /// <summary>
        /// campaignId comes before contactId here, and contactId is 0 when left out.
        /// </summary>
        public SmsMessageContent(string phone, string message, int campaignId, int contactId = 0)
        {
            Phone = phone;
            Message = message;
            ContactId = contactId;
            CampaignId = campaignId;
        }
    }
}
