/*
 * A WPF user control that describes an LED device through a set of dependency properties: colour,
 * size, opacity, visibility, a command, a group ID and an error flag. Each CLR property only wraps
 * GetValue/SetValue on its registered field. Bindings and styles call SetValue directly, so any
 * logic added to a wrapper would be skipped for them. A click handler reaches back through the
 * DataContext, which must be a DeviceViewModel, and asks it to build its filtered list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Interaction logic for LEDDeviceControl.xaml
    /// </summary>
    public partial class LEDDeviceControl : UserControl
    {
        // DP
        public static DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(String), typeof(LEDDeviceControl), new PropertyMetadata(""));
        // LED Value (Device Value)
        public static DependencyProperty DeviceValueProperty = DependencyProperty.Register("DeviceValue", typeof(Color), typeof(LEDDeviceControl), new PropertyMetadata(Colors.Black));
        /// <summary>
        /// Width and height default to 0.0. These defaults must be double literals, because
        /// registration rejects a default whose type differs from the property type; an int 0 here
        /// would throw.
        /// </summary>
        public static DependencyProperty DeviceWidthProperty = DependencyProperty.Register("DeviceWidth", typeof(double), typeof(LEDDeviceControl), new PropertyMetadata(0.0));
        public static DependencyProperty DeviceHeightProperty = DependencyProperty.Register("DeviceHeight", typeof(double), typeof(LEDDeviceControl), new PropertyMetadata(0.0));
        /// <summary>
        /// Opacity defaults to fully opaque (1.0) and visibility to Visible, so a new control shows
        /// until a binding says otherwise.
        /// </summary>
        public static DependencyProperty DeviceOpacityProperty = DependencyProperty.Register("DeviceOpacity", typeof(double), typeof(LEDDeviceControl), new PropertyMetadata(1.0));
        public static DependencyProperty DeviceIsVisibleProperty = DependencyProperty.Register("DeviceIsVisible", typeof(Visibility), typeof(LEDDeviceControl), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// No default is given, so this property reads null until a RelayCommand is assigned or
        /// bound.
        /// </summary>
        public static DependencyProperty DeviceOpenConfigProperty = DependencyProperty.Register("DeviceOpenConfig", typeof(RelayCommand), typeof(LEDDeviceControl), new PropertyMetadata(null));
        /// <summary>
        /// The background colour defaults to black, the same as DeviceValue, so the two match until
        /// one is set.
        /// </summary>
        public static DependencyProperty DeviceBGColorProperty = DependencyProperty.Register("DeviceBGColor", typeof(Color), typeof(LEDDeviceControl), new PropertyMetadata(Colors.Black));
        public static DependencyProperty DeviceGroupIDProperty = DependencyProperty.Register("DeviceGroupID", typeof(int), typeof(LEDDeviceControl), new PropertyMetadata(null));
        public static DependencyProperty DeviceErrorProperty = DependencyProperty.Register("DeviceError", typeof(bool), typeof(LEDDeviceControl), new PropertyMetadata(false));


        /// <summary>
        /// InitializeComponent loads the control's XAML and must run before any named element from
        /// the markup is used.
        /// </summary>
        public LEDDeviceControl()
        {
            InitializeComponent();
        }


        // Getter
        public String DeviceName
        {
            get { return (string)GetValue(DeviceNameProperty); }
            set { SetValue(DeviceNameProperty, value); }
        }

        // Getter
        public Color DeviceValue { 
            get { return (Color)GetValue(DeviceValueProperty); }
            set { SetValue(DeviceValueProperty, value); }
        }

        // Getter
        public Double DeviceWidth
        {
            get { return (double)GetValue(DeviceWidthProperty); }
            set { SetValue(DeviceWidthProperty, value); }
        }

        // Getter
        public Double DeviceHeight
        {
            get { return (double)GetValue(DeviceHeightProperty); }
            set { SetValue(DeviceHeightProperty, value); }
        }

        // Getter
        public Double DeviceOpacity
        {
            get { return (double)GetValue(DeviceOpacityProperty); }
            set { SetValue(DeviceOpacityProperty, value); }
        }

        // Getter
        public Visibility DeviceIsVisible { 
            get { return (Visibility)GetValue(DeviceIsVisibleProperty); }
            set { SetValue(DeviceIsVisibleProperty, value); }
        }

        // Getter
        public RelayCommand DeviceOpenConfig
        {
            get { return (RelayCommand)GetValue(DeviceOpenConfigProperty); }
            set { SetValue(DeviceOpenConfigProperty, value); }
        }

        public Color DeviceBGColor
        {
            get { return (Color)GetValue(DeviceBGColorProperty); }
            set { SetValue(DeviceBGColorProperty, value); }
        }

        public int DeviceGroupID
        {
            get { return (int)GetValue(DeviceGroupIDProperty); }
            set { SetValue(DeviceGroupIDProperty, value); }
        }

        public bool DeviceError
        {
            get { return (bool)GetValue(DeviceErrorProperty); }
            set { SetValue(DeviceErrorProperty, value); }
        }


        /// <summary>
        /// Click handler with the RoutedEventHandler signature. It casts the DataContext to
        /// DeviceViewModel and calls CreateFilteredList on it. A DataContext of any other type
        /// makes the cast throw, and a null DataContext makes the call fail with an exception.
        /// </summary>
        private void ClickOpen(object sender, RoutedEventArgs e) {
            DeviceViewModel deviceVM = (DeviceViewModel)this.DataContext;
            deviceVM.CreateFilteredList();
        }
    }
}
