/*
 * Carries a percentage and text for a loading bar, and maps a LoadingBarText value to a dictionary
 * key.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class ProgressEventArgs : EventArgs
    {
        public int ProgressPercent;
        public LoadingBarText ProgressText;
        public String ProgressCustomText;


        public ProgressEventArgs()
        {
        }
    }

    public static class LoadingbarTranslator
    {
        /// <summary>
        /// The key is the enum member's own name, and the none member maps to an empty string.
        /// </summary>
        public static string GetDictionaryKey(this LoadingBarText loadingTextEnum)
        {
            if (loadingTextEnum == LoadingBarText.none)
                return String.Empty;
            else
                return System.Enum.GetName(typeof(LoadingBarText), loadingTextEnum);
        }
    }
}
