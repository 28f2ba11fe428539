/*
 * Backs the graph settings panel. It gives a view of all devices that lists only the charted
 * kinds, and it keeps the polling interval in step with the shared profile. The interval lives in
 * static fields, so every instance reads the same value, including the one GraphViewModel creates.
 * The constructor takes the interval from CommonVM.TimerReading, and a reload event takes it
 * again.
 */
#region

using System;
using System.ComponentModel;
using System.Resources;
using System.Windows.Data;
using Dorvevik.Shared.UI;

#endregion

namespace Dorvevik.GraphModule
{
    public class GraphConfigViewModel : Telerik.Windows.Controls.ViewModelBase, IHandle<UpdateModuleEvent>
    {
        #region Variables

        /// <summary>
        /// View over CommonVM.AllDeviceList, built once in the constructor; GraphingDevicesFilter
        /// decides which devices the panel lists.
        /// </summary>
        private ICollectionView graphingDevicesView;
        #endregion

        #region Properties
        
        public string strStatic { get; set; }

        public Dorvevik.Shared.UI.CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }

         
        /// <summary>
        /// Setting it pushes the value to three places: the static intTimer, the shared
        /// CommonVM.TimerReading and the static FinalTime. It then raises change notification.
        /// Example: setting 5 makes TimerReading 5 and FinalTime 5.0.
        /// </summary>
        public int TimerValue
        {
            get { return intTimer; }
            set
            {
                intTimer = value;
                CommonVM.TimerReading = intTimer;
                FinalTime = intTimer;
                OnPropertyChanged("TimerValue");
            }
        }

        /// <summary>
        /// Plain auto-properties with no change notification; the constructor fills them from the
        /// resource table.
        /// </summary>
        public string strGraphConfigHeader { get; set; }

        public string strGraphingConfigPanel { get; set; }

        #endregion

        #region Static Variables

        /// <summary>
        /// Static, so every instance shares one interval; it starts at 1 second, then each
        /// instance takes the profile's TimerReading when built and when a profile is reloaded.
        /// </summary>
        public static int intTimer = 1;
        public static double FinalTime;

        #endregion
        #region Constructors

        public GraphConfigViewModel()
            
        {
            // The CollectionViewSource only supplies a view of the shared list, so filtering that
            // view leaves AllDeviceList itself unchanged.
            graphingDevicesView = new CollectionViewSource { Source = CommonVM.AllDeviceList }.View;
            graphingDevicesView.Filter = GraphingDevicesFilter;
            SharedUIMain.EventAggr.Subscribe(this);
            // Reading the profile value and writing it back through the setter brings the static
            // interval in line with the loaded profile.
            TimerValue = (int)CommonVM.TimerReading;
            // Localized strings come from the Graph resource table in the entry assembly, in the
            // culture that SelectedCulture.ReadReg returns.
            ResourceManager rm = new ResourceManager("Dorvevik.Resources.Graph.Graph", System.Reflection.Assembly.GetEntryAssembly());
            var culture = SelectedCulture.ReadReg();
            strGraphConfigHeader = rm.GetString("strGraphConfigHeader", culture);
            strGraphingConfigPanel = rm.GetString("strGraphingConfigPanel", culture);
            strStatic = rm.GetString("strStatic", culture);
        }

        #endregion

        #region Internal Properties

        public ICollectionView GraphingDevicesView
        {
            get { return graphingDevicesView; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Accepts only temperature, power, fan, pump and the two T0 kinds; every other DeviceType
        /// is hidden from the panel.
        /// </summary>
        private bool GraphingDevicesFilter(object item)
        {
            var device = item as DeviceViewModel;
            if (device.Type == DeviceType.Temp
                || device.Type == DeviceType.Power
                || device.Type == DeviceType.Fan
                || device.Type == DeviceType.Pump
                || device.Type == DeviceType.T0_Pump || device.Type == DeviceType.T0_Fan)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Implementation of IHandle<UpdateModuleEvent>

        /// <summary>
        /// Only reloads re-read the interval; other module updates leave it as it was set.
        /// </summary>
        public void Handle(UpdateModuleEvent message)
        {
            if (message.IsReload)
                TimerValue = (int)CommonVM.TimerReading;
        }

        #endregion
    }
}
