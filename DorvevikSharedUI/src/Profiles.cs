/*
 * Saves and loads the shared CommonViewModel as compressed XML profile files in a per-user
 * application data folder. The list of profile files and the current one are kept in Settings
 * under Profiles (colon-separated) and CurrentProfile. Save, Reload, Delete and Rename all go
 * through UpdateProfiles, so the in-memory current file name and the stored values change
 * together. A background thread polls CurrentProfile and, when it differs from the in-memory name,
 * runs Reload on the dispatcher of the thread that built this object. Reload refills the
 * collections of the live CommonViewModel in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Used to manage profiles
    /// </summary>
    public class Profiles
    {
        #region Private Members
        /// <summary>
        /// Resolved through the SharedUIMain instance on every access; Save, Delete and Reload all
        /// act on that live object.
        /// </summary>
        public CommonViewModel CommonVM { get { return SharedUIMain.Inst.CommonVM; } }

        //Path of our profiles folder
        private readonly string profilesFolder;

        //To track multiple preferences
        private string profileFilename;
        /// <summary>
        /// Static, so every instance shares it. It holds file names relative to profilesFolder, not
        /// full paths.
        /// </summary>
        private static List<string> profileFileList;

        //watch regsitry for change stuff
        private readonly ThreadData data;
        /// <summary>
        /// Started in the constructor and never stopped. As a background thread it does not keep
        /// the process alive.
        /// </summary>
        private readonly Thread regChangedThread;

        /// <summary>
        /// Defines if we need to save or not.
        /// </summary>
        private static bool isDirty = true;
        /// <summary>
        /// Starts as true. While SharedUIMain.IsInit is set, every write is ignored, so saving or
        /// reloading during initialization does not clear the flag.
        /// </summary>
        public static bool IsDirty
        {
            get { return isDirty; }
            set
            {
                //Suppress changes when initializing
                if (SharedUIMain.IsInit) { return; }
                if (IsDirty != value)
                {
                    isDirty = value;
                }
            }
        }

        /// <summary>
        ///Keep track of known 'custom' objects
        /// </summary>
        static Type[] known_types = new Type[] { typeof(ViewModelBase) };  //you can add your custom classes here
        /// <summary>
        /// Serializes & Deserializes CommonViewModel to and from Xml
        /// </summary>
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(CommonViewModel), known_types, int.MaxValue, true, true, null);
        #endregion Private Members

        #region Properties
        /// <summary>
        /// Full path of the current profile file; when profileFilename is empty this is just the
        /// folder.
        /// </summary>
        private string profilePath { get { return Path.Combine(profilesFolder, profileFilename); } }
        public string ProfilesFolder { get { return profilesFolder; } }
        #endregion Properties

        #region Sanitize
        /// <summary>
        /// Example: "Rack:A?" becomes "RackA.xml" and an empty name becomes ".xml". The colon is
        /// among the removed characters on Windows, so a cleaned name cannot break the
        /// colon-separated Profiles list.
        /// </summary>
        public static string CleanName(string result)
        {
            // Remove illegal path characters
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string[] splitStrings = result.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries);
            result = String.Join("", splitStrings);

            // Limit the length to 32 characters
            if (result.Length > 32)
            {
                // The cut happens before the extension is added, so results are at most 36
                // characters. A 40-character name ending in .xml loses the extension here and gets
                // it back below.
                result = result.Substring(0, 32);
            }

            // Add .xml if there's not a file extension on the filename
            if (!result.EndsWith(".xml"))
            {
                // The check is case-sensitive, so "A.XML" becomes "A.XML.xml".
                result += ".xml";
            }
            return result;
        }
        #endregion Sanitize

        #region Setup
        /// <summary>
        /// Initializes our Loading routines 
        /// </summary>
        public Profiles()
        {
            String folderDefPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            profilesFolder = Path.Combine(folderDefPath, @"Elmetec\Profiles\");

            // Ensures the folder exists before the stored list is checked against it.
            if (!Directory.Exists(profilesFolder))
            {
                Directory.CreateDirectory(profilesFolder);
            }

            //Sanitize our profiles list
            profileFilename = Settings.Get("CurrentProfile", "");
            // Settings.Get stores the empty default when a key is missing, so both keys exist
            // after this point.
            string[] profiles = (Settings.Get("Profiles", "")).Split(new char[] { ':' });
            // Entries whose files are gone are dropped. An empty entry, which splitting an empty
            // string produces, combines to the folder path itself and fails File.Exists, so it is
            // dropped too.
            profileFileList = profiles.Where(x => File.Exists(Path.Combine(profilesFolder, x))).ToList<string>();
            if (!profileFileList.Contains(profileFilename))
            {
                profileFilename = "";
            }
            // A stale or missing current profile falls back to the first surviving file. Example:
            // stored list a.xml:b.xml, a.xml deleted, CurrentProfile a.xml gives list [b.xml] and
            // current b.xml.
            if ((profileFilename == "") && (profileFileList.Count > 0))
            {
                profileFilename = profileFileList[0];
            }

            //commit/sync
            Settings.Set("Profiles", string.Join(":", profileFileList));
            // Writing the cleaned values back makes the stored CurrentProfile equal
            // profileFilename, so the monitor started next does not reload at once.
            Settings.Set("CurrentProfile", profileFilename);

            //Watch for changes
            data = new ThreadData(1);
            // ThreadData is created on this thread and captures its dispatcher, so the reloads the
            // monitor asks for run on this thread and only while it processes its dispatcher
            // queue. Creating it also installs a DispatcherSynchronizationContext on this thread.
            regChangedThread = new Thread(monitor_RegChangedThread);
            regChangedThread.IsBackground = true;
            regChangedThread.Start(new object[] { data, this });
        }

        /// <summary>
        /// Updates our lists
        /// </summary>
        /// <returns></returns>
        private bool UpdateProfiles(string newProfile = null)
        {
            // A null argument keeps the current file and just rewrites the stored values. An empty
            // string makes no profile current. Any other value becomes current and is appended to
            // the list if it is new. The method returns true only in that appended case.
            bool bResult = false;

            //null should reset the profile
            //any valid sets a profile
            //Default to current profile
            if (newProfile == null)
            {
                newProfile = profileFilename;
            }
            else
            {
                profileFilename = newProfile;
            }

            //Add to list of existing directories
            if (newProfile != "" && !profileFileList.Contains(newProfile))
            {
                profileFileList.Add(newProfile);
                bResult = true;
            }

            //Sanitize Profiles
            if (newProfile != "")
            {
                // Removes empty entries from the list; this is skipped when the current profile is
                // being cleared.
                profileFileList = profileFileList.Where(p => !string.IsNullOrEmpty(p)).ToList<string>();
            }

            //Save new results
            Settings.Set("Profiles", string.Join(":", profileFileList));
            // CurrentProfile is written together with profileFilename, so the monitor thread never
            // sees this change as a difference.
            Settings.Set("CurrentProfile", newProfile);
            return bResult;
        }

        /// <summary>
        /// Polls the registry for a change of the current profile
        /// and reloads the profile on the dispatcher when it changes
        /// </summary>
        /// <param name="objData"></param>
        private static void monitor_RegChangedThread(object objData)
        {
            // Expects the array built in the constructor: the ThreadData first, then the owning
            // Profiles.
            object[] param = (object[])objData;
            ThreadData dataContext = (ThreadData)param[0];
            Profiles profileContext = (Profiles)param[1];

            while (true)
            {
                // The loop never ends. A difference runs Reload on the dispatcher and blocks this
                // thread until Reload finishes. Reload calls UpdateProfiles before anything that
                // can fail, which makes both values equal again, so one change of the stored value
                // causes one reload.
                Thread.Sleep(150);

                //check for registry updates
                string profile = Settings.Get("CurrentProfile", "");
                if (profileContext.profileFilename != profile)
                {
                    dataContext.ExecuteTask(new Action(() => profileContext.Reload(profile)));
                }
            }
        }
        #endregion Setup

        #region Serialization/Deserialization
        /// <summary>
        /// Serializes CommonViewModel to the compressed profile file
        /// </summary>
        private void SerializeProfile()
        {
            // first serialize to memory
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The serializer writes XML into memory. The stream is rewound and read back as
                // text, which is compressed and written as the file's entire content, replacing
                // any earlier file.
                using (StreamReader reader = new StreamReader(memoryStream))
                {
                    serializer.WriteObject(memoryStream, CommonVM);
                    memoryStream.Position = 0;

                    //Create our folders if required
                    if (!Directory.Exists(Path.GetDirectoryName(profilePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(profilePath));
                    }
                    File.WriteAllText(profilePath, SharedBackend.Compression.Compress(reader.ReadToEnd()));
                }
            }
            //Unset flag
            IsDirty = false;
        }

        /// <summary>
        /// Deserializes a CommonViewModel from the compressed profile file
        /// </summary>
        private CommonViewModel DeserializeProfile()
        {
            using (Stream stream = new MemoryStream())
            {
                // Reverses SerializeProfile: the file text is decompressed, encoded as UTF-8 bytes
                // and read by the same serializer. Read and parse errors propagate to Load or
                // Reload, which log them.
                string buffer = SharedBackend.Compression.Decompress(File.ReadAllText(profilePath));

                byte[] databuffer = Encoding.UTF8.GetBytes(buffer);
                stream.Write(databuffer, 0, databuffer.Length);
                stream.Position = 0;

                //Get our object
                CommonViewModel common = new CommonViewModel();
                common = (CommonViewModel)serializer.ReadObject(stream);

                //Load our Strings
                System.Resources.ResourceManager resManMisc = new System.Resources.ResourceManager("Dorvevik.Resources.Misc.Misc", Assembly.GetEntryAssembly());
                System.Resources.ResourceManager resManSystem = new System.Resources.ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
                // Every display string is reloaded from the entry assembly's resources in the
                // culture read by SelectedCulture. A profile saved under another language
                // therefore shows the current one, and the strings stored in the file are
                // discarded.
                var currentCulture = SelectedCulture.ReadReg();

                //Reload internationalized strings (even those from the disk)
                common.strSystem = resManMisc.GetString("strSystem", currentCulture);
                common.strGroups = resManMisc.GetString("strGroups", currentCulture);
                common.strGraph = resManMisc.GetString("strGraph", currentCulture);
                common.strPower = resManMisc.GetString("strPower", currentCulture);
                common.strOptions = resManMisc.GetString("strOptions", currentCulture);
                common.strGraphToolTip = resManMisc.GetString("strGraphToolTip", currentCulture);
                common.strGroupsToolTip = resManMisc.GetString("strGroupsToolTip", currentCulture);
                common.strConfiguration = resManMisc.GetString("strConfiguration", currentCulture);
                common.strCPULoad = resManMisc.GetString("strCPULoad", currentCulture);
                common.strAFPInfo = resManMisc.GetString("strAFPInfo", currentCulture);
                common.strProfile = resManMisc.GetString("strProfile", currentCulture);
                common.strSaveToolTip = resManMisc.GetString("strSaveToolTip", currentCulture);
                common.strIconSize = resManMisc.GetString("strIconSize", currentCulture);

                common.strCalEfficiency = resManSystem.GetString("strCalEfficiency", currentCulture);
                common.strEfficiency = resManSystem.GetString("strEfficiency", currentCulture);
                common.strPowerP = resManSystem.GetString("strPower", currentCulture);
                common.strPowerInMax = resManSystem.GetString("strPowerInMax", currentCulture);
                common.strPowerOutMax = resManSystem.GetString("strPowerOutMax", currentCulture);
                common.strResetMax = resManSystem.GetString("strResetMax", currentCulture);
                // These labels get a trailing " : " added in code, and strOCP gets a fixed English
                // suffix.
                common.strPowerIn = resManSystem.GetString("strPowerIn", currentCulture) + " : ";
                common.strPowerOut = resManSystem.GetString("strPowerOut", currentCulture) + " : ";
                common.strEfficiencyTip = resManSystem.GetString("strEfficiency", currentCulture) + " : ";
                common.strOCP = resManSystem.GetString("strOCP", currentCulture) + " OCP (Multi-Rail Mode)";

                //Reset our sizing icons
                var curIconSizes = new System.Collections.ObjectModel.ObservableCollection<CommonViewModel.IconSizeViewModel>();
                // The three icon sizes are rebuilt with localized names. The saved selection
                // carries over only to the size whose FontSize matches the saved CurrentIconSize.
                // Example: a saved FontSize of 10 with IsSelected true marks Medium selected and
                // the other two unselected. A FontSize other than 9, 10 or 11 leaves all three
                // unselected.
                bool isLargerSelected = false;
                bool isMediumSelected = false;
                bool isSmallSelected = false;
                if (common.CurrentIconSize.FontSize == 11)
                {
                    isLargerSelected = common.CurrentIconSize.IsSelected;
                }
                if (common.CurrentIconSize.FontSize == 10)
                {
                    isMediumSelected = common.CurrentIconSize.IsSelected;
                }
                if (common.CurrentIconSize.FontSize == 9)
                {
                    isSmallSelected = common.CurrentIconSize.IsSelected;
                }
                curIconSizes.Add(new CommonViewModel.IconSizeViewModel()
                {
                    Name = resManMisc.GetString("strLarge", currentCulture),
                    IsSelected = isLargerSelected,
                    Value = 1,
                    FontSize = 11,
                });
                curIconSizes.Add(new CommonViewModel.IconSizeViewModel()
                {
                    Name = resManMisc.GetString("strMedium", currentCulture),
                    IsSelected = isMediumSelected,
                    Value = 0.875,
                    FontSize = 10,
                });
                curIconSizes.Add(new CommonViewModel.IconSizeViewModel()
                {
                    Name = resManMisc.GetString("strSmall", currentCulture),
                    IsSelected = isSmallSelected,
                    Value = 0.75,
                    FontSize = 9,
                });
                common.IconSizeList = curIconSizes;

                //Return
                return common;
            }
        }
        #endregion Serialization/Deserialization

        #region Interface
        /// <summary>
        /// Loads our profile from file
        /// (file path is based on previous registry settings)
        /// </summary>
        /// <returns></returns>
        public CommonViewModel Load()
        {
            // Returns null when no profile is current and also when reading fails, so callers
            // cannot tell the two cases apart.
            CommonViewModel common = null;
            if (profileFilename != "")
            {
                EventAggregator.SuppressEvents(() =>
                {
                    // An unreadable profile starts the program with defaults instead of failing
                    // every start; the next save overwrites it.
                    try
                    {
                    common = DeserializeProfile();
                    // Adds ProfileList entries for every known profile file to the loaded object
                    // and marks the current one.
                    Register(common);
                    }
                    catch (Exception e)
                    {
                        SharedUIMain.Logging(e.ToString());
                        common = null;
                    }
                });
            }
            return common;
        }

        /// <summary>
        /// Saves our common settings to xml file
        /// </summary>
        public void Save(string profileName = null)
        {
            // UpdateProfiles runs first, so when a name is given, profilePath already points at
            // that file when SerializeProfile writes. With no name, the current file is
            // overwritten.
            EventAggregator.SuppressEvents(() =>
            {
                // An entry is added only for a name not yet in the file list, so saving again
                // under an existing name does not duplicate it in ProfileList.
                if (UpdateProfiles(profileName))
                {
                    //Add to our current list
                    if (profileName != null)
                    {
                        ProfilesViewModel profVM = new ProfilesViewModel()
                        {
                            ProfileName = Path.GetFileNameWithoutExtension(profileName),
                            ProfilePath = profileName,
                        };
                        CommonVM.ProfileList.Add(profVM);

                        //Set as our current profile without triggering a reload
                        CommonVM.CurrentProfile = profVM;
                    }
                }
                SerializeProfile();
            });
        }

        /// <summary>
        /// Reloads our profile from file
        /// </summary>
        public void Reload(string fileName)
        {
            // The current file is switched before it is read, so the stored CurrentProfile matches
            // at once. If reading then fails, profileFilename still names the new file.
            if (profileFilename == fileName) { return; }
            UpdateProfiles(fileName);
            CommonViewModel newCommon = null;

            EventAggregator.SuppressEvents(() =>
            {
                try
                {
                    // A missing or unreadable file is logged below, and the shown profile stays.
                    newCommon = DeserializeProfile();
                    // Clear runs only after the new file has been read, so a read failure leaves
                    // the live lists untouched. The collections are emptied and refilled instead
                    // of replaced, so the same collection instances stay on the live object.
                    Clear(SharedUIMain.Inst.CommonVM);

                    //Replace the old data with what we just read in from file
                    SharedUIMain.Inst.CommonVM.DisableOCP = newCommon.DisableOCP;
                    SharedUIMain.Inst.CommonVM.WinHeight = newCommon.WinHeight;
                    SharedUIMain.Inst.CommonVM.WinWidth = newCommon.WinWidth;
                    SharedUIMain.Inst.CommonVM.WinState = newCommon.WinState;

                    if (SharedUIMain.Inst.CommonVM.AllDeviceList != null)
                    {
                        foreach (var item in newCommon.AllDeviceList)
                        {
                            SharedUIMain.Inst.CommonVM.AllDeviceList.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.CanvasList != null)
                    {
                        foreach (var item in newCommon.CanvasList)
                        {
                            SharedUIMain.Inst.CommonVM.CanvasList.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.CanvasDeviceList != null)
                    {
                        foreach (var item in newCommon.CanvasDeviceList)
                        {
                            SharedUIMain.Inst.CommonVM.CanvasDeviceList.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.GroupsList != null)
                    {
                        foreach (var item in newCommon.GroupsList)
                        {
                            SharedUIMain.Inst.CommonVM.GroupsList.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.GroupsDeviceList != null)
                    {
                        foreach (var item in newCommon.GroupsDeviceList)
                        {
                            SharedUIMain.Inst.CommonVM.GroupsDeviceList.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.PowerList != null)
                    {
                        foreach (var item in newCommon.PowerList)
                        {
                            // Keeps PowerList in ascending order of Device value. Each item goes
                            // before the first entry with a larger value, or else at the end, so
                            // equal values keep file order. Example: existing values [1, 3] and an
                            // item of 2 give [1, 2, 3]; another 3 is appended after the existing
                            // 3.
                            bool inserted = false;
                            int itemID = (int)item.Device.Value;
                            for (int idx = 0; idx < CommonVM.PowerList.Count; idx++)
                            {
                                if (itemID < (int)CommonVM.PowerList[idx].Device.Value)
                                {
                                    CommonVM.PowerList.Insert(idx, item);
                                    inserted = true;
                                    break;
                                }
                            }
                            if (!inserted)
                            {
                                CommonVM.PowerList.Add(item);
                            }
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.PowerDeviceList != null)
                    {
                        foreach (var item in newCommon.PowerDeviceList)
                        {
                            bool inserted = false;
                            //Create a comparison value (null becomes lowest point)
                            int itemID = (item.Device == null) ? 0 : (int)item.Device.Value;
                            // This is the same ordered insertion as for PowerList, except that a
                            // Device of null on either side compares as 0.
                            for (int idx = 0; idx < CommonVM.PowerDeviceList.Count; idx++)
                            {
                                int powerDeviceID = (CommonVM.PowerDeviceList[idx].Device == null) ? 0 : (int)CommonVM.PowerDeviceList[idx].Device.Value;
                                if (itemID < powerDeviceID)
                                {
                                    CommonVM.PowerDeviceList.Insert(idx, item);
                                    inserted = true;
                                    break;
                                }
                            }
                            if (!inserted)
                            {
                                CommonVM.PowerDeviceList.Add(item);
                            }
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.SelectedDevices != null)
                    {
                        foreach (var item in newCommon.SelectedDevices)
                        {
                            SharedUIMain.Inst.CommonVM.SelectedDevices.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.SelectedPowerDevices != null)
                    {
                        foreach (var item in newCommon.SelectedPowerDevices)
                        {
                            SharedUIMain.Inst.CommonVM.SelectedPowerDevices.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.GraphingDevices != null)
                    {
                        foreach (var item in newCommon.GraphingDevices)
                        {
                            SharedUIMain.Inst.CommonVM.GraphingDevices.Add(item);
                        }
                    }

                    if (SharedUIMain.Inst.CommonVM.BridgeList != null)
                    {
                        foreach (var item in newCommon.BridgeList)
                        {
                            SharedUIMain.Inst.CommonVM.BridgeList.Add(item);
                        }
                    }

                    //Other copying
                    SharedUIMain.Inst.CommonVM.ShowTempCelsius = newCommon.ShowTempCelsius;
                    SharedUIMain.Inst.CommonVM.ShowTempFahrenheit = newCommon.ShowTempFahrenheit;
                    SharedUIMain.Inst.CommonVM.SnapToGrid = newCommon.SnapToGrid;
                    SharedUIMain.Inst.CommonVM.SkinPath = newCommon.SkinPath;
                    SharedUIMain.Inst.CommonVM.FontColor = newCommon.FontColor;
                    SharedUIMain.Inst.CommonVM.IconSizeList = newCommon.IconSizeList;
                    SharedUIMain.Inst.CommonVM.MailSettings = (newCommon.MailSettings.Clone()) as MailSetup;
                    SharedUIMain.Inst.CommonVM.SystemImage = (newCommon.SystemImage == null) ? null : String.Copy(newCommon.SystemImage);
                    SharedUIMain.Inst.CommonVM.LogInterval = newCommon.LogInterval;
                    SharedUIMain.Inst.CommonVM.TimerReading = newCommon.TimerReading;
                    SharedUIMain.Inst.CommonVM.FileName = (newCommon.FileName == null) ? null : String.Copy(newCommon.FileName);
                    // The IDs are appended to the list, which Clear emptied above; a null list in
                    // the file adds nothing.
                    SharedUIMain.Inst.CommonVM.groupIDList.AddRange(newCommon.groupIDList ?? new List<int>());

                    // Register rebuilds the ProfileList entries and CurrentProfile on the live
                    // object. An UpdateModuleEvent with IsReload set and an OpenConfigEvent with
                    // IsOpen false are then published.
                    Register(SharedUIMain.Inst.CommonVM);
                    SharedUIMain.EventAggr.Publish(new UpdateModuleEvent() { IsReload = true });
                    SharedUIMain.EventAggr.Publish(new OpenConfigEvent() { IsOpen = false });

                }
                catch (Exception e)
                {
                    // Failures are only logged, and IsDirty is reset below whether or not the
                    // reload succeeded.
                    SharedUIMain.Logging(e.ToString());
                }

                //Unset flag
                IsDirty = false;
            });
        }

        /// <summary>
        /// For each known file, this reuses the ProfileList entry with that ProfilePath or creates
        /// one named after the file without its extension. CurrentProfile is set to the entry of
        /// the current file. Entries are never removed, and with no current file CurrentProfile
        /// keeps its value. A null argument, as from a failed Load, is ignored.
        /// </summary>
        private void Register(CommonViewModel common)
        {
            if (common == null) { return; }
            foreach (var prof in profileFileList)
            {
                //Reconcile Profiles (for when there'd be two processes doing two saves)
                ProfilesViewModel profileVM = common.ProfileList.FirstOrDefault(item => item.ProfilePath == prof);
                if (profileVM == null)
                {
                    profileVM = new ProfilesViewModel()
                    {
                        ProfileName = Path.GetFileNameWithoutExtension(prof),
                        ProfilePath = prof
                    };
                    common.ProfileList.Add(profileVM);
                }

                if (profileVM.ProfilePath == profileFilename)
                {
                    common.CurrentProfile = profileVM;
                }
            }
        }

        public void Delete(ProfilesViewModel profile)
        {
            //Get data
            string name = profile.ProfileName;
            string path = profile.ProfilePath;
            // Decided before the removal, which makes the main window's profile combo clear CurrentProfile.
            bool wasCurrent = (CommonVM.CurrentProfile != null) && (CommonVM.CurrentProfile.ProfileName == name);

            //Remove references
            CommonVM.ProfileList.Remove(profile);
            // The path is removed before UpdateProfiles rewrites the stored list, so the deleted
            // file drops out of it.
            profileFileList.Remove(path);

            // File.Delete does nothing when the file is already gone.
            File.Delete(Path.Combine(profilesFolder, path));
            // Deleting the current profile leaves no profile current until the reload below.
            UpdateProfiles((path == profileFilename) ? "" : null);

            //Update CommonVM
            if (wasCurrent)
            {
                CommonVM.CurrentProfile = null;
                if (profileFileList.Count > 0)
                {
                    // The first remaining file in list order is loaded. Reload's early return
                    // cannot block this, because profileFilename was set to empty above.
                    Reload(profileFileList[0]);
                }
            }
        }

        public void Rename(ProfilesViewModel profile, string profileName)
        {
            //Rename the profile file
            string origPath = Path.Combine(profilesFolder, profile.ProfilePath);
            string newPath = Path.Combine(profilesFolder, profileName);

            // File.Move throws if the target name exists or the source is missing; the lists and
            // the view model are then left unchanged.
            File.Move(origPath, newPath);
            // Only a rename of the current profile changes which file is current.
            bool isCurrent = (profile.ProfilePath == profileFilename);
            profileFileList.Remove(profile.ProfilePath);
            // A renamed file that is not current moves to the end of the list here. A current one
            // is re-added by UpdateProfiles, which also makes it current under its new name.
            // Example: [a.xml, b.xml, c.xml] with b.xml renamed to d.xml gives [a.xml, c.xml,
            // d.xml].
            if (!isCurrent) profileFileList.Add(profileName);
            UpdateProfiles(isCurrent ? profileName : null);

            // The view model is updated last, after the file move and the list update have both
            // completed.
            profile.ProfileName = Path.GetFileNameWithoutExtension(profileName);
            profile.ProfilePath = profileName;
        }

        //Clear lists when closing a profile
        public void Clear(CommonViewModel oldCommon, bool isDelPath = false)
        {
            // Empties each non-null collection of the given object in place. Scalar settings such
            // as window size and mail settings are left alone.
            if (oldCommon.AllDeviceList != null)
            {
                oldCommon.AllDeviceList.Clear();
            }
            if (oldCommon.CanvasDeviceList != null)
            {
                oldCommon.CanvasDeviceList.Clear();
            }
            if (oldCommon.CanvasList != null)
            {
                oldCommon.CanvasList.Clear();
            }
            if (oldCommon.GroupsDeviceList != null)
            {
                oldCommon.GroupsDeviceList.Clear();
            }
            if (oldCommon.GroupsList != null)
            {
                oldCommon.GroupsList.Clear();
            }
            if (oldCommon.PowerDeviceList != null)
            {
                oldCommon.PowerDeviceList.Clear();
            }
            if (oldCommon.PowerList != null)
            {
                oldCommon.PowerList.Clear();
            }
            if (oldCommon.SelectedDevices != null)
            {
                oldCommon.SelectedDevices.Clear();
            }
            if (oldCommon.SelectedPowerDevices != null)
            {
                oldCommon.SelectedPowerDevices.Clear();
            }
            if(oldCommon.BridgeList != null)
            {
                oldCommon.BridgeList.Clear();
            }
            if(oldCommon.groupIDList != null)
            {
                oldCommon.groupIDList.Clear();
            }
            if(oldCommon.GraphingDevices != null)
            {
                oldCommon.GraphingDevices.Clear();
            }

            // With isDelPath set, no profile is current afterwards, both in memory and in
            // Settings.
            if (isDelPath) { UpdateProfiles(""); }
        }
        #endregion Interface

        #region Threading
        /// <summary>
        /// Runs tasks on the dispatcher that created it
        /// </summary>
        private sealed class ThreadData : IDisposable
        {
            private readonly Dispatcher dispatcher;
            private readonly TaskScheduler scheduler;
            private readonly TaskFactory factory;
            private readonly CountdownEvent countdownEvent;

            /// <summary>
            /// Must be built on the thread whose dispatcher should run the tasks. It captures
            /// Dispatcher.CurrentDispatcher, installs a DispatcherSynchronizationContext there, and
            /// builds a TaskFactory whose scheduler posts work to that context. threadCount is the
            /// number of OnThreadCompleted calls that shut the dispatcher down.
            /// </summary>
            public ThreadData(int threadCount)
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                SynchronizationContext context = new DispatcherSynchronizationContext(dispatcher);
                SynchronizationContext.SetSynchronizationContext(context);
                scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                factory = new TaskFactory(scheduler);
                countdownEvent = new CountdownEvent(threadCount);
            }

            /// <summary>
            /// Blocks the caller until the action has run on the dispatcher thread. An exception
            /// from the action is rethrown by Wait inside an AggregateException.
            /// </summary>
            public void ExecuteTask(Action action)
            {
                Task task = factory.StartNew(action);
                task.Wait();
            }

            /// <summary>
            /// Each call counts down once, and the call that reaches zero shuts down the captured
            /// dispatcher, ending a Dispatcher.Run loop there. With the count of 1 that Profiles
            /// uses, the first call does this.
            /// </summary>
            public void OnThreadCompleted()
            {
                bool isDone = countdownEvent.Signal();
                if (isDone)
                {
                    dispatcher.InvokeShutdown();
                }
            }

            /// <summary>
            /// Runs the calling thread's dispatcher and blocks until that dispatcher shuts down.
            /// </summary>
            public void RunDispatcher()
            {
                Dispatcher.Run();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only the CountdownEvent holds a disposable resource here.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    countdownEvent.Dispose();
                }
            }
        }
        #endregion Threading
    }
}
