/*
 * Loads the localized interface strings for a device view model, binds the control to it and then
 * has it build its filtered list. The strings come from the entry assembly's resources for the
 * culture returned by SelectedCulture.ReadReg(). They are written onto the view model and onto its
 * Notify and InfoControl parts before the XAML is loaded.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Resources;

using Telerik.Windows.Controls.Charting;
using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// LEDConfigControlCalvelin.xaml 的互動邏輯
    /// </summary>
    public partial class LEDConfigControlCalvelin : UserControl
    {
        /// <summary>
        /// DeviceVM must not be null, because its members are written before anything checks it.
        /// </summary>
        public LEDConfigControlCalvelin(DeviceViewModel DeviceVM)
        {
			//The text strings of the UI
			var rm = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
			// A key that is absent from the resources gives null, and that null then replaces the
			// property's current text.
			var ci = SelectedCulture.ReadReg();

			DeviceVM.HideDeviceText = rm.GetString("strHideDevice", ci);
			DeviceVM.strDeleteDevice = rm.GetString("strDeleteDevice", ci);
			// Resource keys do not always match the property names: this one reads the config-file
			// key, and Notify.strDetail below reuses the details-header key.
			DeviceVM.strOpenConfigPanel = rm.GetString("strOpenConfigFile", ci);
			DeviceVM.strMoveToGroup = rm.GetString("strMovetoGroup", ci);
			DeviceVM.strRPMDeviceSetup = rm.GetString("strRPMDeviceSetup", ci);
			DeviceVM.strName = rm.GetString("strName", ci);
			DeviceVM.strDeviceType = rm.GetString("strDeviceType", ci);
			DeviceVM.strGroup = rm.GetString("strGroup", ci);
			DeviceVM.strMode = rm.GetString("strMode", ci);
			DeviceVM.strRPM = rm.GetString("strRPM", ci);
			DeviceVM.strPWM = rm.GetString("strPWM", ci);
			DeviceVM.strRPMDivider = rm.GetString("strRPMDivider", ci);
			DeviceVM.strElmetecPumpSpec = rm.GetString("strElmetecPumpSpec", ci);
			DeviceVM.strNotification = rm.GetString("strNotification", ci);
			DeviceVM.strInformation = rm.GetString("strInformation", ci);
			DeviceVM.strTemperatureSensorSetup = rm.GetString("strTemperatureSensorSetup", ci);
			DeviceVM.Notify.strMinimum = rm.GetString("strMinimum", ci);
			DeviceVM.Notify.strMaximum = rm.GetString("strMaximum", ci);
			DeviceVM.Notify.strDetailsHeader = rm.GetString("strDetailsHeader", ci);
			DeviceVM.Notify.strSendAnEMail = rm.GetString("strSendAnEMail", ci);
			DeviceVM.Notify.strShutdownThePC = rm.GetString("strShutDownThePC", ci);
			DeviceVM.Notify.strRunAFile = rm.GetString("strRunAFile", ci);
			DeviceVM.Notify.strSetAllFans = rm.GetString("strSetAllFans", ci);
			DeviceVM.Notify.strTo = rm.GetString("strTo", ci);
			DeviceVM.Notify.strTriggerallRGBLEDs = rm.GetString("strTriggerallRGBLEDs", ci);
			DeviceVM.Notify.strFile = rm.GetString("strFile", ci);
			DeviceVM.Notify.strActionsHeader = rm.GetString("strActionsHeader", ci);
			DeviceVM.Notify.strBrowse = rm.GetString("strBrowse", ci);
			DeviceVM.Notify.strTest = rm.GetString("strTest", ci);
			// These minimum and maximum texts read the same two keys as the ones set on Notify.
			DeviceVM.InfoControl.strMaximum = rm.GetString("strMaximum", ci);
			DeviceVM.InfoControl.strMinimum = rm.GetString("strMinimum", ci);
			DeviceVM.InfoControl.strConnected = rm.GetString("strConnected", ci);
			DeviceVM.Notify.strDetail = rm.GetString("strDetailsHeader", ci);
			DeviceVM.Notify.strAction = rm.GetString("strAction", ci);
			DeviceVM.strLedMode = rm.GetString("strLedMode", ci);
			DeviceVM.strRGBLEDSetup = rm.GetString("strRGBLEDSetup", ci);
			DeviceVM.strShowHiddenGroups = rm.GetString("strShowHiddenGroups", ci);
			DeviceVM.strHideGroup = rm.GetString("strHideGroup", ci);
			//end of the text strings of the UI

			this.DataContext = DeviceVM;
            // DataContext is set just before this call, so bindings created while the XAML loads
            // see the populated view model.
            InitializeComponent();
            // Called last, once the strings are in place and the control is bound to DeviceVM.
            DeviceVM.CreateFilteredList();
        }
    }
}
