/*
 * Backs the general options view: localized labels, the skin picker, a test e-mail action and the
 * hardware monitor status. The constructor loads the strings and fills the two-entry skin list. It
 * picks the current skin, subscribes to the shared event aggregator, starts the monitor process
 * and starts a one-second timer that refreshes ServiceStatus. Changing the skin stores the path in
 * CommonVM and publishes ChangeSkinsEvent, which returns to Handle here. The test e-mail runs in
 * two steps: SendTestEmail checks the port and opens a prompt, then OnTestEmailClosed validates
 * the address and sends.
 */
#region Using Directives

using System.Collections.ObjectModel;
using System.Windows;
using Telerik.Windows.Controls;
using Dorvevik.Shared.UI;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Mail;
using System;
using System.Threading.Tasks;

#endregion Using Directives

namespace Dorvevik.OptionsModule
{
    public class GeneralOptionsViewModel : ViewModelBase, IHandle<ChangeSkinsEvent>
    {
        #region Fields

        ObservableCollection<SkinsModel> skinsPathList;
        string serviceStatus;
        RelayCommand testEmailCommand;
        RelayCommand restartServiceCommand;
        RelayCommand changeSkinsCommand;

        /// <summary>
        /// Drives OnTimerEvent once per second from the constructor onward.
        /// </summary>
        System.Timers.Timer updateTimer;
        #endregion Fields

        #region Constructors

        public GeneralOptionsViewModel()
        {
            // Every label uses the same resource base name in the entry assembly and the culture
            // from SelectedCulture.ReadReg; a key missing there leaves its property null.
            System.Resources.ResourceManager resMan = new System.Resources.ResourceManager("Dorvevik.Resources.Option.Option", System.Reflection.Assembly.GetEntryAssembly());
            System.Globalization.CultureInfo cultureInf = SelectedCulture.ReadReg();

            strGeneralOptions = resMan.GetString("strGeneralOptions", cultureInf);
            strSystemName = resMan.GetString("strSystemName", cultureInf);
            strMailSetup = resMan.GetString("strMailSetup", cultureInf);
            strServerAddress = resMan.GetString("strServerAddress", cultureInf);
            strPort = resMan.GetString("strPort", cultureInf);
            strAuthentication = resMan.GetString("strAuthentication", cultureInf);
            strUseSSLEncryption = resMan.GetString("strUseSSLEncryption", cultureInf);
            strUsername = resMan.GetString("strUsername", cultureInf);
            strPassword = resMan.GetString("strPassword", cultureInf);
            strSendaTestEmail = resMan.GetString("strSendaTestEmail", cultureInf);
            strTooltipAuthentication = resMan.GetString("strTooltipAuthentication", cultureInf);
            strTooltipServerAddress = resMan.GetString("strTooltipServerAddress", cultureInf);
            strTooltipSystemName = resMan.GetString("strTooltipSystemName", cultureInf);
            strTooltipUsernameForMailServer = resMan.GetString("strTooltipUsernameForMailServer", cultureInf);
            strTooltipPasswordForMailServer = resMan.GetString("strTooltipPasswordForMailServer", cultureInf);
            strTooltipAccessedPort = resMan.GetString("strTooltipAccessedPort", cultureInf);
            strElmetecDark = resMan.GetString("strElmetecDark", cultureInf);
            strElmetecLight = resMan.GetString("strElmetecLight", cultureInf);
            strTestEmail = resMan.GetString("strTestEmail", cultureInf);
            strValEmailSetting = resMan.GetString("strValEmailSetting", cultureInf);
            strElmetecLink = resMan.GetString("strElmetecLink", cultureInf);
            strValRegExServerPort = resMan.GetString("strValRegExServerPort", cultureInf);
            strValReqEmailAddress = resMan.GetString("strValReqEmailAddress", cultureInf);
            strProfile = resMan.GetString("strProfile", cultureInf);
            strSave = resMan.GetString("strSave", cultureInf);
            strSettings = resMan.GetString("strSettings", cultureInf);
            strShowTooltips = resMan.GetString("strShowTooltips", cultureInf);
            strShowAllDevices = resMan.GetString("strShowAllDevices", cultureInf);
            strShowTemperatureInCelsius = resMan.GetString("strShowTemperatureInCelsius", cultureInf);
            strShowTemperatureInFahrenheit = resMan.GetString("strShowTemperatureInFahrenheit", cultureInf);
            strSnapToGrid = resMan.GetString("strSnapToGrid", cultureInf);
            strRunToWindowsStartUp = resMan.GetString("strRunToWindowsStartUp", cultureInf);
            strStratMinimized = resMan.GetString("strStratMinimized", cultureInf);
            strSkin = resMan.GetString("strSkin", cultureInf);
            strTextColor = resMan.GetString("strTextColor", cultureInf);
            strLanguage = resMan.GetString("strLanguage", cultureInf);
            strValRegExEmailAddress = resMan.GetString("strValRegExEmailAddress", cultureInf);
            strCancel = resMan.GetString("strCancel", cultureInf);
            strIsPwmFanControl = resMan.GetString("strIsPwmFanControl", cultureInf);

            // Order matters: index 0 is the fallback skin when CommonVM holds no saved path.
            SkinsPathList.Add(new SkinsModel()
            {
                Name = "Elmetec Light",
                Path = @"..\Skins\ElmetecLight.xaml",
            });
            SkinsPathList.Add(new SkinsModel()
            {
                Name = "Elmetec Dark",
                Path = @"..\Skins\ElmetecDark.xaml",
            });
            // GetSkinsModel compares full path strings case-sensitively, so a saved path matching
            // neither entry leaves SkinsPath null. ChangeSkins then throws on SkinsPath.Path, and
            // the exception is only logged.
            if (CommonVM.SkinPath != null)
            {
                SkinsPath = GetSkinsModel(CommonVM.SkinPath);
            }
            else
            {
                SkinsPath = SkinsPathList[0];
            }

            // After subscribing, Handle runs for every ChangeSkinsEvent, including the one this
            // class publishes in ChangeSkins.
            SharedUIMain.EventAggr.Subscribe(this);
            // The start request comes before the first status read, so the initial ServiceStatus
            // is taken after it.
            HardwareMonitor.StartHWMonitorProcess();
            ServiceStatus = HardwareMonitor.GetHWMonitorProcessStatus("ElmetecLINK_HardwareMonitor");

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTimerEvent sets
            // ServiceStatus off the UI thread.
            updateTimer = new System.Timers.Timer(1000);
            updateTimer.Elapsed += OnTimerEvent;
            updateTimer.Enabled = true;

            
        }

