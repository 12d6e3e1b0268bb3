/*
 * Holds a redial choice as a date, hour and minute strings, a description and a personal flag;
 * ToString shows only the description, so lists display that text.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class RedialTime
    {
        public string Hours;
        public string Mins;
        public DateTime Date;
        public string Description;
        public bool IsPersonal;
        
        public RedialTime()
        {
        }
        
        public RedialTime(DateTime date, string hours, string mins, string description, bool isPersonal)
        {
            this.Date = date;
            this.Hours = hours ;
            this.Mins = mins;
            this.Description = description;
            this.IsPersonal = isPersonal;
        }

        public override string ToString()
        {
            // A null Description formats to an empty string rather than null.
            return string.Format("{0}", this.Description);
        }

        public RedialTime Clone()
        {
            // Copies all five public fields into a new instance.
            return new RedialTime
            {
                Date         = this.Date, 
                Description  = this.Description, 
                Hours        = this.Hours, 
                IsPersonal   = this.IsPersonal, 
                Mins         = this.Mins
            };
        }
    }
}
