/*
 * Holds one row of external history info: either a main name/value pair, or an extra name/value
 * pair with row parity and margin arrays.
 */
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.Data
{
	public class ExternalHistoryInfoRow
	{
		public string Name { get; set; }

		public string Value { get; set; }

		public string ExtraName { get; set; }

		public string ExtraValue { get; set; }

		public bool EvenRow { get; set; }

		public int[] RowMargin { get; set; }

		public int[] LeftMargin { get; set; }

		public ExternalHistoryInfoRow(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public ExternalHistoryInfoRow(string name, string value, bool isEven, int[] rowMargin = null, int[] leftMargin = null)
		{
			// Null margins become four zeros. Name and Value stay unset here, while the
			// two-argument constructor leaves both margins null.
			if (rowMargin == null)
			{
				rowMargin = new int[4];
			}
			if (leftMargin == null)
			{
				leftMargin = new int[4];
			}
			ExtraName = name;
			ExtraValue = value;
			EvenRow = isEven;
			RowMargin = rowMargin;
			LeftMargin = leftMargin;
		}
	}
}
