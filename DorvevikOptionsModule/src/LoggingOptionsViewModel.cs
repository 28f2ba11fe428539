/*
 * Logs readings of the selected devices and power items to a CSV file at a fixed interval.
 * StartLogging checks the selection and file path, appends two header rows whose columns match
 * what LogCSV later writes, then starts a System.Timers.Timer. Each Elapsed tick stops the timer,
 * appends one row and restarts it. SelectionEnabled doubles as the running flag: StartLogging
 * clears it, StopLogging sets it, and the tick handler restarts the timer only while it is false,
 * with the timer object used as the lock between these two. The file name, interval and selected
 * collections live in the shared CommonViewModel, not in this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using Microsoft.Win32;
using Telerik.Windows.Controls;

using Dorvevik.Shared;
using Dorvevik.Shared.UI;

namespace Dorvevik.OptionsModule
{
    /// <summary>
    /// View model for the logging options view; it supplies localized labels, and its actions are
    /// exposed as commands.
    /// </summary>
    class LoggingOptionsViewModel : Telerik.Windows.Controls.ViewModelBase
    {
        #region Construction

        /// <summary>
        /// Chooses the output format in LoggingTimer_Elapsed: true selects LogHTML, false selects
        /// LogCSV.
        /// </summary>
        private bool isHTML;
        /// <summary>
        /// Created once and reused across start and stop cycles. Its Elapsed handler runs on a
        /// thread-pool thread, not the UI thread, and the instance also serves as the lock object.
        /// </summary>
        private System.Timers.Timer loggingTimer;

        public LoggingOptionsViewModel()
        {
            loggingTimer = new System.Timers.Timer();
            // The handler is attached only here, so repeated StartLogging calls never add further
            // handlers.
            loggingTimer.Elapsed += new ElapsedEventHandler(LoggingTimer_Elapsed);

            // Labels come from the Option resources of the entry assembly in the culture returned
            // by SelectedCulture.ReadReg. GetString returns null for a key it cannot find, which
            // leaves that label empty.
            var rm = new ResourceManager("Dorvevik.Resources.Option.Option", Assembly.GetEntryAssembly());
            var ci = SelectedCulture.ReadReg();
            this.strBrowse = rm.GetString("strBrowse", ci);
            this.strLoggingOptions = rm.GetString("strLoggingOptions", ci);
            this.strFile = rm.GetString("strFile", ci);
            this.strInterval = rm.GetString("strInterval", ci);
            this.strSeconds = rm.GetString("strSeconds", ci);
            this.strStartLogging = rm.GetString("strStartLogging", ci);
            this.strStopLogging = rm.GetString("strStopLogging", ci);
            this.strElmetecLink = rm.GetString("strElmetecLink", ci);
            this.strValLogFileAccess = rm.GetString("strValLogFileAccess", ci);
            this.strValLogFilePath = rm.GetString("strValLogFilePath", ci);
            this.strEffPowerInOut = rm.GetString("strEffPowerInOut", ci);
            this.strSelectDeviceTostartLogin = rm.GetString("strSelectDeviceTostartLogin", ci);
            this.strMainAV = rm.GetString("strMainAV", ci);
        }

        #endregion Construction

        #region Localization Methods

        /// <summary>
        /// Alert text shown when nothing is selected; StartLogging appends an exclamation mark to
        /// it.
        /// </summary>
        public string strSelectDeviceTostartLogin
        {
            get;
            set;
        }

        public string strBrowse
        {
            get;
            set;
        }

        public string strLoggingOptions
        {
            get;
            set;
        }

        public string strFile
        {
            get;
            set;
        }

        public string strInterval
        {
            get;
            set;
        }

        public string strSeconds
        {
            get;
            set;
        }

        public string strStartLogging
        {
            get;
            set;
        }

        public string strStopLogging
        {
            get;
            set;
        }

        public string strElmetecLink
        {
            get;
            set;
        }

        public string strValLogFileAccess
        {
            get;
            set;
        }

        public string strValLogFilePath
        {
            get;
            set;
        }

        public string strEffPowerInOut
        {
            get;
            set;
        }

        public string strMainAV
        {
            get;
            set;
        }
        #endregion Localization Methods

        #region Form functions

        /// <summary>
        /// False while logging runs. The view disables the device lists through SelectionEnabled
        /// and SelectionNotEnabled, and the timer handler reads it to decide whether to restart.
        /// </summary>
        private bool selectionEnabled = true;

        /// <summary>
        /// Always reads the shared instance from SharedUIMain.Inst, so the file name, interval and
        /// selections are the same objects the rest of the program sees.
        /// </summary>
        public CommonViewModel CommonVM { get { return SharedUIMain.Inst.CommonVM; } }
        /// <summary>
        /// Inverse of SelectionEnabled. For example, setting it to true while selection is enabled
        /// flips the field to false. Both property names are raised so bindings to either one
        /// refresh.
        /// </summary>
        public bool SelectionNotEnabled { get { return !this.selectionEnabled; } set { if (this.selectionEnabled == value) { this.selectionEnabled = !value; OnPropertyChanged("SelectionEnabled"); OnPropertyChanged("SelectionNotEnabled"); } } }
        public bool SelectionEnabled { get { return this.selectionEnabled; } set { if (this.selectionEnabled != value) { this.selectionEnabled = value; OnPropertyChanged("SelectionEnabled"); OnPropertyChanged("SelectionNotEnabled"); } } }

        /// <summary>
        /// Each command is created on its first get and then reused, so bindings always receive the
        /// same instance.
        /// </summary>
        private RelayCommand _browseFileCommand;
        private RelayCommand _startLoggingCommand;
        private RelayCommand _stopLoggingCommand;
        
        public RelayCommand BrowseFileCommand
        {
            get { return _browseFileCommand ?? (_browseFileCommand = new RelayCommand((param) => BrowseFile())); }
        }
        public RelayCommand StartLoggingCommand
        {
            // The parameter is cast to Window and becomes the owner of the alerts. A null
            // parameter passes through the cast, while any other type throws before StartLogging
            // runs.
            get { return _startLoggingCommand ?? (_startLoggingCommand = new RelayCommand((param) => StartLogging((Window)param))); }
        }
        public RelayCommand StopLoggingCommand
        {
            get { return _stopLoggingCommand ?? (_stopLoggingCommand = new RelayCommand((param) => StopLogging())); }
        }

        public Object CommandParameter { get; set; }

        public void BrowseFile()
        { 
            try
            {
                // Only a confirmed path is stored, and cancelling leaves CommonVM.FileName
                // unchanged. Errors from the dialog go to the shared log and are not shown to the
                // user.
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = "LogFile"; // Default file name
                dlg.DefaultExt = ".csv"; // Default file extension
                dlg.Filter = "CSV documents (.csv)|*.csv"; // Filter files by extension

                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result.Value == true)
                {
                    CommonVM.FileName = dlg.FileName;                    
                }
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        /// <summary>
        /// The checks run in this order: no selection, a file held by another process, then a path
        /// that is not rooted. Each failure shows an alert and returns before SelectionEnabled or
        /// the timer are touched.
        /// </summary>
        void StartLogging(Window owner)
        {
            try
            {
                DialogParameters dp;
                // The alert appears only when both collections exist and both are empty.
                if (CommonVM.SelectedDevices != null && CommonVM.SelectedDevices.Count <= 0 && CommonVM.SelectedPowerDevices != null && CommonVM.SelectedPowerDevices.Count <= 0)
                {
                    dp = new DialogParameters();
                    dp.Content = strSelectDeviceTostartLogin + "!";
                    dp.Header = "Elmetec LINK";
                    dp.Owner = owner;
                    RadWindow.Alert(dp);
                    return;
                }

                // IsFileLocked is called only for a file that exists, so a log file that has not
                // been created yet passes this check.
                if (System.IO.File.Exists(CommonVM.FileName) && IsFileLocked(new FileInfo(CommonVM.FileName)))
                {
                    dp = new DialogParameters();
                    dp.Content = "The log file is in use by another application!";
                    dp.Header = "Elmetec LINK";
                    dp.Owner = owner;
                    RadWindow.Alert(dp);
                    return;
                }

                // A relative name such as "logs\run.csv" stops here, while "C:\logs\run.csv"
                // passes.
                if (!Path.IsPathRooted(CommonVM.FileName))
                {
                    dp = new DialogParameters();
                    dp.Content = "The log file path is invalid!";
                    dp.Header = "Elmetec LINK";
                    dp.Owner = owner;
                    RadWindow.Alert(dp);
                    return;
                }

                // Cleared before the headers are written; if a later step throws, the catch block
                // sets it back so the lists become usable again.
                SelectionEnabled = false;

                // LogInterval is in seconds: 5 gives 5000 ms, while 0 or a negative value falls
                // back to 2000 ms.
                if (CommonVM.LogInterval > 0)
                {
                    loggingTimer.Interval = CommonVM.LogInterval * 1000;
                }
                else
                {
                    loggingTimer.Interval = 2000; // Default interval of 2 seconds
                }

                // deviceNames becomes the first header row and modelNames the second. Both must
                // gain the same number of comma-separated entries per item so that the two rows
                // line up with the columns LogCSV writes.
                List<string> deviceNames = new List<string>();
                List<string> modelNames = new List<string>();

                // Add empty for the date and time
                deviceNames.Add(string.Empty);
                // The first column holds the timestamp, so its device-row cell is blank and its
                // model-row cell carries the label.
                modelNames.Add("Date Time");

                // Add device data
                foreach (DeviceViewModel dev in CommonVM.SelectedDevices)
                {
                    deviceNames.Add(dev.Name);
                    // A device whose parent has no model gets an empty model cell, which keeps
                    // both rows the same length.
                    Model m = CommonVM.Manager.GetModel(dev.Parent);
                    if (m == null)
                    {
                        modelNames.Add(string.Empty);
                    }
                    else
                    {
                        modelNames.Add(m.Name);
                    }
                }

                // Each power item adds as many columns as LogCSV writes for it: Aux 2, Power 3, Main
                // 2 or 1, OCP 2. Entries that contain commas expand to several CSV columns.
                foreach (PowerItemViewModel pdev in CommonVM.SelectedPowerDevices)
                {
                    // Every column a power item adds repeats this one model name, or an empty
                    // string when no model is found.
                    Model m = CommonVM.Manager.GetModel(pdev.Parent);

                    string modelName = string.Empty;
                    if (m != null)
                    {
                        modelName = m.Name;
                    }

                    // Each case here has to stay in step with the case for the same PowerType in
                    // LogCSV, or the data columns drift from their headers.
                    switch (pdev.PowerType)
                    {
                        case PowerType.Aux:
                            {
                                // Aux items get fixed header names rather than the item's own
                                // name, one column for voltage and one for current.
                                deviceNames.Add("Main (V),Main (A)");
                                modelNames.Add(modelName + "," + modelName);
                            }
                            break;
                        case PowerType.Power:
                            deviceNames.Add("Efficiency (%),Power In (W),Power Out (W)");
                            modelNames.Add(modelName + "," + modelName + "," + modelName);
                            break;
                        case PowerType.Main:
                            // Items whose name contains "PSU" get a single voltage column. Others
                            // get voltage and current; for example, the name "12V" gives "12V
                            // (V),12V (A)".
                            if (!pdev.Name.Contains("PSU"))
                            {
                                deviceNames.Add(pdev.Name + " (V)," + pdev.Name + " (A)");
                                modelNames.Add(modelName + "," + modelName);

                            }
                            else
                            {
                                deviceNames.Add(pdev.Name);
                                modelNames.Add(modelName);
                            }
                            break;
                        case PowerType.OCP:
                            // Two columns: the measured current, then the current limit.
                            deviceNames.Add(pdev.Name + " (A)," + pdev.Name + " (OCP)");
                            modelNames.Add(modelName + "," + modelName);
                            break;
                    }
                }

                // A fan Fan1 of model M1 plus a Power item of model M2 give ",Fan1,Efficiency
                // (%),Power In (W),Power Out (W)" and "Date Time,M1,M2,M2,M2".
                string deviceLine = string.Join(",", deviceNames);
                string modelLine = string.Join(",", modelNames);


                // Stays empty, so the third append writes only a line break, leaving a blank line
                // between the headers and the first data row.
                string text = string.Empty;
                // Check if the file name doesn't have an extension
                if (Path.GetExtension(CommonVM.FileName) == string.Empty)
                {
                    // Add an extension, if none given
                    CommonVM.FileName = CommonVM.FileName + ".csv";
                }

                // For "C:\logs\run.csv" this yields "C:\logs", which CreateDirectory builds
                // together with any missing parent folders.
                string dirName = Path.GetDirectoryName(CommonVM.FileName);                
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                // The header rows are appended, not overwritten, so every run adds a new header
                // block after any earlier data in the same file.
                System.IO.File.AppendAllText(CommonVM.FileName, "\r\n" + deviceLine);
                System.IO.File.AppendAllText(CommonVM.FileName, "\r\n" + modelLine);                
                System.IO.File.AppendAllText(CommonVM.FileName, "\r\n" + text);

            }
            catch (Exception ex)
            {
                // A failure while creating the folder or writing the headers is logged, selection
                // is enabled again and the timer is not started.
                SharedUIMain.Logging(ex.ToString());
                SelectionEnabled = true;
                return;
            }

            // Outside the try block, so it runs only after the headers were written without an
            // exception.
            loggingTimer.Start();
        }

        /// <summary>
        /// Static, so it is shared by every instance, and it holds rows not yet written. A failed
        /// append leaves its row here, and the next tick writes it together with the new row.
        /// </summary>
        static string logBuffer = "";

        void StopLogging()
        {
            try
            {
                // Pairs with the lock in LoggingTimer_Elapsed, so a tick cannot read the flag and
                // restart the timer between this Stop and the flag being set.
                lock (loggingTimer)
                {
                    loggingTimer.Stop();
                    SelectionEnabled = true;
                }
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        /// <summary>
        /// Builds one row in header order: the timestamp, then one cell per selected device, then
        /// the cells for each power item, which may contain commas and span several columns.
        /// </summary>
        void LogCSV()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Uses the current culture's short date and long time formats.
            sb.Append(DateTime.Now.Date.ToShortDateString() + " " + DateTime.Now.ToLongTimeString());
            foreach (DeviceViewModel dev in CommonVM.SelectedDevices)
            {
                string value = string.Empty;
                // Device types not listed leave the cell empty, but the comma is still added, so
                // the column count still matches the header.
                switch (dev.Type)
                {
                    case DeviceType.Fan:
                    case DeviceType.Pump:
                        value = ((RPMDeviceViewModel)dev).Value.ToString("F0") + " rpm";
                        break;
                    case DeviceType.Led:
                        Color c = ((LEDDeviceViewModel)dev).Value;
                        // Red 255, green 128 and blue 0 give "#FF8000"; the alpha channel is
                        // dropped.
                        value = string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
                        break;
                    case DeviceType.Percent:
                        value = ((LoadDeviceViewModel)dev).TextValue + "%";
                        break;
                    case DeviceType.Temp:
                        value = ((TempDeviceViewModel)dev).TextValue + ((TempDeviceViewModel)dev).Units;
                        break;
                }
                sb.Append("," + value);
            }
            foreach (PowerItemViewModel pdev in CommonVM.SelectedPowerDevices)
            {
                string value = string.Empty;
                switch (pdev.PowerType)
                {
                    case PowerType.Aux:
                        {
                            AuxPowerViewModel aux = (AuxPowerViewModel)pdev;
                            // The ", " inside the value splits it into two CSV columns, matching
                            // the two Aux header cells, for example "12V, 1.5A".
                            value = aux.Voltage.ToString() + "V" + ", " + aux.Current.ToString() + "A";
                            break;
                        }
                    case PowerType.Power:
                        {
                            MainPowerViewModel mpvm = (MainPowerViewModel)pdev;
                            // Three columns, matching the three Power headers: efficiency, input
                            // power and output power.
                            value = mpvm.Efficiency.ToString() + "%" + ", " + mpvm.Power.ToString() + "W" + ", " + mpvm.PowerOut.ToString() + "W";
                            break;
                        }
                    case PowerType.Main:
                        {
                            AuxPowerViewModel psu = (AuxPowerViewModel)pdev;
                            // Follows the same "PSU" name test as the header, so a PSU item writes
                            // only its voltage and fills one column.
                            if (!pdev.Name.Contains("PSU"))
                            {
                                value = psu.Voltage.ToString() + "V" + ", " + psu.Current.ToString() + "A";
                            }
                            else
                            {
                                // Only PSU voltage
                                value = psu.Voltage.ToString() + "V";
                            }
                            break;
                        }
                    case PowerType.OCP:
                        {
                            // Current, Limit
                            OcpPowerViewModel ocp = (OcpPowerViewModel)pdev;
                            // Gives, for example, "2A ,5A": two columns holding the current and
                            // the limit.
                            value = ocp.Current.ToString() + "A ," + ocp.CurrentLimit.ToString() + "A";
                            break;
                        }
                }
                sb.Append("," + value);
            }

            // Every row starts with a line break, so rows are written as new lines after the
            // header block.
            logBuffer += "\r\n" + sb.ToString();
            try
            {
                // Written with code page 1252. On success the buffer is emptied; on any failure,
                // such as a lock held elsewhere, the exception is swallowed and the rows wait for
                // the next tick.
                System.IO.File.AppendAllText(CommonVM.FileName, logBuffer, Encoding.GetEncoding(1252));
                logBuffer = "";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gathers the same readings without units into an xmlEncoder keyed by item name, then
        /// appends the XmlSerializer output of that object to CommonVM.FileName.
        /// </summary>
        void LogHTML()
        {
            xmlEncoder readings = new xmlEncoder();
            readings.time = DateTime.Now;
            readings.values = new Dictionary<string, string>();
            foreach (DeviceViewModel dev in CommonVM.SelectedDevices)
            {
                string value = string.Empty;
                switch (dev.Type)
                {
                    case DeviceType.Fan:
                    case DeviceType.Pump:
                        value = ((RPMDeviceViewModel)dev).Value.ToString("F0");
                        break;
                    case DeviceType.Led:
                        value = ((LEDDeviceViewModel)dev).Value.ToString();
                        break;
                    // Percent devices store an empty value in this format.
                    case DeviceType.Percent:
                        break;
                    case DeviceType.Temp:
                        value = ((TempDeviceViewModel)dev).Value.ToString("F1");
                        break;
                }
                // Assigning through the indexer means two items with the same name keep only the
                // later value, and power items are written after devices.
                readings.values[dev.Name] = value;
            }
            foreach (PowerItemViewModel pdev in CommonVM.SelectedPowerDevices)
            {
                string value = string.Empty;
                switch (pdev.PowerType)
                {
                    case PowerType.Aux:
                        {
                            AuxPowerViewModel aux = (AuxPowerViewModel)pdev;
                            value = aux.Voltage.ToString() + "," + aux.Current.ToString();
                            break;
                        }
                    case PowerType.Power:
                        {
                            MainPowerViewModel mpvm = (MainPowerViewModel)pdev;
                            value = mpvm.Efficiency.ToString() + "," + mpvm.Power.ToString() + "," + mpvm.PowerOut.ToString();
                            break;
                        }
                    case PowerType.Main:
                        {
                            AuxPowerViewModel psu = (AuxPowerViewModel)pdev;
                            if (!pdev.Name.Contains("PSU"))
                            {
                                value = psu.Voltage.ToString() + "," + psu.Current.ToString();
                            }
                            else
                            {
                                // Only PSU voltage
                                value = psu.Voltage.ToString();
                            }
                            break;
                        }
                    case PowerType.OCP:
                        {
                            OcpPowerViewModel ocp = (OcpPowerViewModel)pdev;
                            value = ocp.Current.ToString() + "," + ocp.CurrentLimit.ToString();
                            break;
                        }
                }
                readings.values[pdev.Name] = value;
            }

            // The second argument opens the file in append mode, so each call adds one more
            // serialized block after the existing content.
            using (StreamWriter writer = new StreamWriter(CommonVM.FileName, true))
            {
                XmlSerializer serializer = new XmlSerializer(readings.GetType());
                serializer.Serialize(writer, readings);
            }
        }

        /// <summary>
        /// Reports whether the file can be opened exclusively for reading and writing. Any
        /// IOException counts as locked, while other exceptions propagate to StartLogging's catch
        /// block.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // Closing in finally means the check itself never leaves a handle open that would
                // make the next check fail.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        // Holds one set of readings that is serialized to the log file
        internal class xmlEncoder
        {
            public DateTime time;
            public Dictionary<string, string> values;
        }

        #endregion Form functions

        #region Timer event from interval timer

        /// <summary>
        /// The timer is stopped while a row is written and restarted afterwards unless logging was
        /// stopped meanwhile, so ticks never overlap. The gap between rows is the interval plus the write time.
        /// </summary>
        private void LoggingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            loggingTimer.Stop();

            if (!isHTML)
            {
                LogCSV();
            }
            else
            {
                LogHTML();
            }

            // Restarted only while logging runs: a Stop pressed during this tick stays stopped.
            lock (loggingTimer)
            {
                if (!SelectionEnabled)
                    loggingTimer.Start();
            }
        }

        #endregion Timer event from interval timer
    }
}
