/*
 * Backs the profiles options page with localized labels, the profile chosen in the view, and five
 * lazily built commands that save, create, rename, remove or reset profiles. Save with no current
 * profile, New and Rename all open a name prompt. Their Closed callbacks act only when the dialog
 * ends with OK, and they then hand the cleaned name to the shared profile manager. Remove asks for
 * confirmation first. Every profile operation goes through CommonVM, which is the single shared
 * CommonViewModel, so the changes reach whatever else reads that instance.
 */
using Dorvevik.Shared.UI;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Dorvevik.OptionsModule
{
    public class ProfilesOptionsViewModel : ViewModelBase
    {
        #region Members
        /// <summary>
        /// Each command field stays null until its property is first read. From then on it holds
        /// one cached RelayCommand, so bindings keep getting the same object.
        /// </summary>
        private RelayCommand saveProfileCommand;
        private RelayCommand newProfileCommand;
        private RelayCommand defaultProfileCommand;
        private RelayCommand renameProfileCommand;
        private RelayCommand removeProfileCommand;
        private ProfilesViewModel selectedProfile;

        #endregion

        #region Constructor
        public ProfilesOptionsViewModel()
        {
            // The labels are read once, here, using the culture that SelectedCulture.ReadReg
            // returns. A later culture change does not reach an existing instance unless the
            // properties are set again through their public setters.
            System.Resources.ResourceManager appResMgr = new System.Resources.ResourceManager("Dorvevik.Resources.Option.Option", System.Reflection.Assembly.GetEntryAssembly());
            System.Globalization.CultureInfo ci = SelectedCulture.ReadReg();
            strNew = appResMgr.GetString("strNew", ci);
            strResetDefault = appResMgr.GetString("strResetDefault", ci);
            strSave = appResMgr.GetString("strSave", ci);
            strRemove = appResMgr.GetString("strRemove", ci);
            strRename = appResMgr.GetString("strRename", ci);
            strGeneral = appResMgr.GetString("strGeneral", ci);
            strDevices = appResMgr.GetString("strDevices", ci);
            strLogging = appResMgr.GetString("strLogging", ci);
            strAbout = appResMgr.GetString("strAbout", ci);
            strProfileName = appResMgr.GetString("strProfileName", ci);
            strProfileRemove = appResMgr.GetString("strProfileRemove", ci);
            strSureValidation = appResMgr.GetString("strSureValidation", ci);
            strCancel = appResMgr.GetString("strCancel", ci);
            strOK = appResMgr.GetString("strOK", ci);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Not cached here: each read returns whatever SharedUIMain.Inst.CommonVM holds at that
        /// moment.
        /// </summary>
        public CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }

        /// <summary>
        /// The currently selected profile
        /// </summary>
        public ProfilesViewModel SelectedProfile
        {
            get
            {
                return selectedProfile;
            }
            set
            {
                // Property-changed fires only when the new value differs, so assigning the same
                // profile again does not notify bindings.
                if (selectedProfile != value)
                {
                    this.selectedProfile = value; OnPropertyChanged("SelectedProfile");
                }
            }
        }
        #endregion

        #region Resource

        public string strNew { get; set; }
        public string strResetDefault { get; set; }
        public string strSave { get; set; }
        public string strRemove { get; set; }
        public string strRename { get; set; }
        public string strGeneral { get; set; }
        public string strDevices { get; set; }
        public string strLogging { get; set; }
        public string strAbout { get; set; }
        public string strProfileName { get; set; }
        public string strProfileRemove { get; set; }
        public string strSureValidation { get; set; }
        public string strSelectDeviceTostartLogin { get; set; }
        public string strCancel { get; set; }
        public string strOK { get; set; }

        #endregion
        #region Command

        /// <summary>
        /// Save Profile command.
        /// </summary>
        public RelayCommand SaveProfileCommand
        {
            get
            {
                // The command parameter must be a Window or null, because the lambda casts it
                // before SaveProfile runs. The Window becomes the owner of any dialog that opens.
                if (this.saveProfileCommand == null)
                    this.saveProfileCommand = new RelayCommand(param => this.SaveProfile((Window)param));

                return this.saveProfileCommand;
            }
        }
        /// <summary>
        /// New Profile command.
        /// </summary>
        public RelayCommand NewProfileCommand
        {
            get
            {
                if (this.newProfileCommand == null)
                    this.newProfileCommand = new RelayCommand(param => this.NewProfile((Window)param));

                return this.newProfileCommand;
            }
        }
        /// <summary>
        /// Default Profile command.
        /// </summary>
        public RelayCommand DefaultProfileCommand
        {
            get
            {
                // The command parameter is ignored, because resetting to defaults opens no dialog.
                if (this.defaultProfileCommand == null)
                    this.defaultProfileCommand = new RelayCommand(param => this.DefaultProfile());

                return this.defaultProfileCommand;
            }
        }

        /// <summary>
        /// Rename Profile command.
        /// </summary>
        public RelayCommand RenameProfileCommand
        {
            get
            {
                if (this.renameProfileCommand == null)
                    this.renameProfileCommand = new RelayCommand(param => this.RenameProfile((Window)param));

                return this.renameProfileCommand;
            }
        }

        /// <summary>
        /// Remove Profile command.
        /// </summary>
        public RelayCommand RemoveProfileCommand
        {
            get
            {
                if (this.removeProfileCommand == null)
                    this.removeProfileCommand = new RelayCommand(param => this.RemoveProfile((Window)param));

                return this.removeProfileCommand;
            }
        }
        #endregion

        #region Method

        /// <summary>
        /// With no current profile, this behaves like New: OnNewClosed saves under the name the
        /// user enters. Otherwise it saves again under the current profile's file name without
        /// asking.
        /// </summary>
        public void SaveProfile(Window owner)
        {
            try
            {
                if (CommonVM.CurrentProfile == null)
                {
                    DialogParameters dlgP = new DialogParameters()
                    {
                        Content = strProfileName,
                        Header = "Elmetec LINK",
                        Closed = OnNewClosed,
                        Owner = owner,
                    };
                    RadWindow.Prompt(dlgP);
                }
                else
                {
                    // Only the file-name part of the stored path is passed. For example, a
                    // ProfilePath of C:\Profiles\Lab.xml gives "Lab.xml".
                    CommonVM.ProfileManager.Save(Path.GetFileName(CommonVM.CurrentProfile.ProfilePath));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as the full exception text and are not rethrown, so the
                // caller and the UI carry on.
                SharedUIMain.Logging(ex.ToString());
            }
        }

        /// <summary>
        /// Always prompts, even when a profile is already loaded. The entered name reaches
        /// ProfileManager.Save through OnNewClosed.
        /// </summary>
        public void NewProfile(Window owner)
        {
            try
            {
                DialogParameters dlgP = new DialogParameters()
                {
                    Content = strProfileName,
                    Header = "Elmetec LINK",
                    Closed = OnNewClosed,
                    Owner = owner,
                    OkButtonContent = strSave,
                    CancelButtonContent = strCancel
                };
                RadWindow.Prompt(dlgP);
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        public void DefaultProfile()
        {
            try
            {
                // The whole reset runs inside the delegate given to
                // EventAggregator.SuppressEvents. The individual values are assigned after
                // ProfileManager.Clear and Settings.Reset, so they are the ones set last.
                EventAggregator.SuppressEvents(() =>
                {
                    CommonVM.ProfileManager.Clear(CommonVM, true);
                    Shared.UI.Settings.Reset();

                    CommonVM.ShowTempCelsius = true;
                    CommonVM.ShowTempFahrenheit = false;
                    CommonVM.SnapToGrid = false;
                    CommonVM.SkinPath = "..\\Skins\\ElmetecLight.xaml";
                    CommonVM.WinHeight = 768;
                    CommonVM.WinWidth = 1024;
                    CommonVM.WinState = WindowState.Normal;
                    CommonVM.MailSettings = null;
                    CommonVM.SystemImage = null;
                    CommonVM.LogInterval = 2;
                    CommonVM.FileName = @"C:\Temp\logFile.csv";
                    // A null CurrentProfile is what makes a later SaveProfile prompt for a name
                    // instead of overwriting a file.
                    CommonVM.CurrentProfile = null;
                    CommonVM.ShowOCP = Visibility.Hidden;
                    CommonVM.ShowMultirail = Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        public void RenameProfile(Window owner)
        {
            try
            {
                // When nothing is selected the method does nothing and gives the user no message.
                if (SelectedProfile != null)
                {
                    DialogParameters dlgP = new DialogParameters()
                    {
                        Content = strProfileName,
                        Header = "Elmetec LINK",
                        Closed = OnRenameClosed,
                        Owner = owner,
                        OkButtonContent = strSave,
                        CancelButtonContent = strCancel
                    };
                    RadWindow.Prompt(dlgP);
                }
            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        public void RemoveProfile(Window owner)
        {
            try
            {
                // Without a selection, the user sees a notice and nothing is deleted. Only the
                // confirm path below can delete anything.
                if (SelectedProfile == null)
                {
                    var dlgParameters = new DialogParameters()
                    {
                        Content = strProfileRemove,
                        Header = "Elmetec LINK",
                        Owner = owner,
                        CancelButtonContent = strCancel,
                        OkButtonContent = strOK,
                    };
                    RadWindow.Alert(dlgParameters);
                }
                else
                {
                    var dlgParameters = new DialogParameters()
                    {
                        Content = strSureValidation,
                        Header = "Elmetec LINK",
                        Owner = owner,
                        CancelButtonContent = strCancel,
                        OkButtonContent = strOK,
                        Closed = (s, e) =>
                        {
                            // SelectedProfile is read when the dialog closes, not when it opens.
                            // Whatever is selected at that moment is the profile passed to Delete.
                            // A result of false or null leaves it in place.
                            if (e.DialogResult == true)
                            {
                                CommonVM.ProfileManager.Delete(SelectedProfile);
                            }
                        },
                    };
                    RadWindow.Confirm(dlgParameters);

                }

            }
            catch (Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        /// <summary>
        /// Shared by NewProfile and by SaveProfile when no profile is current. The prompt text goes
        /// through Profiles.CleanName before it is saved as the profile name.
        /// </summary>
        private void OnNewClosed(object sender, WindowClosedEventArgs e)
        {
            if (e.DialogResult == true)
            {
                CommonVM.ProfileManager.Save(Profiles.CleanName(e.PromptResult));
            }

        }

        /// <summary>
        /// Like the remove confirmation, this reads SelectedProfile at close time and renames it to
        /// the cleaned prompt text. Cancel leaves the profile unchanged.
        /// </summary>
        private void OnRenameClosed(object sender, WindowClosedEventArgs e)
        {
            if (e.DialogResult == true)
            {
                CommonVM.ProfileManager.Rename(SelectedProfile, Profiles.CleanName(e.PromptResult));
            }
        }
        #endregion
    }
}
