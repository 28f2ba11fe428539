namespace Dorvevik.GroupsModule
{
    using System;
using System.Collections;
    using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using Telerik.Windows.Controls;
    using Telerik.Windows.DragDrop;

    using Dorvevik.Shared.UI;
using System.Reflection;

    using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;
    using GiveFeedbackEventArgs = Telerik.Windows.DragDrop.GiveFeedbackEventArgs;

    public partial class GroupsView : UserControl
    {
        /// <summary>
        /// Holds one entry per group ListBox built from GroupTemplate, keyed by the list and valued
        /// with its group. Entries exist only between that list's Loaded and Unloaded events.
        /// </summary>
        private Dictionary<ListBox, GroupsItemViewModel> groupMap = new Dictionary<ListBox, GroupsItemViewModel>();

        public GroupsView()
        {
            // The view model is set before InitializeComponent, so the bindings built there
            // resolve against it.
            DataContext = new GroupsViewModel();
            InitializeComponent();
            // Only the device list is named and wired here; the group lists come from a template
            // and get their handlers in ListBox_Loaded.
            DragDropManager.AddDragInitializeHandler(this.listBox2, OnDragInitialize);
            DragDropManager.AddDropHandler(this.listBox2, OnDeviceListDrop);

            // Texts are read once, in the chosen culture, so a language change shows only in a
            // newly built view.
            ResourceManager strRes = new ResourceManager("Dorvevik.Resources.Group.Group", Assembly.GetEntryAssembly());
            CultureInfo ci = SelectedCulture.ReadReg();
            strOpenConfigPanel = strRes.GetString("strOpenConfigFile", ci);
            strShowHiddenGroups = strRes.GetString("strShowHiddenGroups", ci);
            strAssociateError = strRes.GetString("strAssociateError", ci);
            strAlert = strRes.GetString("strAlert", ci);
        }

        public String strOpenConfigPanel { get; set; }

        public String strShowHiddenGroups { get; set; }

        public String strAssociateError { get; set; }
        
        public String strAlert { get; set; }
        
        private void OnDeviceListDrop(object sender, DragEventArgs args)
        {
            // The keys "DragData" and "DragSource" must match those written in OnDragInitialize.
            Object dragData = (args.Data as DataObject).GetData("DragData");
            Object dragSource = (args.Data as DataObject).GetData("DragSource");
            ListBox src = dragSource as ListBox;
            if (null != src)
            {
                (src.ItemsSource as IList).Remove(dragData);
            }

            // S[84900] 2012-08-29 base insert location on y-coordinate of drop point
            // provided as layout slot is same size in each stack panel.
            Point args_point = args.GetPosition(((FrameworkElement)sender).FindItemsControlParent());
            Double y_pos = args_point.Y;
            // If no item passes the threshold, the loop ends at Items.Count and the device is
            // appended.
            int adjacent_index = 0, adjacent_adjust = 0;
            for (adjacent_index = 0; adjacent_index < this.listBox2.Items.Count; ++adjacent_index)
            {
                ListBoxItem item = this.listBox2.ItemContainerGenerator.ContainerFromIndex(adjacent_index) as ListBoxItem;
                if (item.Content == dragData)
                {
                    // This applies only when the dragged device is still listed before the break
                    // point, because it will not take up a slot there.
                    adjacent_adjust = -1;
                    continue;  // item being dragged
                }

                // use transforms to determine position on screen
                Point transform = item.TransformToVisual((Visual)this.listBox2.Parent).Transform(new Point());
                // Example: an item top at 40 with a height of 20 gives a threshold of 55. A drop
                // at y=50 inserts before that item, and y=60 moves on to the next one.
                Rect slot = VisualTreeHelper.GetDescendantBounds(item);

                // use 75% threshold from top of slot to determine insert position
                if ((transform.Y + (slot.Height * 3.0 / 4.0)) > y_pos)
                    break;  // insert position of this item
            }
            // Clamps the -1 adjustment to 0 when the dragged device was the only item passed.
            adjacent_index += adjacent_adjust;
            if (adjacent_index < 0)
                adjacent_index = 0;

            (this.listBox2.ItemsSource as IList).Insert(adjacent_index, dragData);

            // leaving group, not passing group as we have already moved ListBoxItem
            (dragData as DeviceViewModel).ModifyGroup(null, true);
        }

        private void OnGiveFeedback(object sender, GiveFeedbackEventArgs args)
        {
            args.SetCursor(Cursors.Arrow);
            args.Handled = true;
        }

        private void OnDragInitialize(object sender, DragInitializeEventArgs args)
        {
            // we'll set the DragDropPayload manually in order to create flexible bindings
            args.AllowedEffects = DragDropEffects.Move;
            var mimePayload = DragDropPayloadManager.GeneratePayload(null);

            // The DataContext under the pointer is the device view model that becomes the payload.
            var dragData = (args.OriginalSource as FrameworkElement).DataContext;
            mimePayload.SetData("DragData", dragData);
            // The drop handlers remove the device from this list's ItemsSource.
            mimePayload.SetData("DragSource", sender);

            args.Data = mimePayload;

            // visual feedback element displayed while dragging
            args.DragVisual = new ContentControl()
            {
                Content = dragData,
                ContentTemplate = (this.Resources["ItemTemplate"] as DataTemplate)
            };
        }

        private void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            var lst = (sender as ListBox);
            // The group is matched by the ItemsList reference bound to this list, and the result
            // is null when none matches.
            var group = SharedUIMain.Inst.CommonVM.GroupsList.FirstOrDefault(p => p.ItemsList == lst.ItemsSource);
            groupMap[lst] = group;
            DragDropManager.AddDropHandler(lst, OnGroupListDrop);
            DragDropManager.AddDragInitializeHandler(lst, OnDragInitialize);
        }

        private void OnGroupListDrop(object sender, DragEventArgs args)
        {
            Object dragData = (args.Data as DataObject).GetData("DragData");
            // S[84900] 2012-08-29 gather info about drop point and source
            // provided as layout slot is same size in each stack panel.
            Point args_point = args.GetPosition(((FrameworkElement)sender).FindItemsControlParent());
            Double x_pos = args_point.X;
            Object dragSource = (args.Data as DataObject).GetData("DragSource");
            ListBox target = sender as ListBox;
            DeviceViewModel dragObject = dragData as DeviceViewModel;

            // The check runs before the removal from the source, so a refused drop leaves the
            // device where it was.
            if (!dragObject.Associatable(groupMap[target])) {
                RadWindow.Alert(new DialogParameters()
                {
                    ContentStyle = this.Resources["RadAlertStyle"] as Style,
                    Content = strAssociateError,
                    Header = strAlert
                });
                return;
            }

            
            ListBox src = dragSource as ListBox;
            if (null != src)
            {
                (src.ItemsSource as IList).Remove(dragData);
            }
            // add to target group, renmove from source

            // S[84900] 2012-08-29 base insert location on x-coordinate of drop point
            int adjacent_index = 0, adjacent_adjust = 0;
            // An empty target always inserts at index 0.
            if (target.Items.Count > 0)
            {
                for (adjacent_index = 0; adjacent_index < target.Items.Count; ++adjacent_index)
                {
                    ListBoxItem item = target.ItemContainerGenerator.ContainerFromIndex(adjacent_index) as ListBoxItem;
                    if (item.Content == dragData)
                    {
                        adjacent_adjust = -1;
                        continue;  // item being dragged
                    }

                    // use transforms to determine position on screen
                    Point transform = item.TransformToVisual((Visual)target.Parent).Transform(new Point());
                    Rect slot = VisualTreeHelper.GetDescendantBounds(item);

                    // use 75% threshold from left of slot to determine insert position
                    if ((transform.X + (slot.Width * 3.0 / 4.0)) > x_pos)
                        break;  // insert position of this item
                    // continue to next item if dropped after first 75% of slot
                }
                adjacent_index += adjacent_adjust;
                if (adjacent_index < 0)
                    adjacent_index = 0;
            }

            (target.ItemsSource as IList).Insert(adjacent_index, dragData);
            // after removal from source and Add/Insert to target group, associate device so it gets saved to persistence
            dragObject.ModifyGroup(groupMap[target], true);
        }

        private void ListBox_Unloaded(object sender, RoutedEventArgs e)
        {
            var lst = (sender as ListBox);
            // The handlers are removed so that a list that loads again does not register them
            // twice.
            groupMap.Remove(lst);
            DragDropManager.RemoveDropHandler(lst, OnGroupListDrop);
            DragDropManager.RemoveDragInitializeHandler(lst, OnDragInitialize);
        }

        private void listBox2_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Marking the event handled and raising a fresh MouseWheel on the parent lets the
                // outer container scroll instead of this list. The e.Handled check skips events
                // already taken.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice,e.Timestamp,e.Delta);
                eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                eventArg.Source = sender;
                var parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }

        private void listBox1_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // suppress automatic scroll during drag/drop operations
            e.Handled = true;
        }
    }
}
