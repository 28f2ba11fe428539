/*
 * Declares a WPF user control whose temperature value, device value, unit label and curve
 * collection are dependency properties set from bindings or XAML. Each identifier is registered in
 * a static field initializer, which runs once for the type before the constructor loads the
 * markup. The CLR properties forward to GetValue and SetValue.
 */
namespace Dorvevik.Shared.UI
{
    using System.Windows;
    using System.Windows.Controls;
    using Telerik.Windows.Data;

    /// <summary>
    /// Interaction logic for ModeCurveControl.xaml
    /// </summary>
    public partial class ModeCurveControl
    {
        /// <summary>
        /// 0d keeps the default a double; an int literal here would make registration throw.
        /// </summary>
        public static DependencyProperty TempValueProperty =
            DependencyProperty.Register(name: "TempValue", propertyType: typeof(double), ownerType: typeof(ModeCurveControl), typeMetadata: new PropertyMetadata(defaultValue: 0d));

        public static DependencyProperty DeviceValueProperty =
            DependencyProperty.Register(name: "DeviceValue", propertyType: typeof(double), ownerType: typeof(ModeCurveControl), typeMetadata: new PropertyMetadata(defaultValue: 0d));

        public static DependencyProperty DeviceUnitsProperty =
            DependencyProperty.Register(name: "DeviceUnits", propertyType: typeof(string), ownerType: typeof(ModeCurveControl), typeMetadata: new PropertyMetadata(defaultValue: ""));

        /// <summary>
        /// No default value is given, so CustomCurve reads null until it is set, and no single
        /// collection is shared as a default between instances.
        /// </summary>
        public static DependencyProperty CustomCurveProperty =
            DependencyProperty.Register(name: "CustomCurve", propertyType: typeof(RadObservableCollection<CurveData>), ownerType: typeof(ModeCurveControl), typeMetadata: new PropertyMetadata(propertyChangedCallback: null));

        public ModeCurveControl()
        {
            InitializeComponent();
        }

        public double TempValue
        {
            get { return (double)GetValue(TempValueProperty); }
            set { this.SetValue(TempValueProperty, value); }
        }

        public double DeviceValue
        {
            get { return (double)GetValue(DeviceValueProperty); }
            set { this.SetValue(DeviceValueProperty, value); }
        }

        public string DeviceUnits
        {
            get { return (string)GetValue(DeviceUnitsProperty); }
            set { this.SetValue(DeviceUnitsProperty, value); }
        }

        public RadObservableCollection<CurveData> CustomCurve
        {
            get { return (RadObservableCollection<CurveData>)GetValue(CustomCurveProperty); }
            set { this.SetValue(CustomCurveProperty, value); }
        }
    }
}
