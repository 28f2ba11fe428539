/*
 * Prepares LEDConfigControl. The constructor copies localized text for the culture from
 * SelectedCulture.ReadReg, read from the entry executable's resources, into the supplied
 * DeviceViewModel and its Notify and InfoControl members. It then binds that view model, builds
 * the XAML, and has the view model run CreateFilteredList. Unlike AuxPowerConfigControl, it also
 * sets the colour count, pulse light and temperature sensor setup texts.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using System.Resources;
using System.Reflection;

namespace Dorvevik.Shared.UI {
	/// <summary>
	/// Interaction logic for LEDConfigControl.xaml
	/// </summary>
	public partial class LEDConfigControl : System.Windows.Controls.UserControl {
		/// <summary>
		/// Constructing another control with the same view model just overwrites these texts. A
		/// null DeviceVM, Notify or InfoControl throws NullReferenceException at the first
		/// assignment that reaches it.
		/// </summary>
		public LEDConfigControl(DeviceViewModel DeviceVM) {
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
			// strDetail takes the same details header text that strDetailsHeader received above.
			DeviceVM.Notify.strDetail = rm.GetString("strDetailsHeader", culture);
            DeviceVM.Notify.strAction = rm.GetString("strAction", culture);
            DeviceVM.strLedMode = rm.GetString("strLedMode", culture);
            DeviceVM.strRGBLEDSetup = rm.GetString("strRGBLEDSetup", culture);
            DeviceVM.strNoOfColours = rm.GetString("strNoOfColours", culture);
            DeviceVM.strPulseLight = rm.GetString("strPulseLight", culture);

            // DataContext is assigned before InitializeComponent, so XAML bindings attach to the
            // filled view model as the elements are created.
            this.DataContext = DeviceVM;
			InitializeComponent();
			// CreateFilteredList runs last, once the XAML is loaded and bound, so its changes to
			// the view model land on a control that already exists.
			DeviceVM.CreateFilteredList();
        }
	}
}
