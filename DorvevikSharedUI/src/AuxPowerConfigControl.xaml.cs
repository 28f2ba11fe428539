/*
 * Builds a panel whose text comes from the resources of the executable that started the process,
 * not from this library. The constructor reads each localized string for the culture that
 * SelectedCulture.ReadReg returns. It writes each one into the caller's DeviceViewModel and its
 * Notify and InfoControl members, loads the XAML, and then binds the view model as DataContext.
 * The texts are written onto the shared view model instance, so anything else holding that
 * instance sees them too.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace Dorvevik.Shared.UI {
	/// <summary>
	/// Interaction logic for AuxPowerConfigControl.xaml
	/// </summary>
	public partial class AuxPowerConfigControl : System.Windows.Controls.UserControl {
		/// <summary>
		/// DeviceVM, Notify and InfoControl must all be non-null, since every step dereferences
		/// them with no check.
		/// </summary>
		public AuxPowerConfigControl(DeviceViewModel DeviceVM) {
			// The resources must be embedded in the entry assembly. A single missing key makes
			// GetString return null for that property, and finding no resource set for the culture
			// or any fallback throws MissingManifestResourceException.
			ResourceManager rm = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
			CultureInfo culture = SelectedCulture.ReadReg();

			// Later in this constructor strDetail is assigned again from the strDetailsHeader key,
			// so the value set here does not survive.
			DeviceVM.Notify.strDetail = rm.GetString("strDetail", culture);
            DeviceVM.Notify.strAction = rm.GetString("strAction", culture);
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
			DeviceVM.strVoltageSensorSetup = rm.GetString("strVoltageSensorSetup", culture);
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
			// Assignments take effect in order, so this value replaces the earlier strDetail text,
			// and strAction receives the same key's text a second time.
			DeviceVM.Notify.strDetail = rm.GetString("strDetailsHeader", culture);
            DeviceVM.Notify.strAction = rm.GetString("strAction", culture);
            DeviceVM.strLedMode = rm.GetString("strLedMode", culture);
            DeviceVM.strRGBLEDSetup = rm.GetString("strRGBLEDSetup", culture);
            DeviceVM.strShowHiddenGroups = rm.GetString("strShowHiddenGroups", culture);
            DeviceVM.strHideGroup = rm.GetString("strHideGroup", culture);

            // The visual tree is built first and DataContext is set afterwards, so bindings
            // resolve against strings that are already filled.
            InitializeComponent();
			this.DataContext = DeviceVM;
		}
	}
}
