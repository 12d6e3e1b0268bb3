/*
 * Shows the messages window bound to its view model, and supplies two template selectors that pick
 * data templates by resource key: one for chat messages and one for contact entries.
 */
using System.Windows;
using System.Windows.Controls;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    public partial class MessagesWindow : Window
    {
        MessageWindowViewModel _vm;
        public MessagesWindow()
        {
            _vm = new MessageWindowViewModel(App.DialogService);
            DataContext = _vm;
            InitializeComponent();
        }
    }

    public class MessageListDataTemplateSelector : DataTemplateSelector
    {
        public override System.Windows.DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element != null && item != null && item is Message)
            {
                var dataItem = item as Message;
                // Messages with IsOwner set get "outgoingmessage" and all others get
                // "incomingmessage". FindResource searches upward from the container and throws if
                // the key is not found.
                if (dataItem.IsOwner)
                    return element.FindResource("outgoingmessage") as DataTemplate;
                else
                    return element.FindResource("incomingmessage") as DataTemplate;
            }
            // Items that are not a Message, or containers that are not a FrameworkElement, get no
            // template from this selector.
            return null;
        }
    }

    public class ContactListDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            // Every UserMessage gets the same "newmessage" template, whatever its contents.
            if (element != null && item != null && item is UserMessage)
                return element.FindResource("newmessage") as DataTemplate;
            return null;
        }
    }

}
