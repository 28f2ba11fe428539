using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dorvevik.Shared.UI;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;

namespace Dorvevik.GroupsModule
{
    /// <summary>
    /// Module entry type. Init builds the one main pane, GroupsView.
    /// </summary>
    public class GroupsMain : IModule
    {
        private readonly List<UserControl> mainPanes = new List<UserControl>();
        private readonly List<UserControl> sidePanes = new List<UserControl>();

        public GroupsMain()
        {
        }

        public string Name { get { return "Groups"; } }

        public string Version { get { return GetType().Assembly.GetName().Version.ToString(); } }

        public List<UserControl> MainPanes { get { return mainPanes; } }

        public List<UserControl> SidePanes { get { return sidePanes; } }

        /// <summary>
        /// Runs after SharedUIMain.Inst.Init(), because the view model reads CommonVM and the
        /// event aggregator in its constructor.
        /// </summary>
        public void Init()
        {
            if (mainPanes.Count == 0)
                mainPanes.Add(new GroupsView());
        }
    }

    /// <summary>
    /// Listens for UpdateModuleEvent through the shared event aggregator so the filtered view can
    /// be refreshed when device data changes.
    /// </summary>
    class GroupsViewModel : Telerik.Windows.Controls.ViewModelBase, IHandle<UpdateModuleEvent>
    {
        #region Constructor

        public GroupsViewModel()
        {
            //Advise Event Aggregater of avaible handlers
            SharedUIMain.EventAggr.Subscribe(this);

            //Create default filtered view
            newGroupListView = new CollectionViewSource { Source = CommonVM.GroupsDeviceList }.View;
            // The filter is evaluated when items are added or removed, or when Refresh is called;
            // a change to Group on an existing item does not re-filter until Handle runs.
            newGroupListView.Filter += NewGroupFilter;
        }

        #endregion

        #region Members

        public CommonViewModel CommonVM { get { return SharedUIMain.Inst.CommonVM; } }

        //Adding a new group
        RelayCommand showGroupsCommand;
        ICollectionView newGroupListView;        
        TempDeviceViewModel newSelectedGroup;

        #endregion

        #region Properties

        //New group devices
        public TempDeviceViewModel NewSelectedGroup
        {
            get { return newSelectedGroup; }
            set
            {
                if (newSelectedGroup != value)
                {
                    newSelectedGroup = value;
                    OnPropertyChanged("NewSelectedGroup");
                }
            }
        }

        public ICollectionView NewGroupListView { get { return newGroupListView; } }

        //Filter device list
        private bool NewGroupFilter(object item)
        {
            var device = item as DeviceViewModel;

            // Exact type match, so subclasses of TempDeviceViewModel are excluded. Items that are
            // not DeviceViewModel make device null and throw here.
            if ((device.GetType() == typeof(TempDeviceViewModel)) && (device.Group == null))
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Commands

        
        //Load Groups
        public RelayCommand ShowGroupsCommand
        {
            // The command is created on first access and cached, so bindings always get the same
            // instance.
            get { return showGroupsCommand ?? (showGroupsCommand = new RelayCommand((param) => ShowGroups())); }
        }

        //Adds a new group
        public void ShowGroups()
        {
            try
            {
                //Get virtual device from list of groups
                List<DeviceViewModel> groups = CommonVM.GroupsList.Select(p => p.TempDevice).ToList();

                //Get all groups
                List<DeviceViewModel> groupableDevices = CommonVM.AllDeviceList.Where(p => p.Type == DeviceType.Temp ||
                        p.Type == DeviceType.Power || p.Type == DeviceType.Percent).ToList();

                //Create list of missing groups
                foreach (DeviceViewModel item in groupableDevices)
                {
                    // Contains uses the device objects' equality, so a device already linked to a
                    // group entry never gets a second one. Each new entry reserves the next ID
                    // from the manager.
                    if (!groups.Contains(item))
                        CommonVM.GroupsList.Add(new GroupsItemViewModel
                        {
                            ID = CommonVM.Manager.AddGroupID(CommonVM.Manager.GetNextGroupID()),
                            TempDevice = item
                        });
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed; entries added before the failure stay in
                // GroupsList.
                SharedUIMain.Logging(e.ToString());
            }
        }

        #endregion

        #region IHandle<UpdateModuleEvent>

        public void Handle(UpdateModuleEvent message)
        {
            // Skips the refresh when the view has no source collection.
            if (newGroupListView.SourceCollection == null)
                return;

            //Refresh lists
            newGroupListView.Refresh();
        }
        #endregion
    }
}
