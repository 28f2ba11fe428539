/*
 * Holds the bindable state of one device shown on a canvas: its identity, position, group
 * membership, error bits and localized label text, plus a hardware Model assigned through Device.
 * Assigning Device copies the model's parent and calls UpdateValues, a virtual hook that does
 * nothing here and is also called by OpenConfig. Group changes go through the Group setter, which
 * records the previous group, and the two ModifyGroup overloads, which hand the actual move to
 * CommonVM.Manager. The shared CommonVM supplies the device and group lists that DeleteDevice
 * prunes and that CreateFilteredList filters through Associatable. Equality and hashing rest only
 * on ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using Telerik.Windows.Controls.Primitives;
using Telerik.Windows.Data;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// IsReference keeps shared object identity when serialized, so a device referenced from
    /// several places is written once. The KnownType list lets a Device member hold any of these
    /// derived view models.
    /// </summary>
    [DataContract( Name = "Device", IsReference = true)]
    [KnownType( typeof( LoadDeviceViewModel))]
    [KnownType( typeof( TempDeviceViewModel))]
    [KnownType( typeof( RPMDeviceViewModel))]
    [KnownType( typeof( LEDDeviceViewModel))]
    [KnownType( typeof( RPMDeviceViewModelCalvelin))]
    [KnownType( typeof( PowerItemViewModel))]
    [KnownType( typeof( LEDDeviceViewModelCalvelin))]
    public class DeviceViewModel : ViewModelBase
    {
        #region Constructors

        /// <summary>
        /// Loads every label from resources for the culture that SelectedCulture.ReadReg returns.
        /// ResourceManager.GetString returns null for a key that is absent, so a missing key leaves
        /// that label null rather than throwing. strRemoveFromGroup is not set here;
        /// OpenConfigCommand sets it.
        /// </summary>
        public DeviceViewModel()
        {
            // Both managers read from the entry assembly, so the resources must live in the
            // running executable, not in this library.
            ResourceManager rm = new ResourceManager("Dorvevik.Resources.System.System", System.Reflection.Assembly.GetEntryAssembly());
            ResourceManager rmMisc = new ResourceManager("Dorvevik.Resources.Misc.Misc", System.Reflection.Assembly.GetEntryAssembly());
            
            // The culture is read once per construction; a later culture change reaches only the
            // labels that the OpenConfigCommand getter reloads.
            System.Globalization.CultureInfo culture = SelectedCulture.ReadReg();
            
            // Goes through the property, so unlike the plain string fields it raises a change
            // notice and replaces the "Hide Device" default.
            HideDeviceText = rm.GetString("strHideDevice", culture);
            strDeleteDevice = rm.GetString("strDeleteDevice", culture);
            strOpenConfigPanel = rm.GetString("strOpenConfigFile", culture);
            strMoveToGroup = rm.GetString("strMovetoGroup", culture);
            strRPMDeviceSetup = rm.GetString("strRPMDeviceSetup", culture);
            strName = rm.GetString("strName", culture);
            strDeviceType = rm.GetString("strDeviceType", culture);
            strGroup = rm.GetString("strGroup", culture);
            strMode = rm.GetString("strMode", culture);
            strRPM = rm.GetString("strRPM", culture);
            strPWM = rm.GetString("strPWM", culture);
            strRPMDivider = rm.GetString("strRPMDivider", culture);
            strElmetecPumpSpec = rm.GetString("strElmetecPumpSpec", culture);
            strNotification = rm.GetString("strNotification", culture);
            strInformation = rm.GetString("strInformation", culture);
            strTemperatureSensorSetup = rm.GetString("strTemperatureSensorSetup", culture);
            strVoltageSensorSetup = rm.GetString("strVoltageSensorSetup", culture);
            strManualSpeed = rm.GetString("strManualSpeed", culture);
            strFanSpeed = rm.GetString("strFanSpeed", culture);
            strPumpSpeed = rm.GetString("strPumpSpeed", culture);
            strNormal = rm.GetString("strNormal", culture);
            strTemperature = rm.GetString("strTemperature", culture);
            strFadeTo = rm.GetString("strFadeTo", culture);
            strThrob = rm.GetString("strThrob", culture);
            strEnableLight = rm.GetString("strEnableLight", culture);
            strHighTemperature = rm.GetString("strHighTemperature", culture);
            strFadeEnable = rm.GetString("strFadeEnable", culture);
            strThrobEnable = rm.GetString("strThrobEnable", culture);
            strThrobEnableLight = rm.GetString("strThrobEnableLight", culture);
            strThrobDisableLight = rm.GetString("strThrobDisableLight", culture);
            strPWMFanControl = rm.GetString("strPWMFanControl", culture);
            strStatic = rm.GetString("strStatic", culture);
            strRGBLEDSetup = rm.GetString("strRGBLEDSetup", culture);
            strLedMode = rm.GetString("strLedMode", culture);
            strNoOfColours = rm.GetString("strNoOfColours", culture);
            strPulseLight = rm.GetString("strPulseLight", culture);
            strDeviceModify = rm.GetString("strDeviceModify", culture);
            strCalEfficiency = rm.GetString("strCalEfficiency", culture);
            strEfficiency = rm.GetString("strEfficiency", culture);

            // This one label comes from the Misc resource set; every other label in the
            // constructor comes from System.
            strPowerP = rmMisc.GetString("strPower", culture);
            strPowerInMax = rm.GetString("strPowerInMax", culture);
            strPowerOutMax = rm.GetString("strPowerOutMax", culture);
            strResetMax = rm.GetString("strResetMax", culture); 
            // The three tooltip prefixes get " : " appended here, so a missing key still yields "
            // : " rather than null.
            strPowerIn = rm.GetString("strPowerIn", culture) + " : ";
            strPowerOut = rm.GetString("strPowerOut", culture) + " : ";
            strEfficiencyTip = rm.GetString("strEfficiency", culture) + " : ";

            strShowHiddenGroups = rm.GetString("strShowHiddenGroups", culture);
            strHideGroup = rm.GetString("strHideGroup", culture);

            // Starts null so that CreateFilteredList builds the view on its first call.
            filteredList = null;
        }
        #endregion Constructors

        #region Fields
        protected static Random rnd = new Random();
        /// <summary>
        /// Shared by all instances: the Device setter takes it without waiting and releases it when
        /// done, so an assignment made while another thread holds it is dropped.
        /// </summary>
        protected static readonly object devLock = new object();
        #endregion Fields

        #region Properties
        /// <summary>
        /// The setter raises the notice even when the same view is assigned again.
        /// </summary>
        public ICollectionView FilteredList
        {
            get
            {
                return filteredList;
            }
            set
            {
                filteredList = value;
                OnPropertyChanged("FilteredList");
            }
        }

        public String strTemperatureSensorSetup { get; set; }
        public String strVoltageSensorSetup { get; set; }
        public String strOpenConfigPanel { get; set; }
        public String strDeleteDevice { get; set; }
        public String strMoveToGroup { get; set; }
        public String strRemoveFromGroup { get; set; }
        public String strRPMDeviceSetup { get; set; }
        public String strName { get; set; }
        public String strDeviceType { get; set; }
        public String strGroup { get; set; }
        public String strMode { get; set; }
        public String strRPM { get; set; }
        public String strPWM { get; set; }
        public String strRPMDivider { get; set; }
        public String strElmetecPumpSpec { get; set; }
        public String strNotification { get; set; }
        public String strInformation { get; set; }
        public String strManualSpeed { get; set; }
        public String strFanSpeed { get; set; }
        public String strPumpSpeed { get; set; }
        public String strDeviceSpeed { get; set; }
        public String strNormal { get; set; }
        public String strTemperature { get; set; }
        public String strFadeTo { get; set; }
        public String strThrob { get; set; }
        public String strEnableLight { get; set; }
        public String strHighTemperature { get; set; }
        public String strFadeEnable { get; set; }
        public String strThrobEnable { get; set; }
        public String strThrobEnableLight { get; set; }
        public String strThrobDisableLight { get; set; }
        public String strPWMFanControl { get; set; }
        public String strStatic { get; set; }
        public String strRGBLEDSetup { get; set; }
        public String strLedMode { get; set; }
        public String strNoOfColours { get; set; }
        public String strPulseLight { get; set; }
        public String strDeviceModify { get; set; }
        public String strCalEfficiency { get; set; }
        public String strEfficiency { get; set; }
        public String strPowerP { get; set; }
        public String strPowerInMax { get; set; }
        public String strPowerOutMax { get; set; }
        public String strResetMax { get; set; }
        public String strPowerIn { get; set; }
        public String strPowerOut { get; set; }
        public String strEfficiencyTip { get; set; }

        public String strShowHiddenGroups { get; set; }
        public String strHideGroup { get; set; }

        public bool Init { get; set; }

        /// <summary>
        /// Reports the runtime type, so a derived instance returns its own subclass and not
        /// DeviceViewModel.
        /// </summary>
        public Type ClassType  {
            get { return GetType(); }
        }

        /// <summary>
        /// Every instance forwards to the one SharedUIMain.Inst.CommonVM, so all devices share its
        /// lists, manager and unit settings.
        /// </summary>
        public CommonViewModel CommonVM
        {
            get
            {
                return SharedUIMain.Inst.CommonVM;
            }
        }

        public LedModeType[] ledModes { get; set; }
        #endregion Properties

        #region Data Objects

        [DataMember]
        public Guid ID
        {
            get
            {
                return id;
            }
            set
            {
                if (id == value)
                    return;

                id = value;
                OnPropertyChanged("ID");
            }
        }

        [DataMember]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name == value)
                    return;

                name = value;
                OnPropertyChanged("Name");
            }
        }

        [DataMember]
        public Guid Parent
        {
            get
            {
                return parent;
            }
            set
            {
                if (parent == value)
                    return;

                parent = value;
                OnPropertyChanged("Parent");
            }
        }

        /// <summary>
        /// Not a DataMember. The serialized model travels through the protected device field, and
        /// deserialization writes that field directly, so the lock, the parent copy and
        /// UpdateValues are skipped for restored objects.
        /// </summary>
        public Model Device
        {
            get
            {
                return device;
            }
            set
            {
                if (device == value)
                    return;

                // Monitor is re-entrant. A Device assignment on another instance made from inside
                // UpdateValues on the same thread still gets the shared lock, while other threads
                // are turned away.
                if (!Monitor.TryEnter(devLock, 0))
                    return;

                try
                {
                device = value;
                // Writes the backing field directly, so Parent follows the model without raising a
                // "Parent" notice.
                parent = device.Parent;

                // Runs before the "Device" notice, so listeners see values that are already
                // refreshed.
                UpdateValues();

                OnPropertyChanged("Device");
                }
                finally
                {
                    Monitor.Exit(devLock);
                }
            }
        }

        [DataMember]
        public DeviceType Type
        {
            get
            {
                return type;
            }
            set
            {
                if (type == value) return;

                type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Appends the type name unless the name already contains it (ignoring case) or the type is
        /// Null, T0_Fan, T0_Led or T0_Pump. For example, "CPU" with type T0_Fan stays "CPU", while
        /// any other non-Null type T gives "CPU T".
        /// </summary>
        public string LongName
        {
            get
            {
                if (name.ToLower().Contains(type.ToString().ToLower()))
                    return name;

                if (type != DeviceType.Null)
                {
                    if ( type == DeviceType.T0_Fan || type == DeviceType.T0_Led || type == DeviceType.T0_Pump)
                    {
                        return name;
                    }
                    return name + " " + type.ToString();
                }
                else
                {
                    return name;
                }
            }
        }

        [DataMember]
        public SubDeviceType SubType
        {
            get
            {
                return subType;
            }
            set
            {
                if (subType == value) return;

                subType = value;
                OnPropertyChanged("SubType");
            }
        }

        /// <summary>
        /// Re-raises the Left and Top notices without checking for a drag. This can push positions
        /// whose notices the setters held back while a drag was running.
        /// </summary>
        public void RefreshPosition()
        {
            OnPropertyChanged("Left");
            OnPropertyChanged("Top");
        }

        [DataMember]
        public double Left
        {
            get
            {
                // The setter rejects infinite values, so this throw is only reached if the field
                // got such a value some other way.
                if ( Double.IsInfinity(left) )
                {
                    throw new Exception( "Invalid Value!" );
                }
                return left;
            }
            set
            {
                if (Double.IsNaN(value) || Double.IsInfinity(value))
                {
                    throw new Exception("Invalid Value!");
                }

                // Notifications are suppressed while a drag is running so the dragged control is
                // not repositioned by its own binding. The field is written before the notice, so
                // listeners read the new value.
                bool changed = left != value;
                left = value;
                if (changed && !DragDropManager.IsDragInProgress)
                    OnPropertyChanged("Left");
            }
        }

        [DataMember]
        public double Top
        {
            get
            {
                return top;
            }
            set
            {
                // Unlike Left, there is no NaN or infinity check; only the notice suppression
                // during a drag applies.
                bool changed = top != value;
                top = value;
                if (changed && !DragDropManager.IsDragInProgress)
                    OnPropertyChanged("Top");
            }
        }

        /// <summary>
        /// Each ErrorSource owns one bit of error. A source whose value is 2 sets 1 &lt;&lt; 2 = 4.
        /// C# masks int shift counts to five bits, so a value of 32 would share bit 0.
        /// </summary>
        public void SetError(ErrorSource source)
        {
            error |= (1 << (int)source);
            OnPropertyChanged("Error");
        }

        public void ClearError(ErrorSource source)
        {
            // Clears only that source's bit and leaves the others set. Both methods notify even
            // when the bit was already in the requested state.
            error &= ~(1 << (int)source);
            OnPropertyChanged("Error");
        }

        [DataMember]
        public bool Error
        {
            get
            {
                // True only when a model is attached and either it reports a code other than
                // Success or any source bit is set. With no Device it is false whatever bits are
                // set.
                return Device != null && (Device.Error != ErrorCode.Success || error != 0);
            }

            // DataContractSerializer needs a setter on a DataMember property; this one discards
            // the incoming value, so Error is always computed afresh.
            set { }
        }

        [DataMember]
        public Color BGColor
        {
            get
            {
                return bgColor;
            }
            set
            {
                if (bgColor == value)
                    return;

                bgColor = value;
                // The lambda form of OnPropertyChanged takes the property name from the
                // expression, which here is "BGColor".
                this.OnPropertyChanged(() => BGColor);
            }
        }

        [DataMember]
        public GroupsItemViewModel Group
        {
            get
            {
                return group;
            }
            set
            {
                if (group == value)
                    return;

                // Saved only on a real change. Assigning the same group leaves lastGroup as it
                // was, which the parameterless ModifyGroup relies on to detect a move.
                lastGroup = group;
                group = value;
                OnPropertyChanged("Group");
            }
        }

        public DateTime Time
        {
            get
            {
                return time;
            }
            set
            {
                // No change notice is raised, so bindings do not see updates to Time.
                time = value;
            }
        }

        [DataMember]
        public NotifyViewModel Notify
        {
            get
            {
                // Created on first read with the ID current at that moment. Assigning ID
                // afterwards does not pass the new ID to the existing instance.
                if (notify == null)
                    notify = new NotifyViewModel(ID, this.CommonVM); 

                return notify;
            }

            set
            {
                notify = value;
                OnPropertyChanged("Notify");
            }
        }

        public InfoControlViewModel InfoControl
        {
            get
            {
                // Built lazily in the same way as Notify, so reading the property always returns
                // an object once ID and CommonVM are reachable.
                if (infoControl == null)
                    infoControl = new InfoControlViewModel(ID, this.CommonVM);

                return infoControl;
            }

            set
            {
                infoControl = value;
                OnPropertyChanged("InfoControl"); 
            }
        }

        [DataMember]
        public Visibility IsVisible
        {
            get
            {
                // The field's default is Visibility.Visible, the enum's zero value, until
                // HideDevice or ShowDevice changes it.
                return isVisible;
            }

            set
            {
                isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        [DataMember]
        public double Opacity
        {
            // Defaults to 1, fully opaque. The setter notifies even when the value is unchanged.
            get { return opacity; }
            set { opacity = value; OnPropertyChanged("Opacity"); }
        }

        [DataMember]
        public String HideDeviceText
        {
            get { return hideDeviceText;}
            set { hideDeviceText = value; OnPropertyChanged("HideDeviceText"); }
        }

        #endregion Data Objects

        #region Commands

        /// <summary>
        /// Every read reloads this subset of labels for the current culture before returning the
        /// command, which is created once and reused. Bindings that re-read the property therefore
        /// pick up a culture change for these labels.
        /// </summary>
        public RelayCommand OpenConfigCommand
        {
            get
            {
                ResourceManager rm = new ResourceManager("Dorvevik.Resources.System.System", System.Reflection.Assembly.GetEntryAssembly());
                System.Globalization.CultureInfo culture = SelectedCulture.ReadReg();
                HideDeviceText = rm.GetString("strHideDevice", culture);
                strDeleteDevice = rm.GetString("strDeleteDevice", culture);
                strOpenConfigPanel = rm.GetString("strOpenConfigFile", culture);
                strMoveToGroup = rm.GetString("strMovetoGroup", culture);
                strRemoveFromGroup = rm.GetString("strRemoveFromGroup", culture);
                strPWMFanControl = rm.GetString("strPWMFanControl", culture);
                strNormal = rm.GetString("strNormal", culture);
                strTemperature = rm.GetString("strTemperature", culture);
                strFadeTo = rm.GetString("strFadeTo", culture);
                strThrob = rm.GetString("strThrob", culture);
                strEnableLight = rm.GetString("strEnableLight", culture);
                strHighTemperature = rm.GetString("strHighTemperature", culture);
                strFadeEnable = rm.GetString("strFadeEnable", culture);
                strThrobEnable = rm.GetString("strThrobEnable", culture);
                strThrobEnableLight = rm.GetString("strThrobEnableLight", culture);
                strThrobDisableLight = rm.GetString("strThrobDisableLight", culture);
                strManualSpeed = rm.GetString("strManualSpeed", culture);
                strPumpSpeed = rm.GetString("strPumpSpeed", culture);
                return openConfigCommand ?? (
                    openConfigCommand = new RelayCommand(
                    (param) => OpenConfig(),
                    (param) => CanOpenConfig));
             }
        }

        /// <summary>
        /// This command and the three after it are created on first read and cached. Unlike
        /// OpenConfigCommand, they have no can-execute check.
        /// </summary>
        public RelayCommand HideDeviceCommand
        {
            get
            {
                return hideDeviceCommand ?? (
                    hideDeviceCommand = new RelayCommand(
                    (param) => HideDevice()));
             }
        }

        public RelayCommand DeleteDeviceCommand
        {
            get
            {
                return deleteDeviceCommand ?? (
                    deleteDeviceCommand = new RelayCommand(
                    (param) => DeleteDevice()));
             }
        }

        public RelayCommand RemoveFromGroupCommand
        {
            get
            {
                return removeFromGroupCommand ?? (
                    removeFromGroupCommand = new RelayCommand(
                    (param) => RemoveFromGroup()));
             }
        }

        public RelayCommand MoveToGroupCommand
        {
            get
            {
                return moveToGroupCommand ?? (
                    moveToGroupCommand = new RelayCommand(
                    (param) => ModifyGroup()));
             }
        }

        /// <summary>
        /// Returns true when the stored parameter already equals the value and nothing was written;
        /// a key the model lacks is written. A missing device throws.
        /// </summary>
        public bool SetValue(String parameterName, TextObject value)
        {
            // Indexes Device.Parameter directly, so a null Device throws here before any
            // comparison. object.Equals treats two nulls as equal.
            bool isSame = object.Equals(Device.Parameter[parameterName], value);
            if (!isSame)
                Device.Parameter[parameterName] = value;
            return isSame;
        }

        /// <summary>
        /// The open event can cause handlers to change Group; isOpeningConfig blocks ModifyGroup while
        /// that happens, and the saved group is put back afterwards.
        /// </summary>
        public void OpenConfig()
        {
            try
            {
                GroupsItemViewModel oldGroup = Group;
                isOpeningConfig = true;
                // Handlers run during Publish, while isOpeningConfig is still true, so any
                // ModifyGroup call they trigger returns at once.
                SharedUIMain.EventAggr.Publish(new OpenConfigEvent() { IsOpen = true, DeviceID = ID });
                Group = oldGroup;
                isOpeningConfig = false;
                // Marks this device as highlighted; the manager is then given this instance to
                // clear the previous highlight.
                BGColor = Colors.DeepSkyBlue;
                CommonVM.Manager.ClearPreviousHighlight(this);
                UpdateValues();

                if (InfoControl != null)
                {
                    if (device != null)
                    {
                        // Only a model that has a "PinMode" parameter changes RpmDeviceType, and
                        // its value must be a String or the cast throws into the catch below.
                        if (device.Parameter.ContainsKey("PinMode"))
                        {
                            InfoControl.RpmDeviceType = (String)device.Parameter["PinMode"];
                        }
                    }
                    String connectedToString = "";
                    // Takes the first model whose Udid equals this device's parent, removes two
                    // fixed brand words from its name and trims it. If no model matches, the text
                    // is empty.
                    foreach (Model model in CommonVM.deviceList)
                    {
                        if (model.Udid == parent)
                        {
                            connectedToString = model.Name;
                            connectedToString = connectedToString.Replace("Corsair", "");
                            connectedToString = connectedToString.Replace("CoolIT", "");
                            connectedToString = connectedToString.Trim();
                            break;
                        }
                    }
                    InfoControl.RpmConnectedTo = connectedToString;
                }
            }
            catch (Exception e)
            {
                SharedUIMain.Logging( e.ToString());
            } 
        }

        private bool CanOpenConfig
        {
            get
            {
                // Makes OpenConfigCommand report itself as not executable while a drag is running.
                if (DragDropManager.IsDragInProgress)
                    return false;

                return true;
            }

        }

        public void HideDevice()
        {
            try
            {
                // Collapsed removes the element from layout, unlike Hidden, which keeps its space.
                IsVisible = System.Windows.Visibility.Collapsed;                
            }
            catch (Exception e)
            {
                SharedUIMain.Logging(e.ToString());
            }
        }

        public void ShowDevice()
        {
            try
            {
                IsVisible = System.Windows.Visibility.Visible;                
            }
            catch (Exception e)
            {
                SharedUIMain.Logging(e.ToString());
            }
        }

        public void DeleteDevice()
        {
            try
            {
                // Each shared list is checked and pruned separately, so a device present in
                // several lists leaves all of them. Contains and Remove use Equals, which matches
                // by ID.
                if (CommonVM.AllDeviceList.Contains(this))
                    CommonVM.AllDeviceList.Remove(this);

                if (CommonVM.CanvasDeviceList.Contains(this))
                    CommonVM.CanvasDeviceList.Remove(this);

                if (CommonVM.CanvasList.Contains(this))
                    CommonVM.CanvasList.Remove(this);

                if (CommonVM.GroupsDeviceList.Contains(this))
                    CommonVM.GroupsDeviceList.Remove(this);

                if (CommonVM.PowerDeviceList.Contains(this))
                    CommonVM.PowerDeviceList.Remove(this);

                if (GetType() == typeof(TempDeviceViewModel))
                {
                    // A temperature device that owns a group dissolves it: every member is
                    // ungrouped, and then the group itself is removed from GroupsList.
                    GroupsItemViewModel group = CommonVM.Manager.GetGroup(ID);
                    if (group == null)
                    {
                        foreach (GroupsItemViewModel groupItem in CommonVM.GroupsList)
                        {
                            if (groupItem.ItemsList.Contains(this))
                                groupItem.ItemsList.Remove(this);
                        }
                        // With no owned group, the sensor is only taken out of whatever group
                        // lists hold it. The return skips the type checks below.
                        return;
                    }
                    // Walks from the last index down, so indexes that have not been visited stay
                    // valid if ModifyGroup removes the member from ItemsList.
                    for (int i = group.ItemsList.Count - 1; i >= 0; i--)
                    {
                        DeviceViewModel member = group.ItemsList[i];
                        member.ModifyGroup(null);
                    }
                    CommonVM.GroupsList.Remove(group);
                }
                else if ((GetType() == typeof(RPMDeviceViewModel)) ||
                    (GetType() == typeof(LEDDeviceViewModel)) ||
                    (GetType() == typeof(RPMDeviceViewModelCalvelin)) ||
                    (GetType() == typeof(LEDDeviceViewModelCalvelin)))
                {
                    // Fan and LED devices are taken out of every group list that contains them;
                    // other device types are only removed from the canvas and device lists above.
                    foreach (GroupsItemViewModel group in CommonVM.GroupsList)
                    {
                       if (group.ItemsList.Contains(this))
                        group.ItemsList.Remove(this);
                    }
                }
            }
            catch (Exception e)
            {
                SharedUIMain.Logging(e.ToString());
            }
        }

        public void RemoveFromGroup()
        {
            try
            {
                if (Group != null)
                    ModifyGroup(null);
            }
            catch (Exception e)
            {
                SharedUIMain.Logging(e.ToString());
            }

        }

        /// <summary>
        /// Moves this device from its current group to newGroup through the manager; a null
        /// newGroup means ungrouping. It does nothing while OpenConfig is publishing or when
        /// newGroup already equals Group.
        /// </summary>
        public void ModifyGroup(GroupsItemViewModel newGroup, bool isDragDrop = false)
        {
            if (isOpeningConfig)
                return;
            if (newGroup == Group)
                return;
            
            // The current backing field is passed as the group to leave, so removal always happens
            // before the addition.
            CommonVM.Manager.RemoveDeviceVMFromGroupList(this, group, isDragDrop);
            CommonVM.Manager.AddDeviceVMToGroupList(this, newGroup, isDragDrop);
        }

        /// <summary>
        /// Used by MoveToGroupCommand after Group has been assigned. It moves the device from
        /// lastGroup to Group and skips the addition when Associatable rejects the target.
        /// </summary>
        public void ModifyGroup()
        {
            if (isOpeningConfig)
                return;
            try
            {
                if (lastGroup == Group)
                    return;

                // Clearing Group this way does not ungroup the device; RemoveFromGroup covers that
                // case.
                if (Group == null)
                    return;

                CommonVM.Manager.RemoveDeviceVMFromGroupList(this, lastGroup, false);
                if(Associatable(Group))
                    CommonVM.Manager.AddDeviceVMToGroupList(this, Group, false);
            }
            catch (Exception e)
            {
                SharedUIMain.Logging(e.ToString());
            }


        }

       /// <summary>
       /// Any type other than the four fan and LED view models, and those four with the Default,
       /// Old or NewCooling subtype, may join any group. Otherwise the device's Parent must equal
       /// the Parent of the group's temperature device. For example, a fan on controller A may join
       /// a group whose sensor sits on controller A, but not one whose sensor sits on controller B.
       /// </summary>
       public bool Associatable(GroupsItemViewModel group)
        {
            if (GetType() != typeof(RPMDeviceViewModel) && GetType() != typeof(RPMDeviceViewModelCalvelin) &&
                GetType() != typeof(LEDDeviceViewModel) && GetType() != typeof(LEDDeviceViewModelCalvelin))
                return true;
            if (SubType == SubDeviceType.Default || SubType == SubDeviceType.Old || SubType == SubDeviceType.NewCooling)
                return true;
            Guid fanParent = Device.Parent;
            // Requires Device, the group's TempDevice and that device's model all to be present; a
            // missing one throws.
            Guid groupParent = group.TempDevice.Device.Parent;
            if (fanParent.Equals(groupParent))
                return true;
            return false;
        }

        public bool ListFilter(object item)
        {
            // The as cast yields null for an item that is not a GroupsItemViewModel.
            GroupsItemViewModel group = item as GroupsItemViewModel;
            return Associatable(group);
        }

        public void CreateFilteredList()
        {
            // Built at most once per instance. The view tracks GroupsList, and ListFilter decides
            // which groups this device may be offered.
            if (FilteredList == null)
            {
                CollectionViewSource viewSource = new CollectionViewSource();
                viewSource.Source = CommonVM.GroupsList;
                FilteredList = viewSource.View;
                FilteredList.Filter = ListFilter;


            }
        }

        #endregion Commands

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // DataContractSerializer does not run constructors, so a restored instance subscribes
            // to the event aggregator here. It also comes back without the labels the constructor
            // loads and with a null filteredList.
            SharedUIMain.EventAggr.Subscribe(this);
        }

        /// <summary>
        /// The base version does nothing. The Device setter and OpenConfig both call it, so an
        /// override sees the new model before their notices are raised.
        /// </summary>
        protected virtual void UpdateValues(params String[] parameters)
        {

        }

        #region Data
        private Guid id;
        private string name;
        private Guid parent;
        private DeviceType type;
        private SubDeviceType subType;
        [DataMember]
        protected Model device;
        private double left;
        private double top;
        private int error = 0;
        private double opacity = 1;
        private Color bgColor;
        private GroupsItemViewModel group;
        private GroupsItemViewModel lastGroup;
        private DateTime time;
        private Visibility isVisible;
        private String hideDeviceText = "Hide Device";
        public UserControl Control;

        private RelayCommand openConfigCommand;
        private RelayCommand hideDeviceCommand;
        private RelayCommand deleteDeviceCommand;
        private RelayCommand removeFromGroupCommand;
        private RelayCommand moveToGroupCommand;
        private NotifyViewModel notify;
        private ICollectionView filteredList;
        private bool isOpeningConfig;

        private InfoControlViewModel infoControl;

        #endregion // Data

        #region String Value Properties
        public string TempUnit
        {
            // Celsius is checked first. If neither flag is set, the last assigned value, which
            // starts null, is returned. When either flag is set, a value assigned through the
            // setter is overwritten on the next read.
            get
            {
                if (CommonVM.ShowTempCelsius)
                    tempUnit = "°C";
                else if (CommonVM.ShowTempFahrenheit)
                    tempUnit = "°F";

                return tempUnit;
            }
            set
            {
                tempUnit = value;
                OnPropertyChanged("TempUnit");
            }
        }
        #endregion

        private string tempUnit;


        /// <summary>
        /// The two limits are the same temperature: 90 °C × 9 / 5 + 32 = 194 °F.
        /// </summary>
        public double MaxTempCurve
        {
            get
            {
                if (CommonVM.ShowTempFahrenheit)
                    return 194;
                return 90;
            }
        }

        /// <summary>
        /// Identity rests only on ID. Two instances, even of different subclasses, are equal when
        /// their IDs match, and any object that is not a DeviceViewModel is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null || !(obj is DeviceViewModel))
                return false;

            if (ID == ((DeviceViewModel)obj).ID)
                return true;

            return false;
        }

        /// <summary>
        /// Consistent with Equals. ID must not change while the instance is held in a hashed
        /// collection, or it can no longer be found there.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
    }
}
