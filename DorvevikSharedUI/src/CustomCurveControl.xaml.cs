/*
 * Declares a WPF user control that exposes six numbered pairs of temperature and RPM values, plus
 * a visibility string, as dependency properties, so bindings, styles or XAML can set them. The
 * static constructor registers every property for the type before any instance exists, and the
 * instance constructor then loads the markup. Each CLR property only forwards to GetValue or
 * SetValue on its identifier, so the property system holds all the values, separately for each
 * instance.
 */
namespace Dorvevik.Shared.UI
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for CustomCurveControl.xaml
    /// </summary>
    public partial class CustomCurveControl
    {
        /// <summary>
        /// These identifiers are shared by every instance and assigned once in the static
        /// constructor; the wrappers below use them as keys to reach each instance's own value.
        /// Temp and RPM fields pair up by number, 1 with 1 through 6 with 6.
        /// </summary>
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
        /// <summary>
        /// This property holds a string rather than a Visibility value, and its registered name
        /// keeps the lower-case first letter, so bindings must spell it isVisible exactly.
        /// </summary>
        public static DependencyProperty isVisibleProperty;

        /// <summary>
        /// The properties are already registered here, since the static constructor runs before the
        /// first instance is created.
        /// </summary>
        public CustomCurveControl()
        {
            InitializeComponent();
        }

        #region Custom Curve DependencyProperties

        /// <summary>
        /// WPF throws if one name is registered twice for the same owner type, so registration must
        /// sit where it runs once per type, as a static constructor does.
        /// </summary>
        static CustomCurveControl()
        {
            // The default must be the double literal 0.0; a plain 0 would box an int, and Register
            // throws when the default does not match the double property type.
            CustomTemp1Property = DependencyProperty.Register("CustomTemp1", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));
            CustomRPM1Property = DependencyProperty.Register("CustomRPM1", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));

            CustomTemp2Property = DependencyProperty.Register("CustomTemp2", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));
            CustomRPM2Property = DependencyProperty.Register("CustomRPM2", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));

            CustomTemp3Property = DependencyProperty.Register("CustomTemp3", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));
            CustomRPM3Property = DependencyProperty.Register("CustomRPM3", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));

            CustomTemp4Property = DependencyProperty.Register("CustomTemp4", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));
            CustomRPM4Property = DependencyProperty.Register("CustomRPM4", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));

            CustomTemp5Property = DependencyProperty.Register("CustomTemp5", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));
            CustomRPM5Property = DependencyProperty.Register("CustomRPM5", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));

            CustomTemp6Property = DependencyProperty.Register("CustomTemp6", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));
            CustomRPM6Property = DependencyProperty.Register("CustomRPM6", typeof(double), typeof(CustomCurveControl), new PropertyMetadata(0.0));

            // A control whose isVisible is never set reads back the string Visible.
            isVisibleProperty = DependencyProperty.Register("isVisible", typeof(string), typeof(CustomCurveControl), new PropertyMetadata("Visible"));
        }

        /// <summary>
        /// Bindings and XAML call SetValue directly and skip this wrapper, so logic added to a
        /// setter would not run on those paths. The cast to double holds because SetValue rejects
        /// values that are not of the registered type.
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

        public string isVisible
        {
            get { return (string)GetValue(isVisibleProperty); }
            set { SetValue(isVisibleProperty, value); }
        }

        #endregion
    }
}
