/*
 * Holds one reservation entry for a full-day view: its time, title, contact name, notes, tooltip
 * and reserve type, plus a read-only display line built from them.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class FullDayReserve
    {
        /// <summary>
        /// 时间
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 联系人
        /// </summary>
        public string ContactName { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Description { get; set; }

        public ReserveType Type { get; set; }

        public string TimeAndTitle
        {
            get
            {
                // An empty or null Title drops the dash part, so Time "09:00" and ContactName "Li"
                // give "09:00 Li", while Title "Visit" gives "09:00 Li - Visit".
                if (string.IsNullOrEmpty(Title))
                {
                    return string.Format("{0} {1}", Time, ContactName);
                }
                else
                {
                    return string.Format("{0} {1} - {2}", Time, ContactName, Title);
                }
            }
        }

        public string ToolTip { get; set; }

        public FullDayReserve()
        {
            // New entries start as Normal until a caller sets another type.
            Type = ReserveType.Normal;
        }
    }
}
