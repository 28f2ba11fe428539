/*
 * Holds the shared state behind the main window: localized labels, the device, group, power and
 * canvas collections, display options such as temperature unit, skin, font colour, icon size and
 * language, window geometry, and the current profile. Most members carry DataMember, so the state
 * can round-trip through a data-contract serializer together with the lists it holds. Setters
 * raise OnPropertyChanged for bindings. Many also set Profiles.IsDirty so the profile is known to
 * be changed, and several publish events on SharedUIMain.EventAggr so other views react.
 * Collection getters create an empty collection when the field is null, so reading them never
 * yields null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Microsoft.Win32;
using System.Resources;
using System.Reflection;

namespace Dorvevik.Shared.UI
{
	/// <summary>
	/// The contract is named "Common" rather than after the class, and IsReference keeps one
	/// serialized copy of an object that is reachable along several paths, such as a device that
	/// sits in several lists.
	/// </summary>
	[DataContractAttribute(Name = "Common", IsReference = true)]
    public class CommonViewModel : ViewModelBase
	{
		/// <summary>
		/// Label texts are filled by both constructors from resource files. They are plain
		/// auto-properties with no change notification, so later assignments do not update bound
		/// controls.
		/// </summary>
		public string strSystem { get; set; }
		public string strGroups { get; set; }
		public string strGraph { get; set; }
		public string strPower { get; set; }
		public string strOptions { get; set; }
		public string strGraphToolTip { get; set; }
		public string strGroupsToolTip { get; set; }
		public string strConfiguration { get; set; }
		public string strCPULoad { get; set; }
		public string strAFPInfo { get; set; }
		public string strProfile { get; set; }
		public string strSaveToolTip { get; set; }
		public string strIconSize { get; set; }
		public string strChangeSystemImages { get; set; }
		public string strChangeOrUplodSystemImage { get; set; }
		public string strOpenConfigurationPanel { get; set; }
		public string strDeviceModify { get; set; }
		public string strSave { get; set; }
		public string strCalEfficiency { get; set; }
		public string strEfficiency { get; set; }
		public string strPowerP { get; set; }
		public string strPowerInMax { get; set; }
		public string strPowerOutMax { get; set; }
		public string strResetMax { get; set; }
		public string strPowerIn { get; set; }
		public string strPowerOut { get; set; }
		public string strEfficiencyTip { get; set; }
		public string strOCP { get; set; }
		/// <summary>
		/// NotifyManager, ProfileManager and Manager are assigned from outside. Manager must be set
		/// before WindowsStartup or StartMinimized change, because their setters call it without a
		/// null check.
		/// </summary>
		public Notify NotifyManager { get; set; }
		public Profiles ProfileManager { get; set; }
		public Common Manager { get; set; }
		/// <summary>
		/// Starts Hidden, and the setter raises a notification only on a real change.
		/// </summary>
		Visibility showOCP = Visibility.Hidden;
		public Visibility ShowOCP {
			get {
				return showOCP;
			}
			set {
				if (value != showOCP) {
					showOCP = value;
					OnPropertyChanged("ShowOCP");
				}
			}
		}

		/// <summary>
		/// The getter creates the collection on first read. The setter replaces it and notifies
		/// even when the same instance is assigned again.
		/// </summary>
		[DataMember]
		public ObservableCollection<DeviceViewModel> AllDeviceList {
			get {
				if (allDeviceList == null) {
					allDeviceList = new ObservableCollection<DeviceViewModel>();
				}
				return allDeviceList;
			}
			set {
				allDeviceList = value;
				OnPropertyChanged("AllDeviceList");
			}
		}
		ObservableCollection<DeviceViewModel> allDeviceList;

		[DataMember]
		public ObservableCollection<GroupsItemViewModel> GroupsList {
			get {
				if (groupsList == null) {
					groupsList = new ObservableCollection<GroupsItemViewModel>();
				}
				return groupsList;
			}
			set {
				groupsList = value;
				OnPropertyChanged("GroupsList");
			}
		}
		ObservableCollection<GroupsItemViewModel> groupsList;
		/// <summary>
		/// A data-contract serializer also writes non-public fields that carry DataMember, so this
		/// internal list is saved with the rest.
		/// </summary>
		[DataMember]
		internal List<int> groupIDList = new List<int>();

		[DataMember]
		public ObservableCollection<DeviceViewModel> GroupsDeviceList {
			get {
				if (groupsDeviceList == null) {
					groupsDeviceList = new ObservableCollection<DeviceViewModel>();
				}
				return groupsDeviceList;
			}
			set {
				groupsDeviceList = value;
				OnPropertyChanged("GroupsDeviceList");
			}
		}
		ObservableCollection<DeviceViewModel> groupsDeviceList;

		[DataMember]
		public ObservableCollection<PowerItemViewModel> PowerList {
			get {
				if (powerList == null) {
					powerList = new ObservableCollection<PowerItemViewModel>();
				}
				return powerList;
			}
			set {
				powerList = value;
				OnPropertyChanged("PowerList");
			}
		}
		ObservableCollection<PowerItemViewModel> powerList;

		[DataMember]
		public ObservableCollection<DeviceViewModel> PowerDeviceList {
			get {
				if (powerDeviceList == null) {
					powerDeviceList = new ObservableCollection<DeviceViewModel>();
				}
				return powerDeviceList;
			}
			set {
				powerDeviceList = value;
				OnPropertyChanged("PowerDeviceList");
			}
		}
		ObservableCollection<DeviceViewModel> powerDeviceList;

		[DataMember]
		public ObservableCollection<DeviceViewModel> CanvasList {
			get {
				if (canvasList == null) {
					canvasList = new ObservableCollection<DeviceViewModel>();
				}
				return canvasList;
			}
			set {
				canvasList = value;
				OnPropertyChanged("CanvasList");
			}
		}
		ObservableCollection<DeviceViewModel> canvasList;

		[DataMember]
		public ObservableCollection<DeviceViewModel> CanvasDeviceList {
			get {
				if (canvasDeviceList == null) {
					canvasDeviceList = new ObservableCollection<DeviceViewModel>();
				}
				return canvasDeviceList;
			}
			set {
				canvasDeviceList = value;
				OnPropertyChanged("CanvasDeviceList");
			}
		}
		ObservableCollection<DeviceViewModel> canvasDeviceList;

		/// <summary>
		/// Has no DataMember, so bridges are not saved and start empty after deserialization.
		/// </summary>
		public ObservableCollection<BridgeViewModel> BridgeList {
			get {
				if (bridgeList == null) {
					bridgeList = new ObservableCollection<BridgeViewModel>();
				}
				return bridgeList;
			}
			set {
				bridgeList = value;
				OnPropertyChanged("BridgeList");
			}
		}
		ObservableCollection<BridgeViewModel> bridgeList;

		/// <summary>
		/// -1 is the value until something assigns DisableOCP.
		/// </summary>
		int disableOCP = -1;
		[DataMember]
		public int DisableOCP {
			get {
				return disableOCP;
			}
			set {
				disableOCP = value;
				OnPropertyChanged("DisableOCP");
				// The value reaches the device only when a power device is set and its Parameter
				// dictionary already has the "DisableOCP" key; otherwise only the local value and
				// the notification change. A Model is built from PowerDevice, its parameter is
				// set, and the same UpdateDataBEEvent is published twice with a 50 ms blocking
				// sleep between them on the calling thread. After that, the value is written into
				// PowerDevice's own dictionary.
				if(PowerDevice != null && PowerDevice.Parameter.ContainsKey("DisableOCP")) {
					Model mod = new Model(PowerDevice);
					mod.Parameter["DisableOCP"] = value;
					SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = mod });
					System.Threading.Thread.Sleep(50);
					SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = mod });
					PowerDevice.Parameter["DisableOCP"] = value;
				}

			}
		}

		/// <summary>
		/// A null value means the setting has not been read yet. The first read loads
		/// "ShowToolTips" from Settings with "True" as the default, and any stored text other than
		/// exactly "True" gives false.
		/// </summary>
		bool? _showToolTips = null;
		public bool ShowToolTips {
			get {
				if(_showToolTips == null) {
					_showToolTips = Settings.Get("ShowToolTips", "True") == "True";
				}
				return (bool)_showToolTips;
			}
			set {
				// bool.ToString yields "True" or "False", which matches the comparison in the
				// getter. The null check means the first assignment always writes to Settings.
				if(_showToolTips != value || _showToolTips == null) {
					_showToolTips = value;
					Settings.Set("ShowToolTips", value.ToString());
					OnPropertyChanged("ShowToolTips");
				}
			}
		}

		/// <summary>
		/// The setter raises the notification first and then publishes ChangeImageEvent with the
		/// new path; assigning the same path does nothing.
		/// </summary>
		string systemImage = "";
        [DataMember]
        public string SystemImage {
            get {
                return systemImage;
            }
            set {
                if (systemImage != value) {
                    systemImage = value;
                    Profiles.IsDirty = true;
                    OnPropertyChanged("SystemImage");
                  SharedUIMain.EventAggr.Publish(new ChangeImageEvent { ImagePath = systemImage });
                }
            }
        }
        
        /// <summary>
        /// Only the two temperature setters below change this value. Until one of them runs, it
        /// stays at its default of false while ShowTempCelsius starts as true.
        /// </summary>
        public bool IsTempCelsius {
			get;
			set;
		}
        bool showTempCelsius = true;
		[DataMember]
        public bool ShowTempCelsius {
            get {
				return showTempCelsius;
            }
            set {
				if (showTempCelsius != value) {
					if(value) {
						Profiles.IsDirty = true;
						showTempFahrenheit = false;
						showTempCelsius = true;
						OnPropertyChanged("ShowTempCelsius");
						OnPropertyChanged("ShowTempFahrenheit");
						IsTempCelsius = true;
						SharedUIMain.EventAggr.Publish(new TempConvertEvent { IsCelsius = true });
						tempUnit = "°C";
						OnPropertyChanged("TempUnit");
					}
                }
            }
        }
        bool showTempFahrenheit = false;
		[DataMember]
        public bool ShowTempFahrenheit {
            get {
                return showTempFahrenheit;
            }
			set {
				if (showTempFahrenheit != value) {
					if (value) {
						Profiles.IsDirty = true;
						showTempFahrenheit = true;
						showTempCelsius = false;
						OnPropertyChanged("ShowTempCelsius");
						OnPropertyChanged("ShowTempFahrenheit");
						IsTempCelsius = false;
						SharedUIMain.EventAggr.Publish(new TempConvertEvent { IsCelsius = false });
						tempUnit = "°F";
						OnPropertyChanged("TempUnit");
					}
				}
            }
        }
		string tempUnit = "°C";
        /// <summary>
        /// The setter accepts any text and leaves the two flags and IsTempCelsius unchanged.
        /// </summary>
        public string TempUnit {
            get {
                return tempUnit;
            }
            set {
                tempUnit = value;
                OnPropertyChanged("TempUnit");
            }
        }
        /// <summary>
        /// Marks the profile dirty only when the value actually changes.
        /// </summary>
        bool snapToGrid = false;
		[DataMember]
        public bool SnapToGrid {
            get {
                return snapToGrid;
            }
            set {
                if (snapToGrid != value) {
					Profiles.IsDirty = true;
					snapToGrid = value;
					OnPropertyChanged("SnapToGrid");
                }
            }
		}

        /// <summary>
        /// The getter creates the settings on first read with ServerPort "25". The setter compares
        /// references, so changing a field inside the same MailSetup object raises no notification
        /// and does not mark the profile dirty.
        /// </summary>
        MailSetup mailSettings;
		[DataMember]
        public MailSetup MailSettings {
            get {

                if (mailSettings == null) {
                    mailSettings = new MailSetup();
					mailSettings.ServerPort = "25";
                }
                return mailSettings;
            }
            set {
                if (mailSettings != value) {
					Profiles.IsDirty = true;
					mailSettings = value;
                    OnPropertyChanged("MailSettings");
                }
            }
		}

        bool windowsStartup = false;
        /// <summary>
        /// Has no DataMember, so it is not saved with this object. A change calls
        /// Manager.AppStartup with true as the first argument and null as the second.
        /// StartMinimized passes null and true instead.
        /// </summary>
        public bool WindowsStartup {
            get {
                return windowsStartup;
            }
            set {
                if (windowsStartup != value) {
					windowsStartup = value;
					Profiles.IsDirty = true;
					Manager.AppStartup(true, null);
					OnPropertyChanged("WindowsStartup");
                }
            }
        }

        bool startMinimized = false;
        public bool StartMinimized {
            get {
                return startMinimized;
            }
            set {
                if (startMinimized != value) {
					startMinimized = value;
					Profiles.IsDirty = true;
					Manager.AppStartup(null, true);
					OnPropertyChanged("StartMinimized");
                }
            }
        }

        bool _IsPWMFanControl;

        /// <summary>
        /// Defaults to white, parsed by name through the WPF ColorConverter.
        /// </summary>
        Color fontColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString("White");
		[DataMember]
        public Color FontColor {
            get {
                return fontColor;
            }
            // The new colour goes out in ChangeFontEvent before the binding notification.
            set {
                if (fontColor != value) {
                    fontColor = value;
					Profiles.IsDirty = true;
					SharedUIMain.EventAggr.Publish(new ChangeFontEvent { FontColor = fontColor });
                    OnPropertyChanged("FontColor");
                }
            }
        }
        
        /// <summary>
        /// Default skin, given as a path relative to the working location. A change publishes
        /// ChangeSkinsEvent with the new path.
        /// </summary>
        string skinPath = @"..\Skins\ElmetecLight.xaml";
        [DataMember]
        public string SkinPath {
            get {
                return skinPath;
            }
            set {
                if (skinPath != value) {
                    skinPath = value;
					Profiles.IsDirty = true;
					SharedUIMain.EventAggr.Publish(new ChangeSkinsEvent { Path = skinPath });
                    OnPropertyChanged("SkinPath");
                }
            }
        }
		/// <summary>
		/// Unlike the display options, FileName and LogInterval do not set Profiles.IsDirty when
		/// changed.
		/// </summary>
		string fileName = @"C:\Temp\logFile.csv";
		[DataMember]
		public string FileName {
			get {
				return fileName;
			}
			set {
				if (fileName != value) {
					fileName = value;
					OnPropertyChanged("FileName");
				}
			}
		}
		double logInterval = 2;
		[DataMember]
		public double LogInterval {
			get {
				return logInterval;
			}
			set {
				if (logInterval != value) {
					logInterval = value;
					OnPropertyChanged("LogInterval");
				}
			}
		}
        /// <summary>
        /// SelectedDevices, SelectedPowerDevices and GraphingDevices use the same pattern: create
        /// on first read, and notify only when a different instance is assigned.
        /// </summary>
        ObservableCollection<DeviceViewModel> selectedDevices;
        [DataMember]
        public ObservableCollection<DeviceViewModel> SelectedDevices {
            get {
                if (selectedDevices == null) {
                    selectedDevices = new ObservableCollection<DeviceViewModel>();
                }
                return selectedDevices;
            }
            set {
                if (selectedDevices != value) {
                    selectedDevices = value;
                    OnPropertyChanged("SelectedDevices");
                }
            }
        }

        ObservableCollection<PowerItemViewModel> selectedPowerDevices;
        [DataMember]
        public ObservableCollection<PowerItemViewModel> SelectedPowerDevices {
            get {
                if (selectedPowerDevices == null) {
                    selectedPowerDevices = new ObservableCollection<PowerItemViewModel>();
                }
                return selectedPowerDevices;
            }
            set {
                if (selectedPowerDevices != value) {
                    selectedPowerDevices = value;
                    OnPropertyChanged("SelectedPowerDevices");
                }
            }
        }
        
		/// <summary>
		/// Reads and writes the public field intTimerReading. Both the property and the field carry
		/// DataMember, so the value is written twice, once under each name. The setter notifies
		/// even when the value is unchanged.
		/// </summary>
		[DataMember]
		public double TimerReading {
			get {
				return intTimerReading;
			}
			set {
				intTimerReading = value;
				OnPropertyChanged("TimerReading");
			}
		}
        [DataMember]
		public double intTimerReading = 1;

        ObservableCollection<DeviceViewModel> graphingDevices;
        [DataMember]
        public ObservableCollection<DeviceViewModel> GraphingDevices {
            get {
                if (graphingDevices == null) {
                    graphingDevices = new ObservableCollection<DeviceViewModel>();
                }
                return graphingDevices;
            }
            set {
                if (graphingDevices != value) {
                    graphingDevices = value;
                    OnPropertyChanged("GraphingDevices");
                }
            }
        }
        
        /// <summary>
        /// Not saved; the profile list is rebuilt at run time.
        /// </summary>
        ObservableCollection<ProfilesViewModel> profileList;
        public ObservableCollection<ProfilesViewModel> ProfileList {
            get {
                if (profileList == null) {
                    profileList = new ObservableCollection<ProfilesViewModel>();
                }
                return profileList;
            }
            set {
                profileList = value;
                OnPropertyChanged("ProfileList");
            }
        }
        /// <summary>
        /// The field is internal, so code in this assembly can assign it without the selection
        /// flags or the reload below.
        /// </summary>
        internal ProfilesViewModel currentProfile = null;
        public ProfilesViewModel CurrentProfile {
            get {
                return currentProfile;
            }
            // Clears IsSelected on the old profile and sets it on the new one. It then asks
            // ProfileManager to reload by file name only; for example, a ProfilePath of
            // "C:\p\a.xml" passes "a.xml". Assigning null clears the selection and skips the
            // reload.
            set {
				if (currentProfile != value) {
					if (currentProfile != null) {
						currentProfile.IsSelected = false;
					}
					currentProfile = value;
					if (currentProfile != null) {
						currentProfile.IsSelected = true;
					}
					if (ProfileManager != null && currentProfile != null) {
						ProfileManager.Reload(Path.GetFileName(CurrentProfile.ProfilePath));
					}

					OnPropertyChanged("CurrentProfile");
				}
            }
        }

		/// <summary>
		/// One entry in the language drop-down: a culture code, a display name and a selection flag
		/// that notifies bindings.
		/// </summary>
		public class LanguageViewModel : ViewModelBase {
			public string Culture { get; set;}
			public string Name { get; set; }
			bool isSelected;
			public bool IsSelected {
				get {
					return isSelected;
				}
				set {
					if (isSelected != value) {
						isSelected = value;
						OnPropertyChanged("IsSelected");
					}
				}
			}
		}
		ObservableCollection<LanguageViewModel> languageList;
		/// <summary>
		/// On first read, builds the fixed list and selects the entry whose culture matches
		/// SelectedCulture.ReadReg. ReadReg is called again for each entry. If nothing matches,
		/// CurrentLanguage is left as it is.
		/// </summary>
		public ObservableCollection<LanguageViewModel> LanguageList {
			get {
				if (languageList == null) {
					languageList = LoadLanguageDropDown();
					for (int i = 0; i < languageList.Count; i++) {
						var sCulture = SelectedCulture.ReadReg();
						if (languageList[i].Culture == sCulture.Name) {
							CurrentLanguage = languageList[i];
						}
					}
				}
				return languageList;
			}
			// When several items are flagged IsSelected, the last one in the list becomes current,
			// and the earlier ones are cleared by the CurrentLanguage setter.
			set {
				languageList = value;
				foreach (var language in languageList) {
					if (language.IsSelected) {
						CurrentLanguage = language;
					}
				}
				OnPropertyChanged("LanguageList");
			}
		}

		/// <summary>
		/// Besides returning the list, this assigns the languageList field directly without a
		/// notification. Calling it again replaces the list while CurrentLanguage still points at
		/// an entry from the old one.
		/// </summary>
		public ObservableCollection<LanguageViewModel> LoadLanguageDropDown() {

			languageList = new ObservableCollection<LanguageViewModel>();

			LanguageViewModel language = new LanguageViewModel();
			language.Culture = "en-US";
			language.Name = "English(US)";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "fr-FR";
			language.Name = "French(France)";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "de-DE";
			language.Name = "German";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "es-ES";
			language.Name = "Spanish";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "en-GB";
			language.Name = "English(UK)";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "fr-CA";
			language.Name = "French(Canada)";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "ja-JP";
			language.Name = "Japanese";
			languageList.Add(language);

			language = new LanguageViewModel();
			language.Culture = "ru-RU";
			language.Name = "Russian";
			languageList.Add(language);

			return languageList;
		}

		LanguageViewModel currentLanguage = null;
		public LanguageViewModel CurrentLanguage {
			get {
				return currentLanguage;
			}
			set {
				if (currentLanguage != value) {
					// Convert.ToString returns an empty string for a null object, so an empty
					// prevLanguage marks the first assignment. In that case the culture is not
					// compared, and no registry write or restart can follow.
					string prevLanguage = Convert.ToString(currentLanguage);
					var prevLanguageCulture = (prevLanguage != "") ? currentLanguage.Culture : "";
					if (currentLanguage != null) {
						currentLanguage.IsSelected = false;
					}
					currentLanguage = value;
					if (currentLanguage != null) {
						// The culture is persisted only when a previous language existed and the
						// culture code differs. If WriteReg reports success, a Restart value of
						// true is stored under the current-user key and the process is killed, so
						// the new culture is read by the constructors on the next start. If
						// WriteReg returns false, only the in-memory selection changes.
						if (prevLanguage != "" && prevLanguageCulture != currentLanguage.Culture) {
							if (SelectedCulture.WriteReg(new SelectedCulture { cul = currentLanguage.Culture })) {
								var writer = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Elmetec\\ElmetecLink");
								writer.SetValue("Restart", true);
								System.Diagnostics.Process.GetCurrentProcess().Kill();
								System.Windows.Application.Current.Shutdown();
							}
						}
						currentLanguage.IsSelected = true;
					}
					OnPropertyChanged("CurrentLanguage");
				}
			}
		}

		/// <summary>
		/// One icon-size choice with a display name, a Value and a FontSize. The Name setter raises
		/// no notification, so renaming does not update the UI.
		/// </summary>
		public class IconSizeViewModel : ViewModelBase {
			string name;
			public string Name {
				get {
					return name;
				}
				set {
					if (name != value) {
						name = value;
					}
				}
			}
			/// <summary>
			/// Returns the shared instance from SharedUIMain.Inst, which is not necessarily the
			/// CommonViewModel that holds this item.
			/// </summary>
			public CommonViewModel CommonVM {
				get {
					return SharedUIMain.Inst.CommonVM;
				}
			}
			public double FontSize { get; set; }
			public double Value { get; set; }
			
			bool isSelected;
			public bool IsSelected {
				get {
					return isSelected;
				}
				set {
					if (isSelected != value) {
						isSelected = value;
						OnPropertyChanged("IsSelected");
					}
				}
			}
		}
		ObservableCollection<IconSizeViewModel> iconSizeList;
        [DataMember]
        public ObservableCollection<IconSizeViewModel> IconSizeList {
            get {
                if (iconSizeList == null) {
					ResourceManager miscRes = new ResourceManager("Dorvevik.Resources.Misc.Misc", Assembly.GetEntryAssembly());
					var sCulture = SelectedCulture.ReadReg();
					iconSizeList = new ObservableCollection<IconSizeViewModel>();
					iconSizeList.Add(new IconSizeViewModel { Name = miscRes.GetString("strLarge", sCulture), IsSelected = true, Value = 1.0, FontSize = 11 });
					iconSizeList.Add(new IconSizeViewModel { Name = miscRes.GetString("strMedium", sCulture), IsSelected = false, Value = 0.875 , FontSize = 10});
					iconSizeList.Add(new IconSizeViewModel { Name = miscRes.GetString("strSmall", sCulture), IsSelected = false, Value = 0.75, FontSize = 9 });
                    CurrentIconSize = iconSizeList[0];
                }
                return iconSizeList;
            }
            // The last item flagged IsSelected becomes current. If no item is flagged,
            // CurrentIconSize keeps pointing at its old object, which may not be in the new list.
            set {
                iconSizeList = value;
                foreach (var iconSize in iconSizeList) {
                    if (iconSize.IsSelected) {
                        CurrentIconSize = iconSize;
                    }
                }
                OnPropertyChanged("IconSizeList");
            }
        }
        IconSizeViewModel currentIconSize;
        /// <summary>
        /// Keeps exactly the current item flagged: the old one is cleared before the new one is
        /// set. Assigning null clears the flag without choosing another item.
        /// </summary>
        public IconSizeViewModel CurrentIconSize {
            get {
                return currentIconSize;
            }
            set {
                if (currentIconSize != value) {
                    if (currentIconSize != null) {
                        currentIconSize.IsSelected = false;
                    }
                    currentIconSize = value;
                    if (currentIconSize != null) {
                        currentIconSize.IsSelected = true;
                    }
                    OnPropertyChanged("CurrentIconSize");
                }
            }
        }
		/// <summary>
		/// ShowPower, ShowAFP and the Dock flags notify on every assignment and leave
		/// Profiles.IsDirty untouched.
		/// </summary>
		bool showPower = false;
		[DataMember]
		public bool ShowPower {
			get {
				return showPower;
			}
			set {
				showPower = value;
				OnPropertyChanged("ShowPower");
			}
		}
		bool showAFP;
        [DataMember]
        public bool ShowAFP {
            get {
                return showAFP;
            }
            set {
                showAFP = value;
                OnPropertyChanged("ShowAFP");
            }
        }
        /// <summary>
        /// The property and its backing field below both carry DataMember, so each dock flag is
        /// written twice, under its capitalized and its lower-case name; data-contract names are
        /// case-sensitive, so the two do not collide.
        /// </summary>
        [DataMember]
        public bool DockAFP {
            get {
                return dockAFP;
            }
            set {
                dockAFP = value;
                OnPropertyChanged("DockAFP");
            }
        }
		[DataMember]
        bool dockAFP;
        [DataMember]
        public bool DockCPU {
            get {
                return dockCPU;
            }
            set {
                dockCPU = value;
                OnPropertyChanged("DockCPU");
            }
        }
        [DataMember]
        bool dockCPU;
        [DataMember]
        public bool DockConfig {
            get {
                return dockConfig;
            }
            set {
                dockConfig = value;
                OnPropertyChanged("DockConfig");
            }
        }
        [DataMember]
        bool dockConfig;
        /// <summary>
        /// WinLeft and WinTop are plain auto-properties that default to 0 and raise no
        /// notification.
        /// </summary>
        [DataMember]
        public double WinLeft {
            get;
            set;
        }
        [DataMember]
        public double WinTop {
            get;
            set;
        }
        /// <summary>
        /// Default height used until a saved size is loaded.
        /// </summary>
        double winHeight = 768;
		[DataMember]
        public double WinHeight {
            get {
                return winHeight;
            }
            set {
                winHeight = value;
                OnPropertyChanged("WinHeight");
            }
        }
        /// <summary>
        /// Default width used until a saved size is loaded.
        /// </summary>
        double winWidth = 1024;
		[DataMember]
        public double WinWidth {
            get {
                return winWidth;
            }
            set {
                winWidth = value;
                OnPropertyChanged("WinWidth");
            }
        }
        /// <summary>
        /// Defaults to WindowState.Normal, the enum's zero value.
        /// </summary>
        WindowState winState;
        [DataMember]
        public WindowState WinState {
            get {
                return winState;
            }
            set {
                winState = value;
                OnPropertyChanged("WinState");
            }
        }
		/// <summary>
		/// The device whose Parameter dictionary DisableOCP writes to. It may be null, in which
		/// case DisableOCP changes only locally.
		/// </summary>
		[DataMember]
		public Model PowerDevice { get; set; }
		/// <summary>
		/// Starts Collapsed, and the setter notifies only on a change.
		/// </summary>
		Visibility showMultirail = Visibility.Collapsed;
		public Visibility ShowMultirail {
			get {
				return showMultirail;
			}
			set {
				if(value != showMultirail) {
					showMultirail = value;
					OnPropertyChanged("ShowMultirail");
				}
			}
		}
		/// <summary>
		/// The exact type check skips any subclass of RPMDeviceViewModel, unlike an "is" test. Only
		/// devices in AllDeviceList are visited.
		/// </summary>
		public void FixCustomCurveInformation() {
			foreach(var dvm in AllDeviceList) {
				if(dvm.GetType() == typeof(RPMDeviceViewModel)) {
					RPMDeviceViewModel rpmVM = (RPMDeviceViewModel)dvm;
					rpmVM.FixCustomCurveInformation();
				}
			}
		}
		#region Constructors

		/// <summary>
		/// Set only by the constructor that takes a list. It stays null when the parameterless
		/// constructor is used.
		/// </summary>
		internal List<Model> deviceList;
		
		/// <summary>
		/// A data-contract serializer creates instances without running constructors or field
		/// initializers, so labels and field defaults such as disableOCP = -1 are set only when
		/// this class is built with new. Any change to the label loading must be made in both
		/// constructors.
		/// </summary>
		public CommonViewModel(List<Model> modList) {
			deviceList = modList;

			ResourceManager miscRes = new ResourceManager("Dorvevik.Resources.Misc.Misc", Assembly.GetEntryAssembly());
			ResourceManager systemRes = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
			ResourceManager optionRes = new ResourceManager("Dorvevik.Resources.Option.Option", Assembly.GetEntryAssembly());
			// Every label below uses this culture, read once, so a language change is only seen
			// after a restart.
			var sCulture = SelectedCulture.ReadReg();

			strSystem = miscRes.GetString("strSystem", sCulture);
			strGroups = miscRes.GetString("strGroups", sCulture);
			strGraph = miscRes.GetString("strGraph", sCulture);
			strPower = miscRes.GetString("strPower", sCulture);
			strOptions = miscRes.GetString("strOptions", sCulture);
			strGraphToolTip = miscRes.GetString("strGraphToolTip", sCulture);
			strGroupsToolTip = miscRes.GetString("strGroupsToolTip", sCulture);
			strConfiguration = miscRes.GetString("strConfiguration", sCulture);
			strCPULoad = miscRes.GetString("strCPULoad", sCulture);
			strAFPInfo = miscRes.GetString("strAFPInfo", sCulture);
			strProfile = miscRes.GetString("strProfile", sCulture);
			strSaveToolTip = miscRes.GetString("strSaveToolTip", sCulture);
			strIconSize = miscRes.GetString("strIconSize", sCulture);
			strChangeSystemImages = systemRes.GetString("strChangeSystemImages", sCulture);
			strChangeOrUplodSystemImage = systemRes.GetString("strChangeOrUplodSystemImage", sCulture);
			strOpenConfigurationPanel = systemRes.GetString("strOpenConfigurationPanel", sCulture);
			strDeviceModify = systemRes.GetString("strDeviceModify", sCulture);
			strSave = optionRes.GetString("strSave", sCulture);
			strCalEfficiency = systemRes.GetString("strCalEfficiency", sCulture);
			strEfficiency = systemRes.GetString("strEfficiency", sCulture);
			// Uses the System resource key "strPower", while strPower above comes from the Misc
			// resources.
			strPowerP = systemRes.GetString("strPower", sCulture);
			strPowerInMax = systemRes.GetString("strPowerInMax", sCulture);
			strPowerOutMax = systemRes.GetString("strPowerOutMax", sCulture);
			strResetMax = systemRes.GetString("strResetMax", sCulture);
			// ResourceManager.GetString returns null for a missing key, and concatenating null
			// with " : " yields just " : ". strPowerIn, strPowerOut and strEfficiencyTip end in
			// this separator, and strEfficiencyTip reuses the "strEfficiency" text.
			strPowerIn = systemRes.GetString("strPowerIn", sCulture) + " : ";
			strPowerOut = systemRes.GetString("strPowerOut", sCulture) + " : ";
			strEfficiencyTip = systemRes.GetString("strEfficiency", sCulture) + " : ";
			// The OCP label gets fixed English text appended after the localized part, so that
			// suffix is the same in every language.
			strOCP = systemRes.GetString("strOCP", sCulture) + " OCP (Multi-Rail Mode)";
		}

        /// <summary>
        /// Loads the same labels as the list constructor but leaves deviceList null.
        /// </summary>
        public CommonViewModel() {
			ResourceManager miscRes = new ResourceManager("Dorvevik.Resources.Misc.Misc", Assembly.GetEntryAssembly());
            ResourceManager systemRes = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
            ResourceManager optionRes = new ResourceManager("Dorvevik.Resources.Option.Option", Assembly.GetEntryAssembly());
			var sCulture = SelectedCulture.ReadReg();

			strSystem = miscRes.GetString("strSystem", sCulture);
            strGroups = miscRes.GetString("strGroups", sCulture);
            strGraph = miscRes.GetString("strGraph", sCulture);
            strPower = miscRes.GetString("strPower", sCulture);
            strOptions = miscRes.GetString("strOptions", sCulture);
            strGraphToolTip = miscRes.GetString("strGraphToolTip", sCulture);
            strGroupsToolTip = miscRes.GetString("strGroupsToolTip", sCulture);
            strConfiguration = miscRes.GetString("strConfiguration", sCulture);
            strCPULoad = miscRes.GetString("strCPULoad", sCulture);
            strAFPInfo = miscRes.GetString("strAFPInfo", sCulture);
            strProfile = miscRes.GetString("strProfile", sCulture);
            strSaveToolTip = miscRes.GetString("strSaveToolTip", sCulture);
            strIconSize = miscRes.GetString("strIconSize", sCulture);
            strChangeSystemImages = systemRes.GetString("strChangeSystemImages", sCulture);
            strChangeOrUplodSystemImage = systemRes.GetString("strChangeOrUplodSystemImage", sCulture);
            strOpenConfigurationPanel = systemRes.GetString("strOpenConfigurationPanel", sCulture);
            strDeviceModify = systemRes.GetString("strDeviceModify", sCulture);
            strSave = optionRes.GetString("strSave", sCulture);
            strCalEfficiency = systemRes.GetString("strCalEfficiency", sCulture);
            strEfficiency = systemRes.GetString("strEfficiency", sCulture);
            strPowerP = systemRes.GetString("strPower", sCulture);
            strPowerInMax = systemRes.GetString("strPowerInMax", sCulture);
            strPowerOutMax = systemRes.GetString("strPowerOutMax", sCulture);
            strResetMax = systemRes.GetString("strResetMax", sCulture);
            strPowerIn = systemRes.GetString("strPowerIn", sCulture) + " : ";
            strPowerOut = systemRes.GetString("strPowerOut", sCulture) + " : ";
            strEfficiencyTip = systemRes.GetString("strEfficiency", sCulture) + " : ";
            strOCP = systemRes.GetString("strOCP", sCulture) + " OCP (Multi-Rail Mode)";
        }
        #endregion
    }
}
