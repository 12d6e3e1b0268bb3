using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// A work time status of the user (from "work_time_statuses"); IsActive is set while the
    /// user is in it. The work-time window lists them by Name; Id names the status to the server.
    /// </summary>
    public class WorktimeStatus
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        public bool IsActive { get; set; }
    }
}
