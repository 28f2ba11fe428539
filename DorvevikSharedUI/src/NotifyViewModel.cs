/*
 * Keeps one device's alarm configuration: which limits are checked, the limit values, and which
 * actions apply with their parameters. The limits and action settings are data-contract members
 * with reference tracking. FailedState and the str labels are not data-contract members, so they
 * are not persisted. IsOutOfRange combines the limit flags and values to report whether a reading
 * crosses a checked limit. Every setter raises its change notification unconditionally.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Media;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Alarm settings of one device: the limits that raise the alarm and the actions taken when it
    /// fires (mail, shutdown, run a file, all LEDs to one colour, all fans to full speed). ID is the
    /// device the alarm belongs to; FailedState is true while the alarm is raised.
    /// </summary>
    [DataContract(Name = "Notify", IsReference = true)]
    public class NotifyViewModel : ViewModelBase
    {
        private CommonViewModel commonVM;
        private Guid id;
        private bool failedState;
        private bool isMinimum;
        private double minimumLimit;
        private bool isMaximum;
        private double maximumLimit;
        private bool isSendEmail;
        /// <summary>
        /// Starts as the empty string rather than null; runFilePath below does the same.
        /// </summary>
        private string emailAddr = "";
        private bool isShutdown;
        private double shutdownDelay;
        private bool isRunFile;
        private string runFilePath = "";
        private bool isTriggerLEDs;
        private Color ledColor = Colors.Black;
        private bool isSetFans;

        public NotifyViewModel(Guid id, CommonViewModel common)
        {
            this.id = id;
            commonVM = common;
        }

        #region Labels
        /// <summary>
        /// These are label texts for the view. They are plain auto-properties, not data-contract
        /// members, so they are neither saved nor announced when changed.
        /// </summary>
        public string strMinimum { get; set; }
        public string strMaximum { get; set; }
        public string strDetailsHeader { get; set; }
        public string strSendAnEMail { get; set; }
        public string strShutdownThePC { get; set; }
        public string strRunAFile { get; set; }
        public string strSetAllFans { get; set; }
        public string strTo { get; set; }
        public string strTriggerallRGBLEDs { get; set; }
        public string strFile { get; set; }
        public string strActionsHeader { get; set; }
        public string strBrowse { get; set; }
        public string strTest { get; set; }
        public string strDetail { get; set; }
        public string strAction { get; set; }
        #endregion Labels

        /// <summary>
        /// ID is also a data-contract member, so it is saved and restored with the other settings;
        /// the constructor sets it for new instances.
        /// </summary>
        [DataMember]
        public Guid ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged("ID"); }
        }

        /// <summary>
        /// This is not a data-contract member, so the raised state is not saved and starts false.
        /// </summary>
        public bool FailedState
        {
            get { return failedState; }
            // These setters assign and notify every time, with no equality check, so assigning the
            // same value again still raises PropertyChanged.
            set { failedState = value; OnPropertyChanged("FailedState"); }
        }

        [DataMember]
        public bool IsMinimum
        {
            get { return isMinimum; }
            set { isMinimum = value; OnPropertyChanged("IsMinimum"); }
        }

        [DataMember]
        public double MinimumLimit
        {
            get { return minimumLimit; }
            set { minimumLimit = value; OnPropertyChanged("MinimumLimit"); }
        }

        [DataMember]
        public bool IsMaximum
        {
            get { return isMaximum; }
            set { isMaximum = value; OnPropertyChanged("IsMaximum"); }
        }

        [DataMember]
        public double MaximumLimit
        {
            get { return maximumLimit; }
            set { maximumLimit = value; OnPropertyChanged("MaximumLimit"); }
        }

        [DataMember]
        public bool IsSendEmail
        {
            get { return isSendEmail; }
            set { isSendEmail = value; OnPropertyChanged("IsSendEmail"); }
        }

        [DataMember]
        public string EmailAddr
        {
            get { return emailAddr; }
            set { emailAddr = value; OnPropertyChanged("EmailAddr"); }
        }

        [DataMember]
        public bool IsShutdown
        {
            get { return isShutdown; }
            set { isShutdown = value; OnPropertyChanged("IsShutdown"); }
        }

        /// <summary>
        /// Seconds the shutdown dialog counts down before the PC is switched off.
        /// </summary>
        [DataMember]
        public double ShutdownDelay
        {
            get { return shutdownDelay; }
            set { shutdownDelay = value; OnPropertyChanged("ShutdownDelay"); }
        }

        [DataMember]
        public bool IsRunFile
        {
            get { return isRunFile; }
            set { isRunFile = value; OnPropertyChanged("IsRunFile"); }
        }

        [DataMember]
        public string RunFilePath
        {
            get { return runFilePath; }
            set { runFilePath = value; OnPropertyChanged("RunFilePath"); }
        }

        [DataMember]
        public bool IsTriggerLEDs
        {
            get { return isTriggerLEDs; }
            set { isTriggerLEDs = value; OnPropertyChanged("IsTriggerLEDs"); }
        }

        [DataMember]
        public Color LEDColor
        {
            get { return ledColor; }
            set { ledColor = value; OnPropertyChanged("LEDColor"); }
        }

        [DataMember]
        public bool IsSetFans
        {
            get { return isSetFans; }
            set { isSetFans = value; OnPropertyChanged("IsSetFans"); }
        }

        /// <summary>
        /// True when a checked limit is crossed: below the minimum or above the maximum.
        /// </summary>
        public bool IsOutOfRange(double value)
        {
            // Both comparisons are strict, and an unchecked limit is ignored. With minimum 20 and
            // maximum 80 both checked, 20 and 80 give false, while 19.9 and 80.1 give true. With
            // neither limit checked, the result is always false. A NaN reading also gives false,
            // because every comparison with NaN is false.
            return (IsMinimum && value < MinimumLimit) || (IsMaximum && value > MaximumLimit);
        }
    }
}
