using System;

namespace ZENTATRO.HitCall.Mvvm
{
    /// <summary>
    /// What view models use of the dialog service: windows opened by ZENTATROWindow value, corner
    /// notifications, dialog results and the translated texts.
    /// </summary>
    public interface IDialogService
    {
        void OpenAsWindow(ZENTATROWindow zentatroWindow, params object[] parameters);

        object OpenAsDialog(ZENTATROWindow zentatroWindow, params object[] parameters);

        void OpenAsPopUp(ViewModelBase vm);

        void DialogResult(object obj);

        void CloseWindow(ZENTATROWindow zentatroWindow);

        bool IsWindowOpen(ZENTATROWindow window);

        bool IsPopupOpen(Type popupType);

        void ClosePopUp(ViewModelBase vm);

        void ClosePopUp(Type popupType);

        void CloseOpenWindows(ZENTATROWindow keepThisWindowOpened);

        void CloseSelectivePopUps();

        void CloseUnansweredCallPopUp(String phone);

        bool CallRequestPopUpVisible();

        void Shutdown();

        string Lang(string key, string desiredLanguage = null);

        void ChangeLanguage(String lang);

        void SetFetchPublicCallRequests(bool fetch_public);
    }
}
