/*
 * Keeps three byte channels and a composed color in step. Setting RedValue, GreenValue or
 * BlueValue forces SliderValue to be coerced, and the coerce callback builds a color from
 * SliderValue's alpha plus the three channels, stores it in FinalValue and returns it as
 * SliderValue. Setting FinalValue from outside works the other way: its change callback copies
 * each channel back to the byte properties, and each copy runs the coerce pass again. FinalValue
 * therefore ends up with the new red, green and blue and with SliderValue's alpha.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// ColorSliderControl.xaml 的互動邏輯
    /// </summary>
    public partial class ColorSliderControl : UserControl
    {
        public ColorSliderControl()
        {
            InitializeComponent();
        }

        public byte RedValue
        {
            get { return (byte)GetValue(RedValueProperty); }
            set { SetValue(RedValueProperty, value); }
        }

        /// <summary>
        /// All three channel properties default to 0 and share OnColorPropertyChanged, so a change
        /// to any one channel recomposes the whole color.
        /// </summary>
        public static DependencyProperty RedValueProperty = DependencyProperty.Register("RedValue", typeof(byte), typeof(ColorSliderControl), new PropertyMetadata((byte)(0), OnColorPropertyChanged));

        public byte GreenValue
        {
            get { return (byte)GetValue(GreenValueProperty); }
            set { SetValue(GreenValueProperty, value); }
        }

        public static DependencyProperty GreenValueProperty = DependencyProperty.Register("GreenValue", typeof(byte), typeof(ColorSliderControl), new PropertyMetadata((byte)(0), OnColorPropertyChanged));

        public byte BlueValue
        {
            get { return (byte)GetValue(BlueValueProperty); }
            set { SetValue(BlueValueProperty, value); }
        }

        public static DependencyProperty BlueValueProperty = DependencyProperty.Register("BlueValue", typeof(byte), typeof(ColorSliderControl), new PropertyMetadata((byte)(0), OnColorPropertyChanged));

        public Color SliderValue
        {
            get { return (Color)GetValue(SliderValueProperty); }
            set { SetValue(SliderValueProperty, value); }
        }

        /// <summary>
        /// This property has no change callback, only a coerce callback, so its value is always
        /// rebuilt from the channels, whatever is assigned to it.
        /// </summary>
        public static DependencyProperty SliderValueProperty = DependencyProperty.Register("SliderValue", typeof(Color), typeof(ColorSliderControl), new PropertyMetadata(Colors.Black, null, OnCoerceSliderChanged));

        public Color FinalValue
        {
            get { return (Color)GetValue(FinalValueProperty); }
            set { SetValue(FinalValueProperty, value); }
        }

        public static DependencyProperty FinalValueProperty = DependencyProperty.Register("FinalValue", typeof(Color), typeof(ColorSliderControl), new PropertyMetadata(Colors.Black, OnFinalPropertyChanged));

        private static void OnColorPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ColorSliderControl control = (ColorSliderControl)source;
            // CoerceValue reruns OnCoerceSliderChanged even though SliderValue itself was not set.
            control.CoerceValue(ColorSliderControl.SliderValueProperty);
        }

        private static void OnFinalPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ColorSliderControl control = (ColorSliderControl)source;
            Color color = (Color)e.NewValue;
            // Only channels that differ are written. Each differing channel triggers one coerce
            // pass, and the nested FinalValue change it causes finds that channel already
            // matching.
            if (control.RedValue != color.R)
                control.RedValue = color.R;
            if (control.GreenValue != color.G)
                control.GreenValue = color.G;
            if (control.BlueValue != color.B)
                control.BlueValue = color.B;
        }

        /// <summary>
        /// The base value is ignored, and the result is built from the current SliderValue and the
        /// three channels. Example: Red 255, Green 128 and Blue 0 on the default opaque black give
        /// #FFFF8000.
        /// </summary>
        private static object OnCoerceSliderChanged(DependencyObject d, object baseValue)
        {
            ColorSliderControl control = (ColorSliderControl)d;

            // Color is a struct, so editing this copy changes nothing until it is returned.
            Color color = control.SliderValue;
            color.R = control.RedValue;
            color.G = control.GreenValue;
            color.B = control.BlueValue;
            control.FinalValue = color;
            return color;
        }


    }
}
