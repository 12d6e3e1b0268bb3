/*
 * Holds a region's date and time format patterns as strings and renders them into a multi-line
 * preview.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class LocalDateSettings
    {
        public String Region { get; set; }
        public String FirstDayOfWeek { get; set; }

        public String ShortDatePattern { get; set; }
        public String ShortTimePattern { get; set; }
        public String LongDatePattern { get; set; }
        public String LongTimePattern { get; set; }

        public LocalDateSettings() { }

        /// <summary>
        /// Builds tab-separated lines with a label on each. Every pattern line shows the current
        /// time formatted with that pattern and then the pattern itself in parentheses. The region
        /// comes first and the first day of the week comes last.
        /// </summary>
        public string GetExamples()
        {
            String examples = String.Empty;
            DateTime now = DateTime.Now;

            // DateTime.ToString throws FormatException on an invalid pattern. The exception is
            // logged and the lines built so far are returned, so a bad long date pattern leaves
            // only the region line and the short date line.
            try
            {
                examples += String.Format("Lokaali:\t\t{0}{1}", Region, Environment.NewLine);
                examples += String.Format("{0}\t\t{1} ({2}){3}", "Lyhyt pvm:", now.ToString(ShortDatePattern), ShortDatePattern, Environment.NewLine);
                examples += String.Format("{0}\t\t{1} ({2}){3}", "Pitkä pvm:", now.ToString(LongDatePattern), LongDatePattern, Environment.NewLine);
                examples += String.Format("{0}\t\t{1} ({2}){3}", "Lyhyt aika:", now.ToString(ShortTimePattern), ShortTimePattern, Environment.NewLine);
                examples += String.Format("{0}\t\t{1} ({2}){3}", "Pitkä aika:", now.ToString(LongTimePattern), LongTimePattern, Environment.NewLine);
                examples += String.Format("Viikko alkaa:\t\t{0}", FirstDayOfWeek);
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Exception while fetching example region settings");
                Log.Instance.logException(e);
            }

            return examples;
        }
    }
}
