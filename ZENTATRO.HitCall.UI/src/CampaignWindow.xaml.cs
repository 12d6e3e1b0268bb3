/*
 * Shows a campaign in a window and adds, below the description in infoContainer, one blue
 * clickable link per campaign attachment, then a link that opens the campaign's local download
 * folder. The view model is built before InitializeComponent so the XAML bindings find it on first
 * load. The links are rebuilt whenever the view model reports a change to CampaignAttachments. One
 * _fileDownloading flag is shared by every attachment link: it allows only one download at a time
 * and changes the hover cursor while a download runs.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using System.Diagnostics;

namespace ZENTATRO.HitCall.UI
{
    public partial class CampaignWindow : Window
    {
        CampaignViewModel _vm;
        /// <summary>
        /// Set to true when an attachment link is clicked and back to false in the download
        /// callback; while true, clicks on any attachment link do nothing.
        /// </summary>
        private bool _fileDownloading;
        public CampaignWindow(Campaign campaign)
        {
            _vm = new CampaignViewModel(App.DialogService, campaign);
            _fileDownloading = false;
            this.DataContext = _vm;
            InitializeComponent();
            AddAttachmentLinks();

            // A change of the active campaign while the window is open replaces the links; the
            // description stays first.
            _vm.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "CampaignAttachments")
                {
                    // RemoveRange(1, Count - 1) keeps index 0. When the description is the only
                    // child, the count is 0 and nothing is removed.
                    infoContainer.Children.RemoveRange(1, infoContainer.Children.Count - 1);
                    AddAttachmentLinks();
                }
            };
        }

        private void AddAttachmentLinks()
        {
            CampaignAttachment[] attachments = _vm.CampaignAttachments;
            // A null or empty array adds nothing, not even the downloads-folder link.
            if (attachments != null && attachments.Length > 0)
            {
                foreach (CampaignAttachment curAttachment in attachments)
                {

                    TextBlock tb = new TextBlock();
                    tb.Text = curAttachment.Name;
                    // The attachment id is stored as text in Uid and parsed back to an int on
                    // click.
                    tb.Uid = curAttachment.Id.ToString();
                    tb.Margin = new Thickness(20, 0, 0, 0);
                    tb.Foreground = new SolidColorBrush(Colors.Blue);
                    tb.MouseEnter += delegate(object sender, MouseEventArgs e)
                    {
                        // The AppStarting cursor signals that a download is already in progress.
                        Mouse.OverrideCursor = _fileDownloading ? Cursors.AppStarting : Cursors.Hand;
                    };
                    tb.MouseLeave += delegate(object sender, MouseEventArgs e) { Mouse.OverrideCursor = Cursors.Arrow; };
                    tb.MouseDown += delegate(object sender, MouseButtonEventArgs e)
                    {
                        // The flag is set before the API call. The callback clears it on success
                        // and on failure, and only a failure opens the download-not-allowed
                        // dialog.
                        if (!_fileDownloading)
                        {
                            _fileDownloading = true;
                            App.API.DownloadCampaignAttachment(int.Parse(tb.Uid), _vm.GetCampaignId, tb.Text,
                                delegate(bool success)
                                {
                                    _fileDownloading = false;
                                    if (!success) App.DialogService.OpenAsDialog(ZENTATROWindow.WinDownloadNotAllowed);
                                });
                        }
                    };

                    
                    infoContainer.Children.Add(tb);
                }

                TextBlock tb2 = new TextBlock();
                tb2.Text = App.DialogService.Lang("lng_opendownloads", null);
                tb2.Margin = new Thickness(20, 15, 0, 0);
                tb2.Foreground = new SolidColorBrush(Colors.Blue);
                tb2.MouseEnter += delegate(object sender, MouseEventArgs e)
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                };
                tb2.MouseLeave += delegate(object sender, MouseEventArgs e) { Mouse.OverrideCursor = Cursors.Arrow; };
                tb2.MouseDown += delegate(object sender, MouseButtonEventArgs e)
                {
                    // The campaign id and a backslash are appended directly to DownLoadDirectory,
                    // so campaign 42 gives DownLoadDirectory followed by "42\".
                    string targetDir = FolderManager.Instance.DownLoadDirectory + String.Format("{0}\\", _vm.GetCampaignId.ToString());
                    // The folder is created if it is missing, so Process.Start has an existing
                    // directory to open in the shell.
                    if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                    Process.Start(targetDir);
                };
                infoContainer.Children.Add(tb2);
            }
        }
    }
}
