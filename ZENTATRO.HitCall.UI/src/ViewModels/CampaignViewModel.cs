/*
 * Exposes one campaign's name, description, id and attachments to the campaign-information window,
 * reading each straight from the wrapped Campaign model. When the mediator delivers a
 * campaign-changed message, the model is replaced and the three displayed properties are raised
 * again so bindings refresh; the id property is not raised. Closing goes through the dialog
 * service.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    class CampaignViewModel : ViewModelBase
    {
        private IDialogService _service;
        private Campaign _campaign;

        private RelayCommand _closeWindow;
        public string CampaignDescription
        {
            get
            {
                return _campaign.Description;
            }
        }
        public int GetCampaignId
        {
            get
            {
                return _campaign.Id;
            }
        }
        /// <summary>
        /// Returns the model's own array instance, so callers see and share exactly what the model
        /// holds.
        /// </summary>
        public CampaignAttachment[] CampaignAttachments
        {
            get
            {
                return _campaign.attachments;
            }
        }
        public string CampaignName
        {
            get
            {
                return _campaign.Name;
            }
        }

        public ICommand CloseWindow
        {
            get
            {
                if (_closeWindow == null)
                {
                    // Created on first access and cached, so every binding receives the same
                    // command instance.
                    _closeWindow = new RelayCommand(param => this.Close());
                }

                return _closeWindow;
            }
        }
        public CampaignViewModel(IDialogService service, Campaign cmpg)
        {
            this._service = service;
            this._campaign = cmpg;

            // The message key must match the sender's string exactly; the window rebuilds its
            // attachment links when CampaignAttachments is raised.
            this.Mediator.Register("Aktiivinen kampanja vaihdettiin.", new Action<List<object>>(parameters =>
            {
                this._campaign = parameters[0] as Campaign;
                this.OnPropertyChanged("CampaignDescription");
                this.OnPropertyChanged("CampaignName");
                this.OnPropertyChanged("CampaignAttachments");
            }));
        }
        public void Close()
        {
            // Asks the dialog service to close the campaign-information window instead of touching
            // the view directly.
            this._service.CloseWindow(ZENTATROWindow.CampaignInformation);
        }
    }
}
