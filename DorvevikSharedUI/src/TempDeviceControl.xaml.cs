using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Interaction logic for TempDeviceControl.xaml
    /// </summary>
    public partial class TempDeviceControl : UserControl
    {
        //Name of device to display
        public static DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(string), typeof(TempDeviceControl), new PropertyMetadata(""));
        /// <summary>
        /// Bindings and styles call GetValue and SetValue directly and skip these wrappers, so no
        /// logic belongs in any setter of this class.
        /// </summary>
        public string DeviceName
        {
            get { return (string)GetValue(DeviceNameProperty); }
            set { SetValue(DeviceNameProperty, value); }
        }

        //Device precision to display
        public static DependencyProperty DevicePrecisionProperty = DependencyProperty.Register("DevicePrecision", typeof(int), typeof(TempDeviceControl), new PropertyMetadata(0));
        /// <summary>
        /// Stored as an int but exposed as a double. The setter truncates toward zero, so 2.7 is
        /// kept as 2 and -1.5 as -1.
        /// </summary>
        public double DevicePrecision
        {
            get { return (int)GetValue(DevicePrecisionProperty); }
            set { SetValue(DevicePrecisionProperty, (int)value); }
        }

        // Device value
        public static DependencyProperty DeviceValueProperty = DependencyProperty.Register("DeviceValue", typeof(string), typeof(TempDeviceControl), new PropertyMetadata(""));
        /// <summary>
        /// Kept as a string, so the reading is shown exactly as the caller formatted it. This
        /// control does no rounding or unit conversion.
        /// </summary>
        public string DeviceValue
        {
            get { return (string)GetValue(DeviceValueProperty);}
            set { SetValue(DeviceValueProperty, value); }
        }

        //Device units
        public static DependencyProperty DeviceUnitsProperty = DependencyProperty.Register("DeviceUnits", typeof(string), typeof(TempDeviceControl), new PropertyMetadata(""));
        public string DeviceUnits
        {
            get { return (string)GetValue(DeviceUnitsProperty); }
            set { SetValue(DeviceUnitsProperty, value); }
        }

        // Device grouped status
        public static DependencyProperty DeviceGroupedProperty = DependencyProperty.Register("DeviceGrouped", typeof(Visibility), typeof(TempDeviceControl), new PropertyMetadata(Visibility.Collapsed));
        /// <summary>
        /// Starts collapsed, so the grouped marker shows only once a binding sets it to Visible.
        /// </summary>
        public Visibility DeviceGrouped
        {
            get { return (Visibility)GetValue(DeviceGroupedProperty); }
            set { SetValue(DeviceGroupedProperty, value); }
        }      

        // Device total width
        public static DependencyProperty DeviceWidthProperty = DependencyProperty.Register("DeviceWidth", typeof(double), typeof(TempDeviceControl), new PropertyMetadata(0.0));
        /// <summary>
        /// Width and height both start at 0, so the tile depends on its bindings to get any size at
        /// all.
        /// </summary>
        public double DeviceWidth
        {
            get { return (double)GetValue(DeviceWidthProperty); }
            set { SetValue(DeviceWidthProperty, value); }
        }

        // Device Total Height
        public static DependencyProperty DeviceHeightProperty = DependencyProperty.Register("DeviceHeight", typeof(double), typeof(TempDeviceControl), new PropertyMetadata(0.0));
        public double DeviceHeight
        {
            get { return (double)GetValue(DeviceHeightProperty); }
            set { SetValue(DeviceHeightProperty, value); }
        }

        // Device Opacity
        public static DependencyProperty DeviceOpacityProperty = DependencyProperty.Register("DeviceOpacity", typeof(double), typeof(TempDeviceControl), new PropertyMetadata(1.0));
        /// <summary>
        /// Starts at 1.0, fully opaque. WPF opacity runs from 0 to 1.
        /// </summary>
        public double DeviceOpacity
        {
            get { return (double)GetValue(DeviceOpacityProperty); }
            set { SetValue(DeviceOpacityProperty, value); }
        }

        // Device Display
        public static DependencyProperty DeviceIsVisibleProperty = DependencyProperty.Register("DeviceIsVisible", typeof(Visibility), typeof(TempDeviceControl), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Starts visible, so a tile shows until a binding hides it.
        /// </summary>
        public Visibility DeviceIsVisible
        {
            get { return (Visibility)GetValue(DeviceIsVisibleProperty); }
            set { SetValue(DeviceIsVisibleProperty, value); }
        }

        // Device configure window open
        public static DependencyProperty DeviceOpenConfigProperty = DependencyProperty.Register("DeviceOpenConfig", typeof(RelayCommand), typeof(TempDeviceControl), new PropertyMetadata(null));
        /// <summary>
        /// Starts as null, so nothing runs until a command is bound.
        /// </summary>
        public RelayCommand DeviceOpenConfig
        {
            get { return (RelayCommand)GetValue(DeviceOpenConfigProperty); }
            set { SetValue(DeviceOpenConfigProperty, value); }
        }

        // BG Color for the device in design mode
        public static DependencyProperty DeviceBGColorProperty = DependencyProperty.Register("DeviceBGColor", typeof(System.Windows.Media.Color), typeof(TempDeviceControl), new PropertyMetadata(System.Windows.Media.Colors.Black));
        /// <summary>
        /// Black unless a binding gives another color.
        /// </summary>
        public System.Windows.Media.Color DeviceBGColor
        {
            get { return (Color)GetValue(DeviceBGColorProperty); }
            set { SetValue(DeviceBGColorProperty, value); }
        }

        // Group ID for the group the device is assigned to, -1 is not in a group
        public static DependencyProperty DeviceGroupIDProperty = DependencyProperty.Register("DeviceGroupID", typeof(int), typeof(TempDeviceControl), new PropertyMetadata(null));
        public int DeviceGroupID
        {
            get { return (int)GetValue(DeviceGroupIDProperty); }
            set { SetValue(DeviceGroupIDProperty, value); }
        }

        //device is not meant to be visible
        public static DependencyProperty DeviceErrorProperty = DependencyProperty.Register("DeviceError", typeof(bool), typeof(TempDeviceControl), new PropertyMetadata(false));
        public bool DeviceError
        {
            get { return (bool)GetValue(DeviceErrorProperty); }
            set { SetValue(DeviceErrorProperty, value); }
        }

        /// <summary>
        /// Each tile instance binds its inner elements to its own properties through the TempDC
        /// element name.
        /// </summary>
        public TempDeviceControl()
        {
            InitializeComponent();
            //This lets the DependencyProperty controls work for each item.
            //If it is borken, the binding is probably set with an absolute element name which will not work in a control like this
            //You need to bint each parameter with a relative source to the controls you want to assign to these dependency properties. Note the use of TempDC instead of TemplatedParent which is often used.

        }

    }
}
