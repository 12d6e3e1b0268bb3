using System;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// The translation side of the dialog service.
    /// </summary>
    public interface ILocalization
    {
        String GetTranslation(string key, String desiredLanguage = null);

        void ChangeLanguage(String lang);

        String GetLanguage();
    }
}
