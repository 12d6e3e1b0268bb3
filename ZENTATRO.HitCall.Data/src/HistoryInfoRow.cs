/*
 * Holds one row of extra history detail, and its two constructors fill different name and value
 * pairs.
 */
namespace ZENTATRO.HitCall.Data
{
    public class HistoryInfoRow
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string ExtraName { get; set; }
        public string ExtraValue { get; set; }
        public bool EvenRow { get; set; }
        public int[] RowMargin { get; set; }
        public int[] LeftMargin { get; set; }

        /// <summary>
        /// Sets Name and Value only, so the extra pair, EvenRow and both margin arrays keep their
        /// defaults and the margins stay null.
        /// </summary>
        public HistoryInfoRow(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Fills ExtraName and ExtraValue rather than Name and Value. A missing margin array is
        /// replaced by four zeros, so the margins set here are never null.
        /// </summary>
        public HistoryInfoRow(string name, string value, bool isEven, int[] rowMargin = null, int[] leftMargin = null)
        {
            if (rowMargin == null) { rowMargin = new int[4]; }
            if (leftMargin == null) { leftMargin = new int[4]; }
            this.ExtraName = name;
            this.ExtraValue = value;
            this.EvenRow = isEven;
            this.RowMargin = rowMargin;
            this.LeftMargin = leftMargin;
        }
    }
}
