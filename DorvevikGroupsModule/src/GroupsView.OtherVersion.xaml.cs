using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Dorvevik.Shared.UI;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;
using GiveFeedbackEventArgs = Telerik.Windows.DragDrop.GiveFeedbackEventArgs;

namespace Dorvevik.GroupsModule
{
    public partial class GroupsView : UserControl
    {
        /// <summary>
        /// Maps each per-group ListBox to its group so a drop target can be resolved to a group;
        /// entries are added on Loaded and removed on Unloaded.
        /// </summary>
        private Dictionary<ListBox, GroupsItemViewModel> groupMap = new Dictionary<ListBox, GroupsItemViewModel>();

        public GroupsView()
        {
            //Setup viewmodel
            this.DataContext = new GroupsViewModel();

            // Required to initialize variables
            InitializeComponent();

            //Drag event handler
            DragDropManager.AddDragInitializeHandler(listBox2, OnDragInitialize);
            DragDropManager.AddDropHandler(listBox2, OnDeviceListDrop);
        }

        private void OnDeviceListDrop(object sender, DragEventArgs args)
        {
            // get the dragged item from the generic argument's data
            IDataObject dataObject = args.Data as DataObject;
            object item = dataObject.GetData("DragData");

            // find the source element as a way of determining, which listbox is the owner of the item being dragged
            object dragSource = dataObject.GetData("DragSource");

            // get the actual listBox and remove the item from it's ItemsSource
            ListBox src = dragSource as ListBox;
            if (null != src)
            {
                IList itemSource = src.ItemsSource as IList;
                // Removing the item from its source list first means the insert below can never
                // leave it in two lists. If the source's ItemsSource is not an IList, itemSource
                // is null and this throws.
                itemSource.Remove(item);
            }

            //get the point on the drop target
            Point dropPoint = args.GetPosition(((FrameworkElement)sender).FindItemsControlParent());

            //Get position in list
            int index;
            // Set to -1 when the dragged item is still in this list ahead of the drop point, so
            // the computed index moves back by one for its slot.
            int iCorrect = 0;

            for (index = 0; index < listBox2.Items.Count; index++)
            {
                //get the item container based on the index
                ListBoxItem container = listBox2.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;

                // ContainerFromIndex returns null for items whose containers have not been
                // generated, for example when virtualized off screen, which throws here.
                if (container.Content == item)
                {
                    iCorrect = -1;
                }
                else
                {
                    //get the point on the item container
                    Point containerPoint = container.TransformToVisual((Visual)listBox2.Parent).Transform(new Point(0, 0));
                    Rect descendantBounds = VisualTreeHelper.GetDescendantBounds(container);
                    // The drop lands before the first container whose top plus three quarters of
                    // its height is below the pointer. With a container at Y=100 and 20 high, a
                    // drop at Y=114 goes before it and a drop at Y=116 goes after it.
                    if (containerPoint.Y + descendantBounds.Height * .75 > dropPoint.Y) break;
                }
            }

            index += iCorrect;

            // Keeps the insert index valid when the correction takes it below zero.
            if (index < 0) index = 0;

            //Update new list
            ((IList)listBox2.ItemsSource).Insert(index, item);

            ((DeviceViewModel)item).ModifyGroup(null, true);
        }

        private void OnGiveFeedback(object sender, GiveFeedbackEventArgs args)
        {
            args.SetCursor(Cursors.Arrow);
            args.Handled = true;
        }

        private void OnDragInitialize(object sender, DragInitializeEventArgs args)
        {
            args.AllowedEffects = DragDropEffects.Move;
            // The payload carries the item and the list it came from, and both drop handlers read
            // these two keys.
            IDragPayload payload = DragDropPayloadManager.GeneratePayload(null);
            object item = ((FrameworkElement)args.OriginalSource).DataContext;

            payload.SetData("DragData", item);
            payload.SetData("DragSource", sender);

            args.Data = payload;
            args.DragVisual = new ContentControl { Content = item, ContentTemplate = Resources["ItemTemplate"] as DataTemplate };
        }

        private void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            ListBox container = sender as ListBox;
            // The group is found by reference equality between its ItemsList and this ListBox's
            // ItemsSource. If no group matches, the entry is null.
            groupMap[container] = SharedUIMain.Inst.CommonVM.GroupsList.FirstOrDefault(p => p.ItemsList == container.ItemsSource);
            // Group lists are created from a template, so handlers are attached when each list
            // loads and removed when it unloads, to avoid duplicate or leaked handlers.
            DragDropManager.AddDropHandler(container, OnGroupListDrop);
            DragDropManager.AddDragInitializeHandler(container, OnDragInitialize);
        }

        

         private void OnGroupListDrop(object sender, DragEventArgs args)
        {
            // get the dragged item from the generic argument's data
            object item = (args.Data as DataObject).GetData("DragData");
                        
            //get the point on the drop target
            Point dropPoint = args.GetPosition(((FrameworkElement)sender).FindItemsControlParent());

            // find the source element as a way of determining, which listbox is the owner of the item being dragged
            DataObject dataObject=args.Data as DataObject;
            object dragSource = dataObject.GetData("DragSource");
            
            // get the actual listBox and remove the item from it's ItemsSource
            ListBox src = dragSource as ListBox;
            if (null != src)
            {
                IList itemSource = src.ItemsSource as IList;
                itemSource.Remove(item);
            }

            int index = 0;
            ListBox destination = sender as ListBox;
            // An empty list skips the search, so the item is inserted at index 0.
            if (destination.Items.Count > 0)
            {
                int iCorrect = 0;

                for (index = 0; index < destination.Items.Count; index++)
                {
                    //get the item container based on the index
                    ListBoxItem container = destination.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                    
                    if (container.Content == item)
                    {
                        iCorrect = -1;
                    }
                    else
                    {                        
                        //get the point on the item container
                        Point containerPoint = container.TransformToVisual((Visual)destination.Parent).Transform(new Point(0, 0));
                        Rect descendantBounds = VisualTreeHelper.GetDescendantBounds(container);
                        // The same three-quarter rule as the device list, applied on X because
                        // group lists are laid out horizontally.
                        if (containerPoint.X + descendantBounds.Width * .75 > dropPoint.X) break;
                    }
                }

                index += iCorrect;

                if (index < 0) index = 0;
            }

            //Update new list
            ((IList)destination.ItemsSource).Insert(index, item);

            //Update group ID
            ((DeviceViewModel)item).ModifyGroup(groupMap[destination], true);
        }

        private void ListBox_Unloaded(object sender, RoutedEventArgs e)
        {
            ListBox container = sender as ListBox;
            groupMap.Remove(container);
            DragDropManager.RemoveDropHandler(container, OnGroupListDrop);
            DragDropManager.RemoveDragInitializeHandler(container, OnDragInitialize);
        }

        private void listBox2_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Marks the original event as handled and raises a new MouseWheel event on the
                // parent, so the wheel scrolls the outer content rather than being consumed by the
                // inner list.
                e.Handled = true;
                MouseWheelEventArgs eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                eventArg.Source = sender;
                UIElement parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }

        //Used to prevent scroll creep on list 1
        private void listBox1_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

    }
}
