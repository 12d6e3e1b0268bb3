/*
 * Pairs a column name with a ListSortDirection, written to JSON as column and direction.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace ZENTATRO.HitCall.Data
{
    public class SortColumn
    {
        [JsonProperty("column")]
        public string Column { get; set; }

        [JsonProperty("direction")]
        public ListSortDirection Direction { get; set; }

        public SortColumn(string column, ListSortDirection direction)
        {
            Column = column;
            Direction = direction;
        }
    }
}