        #endregion Constructors

        #region Properties

        public string strCancel { get; set; }
        public string strElmetecLight { get; set; }
        public string strElmetecDark { get; set; }
        public string strTooltipAccessedPort { get; set; }
        public string strTooltipPasswordForMailServer { get; set; }
        public string strTooltipUsernameForMailServer { get; set; }
        public string strTooltipSystemName { get; set; }
        public string strTooltipServerAddress { get; set; }
        public string strTooltipAuthentication { get; set; }
        public string strGeneralOptions { get; set; }
        public string strSystemName { get; set; }
        public string strMailSetup { get; set; }
        public string strServerAddress { get; set; }
        public string strPort { get; set; }
        public string strAuthentication { get; set; }
        public string strUseSSLEncryption { get; set; }
        public string strUsername { get; set; }
        public string strPassword { get; set; }
        public string strSendaTestEmail { get; set; }
        public string strElmetecLink { get; set; }
        public string strValRegExServerPort { get; set; }
        public string strValReqEmailAddress { get; set; }
        public string strTestEmail { get; set; }
        public string strValEmailSetting { get; set; }
        public string strSettings { get; set; }
        public string strShowTooltips { get; set; }
        public string strShowAllDevices { get; set; }
        public string strShowTemperatureInCelsius { get; set; }
        public string strShowTemperatureInFahrenheit { get; set; }
        public string strSnapToGrid { get; set; }
        public string strRunToWindowsStartUp { get; set; }
        public string strStratMinimized { get; set; }
        public string strSkin { get; set; }
        public string strTextColor { get; set; }
        public string strLanguage { get; set; }
        public string strValRegExEmailAddress { get; set; }
        public string strIsPwmFanControl { get; set; } 
        public string strProfile { get; set; }
        public string strSave { get; set; }
        public CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }

        /// <summary>
        /// Plain auto-property with no change notification; Handle raises PropertyChanged for it by
        /// hand.
        /// </summary>
        public SkinsModel SkinsPath { get; set; }

        public ObservableCollection<SkinsModel> SkinsPathList
        {
            get
            {
                if (skinsPathList == null)
                {
                    skinsPathList = new ObservableCollection<SkinsModel>();
                }
                return skinsPathList;
            }
        }

        public string ServiceStatus
        {
            get { return serviceStatus; }
            // Raises PropertyChanged on every set, even when the value is unchanged, so each timer
            // tick notifies the view.
            set { serviceStatus = value; OnPropertyChanged("ServiceStatus"); }
        }

        public RelayCommand TestEmailCommand
        {
            get
            {
                if (testEmailCommand == null)
                {
                    // The parameter is cast to Window and owns the prompt; any other type throws
                    // InvalidCastException.
                    testEmailCommand = new RelayCommand(param => this.SendTestEmail((Window)param));
                }
                return testEmailCommand;
            }
        }

        public RelayCommand RestartServiceCommand
        {
            get
            {
                if(restartServiceCommand == null)
                {
                    restartServiceCommand = new RelayCommand(param => this.RestartService());
                }
                return restartServiceCommand;
            }
        }

