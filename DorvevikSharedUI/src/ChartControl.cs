/*
 * Declares the bindable settings of ChartControl as WPF dependency properties, each made of a
 * static registration plus a CLR wrapper that only calls GetValue or SetValue. Bindings and styles
 * reach them by their registered name. No registration installs a change callback or coercion, so
 * setting a value only stores it and notifies bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Telerik.Windows.Data;

namespace Dorvevik.Shared.UI
{
    public partial class ChartControl
    {
        /// <summary>
        /// String properties here default to an empty string, not null, so reading them before
        /// anything is set never returns null.
        /// </summary>
        public static DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(string),
        typeof(ChartControl), new PropertyMetadata("", null));

        /// <summary>
        /// The default {4,0} is a dash 4 stroke widths long followed by a gap of 0, which draws as
        /// an unbroken line.
        /// </summary>
        public static DependencyProperty DeviceDashArrayProperty = DependencyProperty.Register("DeviceDashArray", typeof(DoubleCollection),
        typeof(ChartControl), new PropertyMetadata(new DoubleCollection { 4,0 }, null));

        public static DependencyProperty DeviceValueProperty = DependencyProperty.Register("DeviceValue", typeof(string),
        typeof(ChartControl), new PropertyMetadata("", null));

        /// <summary>
        /// Defaults to null, so code that reads DeviceData must allow for no collection. Adding or
        /// removing items raises only the collection's own notifications; this property reports a
        /// change only when a different collection object is assigned.
        /// </summary>
        public static DependencyProperty DeviceDataProperty = DependencyProperty.Register("DeviceData", typeof(RadObservableCollection<ValueInfo>),
        typeof(ChartControl), new PropertyMetadata((RadObservableCollection<ValueInfo>)null));

        public static DependencyProperty DeviceUnitsProperty = DependencyProperty.Register("DeviceUnits", typeof(string),
        typeof(ChartControl), new PropertyMetadata("", null));

        /// <summary>
        /// Step, minimum and maximum default to 20, 0 and 100, which gives (100 - 0) / 20 = 5
        /// steps. Nothing here rejects a zero step or a minimum above the maximum; such values are
        /// stored as given.
        /// </summary>
        public static DependencyProperty DeviceStepValueProperty = DependencyProperty.Register("DeviceStepValue", typeof(double),
        typeof(ChartControl), new PropertyMetadata(20.0, null));

        public static DependencyProperty DeviceMaxValueProperty = DependencyProperty.Register("DeviceMaxValue", typeof(double),
        typeof(ChartControl), new PropertyMetadata(100.0, null));

        public static DependencyProperty DeviceMinValueProperty = DependencyProperty.Register("DeviceMinValue", typeof(double),
        typeof(ChartControl), new PropertyMetadata(0.0, null));

        /// <summary>
        /// No default is given, so an unset DeviceMargin reads as a Thickness of zero on every
        /// side.
        /// </summary>
        public static DependencyProperty DeviceMarginProperty = DependencyProperty.Register("DeviceMargin", typeof(Thickness),
        typeof(ChartControl), new PropertyMetadata((PropertyChangedCallback)null));
        public static DependencyProperty DataDescriptionProperty = DependencyProperty.Register("DataDescription", typeof(string),
        typeof(ChartControl), new PropertyMetadata("", null));

        public static DependencyProperty AnnotationVisibilityProperty = DependencyProperty.Register("AnnotationVisibility", typeof(Visibility),
        typeof(ChartControl), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// WPF bindings, styles and XAML call SetValue directly and skip these CLR wrappers, so
        /// logic added to a setter would not run for them; such logic belongs in a change callback
        /// on the registration.
        /// </summary>
        public Visibility AnnotationVisibility
        {
            get { return (Visibility)GetValue(AnnotationVisibilityProperty); }
            set { SetValue(AnnotationVisibilityProperty, value); }
        }
        public string DataDescription
        {
            get { return (string)GetValue(DataDescriptionProperty); }
            set { SetValue(DataDescriptionProperty, value); }
        }
        public string DeviceName
        {
            get { return (string)GetValue(DeviceNameProperty); }
            set { SetValue(DeviceNameProperty, value); }
        }

        public DoubleCollection DeviceDashArray
        {
            get { return (DoubleCollection)GetValue(DeviceDashArrayProperty); }
            set { SetValue(DeviceDashArrayProperty, value); }
        }
        public string DeviceValue
        {
            get { return (string)GetValue(DeviceValueProperty); }
            set { SetValue(DeviceValueProperty, value); }
        }

        public RadObservableCollection<ValueInfo> DeviceData
        {
            get { return (RadObservableCollection<ValueInfo>)GetValue(DeviceDataProperty); }
            set { SetValue(DeviceDataProperty, value); }
        }

        public string DeviceUnits
        {
            get { return (string)GetValue(DeviceUnitsProperty); }
            set { SetValue(DeviceUnitsProperty, value); }
        }

        public double DeviceStepValue
        {
            get { return (double)GetValue(DeviceStepValueProperty); }
            set { SetValue(DeviceStepValueProperty, value); }
        }

        public double DeviceMinValue
        {
            get { return (double)GetValue(DeviceMinValueProperty); }
            set { SetValue(DeviceMinValueProperty, value); }
        }

        public double DeviceMaxValue
        {
            get { return (double)GetValue(DeviceMaxValueProperty); }
            set { SetValue(DeviceMaxValueProperty, value); }
        }

        public Thickness DeviceMargin
        {
            get { return (Thickness)GetValue(DeviceMarginProperty); }
            set { SetValue(DeviceMarginProperty, value); }
        }

    }
}
