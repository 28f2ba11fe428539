using System;
using System.Threading;
using System.Collections.ObjectModel;
using System.Timers;
using System.IO;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using System.Windows;
using System.Windows.Threading;

namespace Dorvevik.Bootloader
{
  /// <summary>
  /// Runs the update window: lists the controllers, polls the Commander's channel nodes once a
  /// second and runs the update on a background thread.
  /// </summary>
  public class FWUpdateViewModel : BaseViewModel
  {
    #region Private Members

    const double INTERVAL = 1000;
    const int TIMEOUT = 2000;
    private System.Timers.Timer mUpdateTimer = null;

    private bool isVersion1;
    // Whether polling is wanted: a tick still running or queued when an update starts or the window
    // closes neither polls nor restarts the timer. Changed and read under lock (mUpdateTimer).
    private bool isPolling;

    private SimpleIO stingrayUSB = null;
    private SimpleIO refreshUSB = null;

    private IIC_Bootloader IICNode = null;
    private USB_Bootloader USBBridge = null;
    private RefreshBootloader RefreshBridge = null;

    private ObservableCollection<DeviceInfo> mBridgeList = null;
    private DeviceInfo selectedNode;
    private string filePath;

    #endregion

    #region Private Commands

    private RelayCommand browseCommand;
    private RelayCommand cancelCommand;
    private RelayCommand closedCommand;
    private RelayCommand startCommand;

    #endregion

    #region Public UI Properties

    public event EventHandler RequestClose;

    #endregion

    #region Public UI Getters and Setters

    public ObservableCollection<DeviceInfo> BridgeList
    {
      get
      {
        if (mBridgeList == null)
        {
          mBridgeList = new ObservableCollection<DeviceInfo>();
        }

        return mBridgeList;
      }
    }

    public DeviceInfo SelectedNode
    {
      get
      {
        return selectedNode;
      }
      set
      {
        selectedNode = value;
        this.OnPropertyChanged("SelectedNode");
      }
    }
    public string FilePath
    {
      get
      {
        return filePath;
      }
      set
      {
        filePath = value;
        this.OnPropertyChanged("FilePath");
      }
    }
    private string statusText = "Status: ";
    public string StatusText
    {
      get
      {
        return statusText;
      }
      set
      {
        statusText = value;
        this.OnPropertyChanged("StatusText");
      }
    }
    private bool isEnabled = true;
    public bool IsEnabled
    {
      get
      {
        return isEnabled;
      }
      set
      {
        isEnabled = value;
        this.OnPropertyChanged("IsEnabled");
      }
    }
    private bool selectionEnabled = true;
    public bool SelectionEnabled
    {
      get
      {
        return selectionEnabled;
      }
      set
      {
        selectionEnabled = value;
        this.OnPropertyChanged("SelectionEnabled");
      }
    }

    #endregion

    #region Public Commands

    public RelayCommand BrowseCommand
    {
      get
      {
        if (this.browseCommand == null)
        {
          this.browseCommand = new RelayCommand((param) => { this.Browse(); });
        }

        return this.browseCommand;
      }
    }

    public RelayCommand CancelCommand
    {
      get
      {
        if (this.cancelCommand == null)
        {
          this.cancelCommand = new RelayCommand((param) => { this.Cancel(); });
        }

        return this.cancelCommand;
      }
    }

    public RelayCommand ClosedCommand
    {
      get
      {
        if (this.closedCommand == null)
        {
          this.closedCommand = new RelayCommand((param) => { this.Closed(); });
        }

        return this.closedCommand;
      }
    }

    public RelayCommand StartCommand
    {
      get
      {
        if (this.startCommand == null)
        {
          this.startCommand = new RelayCommand((param) => { this.Start(); });
        }

        return this.startCommand;
      }
    }

    #endregion

    #region Constructor

    public FWUpdateViewModel()
    {
      Init();
    }

    #endregion Constructor

