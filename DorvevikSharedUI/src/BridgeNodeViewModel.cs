/*
 * Holds the bindable state shared by a bridge and the nodes under it: identity, names, installed
 * and offered firmware versions, and a command that downloads a firmware image. Setting Version or
 * NewVersion recomputes UpdateStatus, which in turn sets IsEnabled. Each setter raises
 * OnPropertyChanged so that bound views refresh. A download first probes the update address with a
 * short request, then asks for a save path and fetches the file asynchronously.
 * WebClient_DownloadFileCompleted reports the result in an alert.
 */
using System;
using System.Net;
using System.Resources;
using System.Reflection;
using System.Windows;
using System.ComponentModel;

using Microsoft.Win32;
using Telerik.Windows.Controls;

using System.Globalization;

namespace Dorvevik.Shared.UI
{
	public abstract class BridgeNodeViewModel : ViewModelBase
	{
		private string devInfo = "";
		private string type = "";
		public string Information
		{
			get { return devInfo; }
			set { devInfo = value; OnPropertyChanged("Information"); }
		}
		public string DeviceType
		{
			get { return type; }
			set
			{
				// Write-once: a value is kept only while the field is still empty. After "Bridge"
				// is stored, a later "Node" is ignored and no change is raised; assigning ""
				// leaves the field open.
				if (type == "")
				{
					type = value;
					OnPropertyChanged("DeviceType");
				}
			}
		}

		private string name;
		private string channel;
		private Guid id;
		private Guid parent;
		private string version;
		private string newVersion;
		private int updateSize;
		private UpdateStatusType updateStatus;
		private bool isEnabled;
		private const string ROOT_WEB_ADDRESS = @"https://firmware.example/updates/";
		public string strDeviceInformation { get; set; }

		public BridgeNodeViewModel()
		{
			// The localized label is read once per instance, from a resource set in the entry
			// assembly, in the culture that SelectedCulture.ReadReg returns.
			ResourceManager resources = new ResourceManager("Dorvevik.Resources.Option.Option", Assembly.GetEntryAssembly());
			CultureInfo culture = SelectedCulture.ReadReg();
			strDeviceInformation = resources.GetString("strDeviceInformation", culture);
		}

		public string Name
		{
			get { return name; }
			set { name = value; OnPropertyChanged("Name"); }
		}

		public string Channel
		{
			get { return channel; }
			set { channel = value; OnPropertyChanged("Channel"); }
		}

		public Guid ID
		{
			get { return id; }
			set
			{
				// Notifies only on a real change, unlike Name or Channel, which notify on every
				// set.
				if (id != value)
				{
					id = value;
					OnPropertyChanged("ID");
				}
			}
		}

		public Guid Parent
		{
			get { return parent; }
			set
			{
				if (parent != value)
				{
					parent = value;
					OnPropertyChanged("Parent");
				}
			}
		}

		public string Version
		{
			get { return version; }
			set
			{
				version = value;
				// UpdateStatus and IsEnabled are refreshed and notified before the change to
				// Version itself is raised.
				UpdateUpdateStatus();
				OnPropertyChanged("Version");
			}
		}

		public string NewVersion
		{
			get { return newVersion; }
			set
			{
				newVersion = value;
				UpdateUpdateStatus();
				OnPropertyChanged("NewVersion");
			}
		}

		public int UpdateSize
		{
			get { return updateSize; }
			set { updateSize = value; OnPropertyChanged("UpdateSize"); }
		}

		public UpdateStatusType UpdateStatus
		{
			get { return updateStatus; }
			set
			{
				updateStatus = value;

				// Only UpdateAvailable sets IsEnabled to true; every other status clears it, so
				// IsEnabled follows the status each time this setter runs.
				if (updateStatus == UpdateStatusType.UpdateAvailable)
					this.IsEnabled = true;
				else
					this.IsEnabled = false;

				OnPropertyChanged("UpdateStatus");
			}
		}

		public bool IsEnabled
		{
			get { return isEnabled; }
			set
			{
				isEnabled = value;
				OnPropertyChanged("IsEnabled");
			}
		}

		private string fileName;
		public string FileName
		{
			get { return fileName; }
			set { fileName = value; OnPropertyChanged("FileName"); }
		}

		private RelayCommand downloadFirmwareCommand;

		public RelayCommand DownloadFirmwareCommand
		{
			get
			{
				// Created lazily on first read and reused afterwards; the command parameter is
				// ignored.
				return downloadFirmwareCommand ??
				 (downloadFirmwareCommand = new RelayCommand((object param) =>
				 {
					  DownloadFirmware();
				 }));
			}
		}

		private void DownloadFirmware()
		{
			try
			{
				string file = FileName;
				// Probes for the file with a 3 s timeout. If the file cannot be reached, an
				// exception skips the dialog and lands in the catch below.
				WebRequest webRequest = WebRequest.Create(ROOT_WEB_ADDRESS + file);
				webRequest.Timeout = 3000;
				webRequest.GetResponse().Close();

				SaveFileDialog saveDialog = new SaveFileDialog();
				saveDialog.FileName = file;
				saveDialog.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				saveDialog.DefaultExt = ".s19";
				saveDialog.Filter = "S19 files (.s19)|*.s19";

				// ShowDialog returns a nullable bool; only an explicit true starts the download,
				// and cancelling does nothing.
				if (saveDialog.ShowDialog().Value == true)
				{
					using (WebClient webClient = new WebClient())
					{
						// The result is reported through this handler, which runs after
						// DownloadFirmware has returned.
						webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
						webClient.DownloadFileAsync(new Uri(ROOT_WEB_ADDRESS + file), saveDialog.FileName);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure before the asynchronous download starts (probe, dialog or start)
				// shows the same alert and logs the message.
				DialogParameters dialogParameters = new DialogParameters();
				dialogParameters.Content = "Download Failed!";
				dialogParameters.Header = "Elmetec LINK";
				RadWindow.Alert(dialogParameters);
				SharedUIMain.Logging(@"Firmware Update: " + e.Message);
			}
		}

		private void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			try
			{
				// Error is null when the transfer finished without one; otherwise the same failure
				// alert as in DownloadFirmware is shown.
				if (e.Error == null)
				{
					DialogParameters dialogParameters = new DialogParameters();
					dialogParameters.Content = "Download Completed!";
					dialogParameters.Header = "Elmetec LINK";
					RadWindow.Alert(dialogParameters);
				}
				else
				{
					DialogParameters dialogParameters = new DialogParameters();
					dialogParameters.Content = "Download Failed!";
					dialogParameters.Header = "Elmetec LINK";
					RadWindow.Alert(dialogParameters);
				}
			}
			catch (Exception ex)
			{
				SharedUIMain.Logging(@"Firmware Update: " + ex.Message);
			}
		}

		private void UpdateUpdateStatus()
		{
			// With no offered version the status is Unknown, whatever Version holds. Otherwise
			// plain string equality decides: "1.2" against "1.2" gives UptoDate, while "1.2"
			// against "1.3", or a null Version, gives UpdateAvailable.
			if (NewVersion == null)
			{
				UpdateStatus = UpdateStatusType.Unknown;
			}
			else
			{
				if (Version == NewVersion)
				{
					UpdateStatus = UpdateStatusType.UptoDate;
				}
				else if (Version != NewVersion)
				{
					UpdateStatus = UpdateStatusType.UpdateAvailable;
				}
			}
		}
	}
}
