namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Item of the hour and minute pickers; Value is what DateTimeHourValue and
    /// DateTimeMinuteValue hold, such as "08" or "30".
    /// </summary>
    public class TimeItem
    {
        public string Value { get; set; }
        public string Text { get; set; }

        public TimeItem(string value)
        {
            Value = Text = value;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