    #region Private Functions
    /// <summary>
    /// Initialize the application.
    /// </summary>
    private void Init()
    {
      // Open the update timer
      mUpdateTimer = new System.Timers.Timer(INTERVAL);
      // Elapsed fires on a thread-pool thread, so OnTimerEvent moves the list refresh onto the
      // dispatcher.
      mUpdateTimer.Elapsed += OnTimerEvent;

      // Open the device.

      // Stingray
      stingrayUSB = new SimpleIO();
      stingrayUSB.Open(3074);

      // Refresh H80i/H100i
      refreshUSB = new SimpleIO();
      refreshUSB.Open(3076);

      // Find out if any devices are connected.
      if (stingrayUSB.IsConnected == true)
      {
        // Only a device opened as 3074 gets the eight channel nodes. Their channel numbers 0 to 7
        // match the slots UpdateDeviceList fills from ReadNodes.
        mUpdateTimer.Enabled = isPolling = true;
        BridgeList.Add(new DeviceInfo("Elmetec Commander", 255, Utils.DeviceType.StingRay));

        BridgeList[0].Children = new ObservableCollection<DeviceInfo>();
        BridgeList[0].Children.Add(new DeviceInfo("Channel 1", 0, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 2", 1, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 3", 2, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 4", 3, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 5", 4, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 6", 5, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 7", 6, Utils.DeviceType.NotPresent));
        BridgeList[0].Children.Add(new DeviceInfo("Channel 8", 7, Utils.DeviceType.NotPresent));
      }
      else
      {
        // If the Stingray V2 device didn't open try to open a Stingray V1 device.
        stingrayUSB.Open(3072);
        // A device opened as 3072 is handled as version 1. isVersion1 makes UpdateStingray enter
        // the bootloader through SendWithCRC, and this entry gets no children, so polling never
        // fills it.
        if (stingrayUSB.IsConnected == true)
        {
          mUpdateTimer.Enabled = isPolling = true;
          // Set up for Version1 Stingray.
          isVersion1 = true;
          stingrayUSB.SendWithCRC(new byte[] { 4 });
        }

        // The Commander entry is listed even when nothing is connected, so a unit already in its
        // bootloader can still be picked and flashed through UpdateStingray's else branch.
        BridgeList.Add(new DeviceInfo("Elmetec Commander", 255, Utils.DeviceType.StingRay));
      }

      // The H80i/H100i entry is listed either way; UpdateHydroRefresh reports it if it is not
      // connected.
      if (refreshUSB.IsConnected == true) { BridgeList.Add(new DeviceInfo("Elmetec H80i/H100i", 255, Utils.DeviceType.Refresh)); }
      else { BridgeList.Add(new DeviceInfo("Elmetec H80i/H100i", 255, Utils.DeviceType.Refresh)); }
      UpdateStatus("Ready");
    }
    /// <summary>
    /// Cancels the Update Fw window from being shown.
    /// </summary>
    private void Cancel()
    {
      // Throws NullReferenceException when nothing has subscribed to RequestClose.
      this.RequestClose(this, new EventArgs());
    }
    /// <summary>
    /// Called when the window is closed.
    /// </summary>
    private void Closed()
    {
      this.NotifyOnExit();
    }
    /// <summary>
    /// Gets the file path for the firmware file you want to flash.
    /// </summary>
    private void Browse()
    {
      Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
      openFileDialog.FileName = "FW";
      openFileDialog.DefaultExt = ".S19";
      openFileDialog.Filter = "S19 Files|*.S19";

      Nullable<bool> result = openFileDialog.ShowDialog();

      if (result == true)
      {
        FilePath = openFileDialog.FileName;
      }
    }
    /// <summary>
    /// Starts the firmware flashing process.
    /// </summary>
    private void Start()
    {
      // Create a thread to handle the update.
      Thread updater = new Thread(UpdaterThread) { Name = "Update Manager", IsBackground = true };
      // IsBackground lets the process end while this thread is still running, and it keeps the
      // window responsive during the transfer.
      updater.Start();
    }

    #endregion Private Functions

