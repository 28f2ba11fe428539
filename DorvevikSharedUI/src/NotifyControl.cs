/*
 * Stores the alarm settings of NotifyControl as WPF dependency properties: boolean flags next to
 * the values they go with, namely a lower and an upper limit, an email address, a shutdown delay,
 * a file path and an LED colour, plus a fans flag. Every flag starts false and every number starts
 * at zero, so a new control has nothing switched on. The properties only store values. In the
 * code-behind, the browse handler writes RunFilePath, the test-run handler starts that path, and
 * the save handler writes the current profile.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    public partial class NotifyControl
    {
        /// <summary>
        /// The field is named IsMinProperty, but the registered name is IsMinimum. XAML bindings
        /// and change notifications use the registered name, which matches the CLR wrapper, so
        /// changing that string would break bindings to the property.
        /// </summary>
        public static DependencyProperty IsMinProperty = DependencyProperty.Register("IsMinimum", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));

        /// <summary>
        /// Both limits default to 0.0. Nothing here checks that MinimumLimit is below MaximumLimit,
        /// and each limit is stored as set whether or not IsMinimum or IsMaximum is on.
        /// </summary>
        public static DependencyProperty MinLimitProperty = DependencyProperty.Register("MinimumLimit", typeof(double),
                                                                typeof(NotifyControl), new PropertyMetadata(0.0));

        public static DependencyProperty IsMaxProperty = DependencyProperty.Register("IsMaximum", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));

        public static DependencyProperty MaxLimitProperty = DependencyProperty.Register("MaximumLimit", typeof(double),
                                                                typeof(NotifyControl), new PropertyMetadata(0.0));

        public static DependencyProperty IsSendEmailProperty = DependencyProperty.Register("IsSendEmail", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to an empty string, not null, and no format check is done when an address is
        /// stored.
        /// </summary>
        public static DependencyProperty EmailAddrProperty = DependencyProperty.Register("EmailAddress", typeof(String),
                                                                typeof(NotifyControl), new PropertyMetadata(""));

        public static DependencyProperty IsShutdownProperty = DependencyProperty.Register("IsShutdown", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));

        public static DependencyProperty ShutdownDelayProperty = DependencyProperty.Register("ShutdownDelay", typeof(double),
                                                                typeof(NotifyControl), new PropertyMetadata(0.0));

        public static DependencyProperty IsRunFileProperty = DependencyProperty.Register("IsRunFile", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));

        /// <summary>
        /// The browse handler writes the chosen file here, and the test-run handler passes it to
        /// Process.Start, catching and logging any failure. It stays at its default until a file is
        /// picked or bound.
        /// </summary>
        public static DependencyProperty RunFileProperty = DependencyProperty.Register("RunFilePath", typeof(string),
                                                                typeof(NotifyControl), new PropertyMetadata(""));

        public static DependencyProperty IsTriggerLEDsProperty = DependencyProperty.Register("IsTriggerLEDs", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));

        /// <summary>
        /// Color is a struct, so reading LEDColor returns a copy; changing channels on that copy
        /// has no effect until the whole colour is set back.
        /// </summary>
        public static DependencyProperty LEDColorProperty = DependencyProperty.Register("LEDColor", typeof(Color),
                                                                typeof(NotifyControl), new PropertyMetadata(Colors.Black));

        /// <summary>
        /// IsSetFans is the only flag here with no paired value property.
        /// </summary>
        public static DependencyProperty IsSetFansProperty = DependencyProperty.Register("IsSetFans", typeof(bool),
                                                                typeof(NotifyControl), new PropertyMetadata(false));
        /// <summary>
        /// As with any dependency property, bindings skip these setters and call SetValue
        /// themselves, so code added here would not run on binding updates.
        /// </summary>
        public bool IsMinimum
        {
            set { SetValue(IsMinProperty, value); }
            get { return (bool)GetValue(IsMinProperty); }
        }

        public double MinimumLimit
        {
            set { SetValue(MinLimitProperty, value); }
            get { return (double)GetValue(MinLimitProperty); }
        }

        public bool IsMaximum
        {
            set { SetValue(IsMaxProperty, value); }
            get { return (bool)GetValue(IsMaxProperty); }
        }

        public double MaximumLimit
        {
            set { SetValue(MaxLimitProperty, value); }
            get { return (double)GetValue(MaxLimitProperty); }
        }

        public bool IsSendEmail
        {
            set { SetValue(IsSendEmailProperty, value); }
            get { return (bool)GetValue(IsSendEmailProperty); }
        }

        public string EmailAddress
        {
            set { SetValue(EmailAddrProperty, value); }
            get { return (string)GetValue(EmailAddrProperty); }
        }
                                                                
        public bool IsShutdown
        {
            set { SetValue(IsShutdownProperty, value); }
            get { return (bool)GetValue(IsShutdownProperty); }
        }

        public double ShutdownDelay
        {
            set { SetValue(ShutdownDelayProperty, value); }
            get { return (double)GetValue(ShutdownDelayProperty); }
        }
                                                                
        public bool IsRunFile
        {
            set { SetValue(IsRunFileProperty, value); }
            get { return (bool)GetValue(IsRunFileProperty); }
        }

        public string RunFilePath
        {
            set { SetValue(RunFileProperty, value); }
            get { return (string)GetValue(RunFileProperty); }
        }
                                                                
        public bool IsTriggerLEDs
        {
            set { SetValue(IsTriggerLEDsProperty, value); }
            get { return (bool)GetValue(IsTriggerLEDsProperty); }
        }

        public Color LEDColor
        {
            set { SetValue(LEDColorProperty, value); }
            get { return (Color)GetValue(LEDColorProperty); }
        }
                                                                
        public bool IsSetFans
        {
            set { SetValue(IsSetFansProperty, value); }
            get { return (bool)GetValue(IsSetFansProperty); }
        }

    }


}
