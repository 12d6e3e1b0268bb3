/*
 * Places a ResourceTime reservation in a grid, using its starting cell index and the number of
 * cells it spans.
 */
namespace ZENTATRO.HitCall.Data
{
    public class OverlappedReserveItem
    {
        public int StartingCell { get; set; }
        public int CellSpan { get; set; }
        public ResourceTime Reserve { get; set; }

        public OverlappedReserveItem() { }
        public OverlappedReserveItem(int startingCell, int cellSpan, ResourceTime reserve)
        {
            StartingCell = startingCell;
            CellSpan = cellSpan;
            Reserve = reserve;
        }
    }
}
