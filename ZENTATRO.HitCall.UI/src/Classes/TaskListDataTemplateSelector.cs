/*
 * Chooses how each entry in a task list is displayed. A TaskViewModel whose DialAfter time has
 * already passed gets the missedCallRequestItem template, and any other gets
 * defaultCallRequestItem, both looked up from the container's resources.
 */
using ZENTATRO.HitCall.UI.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;


namespace ZENTATRO.HitCall.UI.Classes
{
    public class TaskListDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            if (element != null && item != null && item is TaskViewModel)
            {
                var task = (item as TaskViewModel).Task;
                // DateTime.Now is local time, and a DialAfter exactly equal to now selects the
                // default template.
                if (task.DialAfter < DateTime.Now)
                    return element.FindResource("missedCallRequestItem") as DataTemplate;
                else
                    return element.FindResource("defaultCallRequestItem") as DataTemplate;
            }
            return null;
        }
    }
}
