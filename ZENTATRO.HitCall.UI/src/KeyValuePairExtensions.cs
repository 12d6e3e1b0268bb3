using System.Collections.Generic;
using System.Linq;
using ZENTATRO.HitCall.Mvvm;
using System.Windows;

namespace ZENTATRO.HitCall.UI
{
    public static class KeyValuePairExtensions
    {
        /// <summary>
        /// A pair counts as null when it equals the default pair, so a real pair whose key and
        /// value are both default also reports true.
        /// </summary>
        public static bool IsNull<T,TU>(this KeyValuePair<T,TU> pair)
        {
            return pair.Equals(new KeyValuePair<T, TU>());
        }
        
        /// <summary>
        /// The indexes are applied from the highest down, so each removal leaves the lower
        /// indexes in place; an index past the end is skipped.
        /// </summary>
        public static List<KeyValuePair<ViewModelBase, Window>> ClosePopupsByIndexes(this List<KeyValuePair<ViewModelBase, Window>> popups, List<int> removedIndexes)
        {
            foreach (int removedIndex in removedIndexes.OrderByDescending(i => i))
            {               
                if (popups.Count > removedIndex)
                {
                    popups[removedIndex].Value.Close();
                    popups.RemoveAt(removedIndex);                    
                }
            }
            return popups;
        }
    }
}
