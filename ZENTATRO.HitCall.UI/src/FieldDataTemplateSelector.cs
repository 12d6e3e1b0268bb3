/*
 * Chooses the DataTemplate for each dynamic form field by its FieldType, looking the template up
 * by a fixed resource key in the container's resource scope. A null container or item, an item
 * that is not a DynamicFormViewModel, and a field type without a case all get null, so WPF falls
 * back to its default presentation.
 */
using System.Windows;
using System.Windows.Controls;

using ZENTATRO.HitCall.UI.ViewModels;
using ZENTATRO.HitCall.Data;


namespace ZENTATRO.HitCall.UI 
{

    public class FieldDataTemplateSelector : DataTemplateSelector  
    {
         public override DataTemplate SelectTemplate(object item, DependencyObject container)  
         {
             FrameworkElement element = container as FrameworkElement;

             if (element != null && item != null && item is DynamicFormViewModel)
             {
                 // Every case returns, so no break is needed; a new FieldType member needs its own
                 // case here and a matching resource, or it renders with no template.
                 switch((item as DynamicFormViewModel).Type)
                 {
                     case FieldType.CheckboxInput:
                         // FindResource throws when the key is missing, while "as DataTemplate"
                         // yields null if the key holds some other kind of resource.
                         return element.FindResource("fieldCheckbox") as DataTemplate;
                     case FieldType.DateInput:
                         return element.FindResource("fieldDate") as DataTemplate;
                     case FieldType.DatetimeInput:
                         return element.FindResource("fieldDatetime") as DataTemplate;
                     case FieldType.TimeInput:
                         return element.FindResource("fieldTime") as DataTemplate;
                     case FieldType.RadioboxInput:
                         return element.FindResource("fieldRadio") as DataTemplate;
                     case FieldType.SelectInput:
                         return element.FindResource("fieldSelect") as DataTemplate;
                     case FieldType.TextInput:
                         return element.FindResource("fieldText") as DataTemplate;
                     case FieldType.TextHyperlinkInput:
                         return element.FindResource("fieldTextHyperlink") as DataTemplate;
                     case FieldType.TextPhoneInput:
                         return element.FindResource("fieldTextPhone") as DataTemplate;
                     case FieldType.TextareaInput:
                         return element.FindResource("fieldTextarea") as DataTemplate;
                     case FieldType.CheckboxTextInput:
                         return element.FindResource("fieldCheckboxText") as DataTemplate;
                     case FieldType.SmsCheckboxTextInput:
                         return element.FindResource("fieldSmsCheckboxText") as DataTemplate;
                     // Key names don't always mirror the enum: ListViewInput is served by the
                     // resource named fieldListBox.
                     case FieldType.ListViewInput:
                         return element.FindResource("fieldListBox") as DataTemplate;
                     default:
                         return null;
                 }
            }
             return null;
        }  
     }  
 }
