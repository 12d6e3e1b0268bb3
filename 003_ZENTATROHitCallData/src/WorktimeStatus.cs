namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// A work time status of the user (from "work_time_statuses"); IsActive is set while the
    /// user is in it.
    /// </summary>
    public class WorktimeStatus
    {
        public bool IsActive { get; set; }
    }
}