    #region Updater Threads

    private void UpdaterThread()
    {
      try
      {
        // FilePath and SelectedNode are read once here, so later changes in the window do not
        // switch the file or the target mid-update.
        var filePath = FilePath;
        if (String.IsNullOrEmpty(filePath)) { return; }

        if (SelectedNode == null) { return; }

        var node = SelectedNode;
        var channel = SelectedNode.Channel;

        if (node == null) { return; }

        var fileName = System.IO.Path.GetFileName(filePath);
        var extension = System.IO.Path.GetExtension(filePath);
        // Utils.CheckFileName decides per node type whether the file name and extension fit the
        // target. Nothing is sent to the device otherwise.
        if (!Utils.CheckFileName(node.Type, fileName, extension))
        {
          UpdateStatus("The Firmware file selected is not correct!");
          return;
        }

        UpdateStatus("Bootloader in process... Shutting off the computer before the update is completed could result in damage to the device. Ensure that you are not running on battery power, and that no other critical system operations are performed in the meantime.");

        switch (node.Type)
        {
          case Utils.DeviceType.StingRay:
            UpdateStingray(filePath, stingrayUSB);
            break;
          // Every channel node type, including Unknown and NotPresent, goes through the
          // Commander's IIC path on its channel.
          case Utils.DeviceType.Manta:
          case Utils.DeviceType.Conga:
          case Utils.DeviceType.Hydro:
          case Utils.DeviceType.Unknown:
          case Utils.DeviceType.NotPresent:
            UpdateIICBus(channel, filePath, stingrayUSB, node.Type, node.IsOldVersion);
            break;
          case Utils.DeviceType.Refresh:
            UpdateHydroRefresh(filePath, refreshUSB);
            break;
        }
      }
      catch (System.Exception ex)
      {
        UpdateStatus(ex.Message);
      }
      finally
      {
        // Runs on every exit path, including the early returns and thrown errors, so the buttons
        // and polling always come back.
        EnableButtonsAndTimer(true);
      }
    }

    private void UpdateStingray(string filePath, SimpleIO usb)
    {
      // Polling stops first so ReadNodes does not use the device during the update.
      EnableButtonsAndTimer(false);

      byte[] buffer;

      var updateMode = new SimpleIO();

      if (usb.IsConnected == true)
      {
        // Repeats the reset command every 250 ms until the update interface opens as 3073, for at
        // most 30 s. Version 1 units get the single byte through SendWithCRC; others get 254 first.
        DateTime start = DateTime.Now;
        do
        {
          // Set the Stingray into bootloader.
          if (isVersion1 == true) { usb.SendWithCRC(new byte[] { 117 }); }
          else { usb.Send(new byte[] { 254, 117 }); }
          // Open the update port.
          updateMode.Open(3073);
          // Check if the port opened.
          if (updateMode.IsConnected == false) { Thread.Sleep(250); }
        }
        while ((updateMode.IsConnected == false) && (DateTime.Now - start).TotalSeconds < 30);
      }
      else
      {
        // Open the forced bootloader mode, Stingray is in HID bootloader already.
        updateMode.Open(3073);
      }

      // Make sure we got something.
      if (updateMode.IsConnected == true)
      {
        // The reply to 73 must hold "HID Bootloader" in bytes 5 to 18 (14 characters). A null
        // reply or any other text stops here, before any flashing.
        buffer = updateMode.SendWithCRC(new byte[] { 73 });
        if (buffer != null)
        {
          var sid = System.Text.Encoding.ASCII.GetString(buffer, 5, 14);
          if (String.Compare("HID Bootloader", sid) != 0) { throw new System.Exception("Invalid ID returned"); }
          else { UpdateStatus("Identity confirmed"); }
        }
        else { throw new System.Exception("Failed to get ID"); }

        // This sleep is critical, if we try to communciate with an unready device it will fail.
        System.Threading.Thread.Sleep(1000);

        USBBridge = new USB_Bootloader(updateMode);
        USBBridge.OnStatusAlertEvent += StatusEventHandler;

        USBBridge.UpdateBridge(filePath);
        updateMode.Close();
      }
      else
      {
        throw new System.Exception("Elmetec Commander failed to reset.");
      }

      // Waits in 250 ms steps, for at most 30 s, for the Commander to come back. Reappearing as
      // 3074 is reported as an upgrade, and as 3072 as a downgrade. The 3072 kind has no channel
      // list, so its children are dropped and polling leaves it alone.
      DateTime backStart = DateTime.Now;
      while (true)
      {
        usb.Open(3074);
        if (usb.IsConnected == true)
        {
          isVersion1 = false;
          UpdateStatus("Bootloader upgrade complete.");
          break;
        }

        usb.Open(3072);
        if (usb.IsConnected == true)
        {
          isVersion1 = true;
          for (int i = 0; i < BridgeList.Count; ++i)
          {
            if (BridgeList[i].Name == "Elmetec Commander") { BridgeList[i].Children = null; }
          }
          UpdateStatus("Bootloader downgrade complete.");
          break;
        }
        if ((DateTime.Now - backStart).TotalSeconds > 30) { throw new System.Exception("Elmetec Commander did not come back after the update."); }
        Thread.Sleep(250);
      }
    }

