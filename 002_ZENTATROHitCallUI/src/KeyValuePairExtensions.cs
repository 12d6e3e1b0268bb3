using System.Collections.Generic;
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
        /// Each index is applied to the list as it stands after the earlier removals, so later
        /// indexes refer to shifted positions; an index past the end is skipped.
        /// </summary>
        public static List<KeyValuePair<ViewModelBase, Window>> ClosePopupsByIndexes(this List<KeyValuePair<ViewModelBase, Window>> popups, List<int> removedIndexes)
        {
            foreach (int removedIndex in removedIndexes)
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
