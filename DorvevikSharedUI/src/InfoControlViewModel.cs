/*
 * Holds the text of a device's info panel. The three Rpm properties raise a change notification on
 * every assignment, even when the text is unchanged. The str labels are plain auto-properties with
 * no notification. The constructor only stores the id and the common view model.
 */
using System;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Information shown under a device's settings: its pin mode, what it is connected to and its
    /// maximum speed.
    /// </summary>
    public class InfoControlViewModel : ViewModelBase
    {
        private CommonViewModel commonVM;
        private Guid id;
        private string rpmDeviceType;
        private string rpmConnectedTo;
        private string rpmMaximum;

        public InfoControlViewModel(Guid id, CommonViewModel common)
        {
            this.id = id;
            commonVM = common;
        }

        /// <summary>
        /// These labels raise no change notification, so a value assigned after a binding has read
        /// it is not shown.
        /// </summary>
        public string strMaximum { get; set; }
        public string strMinimum { get; set; }
        public string strConnected { get; set; }

        public string RpmDeviceType
        {
            get { return rpmDeviceType; }
            set { rpmDeviceType = value; OnPropertyChanged("RpmDeviceType"); }
        }

        public string RpmConnectedTo
        {
            get { return rpmConnectedTo; }
            set { rpmConnectedTo = value; OnPropertyChanged("RpmConnectedTo"); }
        }

        public string RpmMaximum
        {
            get { return rpmMaximum; }
            set { rpmMaximum = value; OnPropertyChanged("RpmMaximum"); }
        }
    }
}