        public RelayCommand ChangeSkinsCommand
        {
            get
            {
                if (changeSkinsCommand == null)
                {
                    changeSkinsCommand = new RelayCommand(param => this.ChangeSkins());
                }
                return changeSkinsCommand;
            }
        }
        #endregion Properties

        #region Methods


        public void SendTestEmail(Window owner)
        {
            try
            {
                MailSetup ms = CommonVM.MailSettings;

                // A null or empty port passes. Otherwise only digits pass: "587" opens the prompt,
                // while "587a" or " 587" shows the alert instead.
                if (!string.IsNullOrEmpty(ms.ServerPort)
                    && !Regex.IsMatch(ms.ServerPort, @"^\d+$"))
                {
                    RadWindow.Alert(new DialogParameters()
                    {
                        Header = "Elmetec LINK",
                        Content = "Server Port must be a number, or empty"
                    });
                }
                else
                {
                    // The prompt does not block; the entered address is handled later in
                    // OnTestEmailClosed.
                    RadWindow.Prompt(new DialogParameters()
                    {
                        Content = "Please enter an e-mail address :",
                        Header = "Elmetec LINK",
                        Closed = OnTestEmailClosed,
                        Owner = owner
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised while opening the dialogs are logged, not shown to the user.
                SharedUIMain.Logging(ex.ToString());
            }
        }

        public void RestartService()
        {
            // Stop, wait, start and wait run off the calling thread, with the steps spaced 200 ms
            // apart.
            Task restartTask = new Task(() =>
            {
                HardwareMonitor.StopHWMonitorProcess();
                System.Threading.Thread.Sleep(200);
                HardwareMonitor.StartHWMonitorProcess();
                System.Threading.Thread.Sleep(200);
            });
            restartTask.Start();
            // Read right after the task starts, not after it ends, so it may show the state before
            // the restart completes; the one-second timer updates it afterwards.
            ServiceStatus = HardwareMonitor.GetHWMonitorProcessStatus("ElmetecLINK_HardwareMonitor");
        }

        private void ChangeSkins()
        {
            try
            {
                // The path is stored before publishing, so subscribers that read CommonVM.SkinPath
                // see the new value.
                CommonVM.SkinPath = SkinsPath.Path;
                SharedUIMain.EventAggr.Publish(new ChangeSkinsEvent()
                {
                    Path = SkinsPath.Path
                });
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        private SkinsModel GetSkinsModel(string path)
        {
            // Exact, case-sensitive comparison of the full path string; null when nothing matches.
            foreach (var skin in SkinsPathList)
            {
                if (skin.Path == path)
                {
                    return skin;
                }
            }
            return null;
        }

        private void OnTestEmailClosed(object sender, WindowClosedEventArgs e)
        {
            // Both Cancel (false) and closing without a choice (null) return here.
            if (e.DialogResult != true) return;
            // A null PromptResult makes MailAddress throw ArgumentNullException, which derives
            // from ArgumentException and so also reaches the alert.
            string input = e.PromptResult;
            try
            {
                // MailAddress is used only to validate the input, and the raw input string is what
                // gets passed on. An empty prompt result makes MailAddress throw
                // ArgumentException, not FormatException; both show the alert below.
                MailAddress address = new MailAddress(input);

                string body = "If you are seeing this message, your settings appear to be correct.";
                string subject = "Elmetec LINK : Test Email";
                MailSetup ms = CommonVM.MailSettings;
                // Other failures from SendEmail are rethrown by the bare catch below, keeping
                // their stack trace.
                CommonVM.Manager.SendEmail(ms, input, subject, body);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                RadWindow.Alert(new DialogParameters()
                {
                    Header = "Elmetec LINK",
                    Content = "You must enter a valid email address."
                });
            }
            catch
            {
                throw;
            }
        }

        private void OnTimerEvent(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping first keeps a status query slower than one second from overlapping the next
            // tick; Start then begins a full new interval.
            updateTimer.Stop();
            ServiceStatus = HardwareMonitor.GetHWMonitorProcessStatus("ElmetecLINK_HardwareMonitor");
            updateTimer.Start();
        }

        public void Handle(ChangeSkinsEvent message)        
        {
            // Matching is by file name only, ignoring case and folder, so a path to the same file
            // name in another folder with other casing still selects that entry. No match leaves
            // SkinsPath unchanged; a null Path throws.
            var newFileName = Path.GetFileName(message.Path).ToLowerInvariant();
            string skinFileName;
            foreach (var skin in SkinsPathList)
            {
                skinFileName = Path.GetFileName(skin.Path).ToLowerInvariant();
                if (skinFileName == newFileName)
                {
                    SkinsPath = skin;
                    // Needed because SkinsPath does not notify on its own.
                    OnPropertyChanged("SkinsPath");
                    break;
                }
            }
        }
        #endregion Methods
    }
}