    private void UpdateIICBus(byte deviceChannel, string fileName, SimpleIO usb, Utils.DeviceType devType, bool isOldVersion)
    {
      EnableButtonsAndTimer(false);

      if (usb != null)
      {
        try
        {
          IICNode = new IIC_Bootloader(usb, deviceChannel);
          IICNode.OnStatusAlertEvent += StatusEventHandler;
        }
        catch (System.Exception ex)
        {
          DialogParameters parameters = new DialogParameters();
          parameters.Content = ("Error: " + ex.Message);
          parameters.Header = "ElmetecLINK 2";
          RadWindow.Alert(parameters);
          SelectionEnabled = true;
          return;
        }
      }

      IICNode.UpdateNode(fileName, devType, isOldVersion);
    }

    private void UpdateHydroRefresh(string fileName, SimpleIO usb)
    {
      EnableButtonsAndTimer(false);

      RefreshBridge = new RefreshBootloader(usb);
      RefreshBridge.OnStatusAlertEvent += StatusEventHandler;

      if (usb.IsConnected == true)
        RefreshBridge.UpdateBridge(fileName);
      else
        UpdateStatus("H80i/H100i not connected!");
    }

    #endregion Updater Threads

    #region Utility Functions

    /// <summary>
    /// nodes[j] fills Children[j] for channels 1 to 8. AirFlow Pro and power supply nodes get a
    /// name but type Unknown, so picking one sends the update down the IIC path.
    /// </summary>
    private void UpdateDeviceList(SimpleIO usb)
    {
      if (usb == null || usb.IsConnected == false)
      {
        return;
      }
      // Create a holder for the nodes and get the whole list that is connected.
      var nodes = usb.ReadNodes();

      foreach (DeviceInfo bridge in this.BridgeList)
      {
        if (bridge.Type == Utils.DeviceType.StingRay)
        {
          // This return leaves the whole method, not just this entry, so entries after a Commander
          // without children are never visited.
          if (bridge.Children == null) { return; }

          for (var j = 0; j < 8; ++j)
          {
            var channel = "Channel " + (j + 1);
            switch (nodes[j])
            {
              case Utils.NodeType.ElmetecH80:
                bridge.Children[j].Name = channel + " : Elmetec H80";
                bridge.Children[j].Type = Utils.DeviceType.Hydro;
                break;

              case Utils.NodeType.ElmetecManta:
              case Utils.NodeType.IxriTixManta:
                bridge.Children[j].Name = channel + " : Elmetec Cooling Node";
                bridge.Children[j].Type = Utils.DeviceType.Manta;
                break;

              case Utils.NodeType.ElmetecConga:
              case Utils.NodeType.IxriTixConga:
                bridge.Children[j].Name = channel + " : Elmetec Lighting Node";
                bridge.Children[j].Type = Utils.DeviceType.Conga;
                break;

              case Utils.NodeType.ElmetecH100:
                bridge.Children[j].Name = channel + " : Elmetec H100";
                bridge.Children[j].Type = Utils.DeviceType.Hydro;
                break;

              case Utils.NodeType.ElmetecAFP:
                bridge.Children[j].Name = channel + " : Elmetec AirFlow Pro";
                bridge.Children[j].Type = Utils.DeviceType.Unknown;
                break;

              case Utils.NodeType.ElmetecPSU:
                bridge.Children[j].Name = channel + " : Elmetec Power Supply";
                bridge.Children[j].Type = Utils.DeviceType.Unknown;
                break;

              case Utils.NodeType.NotPresent:
                bridge.Children[j].Name = channel + " : No node present";
                bridge.Children[j].Type = Utils.DeviceType.NotPresent;
                break;

              default:
                bridge.Children[j].Name = channel + " : Unidentified Node";
                bridge.Children[j].Type = Utils.DeviceType.Unknown;
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds the "Status: " prefix. Off the UI thread the change is queued with BeginInvoke, so the
    /// worker never waits for the window.
    /// </summary>
    private void UpdateStatus(string text)
    {
      string statusText = "Status: " + text;

      //Update status for current thread
      if (Application.Current.Dispatcher.CheckAccess() == true)
      {
        StatusText = statusText;
      }
      else
      {
        Application.Current.Dispatcher.BeginInvoke(
          DispatcherPriority.Normal,
          new Action(() =>
          {
            StatusText = statusText;
          })
        );
      }
    }
    /// <summary>
    /// enables or disables all the buttons on the window.
    /// </summary>
    /// <param name="isEnable"></param>
    private void EnableButtonsAndTimer(bool isEnable)
    {
      IsEnabled = isEnable;
      SelectionEnabled = isEnable;
      // The timer follows the buttons: it is off for the whole update and comes back on in
      // UpdaterThread's finally. The lock waits for a poll that is running to end.
      lock (mUpdateTimer) { mUpdateTimer.Enabled = isPolling = isEnable; }
    }
    /// <summary>
    /// Called when the app is exiting to stop the update timer immediated and not wait for the thread to acknowledge it.
    /// </summary>
    private void NotifyOnExit()
    {
      //Halt the timer
      lock (mUpdateTimer) { mUpdateTimer.Enabled = isPolling = false; }
    }

    #endregion

    #region Events

    private void StatusEventHandler(object sender, Utils.StatusEventArgs e)
    {
      UpdateStatus(e.status);
    }

    /// <summary>
    /// Stopping the timer while a tick runs keeps a slow tick from overlapping the next one on the
    /// pool thread.
    /// </summary>
    void OnTimerEvent(object sender, ElapsedEventArgs e)
    {
      //Halt the timer
      mUpdateTimer.Stop();

      try
      {
        //Process the update
        if (Application.Current.Dispatcher.CheckAccess() == true)
        {
          lock (mUpdateTimer)
          {
            if (isPolling && stingrayUSB != null)
            {
              UpdateDeviceList(stingrayUSB);
            }
          }
        }
        else
        {
          Application.Current.Dispatcher.BeginInvoke(
          DispatcherPriority.Normal,
          new Action(() =>
          {
            lock (mUpdateTimer)
            {
              if (isPolling && stingrayUSB != null)
              {
                UpdateDeviceList(stingrayUSB);
              }
            }
          })
          );
        }
      }
      catch (System.Exception ex)
      {
        DialogParameters parameters = new DialogParameters();
        parameters.Content = ("Error: " + ex.Message);
        parameters.Header = "ElmetecLINK 2";
        RadWindow.Alert(parameters);
      }

      //Start the timer again, unless an update or the close turned polling off meanwhile.
      lock (mUpdateTimer) { if (isPolling) mUpdateTimer.Start(); }
    }

    #endregion
  }
}
