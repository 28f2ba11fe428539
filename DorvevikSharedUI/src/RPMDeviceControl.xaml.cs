using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Interaction logic for RPMDeviceControl.xaml
    /// </summary>
    public partial class RPMDeviceControl : UserControl
    {
        //Name of device to display
        public static DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(string), typeof(RPMDeviceControl), new PropertyMetadata(""));
        /// <summary>
        /// All properties here are dependency properties, so a bound view model can update the
        /// gauge tile without any code in this class.
        /// </summary>
        public string DeviceName
        {
            get { return (string)GetValue(DeviceNameProperty); }
            set { SetValue(DeviceNameProperty, value); }
        }


        // Device value
        public static DependencyProperty DeviceValueProperty = DependencyProperty.Register("DeviceValue", typeof(double), typeof(RPMDeviceControl), new PropertyMetadata(0.0));
        /// <summary>
        /// A double, unlike the string value on the temperature tile, because it drives the gauge
        /// needle and numeric indicator. It starts at 0.0.
        /// </summary>
        public double DeviceValue
        {
            get { return (double)GetValue(DeviceValueProperty);}
            set { SetValue(DeviceValueProperty, value); }
        }

        //Device units
        public static DependencyProperty DeviceUnitsProperty = DependencyProperty.Register("DeviceUnits", typeof(string), typeof(RPMDeviceControl), new PropertyMetadata(""));
        public string DeviceUnits
        {
            get { return (string)GetValue(DeviceUnitsProperty); }
            set { SetValue(DeviceUnitsProperty, value); }
        }    

        // Device total width
        public static DependencyProperty DeviceWidthProperty = DependencyProperty.Register("DeviceWidth", typeof(double), typeof(RPMDeviceControl), new PropertyMetadata(0.0));
        public double DeviceWidth
        {
            get { return (double)GetValue(DeviceWidthProperty); }
            set { SetValue(DeviceWidthProperty, value); }
        }

        // Device Total Height
        public static DependencyProperty DeviceHeightProperty = DependencyProperty.Register("DeviceHeight", typeof(double), typeof(RPMDeviceControl), new PropertyMetadata(0.0));
        public double DeviceHeight
        {
            get { return (double)GetValue(DeviceHeightProperty); }
            set { SetValue(DeviceHeightProperty, value); }
        }

        // Device Opacity
        public static DependencyProperty DeviceOpacityProperty = DependencyProperty.Register("DeviceOpacity", typeof(double), typeof(RPMDeviceControl), new PropertyMetadata(1.0));
        /// <summary>
        /// Starts at 1.0, fully opaque.
        /// </summary>
        public double DeviceOpacity
        {
            get { return (double)GetValue(DeviceOpacityProperty); }
            set { SetValue(DeviceOpacityProperty, value); }
        }

        // Device Display
        public static DependencyProperty DeviceIsVisibleProperty = DependencyProperty.Register("DeviceIsVisible", typeof(Visibility), typeof(RPMDeviceControl), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Starts visible, so a tile shows until a binding hides it.
        /// </summary>
        public Visibility DeviceIsVisible
        {
            get { return (Visibility)GetValue(DeviceIsVisibleProperty); }
            set { SetValue(DeviceIsVisibleProperty, value); }
        }

        // Device configure window open
        public static DependencyProperty DeviceOpenConfigProperty = DependencyProperty.Register("DeviceOpenConfig", typeof(RelayCommand), typeof(RPMDeviceControl), new PropertyMetadata(null));
        /// <summary>
        /// Starts as null, so the open-config action does nothing until a command is bound.
        /// </summary>
        public RelayCommand DeviceOpenConfig
        {
            get { return (RelayCommand)GetValue(DeviceOpenConfigProperty); }
            set { SetValue(DeviceOpenConfigProperty, value); }
        }

        // BG Color for the device in design mode
        public static DependencyProperty DeviceBGColorProperty = DependencyProperty.Register("DeviceBGColor", typeof(System.Windows.Media.Color), typeof(RPMDeviceControl), new PropertyMetadata(System.Windows.Media.Colors.Black));
        public System.Windows.Media.Color DeviceBGColor
        {
            get { return (Color)GetValue(DeviceBGColorProperty); }
            set { SetValue(DeviceBGColorProperty, value); }
        }

        // Group ID for the group the device is assigned to, -1 is not in a group
        public static DependencyProperty DeviceGroupIDProperty = DependencyProperty.Register("DeviceGroupID", typeof(int), typeof(RPMDeviceControl), new PropertyMetadata(null));
        public int DeviceGroupID
        {
            get { return (int)GetValue(DeviceGroupIDProperty); }
            set { SetValue(DeviceGroupIDProperty, value); }
        }

        //device is not meant to be visible
        public static DependencyProperty DeviceErrorProperty = DependencyProperty.Register("DeviceError", typeof(bool), typeof(RPMDeviceControl), new PropertyMetadata(false));
        public bool DeviceError
        {
            get { return (bool)GetValue(DeviceErrorProperty); }
            set { SetValue(DeviceErrorProperty, value); }
        }

        /// <summary>
        /// Inner elements bind back to these properties through the RpmDC element name.
        /// </summary>
        public RPMDeviceControl()
        {
            InitializeComponent();
            //This lets the DependencyProperty controls work for each item.
            //If it is borken, the binding is probably set with an absolute element name which will not work in a control like this
            //You need to bint each parameter with a relative source to the controls you want to assign to these dependency properties. Note the use of RpmDC instead of TemplatedParent which is often used.
        }

        /// <summary>
        /// Rebuilds the filtered list every time the context menu opens, so the menu reflects the
        /// current state rather than the state at load.
        /// </summary>
        private void ClickOpen(object sender, System.Windows.RoutedEventArgs e)
        {
            // DataContext must be a DeviceViewModel. Any other type throws InvalidCastException
            // here, and a null DataContext throws NullReferenceException on the next line.
            DeviceViewModel deviceVM = (DeviceViewModel)this.DataContext;
            deviceVM.CreateFilteredList();
        }
    }
}
