/*
 * Declares a WPF user control with the same six temperature and RPM pairs and visibility string as
 * CustomCurveControl, exposed as dependency properties, and adds a maximum temperature that
 * follows the temperature unit setting. The static constructor registers each property once for
 * this owner type, and the instance constructor loads the markup. The CLR properties forward to
 * GetValue and SetValue, so the property system keeps the values for each instance. CommonVM
 * reaches the view model held by SharedUIMain.Inst, and MaxTemp reads that view model's Fahrenheit
 * flag on each access.
 */
namespace Dorvevik.Shared.UI
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for CustomCurveControlCalvelin.xaml
    /// </summary>
    public partial class CustomCurveControlCalvelin
    {
        public static DependencyProperty CustomTemp1Property;
        public static DependencyProperty CustomRPM1Property;
        public static DependencyProperty CustomTemp2Property;
        public static DependencyProperty CustomRPM2Property;
        public static DependencyProperty CustomTemp3Property;
        public static DependencyProperty CustomRPM3Property;
        public static DependencyProperty CustomTemp4Property;
        public static DependencyProperty CustomRPM4Property;
        public static DependencyProperty CustomTemp5Property;
        public static DependencyProperty CustomRPM5Property;
        public static DependencyProperty CustomTemp6Property;
        public static DependencyProperty CustomRPM6Property;
        public static DependencyProperty isVisibleProperty;

        /// <summary>
        /// Reads SharedUIMain.Inst.CommonVM on every access rather than storing it, so the control
        /// uses whichever view model that object holds at the time.
        /// </summary>
        public CommonViewModel CommonVM => SharedUIMain.Inst.CommonVM;

        public CustomCurveControlCalvelin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Upper temperature bound in the unit currently shown: 100 for Celsius or 212 for
        /// Fahrenheit, the same temperature because 100 × 9/5 + 32 = 212. It is recomputed on each
        /// read and is not a dependency property, so the value reflects ShowTempFahrenheit only as
        /// it stands at the moment it is read.
        /// </summary>
        public double MaxTemp
        {
            get
            {
                if (CommonVM.ShowTempFahrenheit)
                    return 212;
                else
                    return 100;
            }
        }


        #region Custom Curve DependencyProperties

        /// <summary>
        /// These registrations use this type as owner, so the names can match those in
        /// CustomCurveControl without clashing. Registering a name twice for the same owner would
        /// throw, which is why registration stays in the static constructor, which runs once per
        /// type.
        /// </summary>
        static CustomCurveControlCalvelin()
        {
            // 0.0 keeps the default a double; an int default such as 0 would make Register throw
            // for a double property.
            CustomTemp1Property = DependencyProperty.Register("CustomTemp1", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));
            CustomRPM1Property = DependencyProperty.Register("CustomRPM1", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));

            CustomTemp2Property = DependencyProperty.Register("CustomTemp2", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));
            CustomRPM2Property = DependencyProperty.Register("CustomRPM2", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));

            CustomTemp3Property = DependencyProperty.Register("CustomTemp3", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));
            CustomRPM3Property = DependencyProperty.Register("CustomRPM3", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));

            CustomTemp4Property = DependencyProperty.Register("CustomTemp4", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));
            CustomRPM4Property = DependencyProperty.Register("CustomRPM4", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));

            CustomTemp5Property = DependencyProperty.Register("CustomTemp5", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));
            CustomRPM5Property = DependencyProperty.Register("CustomRPM5", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));

            CustomTemp6Property = DependencyProperty.Register("CustomTemp6", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));
            CustomRPM6Property = DependencyProperty.Register("CustomRPM6", typeof(double), typeof(CustomCurveControlCalvelin), new PropertyMetadata(0.0));

            // The visibility flag is a string with the default Visible, not a Visibility value.
            isVisibleProperty = DependencyProperty.Register("isVisible", typeof(string), typeof(CustomCurveControlCalvelin), new PropertyMetadata("Visible"));
        }

        /// <summary>
        /// Each wrapper only forwards to the property system. Bindings and XAML call SetValue
        /// directly and bypass it, so nothing added to a setter here would run on those paths.
        /// </summary>
        public double CustomTemp1
        {
            get { return (double)GetValue(CustomTemp1Property); }
            set { SetValue(CustomTemp1Property, value); }
        }

        public double CustomRPM1
        {
            get { return (double)GetValue(CustomRPM1Property); }
            set { SetValue(CustomRPM1Property, value); }
        }

        public double CustomTemp2
        {
            get { return (double)GetValue(CustomTemp2Property); }
            set { SetValue(CustomTemp2Property, value); }
        }

        public double CustomRPM2
        {
            get { return (double)GetValue(CustomRPM2Property); }
            set { SetValue(CustomRPM2Property, value); }
        }

        public double CustomTemp3
        {
            get { return (double)GetValue(CustomTemp3Property); }
            set { SetValue(CustomTemp3Property, value); }
        }

        public double CustomRPM3
        {
            get { return (double)GetValue(CustomRPM3Property); }
            set { SetValue(CustomRPM3Property, value); }
        }

        public double CustomTemp4
        {
            get { return (double)GetValue(CustomTemp4Property); }
            set { SetValue(CustomTemp4Property, value); }
        }

        public double CustomRPM4
        {
            get { return (double)GetValue(CustomRPM4Property); }
            set { SetValue(CustomRPM4Property, value); }
        }

        public double CustomTemp5
        {
            get { return (double)GetValue(CustomTemp5Property); }
            set { SetValue(CustomTemp5Property, value); }
        }

        public double CustomRPM5
        {
            get { return (double)GetValue(CustomRPM5Property); }
            set { SetValue(CustomRPM5Property, value); }
        }

        public double CustomTemp6
        {
            get { return (double)GetValue(CustomTemp6Property); }
            set { SetValue(CustomTemp6Property, value); }
        }

        public double CustomRPM6
        {
            get { return (double)GetValue(CustomRPM6Property); }
            set { SetValue(CustomRPM6Property, value); }
        }

        /// <summary>
        /// Casts to string to match the isVisible registration. The registered name keeps its
        /// lower-case first letter, and bindings must use it exactly.
        /// </summary>
        public string isVisible
        {
            get { return (string)GetValue(isVisibleProperty); }
            set { SetValue(isVisibleProperty, value); }
        }

        #endregion
    }
}
