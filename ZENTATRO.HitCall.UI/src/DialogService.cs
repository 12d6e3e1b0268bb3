/*
 * Opens, tracks and closes the application's WPF windows and corner pop-up notifications, and
 * supplies translated texts from XAML resource dictionaries. A caller names a window kind. Create
 * builds that window, OpenAsWindow or OpenAsDialog registers it in _views, hooks window_Closing
 * and applies the language and style dictionaries through LoadResources, and CloseWindow or the
 * Closing handler removes it again. Pop-ups go through OpenAsPopUp, join _popUps only once loaded,
 * and are restacked upward from the work-area bottom when one closes. OpenAsDialog returns
 * whatever DialogResult stored while the modal window was open, and clears it after reading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;
using ZENTATRO.HitCall.Data;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Keeps at most one open window per ZENTATROWindow value in _views, and the corner
    /// notifications in _popUps. The order of _popUps is the stacking order: the first entry sits
    /// lowest, just above the taskbar, and each later one sits above it.
    /// </summary>
    public class DialogService : IDialogService, ILocalization
    {
        private Dictionary<ZENTATROWindow, Window> _views;
        private List<KeyValuePair<ViewModelBase, Window>> _popUps;

        /// <summary>
        /// Dictionary for the current language, loaded in the constructor and again by
        /// ChangeLanguage; GetTranslation reads it whenever no other language is asked for.
        /// </summary>
        private ResourceDictionary _langDictionary;

        /// <summary>
        /// Holds the last value handed to DialogResult until OpenAsDialog reads and clears it; null
        /// means no answer was given.
        /// </summary>
        private object _dlgResult;

        public DialogService()
        {
            _views = new Dictionary<ZENTATROWindow, Window>();
            _popUps = new List<KeyValuePair<ViewModelBase, Window>>();
            _dlgResult = null;
            // Loads the current language's dictionary as an application resource, so Lang works
            // before any window is open; the as-cast leaves the field null if the loaded component
            // is not a ResourceDictionary.
            _langDictionary = Application.LoadComponent(new Uri("/Resources" + Utils.GetLanguage() + "Dictionary.xaml", UriKind.RelativeOrAbsolute)) as ResourceDictionary;
        }

        /// <summary>
        /// Finds the window kind a registered window is stored under by comparing _views values by
        /// reference; a window that is not registered throws.
        /// </summary>
        private ZENTATROWindow GetTypeByWindow(Window w)
        {
            foreach (KeyValuePair<ZENTATROWindow, Window> kvp in _views)
            {
                if (kvp.Value == w) { return kvp.Key; }
            }
            throw new Exception("WINDOW NOT FOUND");
        }

        /// <summary>
        /// Runs when a window opened through OpenAsWindow or OpenAsDialog starts to close, and its
        /// steps run in a fixed order. A work-time window showing its locked view cancels at once,
        /// before any cleanup. Then the view model of any window but the phone window is cleaned up
        /// if still alive, and the main and phone windows may still cancel. Only a close that gets
        /// past all of these leaves _views.
        /// </summary>
        public void window_Closing(object sender, CancelEventArgs e)
        {
            // sender is the closing window itself, so GetWindow returns it; the lookup below
            // throws if it was never registered.
            Window window = Window.GetWindow(sender as DependencyObject);
            ZENTATROWindow type = GetTypeByWindow(window);

            if (window.DataContext is WorktimeWindowViewModel && (window.DataContext as WorktimeWindowViewModel).ShowLockedView)
            {
                e.Cancel = true;
                return;
            }

            // The phone window's view model is left alive here because it still has to answer
            // CanCloseApplication below.
            if (window.DataContext is ViewModelBase && !(window.DataContext is PhoneWindowViewModel))
            {
                ViewModelBase viewModel = window.DataContext as ViewModelBase;
                if (viewModel.IsAlive)
                {
                    viewModel.CleanUp();
                }
            }

            if (type == ZENTATROWindow.MainWindow || type == ZENTATROWindow.PhoneWindow)
            {
                // For the main and phone windows the view model decides whether the application
                // may close; a refusal cancels the close and the window stays registered.
                if (window.DataContext is ViewModelBase && !(window.DataContext as ViewModelBase).CanCloseApplication())
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Removing the entry lets a later OpenAsWindow or OpenAsDialog create a fresh window
            // of this kind instead of activating the closed one.
            if (_views.ContainsKey(type)) { _views.Remove(type); }

            // Closing the phone window closes all pop-ups and every other registered window.
            // Because the phone window was removed just above, CloseOpenWindows finds nothing to
            // keep and closes all that remain.
            if (type == ZENTATROWindow.PhoneWindow)
            {
                CloseOpenPopUps();
                CloseOpenWindows(type);
            }
        }

        /// <summary>
        /// Shows a window of the given kind without blocking. Only one window per kind exists: if
        /// one is already registered, parameters are ignored, the dictionaries are applied again
        /// and the existing window is brought to the front.
        /// </summary>
        public void OpenAsWindow(ZENTATROWindow zentatroWindow, params object[] parameters)
        {
            if (!_views.ContainsKey(zentatroWindow))
            {
                // If Create throws, for an unknown kind or a bad parameter, the assignment does
                // not happen and nothing is registered.
                _views[zentatroWindow] = Create(zentatroWindow, parameters);
                // Clears any result left from an earlier dialog; a window opened here can still
                // set a new one through DialogResult.
                _dlgResult = null;
                Window wnd = Window.GetWindow(_views[zentatroWindow]);
                // Hooked before Show so that a user's close of this window passes through
                // window_Closing and removes it from _views.
                wnd.Closing += new System.ComponentModel.CancelEventHandler(this.window_Closing);
                LoadResources(zentatroWindow);
                wnd.Show();
            }
            else
            {
                Window window = Window.GetWindow(_views[zentatroWindow]);
                LoadResources(zentatroWindow);
                window.Activate();
            }
        }

        /// <summary>
        /// Closes the pop-up whose view model equals vm, removes it from the list and shifts the
        /// rest down into the gap. When nothing matches, FirstOrDefault yields the default pair,
        /// whose Key and Value are null.
        /// </summary>
        public void ClosePopUp(ViewModelBase vm)
        {
            var pairToClose = _popUps.FirstOrDefault(x => x.Key.Equals(vm));
            if (!pairToClose.IsNull())
            {
                System.Windows.Window popup = Window.GetWindow(pairToClose.Value);
                if (popup != null)
                {
                    // Removing window_Closing first keeps its checks and its _views bookkeeping
                    // from running for this pop-up.
                    popup.Closing -= new System.ComponentModel.CancelEventHandler(this.window_Closing);
                    popup.Close();
                    _popUps.Remove(pairToClose);
                    // Restacking runs only after removal, so the closed pop-up's height no longer
                    // counts.
                    MovePopUps();
                }
            }
        }

        /// <summary>
        /// Restacks pop-ups: walking _popUps in order, each one's Top becomes the work-area bottom
        /// minus the summed heights of itself and every earlier entry. For example, with the work
        /// area ending at 1040 and heights 100 and 80, the first sits at 940 and the second at 860.
        /// Left is not changed.
        /// </summary>
        private void MovePopUps()
        {
            if (_popUps.Count == 0) { return; }
            lock (_popUps)
            {
                double popUpsHeight = 0;
                for (int i = 0; i < _popUps.Count; i++)
                {
                    KeyValuePair<ViewModelBase, Window> popUp = _popUps.ElementAt(i);
                    popUpsHeight += popUp.Value.ActualHeight;
                    var sysParam = SystemParameters.WorkArea;
                    popUp.Value.Top = sysParam.Bottom - popUpsHeight;
                }
            }
        }

        /// <summary>
        /// Queues the pop-up on the UI dispatcher at Loaded priority and returns at once, so it may
        /// be called from a worker thread; without an Application.Current nothing is shown. vm must
        /// be a BasePopUpWindowViewModel, or the cast below throws when the queued work runs.
        /// </summary>
        public void OpenAsPopUp(ViewModelBase vm)
        {
            if (System.Windows.Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => {
                    // Only one call-request pop-up is kept, so earlier ones are closed before the
                    // new one is built. The walk runs from the end because ClosePopUp removes
                    // entries, which would shift later indexes in a forward walk.
                    if (vm is NotifyCallRequestPopUpViewModel)
                    {
                        for(int i = _popUps.Count - 1; i >= 0; i--)
                        {
                            KeyValuePair<ViewModelBase, Window> popup = _popUps.ToArray()[i];
                            if (popup.Key is NotifyCallRequestPopUpViewModel)
                            {
                                ClosePopUp(popup.Key);
                            }
                        }
                    }
                    Window window = new PopUpWindow((BasePopUpWindowViewModel)vm);
                    // Whenever the pop-up's size changes, its Top is set to the work-area bottom
                    // minus the summed heights of all pop-ups then in _popUps. Before the Loaded
                    // handler adds this window the sum covers only the others; afterwards it
                    // includes this one. Top is written only when the value differs.
                    window.SizeChanged += new System.Windows.SizeChangedEventHandler((obj, e) =>
                    {
                        lock (_popUps)
                        {
                            var systemParams = SystemParameters.WorkArea;
                            double popUpsHeight = 0;
                            foreach (KeyValuePair<ViewModelBase, Window> kvp in _popUps)
                            {
                                popUpsHeight += kvp.Value.ActualHeight;
                            }
                            double newTopValue = systemParams.Bottom - popUpsHeight;
                            if(window.Top != newTopValue)
                            {
                                window.Top = newTopValue;
                            }                            
                        }
                    });

                    // Placement waits until the window has loaded and its ActualHeight is known.
                    // The pop-up sits 5 units in from the right edge of the work area and on top
                    // of the current stack. For example, with the work area ending at 1040,
                    // pop-ups of 100 and 80 already open and this one 60 high, Top is 1040 - 240 =
                    // 800.
                    window.Loaded += new System.Windows.RoutedEventHandler((obj, e) =>
                    {
                        lock (_popUps)
                        {
                            window.Focusable = false;
                            window.ShowActivated = false;
                            var sysParam = SystemParameters.WorkArea;
                            window.Left = sysParam.Right - window.Width - 5;
                            double popUpsHeight = 0;
                            foreach (KeyValuePair<ViewModelBase, Window> kvp in _popUps)
                            {
                                popUpsHeight += kvp.Value.ActualHeight;
                            }
                            popUpsHeight += window.ActualHeight;
                            window.Top = sysParam.Bottom - popUpsHeight;

                            // Set the dictionary for language
                            window.Resources.Source = new Uri("Resources" + Utils.GetLanguage() + "Dictionary.xaml", System.UriKind.RelativeOrAbsolute);

                            // Style for fonts
                            ResourceDictionary dict = new ResourceDictionary();
                            dict.Source = new Uri("Resources/TemplateStyles.xaml", UriKind.RelativeOrAbsolute);

                            window.Resources.MergedDictionaries.Add(dict);

                            // Layout is refreshed after the dictionaries change, so the pop-up
                            // measures itself with the new resources.
                            window.UpdateLayout();
                            // The pop-up joins _popUps only here. Until it has loaded,
                            // IsPopupOpen, CallRequestPopUpVisible and the close methods do not
                            // see it, and its height is missing from the stack sums.
                            _popUps.Add(new KeyValuePair<ViewModelBase, Window>(vm, window));
                        }
                    });
                    // Show runs the first layout, which raises the SizeChanged and Loaded handlers
                    // above.
                    window.Show();
                }));
            }
        }

        /// <summary>
        /// Builds the window for one ZENTATROWindow value. Each case reads its own positions in
        /// parameters, and a missing required position throws. Values not listed here throw "View
        /// is missing". Lang() texts come from the current language dictionary.
        /// </summary>
        private Window Create(ZENTATROWindow wnd, params object[] parameters)
        {
            switch (wnd)
            {
                case ZENTATROWindow.MainWindow:
                    return new MainWindow();
                case ZENTATROWindow.PinWindow:
                    // An optional first position is the text passed to the pin window; with no
                    // parameters the window gets an empty string.
                    PinWindow pinWindow = new PinWindow((parameters.Length > 0) ? (string)parameters[0] : "");

                    // Every open DialogBase window is closed before the pin window appears. The
                    // walk runs backwards because CloseWindow removes the entry from _views. On
                    // the UI thread Dispatcher.Invoke runs that removal straight away.
                    for (int i = _views.Count-1; i >= 0; i--)
                    {
                        if (_views.ElementAt(i).Value is DialogBase)
                        {
                            CloseWindow(_views.ElementAt(i).Key);
                        }
                    }

                    pinWindow.Topmost = true;
                    pinWindow.ShowInTaskbar = false;
                    
                    return pinWindow;
                case ZENTATROWindow.PhoneWindow:
                    return new PhoneWindow();
                case ZENTATROWindow.IncomingCallWindow:
                    // parameters[0] is expected to be a CallHistoryItem; any other value reaches
                    // the window as null through the as-cast.
                    return new IncomingCallWindow(parameters[0] as CallHistoryItem) { ShowInTaskbar = false, Topmost = true };
                case ZENTATROWindow.SettingsWindow:
                    return new SettingsWindow(App.Settings.Clone());
                case ZENTATROWindow.AboutWindow:
                    return new AboutWindow(App.API);
                case ZENTATROWindow.MessagesWindow:
                    return new MessagesWindow();
                case ZENTATROWindow.CallRequestPopUp:
                    // Both positions must exist. A null second position means false, and a
                    // non-null first position is cast to RedialTime and picks the constructor that
                    // takes it.
                    bool fetchPublic = parameters[1] != null ? (bool)parameters[1] : false;
                    if(parameters[0] != null)
                    {
                        return new CallRequestPopupWindow((RedialTime)parameters[0], fetchPublic);
                    }
                    else
                    {
                        return new CallRequestPopupWindow(fetchPublic);
                    }
                case ZENTATROWindow.NotifySmsMessageWindow:
                    // Three positions are cast as they stand: the dialog service, the SmsMessage
                    // and an int, and a wrong type throws InvalidCastException. Built here, this
                    // pop-up is registered in _views, not in _popUps.
                    return new PopUpWindow((new NotifySmsMessageViewModel((IDialogService)parameters[0], (SmsMessage)parameters[1], (int)parameters[2])));
                case ZENTATROWindow.EditCampaignWindow:
                    return new CampaignWindow((Campaign)parameters[0]);
                case ZENTATROWindow.CampaignSummaryWindow:
                    return new UserSummaryWindow(parameters[0] as Campaign, parameters[1] as CampaignList);
                case ZENTATROWindow.UnsavedChangesDialog:
                    // The DialogBase cases share one pattern: build the window for its kind, take
                    // its DialogBaseViewModel from DataContext, set the title, message and icon
                    // from Lang keys, choose one or two buttons, and keep the window on top. This
                    // one asks for confirmation, so OkButtonOnly is false and it has two buttons.
                    DialogBase unsavedChanges = new DialogBase(ZENTATROWindow.UnsavedChangesDialog);
                    DialogBaseViewModel vmUc = unsavedChanges.DataContext as DialogBaseViewModel;
                    unsavedChanges.ShowInTaskbar = false;
                    unsavedChanges.Topmost = true;
                    vmUc.TopicText = Lang("lng_unsavedchanges");
                    vmUc.Message = Lang("lng_confirmclose");
                    vmUc.IconResourceName = "question-32x32.png";
                    vmUc.OkButtonOnly = false;
                    unsavedChanges.Topmost = true;
                    return unsavedChanges;
                case ZENTATROWindow.WorktimeWindow:
                    return new WorktimeWindow(parameters[0] as User) { Topmost = true };
                case ZENTATROWindow.SendSmsWindow:
                    // Three positions are required, and any of them may be null. A null or
                    // unparseable campaign or contact id stays 0, and a null number becomes an empty
                    // string.
                    string number = parameters[0] != null ? parameters[0].ToString() : String.Empty;
                    int campaignId = 0;
                    if (parameters[1] != null)
                    {
                        int.TryParse(parameters[1].ToString(), out campaignId);
                    }
                    int contactId = 0;
                    if (parameters[2] != null)
                    {
                        int.TryParse(parameters[2].ToString(), out contactId);
                    }
                    return new SendSmsWindow(number, campaignId, contactId);
                case ZENTATROWindow.MessageSentSucceededFailedDialog:
                    // parameters[0] must be a boxed bool; it chooses between the sent and the
                    // failed message and icon.
                    Boolean sent = (Boolean)parameters[0];
                    DialogBase msgSentResult = new DialogBase(ZENTATROWindow.MessageSentSucceededFailedDialog);
                    DialogBaseViewModel vmMs = msgSentResult.DataContext as DialogBaseViewModel;
                    vmMs.TopicText = Lang("lng_smssend");

                    if (sent)
                    {
                        vmMs.Message = Lang("lng_messagesent");
                        vmMs.IconResourceName = "information-32x32.png";
                    }
                    else
                    {
                        vmMs.Message = Lang("lng_messagesendfail");
                        vmMs.IconResourceName = "cross-circle-32x32.png";
                    }
                    vmMs.OkButtonOnly = true;
                    msgSentResult.Topmost = true;
                    return msgSentResult;
                case ZENTATROWindow.SimCardErrorDialog:
                    DialogBase simCardErrorDialog = new DialogBase(ZENTATROWindow.SimCardErrorDialog);
                    DialogBaseViewModel simVm = simCardErrorDialog.DataContext as DialogBaseViewModel;
                    simVm.TopicText = Lang("lng_simcarderrortitle");
                    simVm.Message = Lang("lng_simcardfailure");
                    simVm.IconResourceName = "cross-circle-32x32.png";
                    simVm.OkButtonOnly = true;
                    simCardErrorDialog.Topmost = true;
                    return simCardErrorDialog;
                case ZENTATROWindow.ModemErrorDialog:
                    DialogBase modemErrorDialog = new DialogBase(ZENTATROWindow.ModemErrorDialog);
                    DialogBaseViewModel vmMe = modemErrorDialog.DataContext as DialogBaseViewModel;
                    vmMe.TopicText = Lang("lng_modemerrortitle");
                    vmMe.Message = Lang("lng_modemerror");
                    vmMe.IconResourceName = "cross-circle-32x32.png";
                    vmMe.OkButtonOnly = true;
                    modemErrorDialog.Topmost = true;
                    return modemErrorDialog;
                case ZENTATROWindow.TaskReservedByOtherUserDialog:
                    DialogBase taskReservedByOtherUser = new DialogBase(ZENTATROWindow.TaskReservedByOtherUserDialog);
                    DialogBaseViewModel vmr = taskReservedByOtherUser.DataContext as DialogBaseViewModel;
                    vmr.TopicText = Lang("lng_taskreservedtitle");
                    vmr.Message = Lang("lng_taskreservedbyotheruser");
                    vmr.IconResourceName = "information-32x32.png";
                    vmr.OkButtonOnly = true;
                    taskReservedByOtherUser.Topmost = true;
                    return taskReservedByOtherUser;
                case ZENTATROWindow.TaskNotFoundDialog:
                    DialogBase taskNotFoundDialog = new DialogBase(ZENTATROWindow.TaskNotFoundDialog);
                    DialogBaseViewModel vmtnf = taskNotFoundDialog.DataContext as DialogBaseViewModel;
                    vmtnf.TopicText = Lang("lng_tasknotfoundtitle");
                    vmtnf.Message = Lang("lng_tasknotfoundmessage");
                    vmtnf.IconResourceName = "information-32x32.png";
                    vmtnf.OkButtonOnly = true;
                    taskNotFoundDialog.Topmost = true;
                    return taskNotFoundDialog;
                case ZENTATROWindow.ExistingActiveCampaignDialog:
                    DialogBase existingCampaignDialog = new DialogBase(ZENTATROWindow.ExistingActiveCampaignDialog);
                    DialogBaseViewModel vmeac = existingCampaignDialog.DataContext as DialogBaseViewModel;
                    vmeac.TopicText = Lang("lng_campaigndeletedtitle");
                    vmeac.Message = Lang("lng_chooseanothercampaign");
                    vmeac.IconResourceName = "cross-circle-32x32.png";
                    vmeac.OkButtonOnly = true;
                    existingCampaignDialog.Topmost = true;
                    return existingCampaignDialog;
                case ZENTATROWindow.NoActiveCampaignsDialog:
                    DialogBase noActiveCampaignsDialog = new DialogBase(ZENTATROWindow.NoActiveCampaignsDialog);
                    DialogBaseViewModel vmnac = noActiveCampaignsDialog.DataContext as DialogBaseViewModel;
                    // AutoHeight is set only here and for the crash dialog.
                    vmnac.AutoHeight = true;
                    vmnac.TopicText = Lang("lng_noactivecampaignstitle");
                    vmnac.Message = Lang("lng_noactivecampaigns");
                    vmnac.IconResourceName = "cross-circle-32x32.png";
                    vmnac.OkButtonOnly = true;
                    noActiveCampaignsDialog.Topmost = true;
                    return noActiveCampaignsDialog;
                case ZENTATROWindow.UploadingDataDialog:
                    // Both upload kinds use the same window class, told apart by the kind passed
                    // in, and unlike the other dialogs they are listed in the taskbar.
                    return new UploadingDataWindow(ZENTATROWindow.UploadingDataDialog) { Topmost = true, ShowInTaskbar = true };
                case ZENTATROWindow.UploadingCampaignDataDialog:
                    return new UploadingDataWindow(ZENTATROWindow.UploadingCampaignDataDialog) { Topmost = true, ShowInTaskbar = true };
                case ZENTATROWindow.TransferUnsavedCallDialog:
                    DialogBase unsavedCallDialog = new DialogBase(ZENTATROWindow.TransferUnsavedCallDialog);
                    DialogBaseViewModel vmunsaved = unsavedCallDialog.DataContext as DialogBaseViewModel;
                    vmunsaved.TopicText = Lang("lng_receivedcallnotsaved");
                    vmunsaved.Message = Lang("lng_transfercalltonewcampaign");
                    vmunsaved.IconResourceName = "information-32x32.png";
                    // The two buttons get translated captions for transferring the call and for
                    // skipping without saving.
                    vmunsaved.OkButtonText = Lang("lng_transfercall");
                    vmunsaved.CancelButtonText = Lang("lng_skipwithoutsaving");
                    unsavedCallDialog.Topmost = true;
                    return unsavedCallDialog;
                case ZENTATROWindow.SendLogDialog:
                    // An optional first position marks a start-up opening. It counts only when it
                    // is a bool equal to true, so a missing or non-bool value gives false.
                    return new SendLogWindow() { Topmost = true, IsFromStartupPopUp = parameters.Length > 0 && parameters[0] is bool && (bool)parameters[0] == true };
                case ZENTATROWindow.NotifySendLogResultPopup:
                    // parameters[0] must be a SendLogWindowViewModel.Result, or the cast throws.
                    return new NotifySendLogResultPopUp((SendLogWindowViewModel.Result)parameters[0]) { Topmost = true };
                case ZENTATROWindow.TestSoundRecordFailureDialog:
                    DialogBase checkAudioDeviceDialog = new DialogBase(ZENTATROWindow.TestSoundRecordFailureDialog);
                    DialogBaseViewModel vmDevice = checkAudioDeviceDialog.DataContext as DialogBaseViewModel;
                    vmDevice.TopicText = Lang("lng_devicenotworking");
                    vmDevice.Message = Lang("lng_checkaudiodevice");
                    vmDevice.IconResourceName = "cross-circle-32x32.png";
                    vmDevice.OkButtonOnly = true;
                    checkAudioDeviceDialog.Topmost = true;
                    return checkAudioDeviceDialog;
                case ZENTATROWindow.TestSoundRecordFailureNoSignalDialog:
                    DialogBase checkNoSignalDialog = new DialogBase(ZENTATROWindow.TestSoundRecordFailureNoSignalDialog);
                    DialogBaseViewModel vmNoSignal = checkNoSignalDialog.DataContext as DialogBaseViewModel;
                    vmNoSignal.TopicText = Lang("lng_nosignal");
                    vmNoSignal.Message = Lang("lng_nosignaltryagain");
                    vmNoSignal.IconResourceName = "information-32x32.png";
                    vmNoSignal.OkButtonOnly = true;
                    checkNoSignalDialog.Topmost = true;
                    return checkNoSignalDialog;
                case ZENTATROWindow.DownloadFileFailedDialog:
                    DialogBase downloadFileFailedDialog = new DialogBase(ZENTATROWindow.DownloadFileFailedDialog);
                    DialogBaseViewModel vmdownloadDlg = downloadFileFailedDialog.DataContext as DialogBaseViewModel;
                    vmdownloadDlg.TopicText = Lang("lng_downloadfailed");
                    vmdownloadDlg.Message = Lang("lng_couldnotdownloadfile");
                    vmdownloadDlg.IconResourceName = "cross-circle-32x32.png";
                    vmdownloadDlg.OkButtonOnly = true;
                    downloadFileFailedDialog.Topmost = true;
                    return downloadFileFailedDialog;
                case ZENTATROWindow.NumpadWindow:
                    return new NumpadWindow();
                case ZENTATROWindow.RestConnectionFailedDialog:
                    DialogBase restFailedDialog = new DialogBase(ZENTATROWindow.RestConnectionFailedDialog);
                    DialogBaseViewModel restFailedVm = restFailedDialog.DataContext as DialogBaseViewModel;
                    restFailedVm.TopicText = Lang("lng_connectionproblem");
                    restFailedVm.Message = Lang("lng_checkconnection");
                    restFailedVm.IconResourceName = "cross-circle-32x32.png";
                    restFailedVm.OkButtonOnly = true;
                    restFailedDialog.Topmost = true;
                    return restFailedDialog;
                case ZENTATROWindow.EndCampaignConfirmationDialog:
                    DialogBase endCampaignConfirmationDialog = new DialogBase(ZENTATROWindow.EndCampaignConfirmationDialog);
                    DialogBaseViewModel vmce = endCampaignConfirmationDialog.DataContext as DialogBaseViewModel;
                    endCampaignConfirmationDialog.ShowInTaskbar = false;
                    endCampaignConfirmationDialog.Topmost = true;
                    vmce.TopicText = Lang("lng_existingclosure");
                    vmce.Message = Lang("lng_closureconfirmationtext");
                    vmce.IconResourceName = "question-32x32.png";
                    vmce.OkButtonOnly = false;
                    endCampaignConfirmationDialog.Topmost = true;
                    return endCampaignConfirmationDialog;
                case ZENTATROWindow.OfflineModeDialog:
                    DialogBase offlineModeDialog = new DialogBase(ZENTATROWindow.OfflineModeDialog);
                    DialogBaseViewModel offVm = offlineModeDialog.DataContext as DialogBaseViewModel;
                    offVm.TopicText = Lang("lng_offlinemode");
                    offVm.Message = Lang("lng_hitcallinoffline");
                    offVm.IconResourceName = "information-32x32.png";
                    offVm.OkButtonOnly = true;
                    offlineModeDialog.Topmost = true;
                    return offlineModeDialog;
                case ZENTATROWindow.IdleTooLongDialog:
                    DialogBase idleTooLongDialog = new DialogBase(ZENTATROWindow.IdleTooLongDialog);
                    DialogBaseViewModel idleVm = idleTooLongDialog.DataContext as DialogBaseViewModel;
                    // No title is set. The hyperlink names WorktimeWindow as the window it leads
                    // to.
                    idleVm.Message = Lang("lng_idlelimit");
                    idleVm.HyperLinkText = Lang("lng_fromworktimewindow");
                    idleVm.HyperLinkWindow = ZENTATROWindow.WorktimeWindow;
                    idleVm.IconResourceName = "information-32x32.png";
                    idleVm.OkButtonOnly = true;
                    idleTooLongDialog.Topmost = true;
                    return idleTooLongDialog;
                case ZENTATROWindow.AppHasCrashedDialog:
                    DialogBase appHasCrashedDialog = new DialogBase(ZENTATROWindow.AppHasCrashedDialog);
                    DialogBaseViewModel appCrashedVm = appHasCrashedDialog.DataContext as DialogBaseViewModel;
                    // Both format arguments are line breaks, so the translated text's {0} and {1}
                    // placeholders become new lines.
                    appCrashedVm.Message = String.Format(Lang("lng_apphascrashed"), Environment.NewLine, Environment.NewLine);
                    appCrashedVm.IconResourceName = "information-32x32.png";
                    appCrashedVm.OkButtonOnly = false;
                    appCrashedVm.AutoHeight = true;
                    appHasCrashedDialog.Topmost = true;
                    return appHasCrashedDialog;
                case ZENTATROWindow.RingToneMissingDialog:
                    DialogBase ringtoneDialog = new DialogBase(ZENTATROWindow.RingToneMissingDialog);
                    DialogBaseViewModel ringToneMissingVm = ringtoneDialog.DataContext as DialogBaseViewModel;
                    ringToneMissingVm.Message = Lang("lng_ringtonemissing");
                    ringToneMissingVm.IconResourceName = "cross-circle-32x32.png";
                    ringToneMissingVm.OkButtonOnly = true;
                    ringtoneDialog.Topmost = true;
                    return ringtoneDialog;
                case ZENTATROWindow.FetchCampaignsFailedDialog:
                    DialogBase fetchCampFailedDialog = new DialogBase(ZENTATROWindow.FetchCampaignsFailedDialog);
                    DialogBaseViewModel fetchCampVm = fetchCampFailedDialog.DataContext as DialogBaseViewModel;
                    fetchCampVm.Message = Lang("lng_failedtofetchcampaigns");
                    fetchCampVm.IconResourceName = "cross-circle-32x32.png";
                    fetchCampVm.OkButtonOnly = true;
                    fetchCampFailedDialog.Topmost = true;
                    return fetchCampFailedDialog;
                case ZENTATROWindow.BlacklistNotificationDialog:
                    // No parameter falls back to an empty BlocklistInfo. Otherwise parameters[0]
                    // must be a BlocklistInfo.
                    BlocklistInfo blInfo = (parameters.Length > 0)? (BlocklistInfo) parameters[0] : new BlocklistInfo();
                    BlacklistNotificationWindow blacklistNotificationDialog = new BlacklistNotificationWindow(ZENTATROWindow.BlacklistNotificationDialog);
                    BlacklistNotificationWindowViewModel blVm = blacklistNotificationDialog.DataContext as BlacklistNotificationWindowViewModel;
                    blVm.TopicText = Lang("lng_phoneisinblacklist");
                    blVm.Reason = blInfo.Reason;
                    blVm.Message = Lang("lng_callingneedconfirmation");
                    // The reason row is shown only when the block entry carries a non-empty
                    // reason.
                    blVm.ShowReason = !String.IsNullOrEmpty(blInfo.Reason);
                    // This variant asks whether to call anyway and shows Yes on the OK button; the
                    // hang-up variant below only informs, with a single button.
                    blVm.ShowCallConfirmation = true;
                    blVm.IconResourceName = "information-32x32.png";
                    blVm.OkButtonOnly = false;
                    blVm.OkButtonText = Lang("lng_yes");
                    blacklistNotificationDialog.Topmost = true;
                    return blacklistNotificationDialog;
                case ZENTATROWindow.BlacklistHangupNotificationDialog:
                    BlocklistInfo blInfoHangup = (parameters.Length > 0) ? (BlocklistInfo)parameters[0] : new BlocklistInfo();
                    BlacklistNotificationWindow blacklistNotificationDialog_Hangup = new BlacklistNotificationWindow(ZENTATROWindow.BlacklistHangupNotificationDialog);
                    BlacklistNotificationWindowViewModel blVmhu = blacklistNotificationDialog_Hangup.DataContext as BlacklistNotificationWindowViewModel;
                    blVmhu.TopicText = Lang("lng_phoneisinblacklist");
                    blVmhu.Reason = blInfoHangup.Reason;
                    blVmhu.Message = Lang("lng_callblocked");
                    blVmhu.ShowReason = !String.IsNullOrEmpty(blInfoHangup.Reason);
                    blVmhu.ShowCallConfirmation = false;
                    blVmhu.IconResourceName = "information-32x32.png";
                    blVmhu.OkButtonOnly = true;
                    blacklistNotificationDialog_Hangup.Topmost = true;
                    return blacklistNotificationDialog_Hangup;
                case ZENTATROWindow.BlacklistErrorNotificationDialog:
                    // The first position's text becomes the message; with no parameters the
                    // message is empty.
                    string errorMessage = (parameters.Length > 0) ? parameters[0].ToString() : String.Empty;
                    BlacklistNotificationWindow blacklistErrorNotificationDialog = new BlacklistNotificationWindow(ZENTATROWindow.BlacklistErrorNotificationDialog);
                    BlacklistNotificationWindowViewModel blVmerr = blacklistErrorNotificationDialog.DataContext as BlacklistNotificationWindowViewModel;
                    blVmerr.TopicText = Lang("lng_blacklisterrortopic");
                    blVmerr.Message = errorMessage;
                    blVmerr.ShowReason = false;
                    blVmerr.ShowCallConfirmation = true;
                    blVmerr.IconResourceName = "cross-circle-32x32.png";
                    blVmerr.OkButtonOnly = false;
                    blVmerr.OkButtonText = Lang("lng_yes");
                    blacklistErrorNotificationDialog.Topmost = true;
                    return blacklistErrorNotificationDialog;
                case ZENTATROWindow.RestoreNotSavedDataDialog:
                    DialogBase restoreDataDialog = new DialogBase(ZENTATROWindow.RestoreNotSavedDataDialog);
                    DialogBaseViewModel resVm = restoreDataDialog.DataContext as DialogBaseViewModel;
                    resVm.TopicText = Lang("lng_confirmationrestoretopic");
                    resVm.Message = Lang("lng_confirmationrestoremessage");
                    resVm.IconResourceName = "information-32x32.png";
                    resVm.OkButtonOnly = false;
                    restoreDataDialog.Topmost = true;
                    return restoreDataDialog;
                case ZENTATROWindow.ModemNotRespondingDialog:
                    DialogBase modemNotRespondingDialog = new DialogBase(ZENTATROWindow.ModemNotRespondingDialog);
                    DialogBaseViewModel vmModemNotResponding = modemNotRespondingDialog.DataContext as DialogBaseViewModel;
                    vmModemNotResponding.TopicText = Lang("lng_modemerrortitle");
                    vmModemNotResponding.Message = Lang("lng_modemnotresponding");
                    vmModemNotResponding.IconResourceName = "cross-circle-32x32.png";
                    vmModemNotResponding.OkButtonOnly = true;
                    modemNotRespondingDialog.Topmost = true;
                    return modemNotRespondingDialog;
                case ZENTATROWindow.VoipErrorDialog:
                    DialogBase voipErrorDialog = new DialogBase(ZENTATROWindow.VoipErrorDialog);
                    DialogBaseViewModel vmVoiperror = voipErrorDialog.DataContext as DialogBaseViewModel;
                    vmVoiperror.TopicText = Lang("lng_voiperrortitle");
                    vmVoiperror.Message = Lang("lng_voiperror");
                    vmVoiperror.IconResourceName = "cross-circle-32x32.png";
                    vmVoiperror.OkButtonOnly = true;
                    voipErrorDialog.Topmost = true;
                    return voipErrorDialog;
                case ZENTATROWindow.VektorLoginErrorDialog:
                    DialogBase VektorErrorDialog = new DialogBase(ZENTATROWindow.VektorLoginErrorDialog);
                    DialogBaseViewModel vmvek = VektorErrorDialog.DataContext as DialogBaseViewModel;
                    VektorErrorDialog.ShowInTaskbar = false;
                    VektorErrorDialog.Topmost = true;
                    vmvek.TopicText = Lang("lng_vektorierror");
                    vmvek.Message = Lang("lng_vektoriloginerrormessage");
                    vmvek.IconResourceName = "question-32x32.png";
                    vmvek.OkButtonOnly = false;
                    VektorErrorDialog.Topmost = true;
                    return VektorErrorDialog;
                case ZENTATROWindow.GuidesWindow:
                    // The guides window gets its view model built here from the application's
                    // shared services.
                    return new GuidesWindow(new GuidesWindowViewModel(App.GuidesService, App.DialogService, Log.Instance));
            }
            // Reached for any kind that has no case above.
            throw new Exception("View is missing");
        }

        /// <summary>
        /// Shows a window of the given kind modally and returns the value passed to DialogResult
        /// while it was open, or null if none was given; ShowDialog blocks until the window closes.
        /// When a window of this kind is already registered nothing is shown, and the call returns
        /// and clears whatever result is pending at that moment.
        /// </summary>
        public object OpenAsDialog(ZENTATROWindow zentatroWindow, params object[] parameters)
        {
            if (!_views.ContainsKey(zentatroWindow))
            {
                _views[zentatroWindow] = Create(zentatroWindow, parameters);
                Window wnd = Window.GetWindow(_views[zentatroWindow]);
                wnd.Closing += new System.ComponentModel.CancelEventHandler(this.window_Closing);
                LoadResources(zentatroWindow);
                // A result left by a window opened with OpenAsWindow must not answer this dialog.
                _dlgResult = null;
                wnd.ShowDialog();
            }
            // Reading clears the result, so one answer goes to one caller only.
            object result = _dlgResult;
            _dlgResult = null;
            return result;
        }

        /// <summary>
        /// Stores the answer that the next OpenAsDialog return hands out; a later call before then
        /// overwrites it.
        /// </summary>
        public void DialogResult(object obj)
        {
            _dlgResult = obj;
        }

        /// <summary>
        /// Closes a registered window from any thread by running on the UI dispatcher and waiting
        /// for it. Unlike a user's close, this bypasses window_Closing: the handler is removed
        /// before Close, so no cancel or CanCloseApplication check applies, and this method removes
        /// the _views entry itself. Unregistered kinds are ignored.
        /// </summary>
        public void CloseWindow(ZENTATROWindow zentatroWindow)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (_views.ContainsKey(zentatroWindow))
                {
                    Window window = Window.GetWindow(_views[zentatroWindow]);
                    ViewModelBase localVm = window.DataContext as ViewModelBase;
                    if (localVm.IsAlive)
                    {
                        localVm.CleanUp();
                    }
                    // The DataContext is detached after CleanUp, so the closing window no longer
                    // binds to the cleaned view model.
                    window.DataContext = null;
                    // Removing through a new delegate works because delegates compare equal by
                    // target and method.
                    window.Closing -= new System.ComponentModel.CancelEventHandler(this.window_Closing);
                    window.Close();
                    _views.Remove(zentatroWindow);
                }
            }));
        }

        /// <summary>
        /// True from registration in OpenAsWindow or OpenAsDialog until CloseWindow or
        /// window_Closing removes the entry.
        /// </summary>
        public bool IsWindowOpen(ZENTATROWindow window)
        {
            return _views.ContainsKey(window);
        }

        /// <summary>
        /// Compares the exact runtime type of each pop-up's view model, so a subclass of popupType
        /// does not count; only pop-ups that have loaded are listed.
        /// </summary>
        public bool IsPopupOpen(Type popupType)
        {
            for (int i = _popUps.Count - 1; i >= 0; i--)
            {
                KeyValuePair<ViewModelBase, Window> popup = _popUps.ToArray()[i];
                if (popup.Key.GetType().Equals(popupType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes at most one pop-up of the exact type: the walk starts at the end and stops at the
        /// first match, so the most recently added one closes and any others of that type stay
        /// open.
        /// </summary>
        public void ClosePopUp(Type popupType)
        {
            for (int i = _popUps.Count - 1; i >= 0; i--)
            {
                KeyValuePair<ViewModelBase, Window> popup = _popUps.ToArray()[i];
                if (popup.Key.GetType().Equals(popupType))
                {
                    Window window = Window.GetWindow(popup.Value);
                    if (window != null)
                    {
                        window.Closing -= new System.ComponentModel.CancelEventHandler(this.window_Closing);
                        window.Close();
                        _popUps.Remove(popup);
                        MovePopUps();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Closes every registered window except the given kind, then all pop-ups. Each pass takes
        /// the first key, or the last key when the first is the kept one, and stops if that choice
        /// is still the kept kind. The number of passes is fixed at the start. Example: keys Main,
        /// Phone, Settings with Phone kept; pass one closes Main, pass two sees Phone first and
        /// closes Settings, pass three finds only Phone and stops.
        /// </summary>
        public void CloseOpenWindows(ZENTATROWindow keepThisWindowOpened)
        {
            int openedWindowsCount = _views.Keys.Count;
            for (int i = 0; i < openedWindowsCount; i++)
            {
                if (_views.Keys.Count > 0)
                {
                    ZENTATROWindow wnd = _views.Keys.First();
                    if (wnd == keepThisWindowOpened)
                    {
                        wnd = _views.Keys.Last();
                    }

                    if (wnd == keepThisWindowOpened) { break; }

                    CloseWindow(wnd);
                }
            }
            CloseOpenPopUps();
        }

        /// <summary>
        /// Closes every pop-up except unanswered-call and SMS notifications, then restacks those
        /// left. Indexes are collected first, so the list is not changed while it is being walked.
        /// </summary>
        public void CloseSelectivePopUps()
        {
            List<int> indexesToClose = new List<int>();
            for (int i = 0; i < _popUps.Count; i++)
            {
                if (!(_popUps[i].Key is NotifyUnansweredCallPopUpViewModel))
                {
                    if (!(_popUps[i].Key is NotifySmsMessageViewModel))
                    {
                        indexesToClose.Add(i);
                    }
                }
            }
            _popUps.ClosePopupsByIndexes(indexesToClose);
            MovePopUps();
        }

        /// <summary>
        /// Closes the unanswered-call pop-ups for one phone number, compared by exact string
        /// equality, and restacks the rest. A null phone matches nothing.
        /// </summary>
        public void CloseUnansweredCallPopUp(String phone)
        {
            List<int> indexesToClose = new List<int>();
            for(int i = 0; i < _popUps.Count; i++)
            {
                if (_popUps[i].Key is NotifyUnansweredCallPopUpViewModel)
                {
                    if(((NotifyUnansweredCallPopUpViewModel)_popUps[i].Key).IncomingCallPhoneNumber.Equals(phone))
                    {
                        indexesToClose.Add(i);
                    }
                }
            }
            _popUps.ClosePopupsByIndexes(indexesToClose);
            MovePopUps();
        }

        /// <summary>
        /// Closes every pop-up and empties the list; no restack is needed because nothing is left.
        /// OpenAsPopUp never attaches window_Closing to these windows, so closing them leaves
        /// _views untouched.
        /// </summary>
        public void CloseOpenPopUps()
        {
            foreach (KeyValuePair<ViewModelBase, Window> kvp in _popUps)
            {
                kvp.Value.Close();
            }
            _popUps.Clear();
        }

        /// <summary>
        /// When no call-request pop-up is listed, FirstOrDefault returns the default pair whose Key
        /// is null, which gives false.
        /// </summary>
        public bool CallRequestPopUpVisible()
        {
            if (_popUps.FirstOrDefault(popup => popup.Key is NotifyCallRequestPopUpViewModel).Key != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shutdown is routed through the dispatcher so it can be requested from a worker thread;
        /// Invoke waits until the UI thread has run it.
        /// </summary>
        public void Shutdown()
        {
            App.Current.Dispatcher.Invoke(new Action(() =>
            {
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// Gives a registered window the current language and the shared template styles: Source
        /// loads the language file into the window's resources, and the styles are then merged in.
        /// The relative path is built from the language code, so a code of EN would give
        /// ResourcesENDictionary.xaml. The window must already be in _views, or the indexer throws.
        /// </summary>
        private void LoadResources(ZENTATROWindow wnd)
        {
            // Set the dictionary for language
            _views[wnd].Resources.Source = new Uri("Resources" + Utils.GetLanguage() + "Dictionary.xaml", System.UriKind.RelativeOrAbsolute);

            // Style for fonts
            ResourceDictionary dict = new ResourceDictionary();
            dict.Source = new Uri("Resources/TemplateStyles.xaml", UriKind.RelativeOrAbsolute);

            _views[wnd].Resources.MergedDictionaries.Add(dict);

            // UpdateLayout makes the window apply the new resources at once.
            _views[wnd].UpdateLayout();
        }

        /// <summary>
        /// Short form used throughout Create; it gives the same result as GetTranslation.
        /// </summary>
        public string Lang(string key, string desiredLanguage = null)
        {
            return GetTranslation(key, desiredLanguage);
        }

        /// <summary>
        /// Looks key up in the cached current-language dictionary, or in a freshly loaded one when
        /// desiredLanguage is given; that one is loaded on each such call and not cached. A missing
        /// key is written to the console and the key itself is returned, so the UI shows the key
        /// text instead of failing.
        /// </summary>
        public String GetTranslation(string key, String desiredLanguage = null)
        {
            ResourceDictionary tempDict = _langDictionary;
            if (desiredLanguage != null)
            {
                tempDict = Application.LoadComponent(new Uri("/Resources" + desiredLanguage + "Dictionary.xaml", UriKind.RelativeOrAbsolute)) as ResourceDictionary;
            }

            if (tempDict.Contains(key))
            {
                return tempDict[key].ToString();
            }
            Console.WriteLine(String.Format("Missing translation: {0}, {1}", key, desiredLanguage));
            return key;
        }

        /// <summary>
        /// Switches the language: Utils records it, the cached dictionary is reloaded, and every
        /// registered window gets its resources applied again from a copied key list. Pop-ups in
        /// _popUps are not in _views and keep the dictionary they loaded with.
        /// </summary>
        public void ChangeLanguage(String lang)
        {
            Utils.ChangeLanguage(lang);
            _langDictionary = Application.LoadComponent(new Uri("/Resources" + Utils.GetLanguage() + "Dictionary.xaml", UriKind.RelativeOrAbsolute)) as ResourceDictionary;
            foreach (var view in _views.Keys.ToList())
            {
                LoadResources(view);
            }
        }

        /// <summary>
        /// Reads the language from Utils, not from the cached dictionary.
        /// </summary>
        public String GetLanguage()
        {
            return Utils.GetLanguage();
        }

        /// <summary>
        /// Passes the public call-request setting to the task list of each registered phone window;
        /// if none is registered, the call does nothing.
        /// </summary>
        public void SetFetchPublicCallRequests(bool fetch_public)
        {
            foreach (var view in _views.Keys.ToList())
            {
                if (_views[view] is PhoneWindow)
                {
                    (_views[view].DataContext as PhoneWindowViewModel).AllTasks.ShowPublicCallRequests = fetch_public;
                }
            }
        }
    }
}
