/*
 * Builds the RPM device setup panel from a device view model. The constructor reads localized
 * texts from the entry assembly's resources, using the culture returned by
 * SelectedCulture.ReadReg. It writes them into the view model and into its Notify and InfoControl
 * parts. It then binds the view model as DataContext, loads the XAML, stores this control back on
 * the view model and asks it to build its filtered list.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;


namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Interaction logic for RPMConfigControl.xaml
    /// </summary>
    public partial class RPMConfigControl : UserControl
    {
        public RPMConfigControl(DeviceViewModel DeviceVM)
        {
           // The resource base name is resolved against the entry assembly, not this library's
           // assembly. GetString returns null for a key it cannot find.
           System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Dorvevik.Resources.System.System", System.Reflection.Assembly.GetEntryAssembly());
            // The lookup falls back through parent cultures to the neutral resources when ci has
            // no entry.
            System.Globalization.CultureInfo ci = SelectedCulture.ReadReg();

            // --- öka på här och i Resources.System ---
            DeviceVM.HideDeviceText = rm.GetString("strHideDevice", ci);
            DeviceVM.strDeleteDevice = rm.GetString("strDeleteDevice", ci);
            // The resource key and the view model property differ in name here: strOpenConfigFile
            // fills strOpenConfigPanel.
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
            // The strMaximum and strMinimum keys fill both InfoControl and Notify.
            DeviceVM.InfoControl.strMaximum = rm.GetString("strMaximum", ci);
            DeviceVM.InfoControl.strMinimum = rm.GetString("strMinimum", ci);
            DeviceVM.InfoControl.strConnected = rm.GetString("strConnected", ci);
            // strDetail and strAction reuse the same header keys as strDetailsHeader and
            // strActionsHeader.
            DeviceVM.Notify.strDetail = rm.GetString("strDetailsHeader", ci);
            DeviceVM.Notify.strAction = rm.GetString("strActionsHeader", ci);
            DeviceVM.strShowHiddenGroups = rm.GetString("strShowHiddenGroups", ci);
            DeviceVM.strHideGroup = rm.GetString("strHideGroup", ci);
            // ------
            
            this.DataContext = DeviceVM;
            
            // DataContext is set before the XAML loads, so the texts above are already in place
            // when the bindings first read them.
            InitializeComponent();

            DeviceVM.Control = this;
            // CreateFilteredList runs last, after the XAML elements exist and the view model holds
            // this control in Control.
            DeviceVM.CreateFilteredList();

        }
    }
}
