/*
 * Picks the date-time template for dynamic form fields of type DatetimeInput and returns null for
 * anything else, which leaves WPF to its default presentation.
 */
using System.Windows;
using System.Windows.Controls;

using ZENTATRO.HitCall.UI.ViewModels;
using ZENTATRO.HitCall.Data;
using System;

using System.Windows.Automation;

namespace ZENTATRO.HitCall.UI 
{

    public class FieldDataDateTime : DataTemplateSelector  
    {
         public override DataTemplate SelectTemplate(object item, DependencyObject container)  
         {
             FrameworkElement element = container as FrameworkElement;

             if(element != null && item != null && item is DynamicFormViewModel)
             {
                 // FindResource searches upward from the container and throws if the key is
                 // absent.
                 if((item as DynamicFormViewModel).Type == FieldType.DatetimeInput)
                     return element.FindResource("fieldDatetime") as DataTemplate;
             }
             return null;
         }
     }
 }
