/*
 * Serves as the application-wide hub for the shared UI. A lazily created single instance sets up
 * serialization, loads or creates the common settings view model, and connects a message client.
 * Incoming models are merged into ModelList by Udid and republished as UpdateDataUIEvent.
 * UpdateDataBEEvent messages are forwarded back through the client. Init must run before any
 * update arrives, since it creates EventAggr, ModelList and the client; StopThreads ends the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;

using Dorvevik;
using Dorvevik.Shared.UI;
using ElmetecLink.NetSerializer;
using Telerik.Windows.Controls;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;

namespace Dorvevik.Shared.UI
{
	public class SharedUIMain : ViewModelBase, IHandle<UpdateDataBEEvent>
	{
		#region singleton
		static SharedUIMain inst;
		public static SharedUIMain Inst
		{
			get
			{
				if (inst == null) inst = new SharedUIMain();
				return inst;
			}
		}
		#endregion

		public static bool IsInit { get; set; }

		public static EventAggregator EventAggr { get; set; }
		MessageClient msgClient;
		public Profiles ProfileManager { get; set; }
		private CommonViewModel commonVM;

		public CommonViewModel CommonVM
		{
			get { return commonVM; }
			set { commonVM = value; OnPropertyChanged("CommonVM"); }
		}
		public List<Model> ModelList { get; set; }

		/// <summary>
		/// Snapshot of a model together with the time it was taken, copied through the Model copy
		/// constructor.
		/// </summary>
		internal struct ModelUpdate
		{
			public Model model;
			public DateTime updated;
			public ModelUpdate(Model m)
			{
				model = new Model(m);
				updated = DateTime.Now;
			}
		}

		private SharedUIMain()
		{
			// Construction fails if the custom font is not loaded, so the first access to Inst
			// throws in that case.
			if (!FontLibrary.IsLoaded) throw new Exception("Custom font could not be loaded!");

			Type[] customTypes = 
			{
				typeof(ParameterList),
				typeof(Model),
				typeof(TextObject),
				typeof(Model[]),
				typeof(Dictionary<Guid, Model>),
				typeof(Dictionary<Guid, double>),
				typeof(Dictionary<string, byte[]>),
			};

			// Registers the model types and collections with the serializer before any message is
			// handled.
			Serializer.Initialize(customTypes);
		}

		private void WatchdogThread()
		{
			Dictionary<Guid, ModelUpdate> dict = new Dictionary<Guid, ModelUpdate>();
			while (true)
			{
				Thread.Sleep(500);
				// After more than 10 s without a message, waits until no bootloader process is
				// running and then tries to start the hardware monitor; polling continues every
				// 0.5 s either way.
				if ((DateTime.Now - MessageHandler.LastUpdated).TotalMilliseconds > 10000)
				{
					Process[] bootloaders;
					while (true)
					{
						bootloaders = Process.GetProcessesByName("ElmetecLINK_Bootloader");
						if (bootloaders == null || bootloaders.Length == 0)
							break;
						Thread.Sleep(1000);
					}
					HardwareMonitor.StartHWMonitorProcess();
					Thread.Sleep(500);
					if (HardwareMonitor.GetHWMonitorProcessStatus("ElmetecLINK_HardwareMonitor") != "Running")
					{
						continue;
					}
				}
			}
		}


		public void Init()
		{
			EventAggr = new EventAggregator();
			ModelList = new List<Model>();

			ProfileManager = new Profiles();
			lock (Inst)
			{
				CommonVM = ProfileManager.Load();
				// The Fahrenheit curve fix-up runs only when the loaded settings show Fahrenheit.
				if (CommonVM != null && CommonVM.ShowTempFahrenheit)
				{
					CommonVM.FixCustomCurveInformation();
				}
			}

			// With no saved profile, starts fresh on ModelList. Otherwise the loaded model is
			// pointed at the same list, two panels are hidden, and modules are told to refresh.
			if (CommonVM == null)
			{
				CommonVM = new CommonViewModel(ModelList);
			}
			else
			{
				CommonVM.deviceList = ModelList;
				CommonVM.ShowOCP = Visibility.Hidden;
				CommonVM.ShowMultirail = Visibility.Collapsed;
				EventAggr.Publish(new UpdateModuleEvent());
			}

			CommonVM.NotifyManager = new Dorvevik.Shared.UI.Notify();
			CommonVM.ProfileManager = ProfileManager;
			CommonVM.Manager = new Common();
			CommonVM.Manager.AppStartup();

			// The client passes each incoming model to client_UpdateEvent; from here on, Handle
			// has a client to forward to until StopThreads clears it.
			msgClient = new MessageClient(client_UpdateEvent);
			EventAggr.Subscribe<UpdateDataBEEvent>(Handle);

			// Cleared last, so the setup above does not leave the profiles marked as changed.
			Profiles.IsDirty = false;
		}

		public Model FindModel(Guid dataID)
		{
			Model device = null;
			// Searches by Udid in parallel and returns the matching model, or null when none
			// matches.
			Parallel.ForEach(ModelList, (dev, loopState) =>
			{
				if (dev != null && dev.Udid == dataID)
				{
					device = dev;
					loopState.Break();
				}
			});
			return device;
		}

		public static void Logging(String str)
		{
		}

		internal static DeviceType GetDeviceType(Model dev)
		{
			// Falls back to DeviceType.Null when the model has no parameter list or no DeviceType
			// entry; a stored value is cast directly.
			DeviceType type = DeviceType.Null;
			if (dev.Parameter != null && dev.Parameter.ContainsKey("DeviceType"))
				type = (DeviceType)dev.Parameter["DeviceType"];
			return type;
		}

		internal static double TempCtoF(double temp)
		{
			// For example, 25 °C gives 25 × 1.8 + 32 = 77 °F, and TempFtoC reverses it: (77 − 32)
			// / 1.8 = 25.
			return temp * 1.8 + 32;
		}

		internal static double TempFtoC(double temp)
		{
			return (temp - 32) / 1.8;
		}

		void client_UpdateEvent(Model newData)
		{
			if (newData == null) return;

			// An unknown Udid adds the incoming object itself. A known one copies the data into
			// the existing instance, so references held elsewhere see the update. Either way, the
			// stored instance is published.
			var device = FindModel(newData.Udid);
			if (device == null)
			{
				ModelList.Add(newData);
				device = newData;
			}
			else
			{
				device.Copy(newData);
			}
			EventAggr.Publish(new UpdateDataUIEvent() { Data = device });
		}

		/// <summary>
		/// Called on exit: stops the connection to the hardware monitor that Init started.
		/// </summary>
		public void StopThreads()
		{
			// Stops and drops the client, after which Handle ignores further events.
			if (msgClient != null) msgClient.Stop();
			msgClient = null;
		}

		public void Handle(UpdateDataBEEvent message)
		{
			// Ignored before Init creates the client and after StopThreads clears it.
			if (msgClient != null) msgClient.Update(message.Data);
		}
	}
}
