/*
 * Sets the grid size of the reservation list and picks the brush and opacity for a new reservation
 * block from one validity flag.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace ZENTATRO.HitCall.UI.Classes.BookingHelpers
{
    public static class BookingConstants
    {
        /// <summary>
        /// The week layout fits seven day columns of 48 after the first column: 1 + 7 × 48 = 337.
        /// </summary>
        public const int RESERVE_LIST_COLUMNS = 337;
        /// <summary>
        /// Day loops stop before this index. The week loop starts columns at 1, 49, … 289, and the
        /// next start, 337, fails the test.
        /// </summary>
        public const int RESERVE_LIST_COLUMN_LAST_INDEX = RESERVE_LIST_COLUMNS - 1;
        public const int RESERVE_LIST_ROWS = 100;
        public const int RESERVE_FIRST_COLUMN = 1;
        public const int RESERVE_FIRST_ROW = 1;
        public const int RESERVE_RESOURCE_WEEK_FIRST_ROW = 2;
        
        /// <summary>
        /// An invalid block is drawn half transparent and a valid one fully opaque.
        /// </summary>
        public static double GetNewReserveOpacity(bool isValid)
        {
            if (!isValid)
            {
                return 0.5;
            }
            
            return 1.0;
        }

        /// <summary>
        /// Goes with GetNewReserveOpacity, so a block that fails validation gets both the invalid
        /// brush and the reduced opacity.
        /// </summary>
        public static Brush GetNewReserveColor(bool isValid)
        {
            if (!isValid)
            {
                return GetInvalidColor();
            }
            
            return GetValidColor();
        }

        /// <summary>
        /// Get valid color for Reserve block
        /// </summary>
        /// <returns></returns>
        public static Brush GetValidColor()
        {
            return Brushes.Green;
        }

        /// <summary>
        /// Get invalid color for Reserve block
        /// </summary>
        /// <returns></returns>
        public static Brush GetInvalidColor()
        {
            return Brushes.Black;
        }
    }
}
