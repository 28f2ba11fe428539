/*
 * Finds which connected devices have newer firmware and starts a firmware update. CheckUpdates
 * loads an XML device list from a fixed web address, and each entry in it is matched against every
 * bridge in the shared CommonVM.BridgeList and every node under each bridge. Matching is by device
 * type, not exact model. A match writes the offered version, size and download file name onto that
 * view model. UpdateFirmware sets a forced-update flag, asks for confirmation and, on Yes,
 * publishes an app-close event and launches the boot loader.
 */
#region Using Directives

using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using Dorvevik.Shared.UI;
using Telerik.Windows.Controls;

#endregion Using Directives

namespace Dorvevik.OptionsModule
{
    /// <summary>
    /// Description: This class is used to develop the View Model of DevicesOptionsView 
    /// </summary>
    public class DevicesOptionsViewModel : ViewModelBase
    {

        #region Fields

        //Root url of FW meta file
        private const string ROOT_WEB_ADDRESS = "https://elmetec.example/updates/";

        //Meta name
        private const string FW_METADATA_NAME = "Firmware.xml";


        private RelayCommand checkUpdatesCommand;
        private RelayCommand updateFirmwareCommand;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DevicesOptionsViewModel()
        {
            // Strings come from the entry assembly's resources for the culture from
            // SelectedCulture.ReadReg; a missing key leaves strCheckForUpdates null.
            System.Resources.ResourceManager resMan = new System.Resources.ResourceManager("Dorvevik.Resources.Option.Option", System.Reflection.Assembly.GetEntryAssembly());
            System.Globalization.CultureInfo cultureInf = SelectedCulture.ReadReg();
            strCheckForUpdates = resMan.GetString("strCheckForUpdates", cultureInf);
        }

        #endregion Constructors

        #region Properties

        public CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }
        public string strCheckForUpdates { get; set; }

        #endregion Properties

        #region Methods

