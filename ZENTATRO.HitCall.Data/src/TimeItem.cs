namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// One choice of an hour or minute picker: Value such as "08", shown as Name.
    /// </summary>
    public class TimeItem
    {
        public string Value { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
