/*
 * Fills the supplied DeviceViewModel and its Notify and InfoControl members with strings from the
 * entry executable's resources, in the culture that SelectedCulture.ReadReg returns. It then sets
 * the DataContext, builds the XAML, stores this control on the view model, and lets the view model
 * build its filtered list, in that order.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Resources;
using System.Globalization;
using System.Reflection;

namespace Dorvevik.Shared.UI {
	/// <summary>
	/// Interaction logic for RPMConfigControlCalvelin.xaml
	/// </summary>
	public partial class RPMConfigControlCalvelin : System.Windows.Controls.UserControl {
		/// <summary>
		/// Builds the fan and pump speed panel for this device family. Like RPMConfigControl, it
		/// hands itself back to the view model.
		/// </summary>
		public RPMConfigControlCalvelin(DeviceViewModel DeviceVM) {
			// Lookups use the process's entry assembly. A missing key leaves that property null,
			// and missing resources for every fallback culture throw
			// MissingManifestResourceException.
			ResourceManager rm = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
			CultureInfo culture = SelectedCulture.ReadReg();

			DeviceVM.HideDeviceText = rm.GetString("strHideDevice", culture);
			DeviceVM.strDeleteDevice = rm.GetString("strDeleteDevice", culture);
			DeviceVM.strOpenConfigPanel = rm.GetString("strOpenConfigFile", culture);
			DeviceVM.strMoveToGroup = rm.GetString("strMovetoGroup", culture);
			DeviceVM.strRPMDeviceSetup = rm.GetString("strRPMDeviceSetup", culture);
			DeviceVM.strName = rm.GetString("strName", culture);
			DeviceVM.strDeviceType = rm.GetString("strDeviceType", culture);
			DeviceVM.strGroup = rm.GetString("strGroup", culture);
			DeviceVM.strMode = rm.GetString("strMode", culture);
			DeviceVM.strRPM = rm.GetString("strRPM", culture);
			DeviceVM.strPWM = rm.GetString("strPWM", culture);
			DeviceVM.strRPMDivider = rm.GetString("strRPMDivider", culture);
			DeviceVM.strElmetecPumpSpec = rm.GetString("strElmetecPumpSpec", culture);
			DeviceVM.strNotification = rm.GetString("strNotification", culture);
			DeviceVM.strInformation = rm.GetString("strInformation", culture);
			DeviceVM.strTemperatureSensorSetup = rm.GetString("strTemperatureSensorSetup", culture);
			DeviceVM.Notify.strMinimum = rm.GetString("strMinimum", culture);
			DeviceVM.Notify.strMaximum = rm.GetString("strMaximum", culture);
			DeviceVM.Notify.strDetailsHeader = rm.GetString("strDetailsHeader", culture);
			DeviceVM.Notify.strSendAnEMail = rm.GetString("strSendAnEMail", culture);
			DeviceVM.Notify.strShutdownThePC = rm.GetString("strShutDownThePC", culture);
			DeviceVM.Notify.strRunAFile = rm.GetString("strRunAFile", culture);
			DeviceVM.Notify.strSetAllFans = rm.GetString("strSetAllFans", culture);
			DeviceVM.Notify.strTo = rm.GetString("strTo", culture);
			DeviceVM.Notify.strTriggerallRGBLEDs = rm.GetString("strTriggerallRGBLEDs", culture);
			DeviceVM.Notify.strFile = rm.GetString("strFile", culture);
			DeviceVM.Notify.strActionsHeader = rm.GetString("strActionsHeader", culture);
			DeviceVM.Notify.strBrowse = rm.GetString("strBrowse", culture);
			DeviceVM.Notify.strTest = rm.GetString("strTest", culture);
			DeviceVM.InfoControl.strMaximum = rm.GetString("strMaximum", culture);
			DeviceVM.InfoControl.strMinimum = rm.GetString("strMinimum", culture);
			DeviceVM.InfoControl.strConnected = rm.GetString("strConnected", culture);
			// Here both Notify texts come from header keys: strDetail from strDetailsHeader and
			// strAction from strActionsHeader, whereas AuxPowerConfigControl fills strAction from
			// the strAction key.
			DeviceVM.Notify.strDetail = rm.GetString("strDetailsHeader", culture);
            DeviceVM.Notify.strAction = rm.GetString("strActionsHeader", culture);
            DeviceVM.strShowHiddenGroups = rm.GetString("strShowHiddenGroups", culture);
            DeviceVM.strHideGroup = rm.GetString("strHideGroup", culture);

            // DataContext is set before InitializeComponent, so XAML bindings find the filled view
            // model while the tree is built.
            this.DataContext = DeviceVM;
			InitializeComponent();

			// The view model keeps a reference to this control, which keeps the control reachable
			// for as long as the view model lives. It is assigned only after InitializeComponent,
			// so the stored control already has its child elements.
			DeviceVM.Control = this;
			// This runs after Control is assigned, so the view model already points at this
			// control when it builds the filtered list.
			DeviceVM.CreateFilteredList();
		}
	}
}