        public RelayCommand CheckUpdatesCommand
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance.
                if (checkUpdatesCommand == null)
                {
                    checkUpdatesCommand = new RelayCommand(param => this.CheckUpdates());
                }
                return checkUpdatesCommand;
            }
        }

        public RelayCommand UpdateFirmwareCommand
        {
            get
            {
                if (updateFirmwareCommand == null)
                {
                    // The parameter is cast to Window and becomes the dialog owner; a parameter of
                    // another type throws InvalidCastException.
                    updateFirmwareCommand = new RelayCommand(param => this.UpdateFirmware((Window)param));
                }
                return updateFirmwareCommand;
            }
        }

        /// <summary>
        /// Stores the ForceUpdate setting as the string "True" and asks to confirm; a Yes closes
        /// the app and starts the boot loader (OnDialogClosed).
        /// </summary>
        private void UpdateFirmware(Window owner)
        {
            // The setting is written before the dialog appears, so it stays set even when the user
            // answers No.
            Settings.Set("ForceUpdate", "True");
            RadWindow.Confirm(new DialogParameters()
            {
                Content = "Elmetec LINK will close and start the boot loader. Continue?",
                Header = "Elmetec LINK",
                Closed = OnDialogClosed,
                Owner = owner
            });
        }

        private void OnDialogClosed(object sender, WindowClosedEventArgs e)
        {
            // DialogResult is a nullable bool; the == true test alone already excludes No (false)
            // and closing without a choice (null). The close event is published before the boot
            // loader is launched.
            if (e.DialogResult == true && e.DialogResult != null)
            {
                SharedUIMain.EventAggr.Publish(new CloseAppEvent() { IsClose = true });
                HardwareMonitor.RunAs("ElmetecLINK_Bootloader.exe");
            }
        }

        private bool CheckUpdates()
        {
            // Any exception from loading or parsing makes the method return false, for example no
            // network, a missing attribute, a non-numeric Size or an unparsable version. Entries
            // handled before the failure keep the values already written.
            string metadataUrl = ROOT_WEB_ADDRESS + FW_METADATA_NAME;
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            XmlNode firstNode;
            XmlNode rootNode = null;
            XmlNodeList nodeList;
            string sModel;
            string sVersion;
            int iFWSize;
            try
            {
                xdoc.Load(metadataUrl);

                if (xdoc.HasChildNodes)
                {
                    // When the XML declaration comes first, the root element is its next sibling.
                    // Any other layout skips all entries and still returns true. A single node
                    // that is not DeviceList leaves rootNode null, which throws and gives false.
                    firstNode = xdoc.FirstChild;
                    if (firstNode.Name == "DeviceList")
                    {
                        rootNode = firstNode;
                    }
                    else
                    {
                        rootNode = firstNode.NextSibling;
                    }

                    if (rootNode.Name == "DeviceList")
                    {
                        nodeList = rootNode.ChildNodes;

                        foreach (XmlNode node in nodeList)
                        {
                            // Each child needs Model, Version and Size attributes; GetNamedItem
                            // returns null for a missing one, and the exception ends the whole
                            // loop via the catch.
                            sModel = node.Attributes.GetNamedItem("Model").Value;
                            sVersion = node.Attributes.GetNamedItem("Version").Value;
                            iFWSize = Convert.ToInt32(node.Attributes.GetNamedItem("Size").Value);

                            // Every entry is checked against every device, so when several entries
                            // share a type, the last one listed decides NewVersion, UpdateSize and
                            // FileName.
                            SetUpdatableVersions(sModel, sVersion, iFWSize);                           
                        }
                    }
                }
            }
            catch (Exception)
            {            
                return false;
            }
            return true;
        }

        private void SetUpdatableVersions(string _sModel, string _sVersion, int _iFWSize)
        {
            foreach (var device in CommonVM.BridgeList)
            {
                BridgeVersionIterator(device, _sModel, _sVersion, _iFWSize);
            }
        }

        private void BridgeVersionIterator(BridgeViewModel _Device, string _sModel, string _sVersion, int _iFWSize)
        {
            // Both sides map to NodeType, so FANNODE matches any device name that maps to Conga.
            // Two Unknown results also compare equal.
            if (GetDeviceTypeByModel(_Device.Name) == GetDeviceTypeByXMLModel(_sModel)) //compare device type, not model
            {
                if (_Device.UpdateStatus != UpdateStatusType.Updating && _Device.UpdateStatus != UpdateStatusType.FailedUpdate)
                {
                    _Device.NewVersion = _sVersion;
                    _Device.UpdateSize = _iFWSize;
                    // Version compares field by field as numbers: a current 1.2.10 against an
                    // offered 1.2.9 is greater, so the device becomes UptoDate. A string like
                    // 1.2.x throws FormatException, which CheckUpdates catches.
                    Version currentV = new Version(_Device.Version);
                    Version newV = new Version(_Device.NewVersion);

                    // Only the up-to-date case sets a status; an older current version leaves
                    // UpdateStatus as it was, and nothing here clears an earlier UptoDate.
                    if (currentV >= newV)
                    {
                        _Device.UpdateStatus = UpdateStatusType.UptoDate;
                    }

                    // The file name is built from NewVersion, the firmware to download.
                    _Device.FileName = GetFileName(_Device.Name, _Device.NewVersion);
                }                       
            }

            // Nodes are checked whether or not the bridge matched; NodeVersionIterator does not
            // descend further, so the walk is one level deep.
            foreach (var child in _Device.NodeList)
            {
                NodeVersionIterator(child, _sModel, _sVersion, _iFWSize);
            }
        }

        private void NodeVersionIterator(NodeViewModel _Device, string _sModel, string _sVersion, int _iFWSize)
        {
            if (GetDeviceTypeByModel(_Device.Name) == GetDeviceTypeByXMLModel(_sModel)) //compare device type, not model
            {
                if (_Device.UpdateStatus != UpdateStatusType.Updating && _Device.UpdateStatus != UpdateStatusType.FailedUpdate)
                {
                    _Device.NewVersion = _sVersion;
                    _Device.UpdateSize = _iFWSize;
                    Version currentV = new Version(_Device.Version);
                    Version newV = new Version(_Device.NewVersion);

                    if (currentV >= newV)
                    {
                        _Device.UpdateStatus = UpdateStatusType.UptoDate;
                    }

                    _Device.FileName = GetFileName(_Device.Name, _Device.NewVersion);
                }                
            }
        }

        // convert device string to enum
        private NodeType GetDeviceTypeByModel(string name)
        {
            // The first three cases compare the display name after its first word (the maker), so
            // the back end's own maker word matches. Any other name containing "H80" or "H100"
            // counts as hydro. A null name throws.
            switch (name.Substring(name.IndexOf(' ') + 1))
            {
                // Example: "Foo Commander 2" has its first space at index 3, so "Commander 2" is
                // compared. A name with no space gives IndexOf -1, so the whole name is compared.
                case "Commander 2":
                    return NodeType.StingRay;
                case "Lighting Node":
                    return NodeType.Manta;
                case "Cooling Node":
                    return NodeType.Conga;
                default:
                    // The hydro test looks at the full name, maker word included, and runs only
                    // when none of the three exact cases hit.
                    if (name.Contains("H80") || name.Contains("H100"))
                        return NodeType.Hydro;
                    break;

            }
            return NodeType.Unknown;
        }

        private NodeType GetDeviceTypeByXMLModel(string name)
        {
            // Matching is exact and case-sensitive, so "fannode" gives Unknown; a null name also
            // falls through to Unknown.
            switch (name)
            {
                case "USBNODE":
                    return NodeType.StingRay;
                case "LEDNODE":
                    return NodeType.Manta;
                case "FANNODE":
                    return NodeType.Conga;
                case "HYDRO":
                    return NodeType.Hydro;
            }

            return NodeType.Unknown;
        }

        public string GetFileName(string name, string ver)
        {
            NodeType dType = GetDeviceTypeByModel(name);

            // Unknown keeps the empty prefix, so the name starts with the underscore. Example: a
            // Cooling Node name with version 3.1.0 gives the cooling prefix followed by
            // _3.1.0.s19.
            string filePrefix = "";
            switch (dType)
            {
                case NodeType.StingRay:
                    filePrefix = "ElmetecLinkUSBFW";
                    break;
                case NodeType.Manta:
                    filePrefix = "ElmetecLinkLightingFW";
                    break;
                case NodeType.Conga:
                    filePrefix = "ElmetecLinkCoolingFW";
                    break;
                case NodeType.Hydro:
                    filePrefix = "ElmetecLinkHydroFW";
                    break;
            }

            return filePrefix + "_" + ver + ".s19";
        }
        #endregion Methods
    }
}
