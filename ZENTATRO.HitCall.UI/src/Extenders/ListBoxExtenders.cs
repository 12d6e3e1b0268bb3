/*
 * Provides the attached AutoScrollToEnd property for a ListBox. Setting it to true subscribes a
 * handler to the collection behind Items, so each change makes the last item current and scrolls
 * to it. Setting it to false removes that handler. The subscribed delegate is kept on the ListBox
 * in a private attached property between the two calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;

namespace ZENTATRO.HitCall.UI.Extenders
{
    public class ListBoxExtenders : DependencyObject
    {
        public static readonly DependencyProperty AutoScrollToEndProperty = DependencyProperty.RegisterAttached(
            "AutoScrollToEnd", typeof(bool), typeof(ListBoxExtenders),
            new UIPropertyMetadata(false, OnAutoScrollToEndChanged)
        );

        /// <summary>
        /// Holds the exact delegate instance that was subscribed. A lambda built on a later call is
        /// a different delegate, so unsubscribing needs the stored one.
        /// </summary>
        private static readonly DependencyProperty AutoScrollToEndHandlerProperty = DependencyProperty.RegisterAttached(
            "AutoScrollToEndHandler", typeof(NotifyCollectionChangedEventHandler), typeof(ListBoxExtenders)
        );

        public static bool GetAutoScrollToEnd(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollToEndProperty);
        }

        public static void SetAutoScrollToEnd(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollToEndProperty, value);
        }

        public static void OnAutoScrollToEndChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            ListBox listBox = s as ListBox;
            ItemCollection listBoxItems = listBox.Items;

            INotifyCollectionChanged notifyCollectionChanged = listBoxItems.SourceCollection as INotifyCollectionChanged;
            NotifyCollectionChangedEventHandler newHandler = new NotifyCollectionChangedEventHandler(
                (object s1, NotifyCollectionChangedEventArgs e1) =>
                {
                    // Guards an emptied collection, for example after a Clear, where there is no
                    // last item.
                    if (listBox.Items.Count > 0)
                    {
                        object obj = listBox.Items[listBox.Items.Count - 1];
                        listBoxItems.MoveCurrentTo(obj);
                        listBox.ScrollIntoView(obj);
                    }
                });

            if ((bool)e.NewValue)
            {
                listBox.SetValue(AutoScrollToEndHandlerProperty, newHandler);
                // Only CollectionChanged of SourceCollection is watched, so the handler runs on
                // additions, removals and resets in the bound collection.
                notifyCollectionChanged.CollectionChanged += newHandler;
            }
            else
            {
                NotifyCollectionChangedEventHandler oldHandler = listBox.GetValue(AutoScrollToEndHandlerProperty) as NotifyCollectionChangedEventHandler;
                listBox.ClearValue(AutoScrollToEndHandlerProperty);
                notifyCollectionChanged.CollectionChanged -= oldHandler ?? newHandler;
            }
        }
    }
}
