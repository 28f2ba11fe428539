/*
 * Turns backend device models into WPF view models and keeps them current. Handle queues each
 * UpdateDataUIEvent onto the UI dispatcher, where UpdateUIValues builds bridge and node entries
 * and, for devices, creates view models once and refreshes them on every later update. A node or
 * device model whose bridge or node entry does not exist yet is parked in deferred_models and
 * replayed when that parent arrives. New devices go through CreateDeviceVM, CreateGroupVM and
 * AddDeviceToGroupVM in that order, which sorts fans, pumps and LEDs into groups headed by a
 * temperature, power or load sensor, or into an ungrouped pool. All lists live on the shared
 * CommonViewModel; the class also raises reading alarms, sends notification mail over SMTP and
 * stores startup flags in the current user's registry.
 */
namespace Dorvevik.Shared.UI
{
    using Microsoft.Win32;
    using Dorvevik.SharedBackend;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using Telerik.Windows.Controls;

    /// <summary>
    /// Receives UpdateDataUIEvent through IHandle once the constructor has subscribed it; every
    /// view-model list it reads or changes belongs to CommonVM.
    /// </summary>
    public class Common : IHandle<UpdateDataUIEvent>
    {
        /// <summary>
        /// Held while GetDeviceVM, GetGroup, GetPowerVM and GetBridgeVM search their lists, so
        /// those lookups run one at a time.
        /// </summary>
        private object commonLock = new object();
        /// <summary>
        /// Root for the startup settings that AppStartup reads and writes, so the values sit under
        /// the current user's hive.
        /// </summary>
        private readonly RegistryKey rootKey = Registry.CurrentUser;
        /// <summary>
        /// Per hub, keyed by the device's Parent guid, a bitmask of temperature channels 0–3 whose
        /// reading was above 0.01 when their view was created. Bit n decides whether voltage
        /// channel n+4 of that hub gets a view model. It is static, so every Common instance shares
        /// it and it outlives any one instance.
        /// </summary>
        private static Dictionary<Guid, int> SeenAnyTempsOnAnyHub = new Dictionary<Guid, int>();        
        /// <summary>
        /// Sub-key path under rootKey that holds the StartWithWindows and ShowWindowOnStartup
        /// values.
        /// </summary>
        private readonly string appKeyPath = @"SOFTWARE\Elmetec\ElmetecLINK";
        /// <summary>
        /// Node and device models that arrived before their bridge or node entry existed. They are
        /// keyed by Udid, so a newer model of the same item replaces the parked one. UpdateUIValues
        /// replays a parent's children from here right after it handles that parent.
        /// </summary>
        private Dictionary<Guid, Model> deferred_models = new Dictionary<Guid, Model>();

        public Common()
        {
            // Subscribing here is what routes UpdateDataUIEvent messages to Handle; without it no
            // update reaches UpdateUIValues.
            SharedUIMain.EventAggr.Subscribe(this);
        }

        /// <summary>
        /// Shortcut to the shared view model, read on each call; the device, group, power and
        /// bridge lists, the group ID list and the unit flags all come from it.
        /// </summary>
        public CommonViewModel CommonVM
        {
            get
            {
                return SharedUIMain.Inst.CommonVM;
            }
        }

        private void CreateFakeList()
        {
            foreach (Model item in CommonVM.deviceList)
            {
                CreateDeviceVM(item, true);
                CreateGroupVM(item);
                AddDeviceToGroupVM(item);
            }
        }

        /// <summary>
        /// Picks the view-model kind from the device type and, for Temp, from the Group sub-type.
        /// Hub temperatures on channels 0–3 also set or clear their bit in SeenAnyTempsOnAnyHub.
        /// Hub channels 4 and up become voltage views only when the paired temperature channel has
        /// been seen above zero. Unknown device types create nothing. isInit is passed on to
        /// AddToDeviceLists, where it suppresses the UpdateModuleEvent.
        /// </summary>
        private void CreateDeviceVM(Model dev, bool isInit = false)
        {
            DeviceType devType = SharedUIMain.GetDeviceType(dev);

            switch (devType)
            {
                case DeviceType.Fan:
                case DeviceType.Pump:
                    CreateRPMDeviceVM(dev, devType, isInit);
                    break;

                case DeviceType.T0_Fan:
                case DeviceType.T0_Pump:
                    CreateRPMDeviceVMCalvelin(dev, devType, isInit);
                    break;

                case DeviceType.Power:
                    CreateTempDeviceVM(dev, devType, isInit, TempDeviceType.GPUPowerNode);
                    break;

                case DeviceType.Temp:
                    if (GetSubType(dev) == SubDeviceType.Hub)
                    {
                        // Channel is cast straight to int, so a hub device must carry an int
                        // Channel parameter.
                        int channel = (int)dev.Parameter["Channel"];
                        // Channels 4 and up are voltage inputs paired with temperature channels
                        // 0–3. For example, channel 6 becomes 2 and is tested against bit 2 (value
                        // 4) of the hub's mask.
                        if (channel >= 4)
                        {
                            channel -= 4;
                            // With no mask entry or a clear bit, no view model is made. A later
                            // update of this device finds none, and UpdateUIValues tries again, so
                            // the voltage view appears once its paired temperature view has been
                            // created with a reading above 0.01.
                            if (SeenAnyTempsOnAnyHub.ContainsKey(dev.Parent) &&
                                ((SeenAnyTempsOnAnyHub[dev.Parent]) & (1 << channel)) > 0)
                            {
                                CreateVoltageDeviceVM(dev, devType, isInit);
                            }
                        }
                        else
                        {
                            // The bit reflects the reading seen when this temperature view is
                            // created; later readings go through UpdateDeviceVM and leave the mask
                            // alone. Example: mask 0b0001 and channel 2 reading 31.5 gives mask
                            // 0b0101.
                            if (!SeenAnyTempsOnAnyHub.ContainsKey(dev.Parent))
                            {
                                SeenAnyTempsOnAnyHub.Add(dev.Parent, 0);
                            }
                            if (((double)dev.Value) > 0.01) // With lots of rounding and processing, this may not be exactly zero.
                            {
                                SeenAnyTempsOnAnyHub[dev.Parent] |= (1 << channel);
                            }
                            else
                            {
                                SeenAnyTempsOnAnyHub[dev.Parent] &= ~(1 << channel);
                            }
                            CreateTempDeviceVM(dev, devType, isInit, TempDeviceType.Temperature);
                        }
                    }
                    else if (GetSubType(dev) == SubDeviceType.Robbins)
                    {
                        CreateTempDeviceVM(dev, devType, isInit, TempDeviceType.CurrentSense12V);
                    }
                    else
                    {
                        CreateTempDeviceVM(dev, devType, isInit, TempDeviceType.Temperature);
                    }
                    break;

                case DeviceType.Led:
                case DeviceType.T0_Led:
                    CreateLEDDeviceVM(dev, devType, isInit);
                    break;
                case DeviceType.PMBus:
                    CreatePowerItemVM(dev, devType, isInit);
                    break;

                // Load devices are built inline from the reading, the optional Loads array and the
                // optional Controller guid.
                case DeviceType.Percent:
                    LoadDeviceViewModel loadVM = new LoadDeviceViewModel
                    {
                        Init = true,
                        ID = dev.Udid,
                        Name = dev.Name,
                        Device = dev,
                        Parent = dev.Parent,
                        Type = devType,
                        Value = (double)dev.Value,
                        Units = "%",
                    };
                    if (dev.Parameter.ContainsKey("Loads") == true)
                    {
                        loadVM.Values = (double[])dev.Parameter["Loads"];
                    }
                    if (dev.Parameter.ContainsKey("Controller") == true)
                    {
                        loadVM.Controller = (Guid)dev.Parameter["Controller"];
                    }
                    loadVM.SubType = GetSubType(dev);
                    AddToDeviceLists(loadVM, isInit);
                    break;
            }
        }

        /// <summary>
        /// Makes a group headed by each Power, Percent or Temp device, except hub voltage channels,
        /// and pulls into it any pooled device whose Controller names this device. Other types
        /// return without change. The group's integer ID is the lowest free number from
        /// GetNextGroupID, while GetGroup matches on the head device's ID.
        /// </summary>
        private void CreateGroupVM(Model dev)
        {
            DeviceType devType = SharedUIMain.GetDeviceType(dev);
            switch (devType)
            {
                case DeviceType.Power:
                case DeviceType.Percent:
                case DeviceType.Temp:

                    if (GetSubType(dev) == SubDeviceType.Hub)
                    {
                        // Hub channels 4 and up are voltages and never head a group.
                        if ((int)dev.Parameter["Channel"] >= 4)
                        {
                            return;
                        }
                    }
                    DeviceViewModel devVM = GetDeviceVM(dev.Udid);

					// Creates the sensor's view model when it is missing, with isInit false, so an
					// UpdateModuleEvent goes out for it.
					if(devVM == null)
					{
						 CreateDeviceVM(dev, false);
					}

                    GroupsItemViewModel newGroupVM = new GroupsItemViewModel();
                    // Registers the next free ID in groupIDList at once, so a second group made
                    // before this one is removed cannot get the same number.
                    newGroupVM.ID = this.AddGroupID(this.GetNextGroupID());
                    newGroupVM.TempDevice = devVM;
                    CommonVM.GroupsList.Add(newGroupVM);
                    // Walks a copy of the pool, so the pool may change while grouped devices are
                    // moved out of it.
                    foreach (DeviceViewModel groupItemDev in CommonVM.GroupsDeviceList.ToList())
                    {
                        Guid controllerID = Guid.Empty;
                        if (groupItemDev.Device.Parameter.ContainsKey("Controller"))
                        {
                            controllerID = (Guid)groupItemDev.Device.Parameter["Controller"];
                        }
                        // Pooled devices without a Controller, or with a Controller that names
                        // another sensor, stay in the pool.
                        if (controllerID == Guid.Empty || controllerID != dev.Udid)
                        {
                            continue;
                        }
                        groupItemDev.ModifyGroup(newGroupVM);
                    }
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Builds a fan or pump view from the device's reading and optional parameters. All set-up
        /// values are assigned while Init is true; only then is the view subscribed to the event
        /// aggregator and Init cleared. Any other type returns without adding anything. A zero or
        /// negative RPM marks the device in error, overriding the Detected flag.
        /// </summary>
        private void CreateRPMDeviceVM(Model dev, DeviceType devType, bool isInit)
        {
            switch (devType)
            {
                case DeviceType.Fan:
                case DeviceType.Pump:
                    RPMDeviceViewModel rpmVM = new RPMDeviceViewModel
                    {
                        Init = true,
                        ID = dev.Udid,
                        Name = dev.Name,
                        Type = devType,
                        Device = dev,
                        Parent = dev.Parent,
                        SubType = GetSubType(dev),
                        Value = (double)dev.Value,
                        Units = "RPM",
                    };
                    // Every view starts with a black background, the unhighlighted colour that
                    // ClearPreviousHighlight also restores.
                    rpmVM.BGColor = Colors.Black;
                    if (dev.Parameter.ContainsKey("Controller") == true)
                    {
                        rpmVM.Controller = (Guid)dev.Parameter["Controller"];
                    }
                    if (dev.Parameter.ContainsKey("Mode") == true)
                    {
                        rpmVM.Mode = (FanModeType)((int)dev.Parameter["Mode"]);
                    }
                    if (dev.Parameter.ContainsKey("TargetRpm") == true)
                    {
                        rpmVM.TargetRpm = (double)dev.Parameter["TargetRpm"];
                    }
                    if (dev.Parameter.ContainsKey("TargetPwm") == true)
                    {
                        rpmVM.TargetPwm = (double)dev.Parameter["TargetPwm"];
                    }
                    if (dev.Parameter.ContainsKey("MaxRpm") == true)
                    {
                        rpmVM.MaxRPM = (double)dev.Parameter["MaxRpm"];
                    }
                    if (dev.Parameter.ContainsKey("Detected") == true)
                    {
                        // Detected false is shown as Error; even when Detected is true, a zero
                        // reading below can still set Error.
                        rpmVM.Error = !((bool)dev.Parameter["Detected"]);
                    }
                    // If any one of the five set-point keys is present, all five are read, so
                    // devices are expected to send them as a set. Otherwise a CurveRpm array with
                    // at least five entries supplies the same five points.
                    if (dev.Parameter.ContainsKey("SpeedSP1") == true ||
                        dev.Parameter.ContainsKey("SpeedSP2") == true ||
                        dev.Parameter.ContainsKey("SpeedSP3") == true ||
                        dev.Parameter.ContainsKey("SpeedSP4") == true ||
                        dev.Parameter.ContainsKey("SpeedSP5") == true)
                    {
                        rpmVM.CustomRPM1 = (double)dev.Parameter["SpeedSP1"];
                        rpmVM.CustomRPM2 = (double)dev.Parameter["SpeedSP2"];
                        rpmVM.CustomRPM3 = (double)dev.Parameter["SpeedSP3"];
                        rpmVM.CustomRPM4 = (double)dev.Parameter["SpeedSP4"];
                        rpmVM.CustomRPM5 = (double)dev.Parameter["SpeedSP5"];
                    }
                    else if (dev.Parameter.ContainsKey("CurveRpm"))
                    {
                        double[] curveValueArr = (double[])dev.Parameter["CurveRpm"];
                        rpmVM.CustomRPM1 = curveValueArr[0];
                        rpmVM.CustomRPM2 = curveValueArr[1];
                        rpmVM.CustomRPM3 = curveValueArr[2];
                        rpmVM.CustomRPM4 = curveValueArr[3];
                        rpmVM.CustomRPM5 = curveValueArr[4];
                    }

                    // Temperature set points arrive in °C and pass through DisplayTemp, so they
                    // are stored in whichever unit is shown when the view is created.
                    if (dev.Parameter.ContainsKey("TempSP1") == true ||
                        dev.Parameter.ContainsKey("TempSP2") == true ||
                        dev.Parameter.ContainsKey("TempSP3") == true ||
                        dev.Parameter.ContainsKey("TempSP4") == true ||
                        dev.Parameter.ContainsKey("TempSP5") == true)
                    {
                        rpmVM.CustomTemp1 = DisplayTemp((double)dev.Parameter["TempSP1"]);
                        rpmVM.CustomTemp2 = DisplayTemp((double)dev.Parameter["TempSP2"]);
                        rpmVM.CustomTemp3 = DisplayTemp((double)dev.Parameter["TempSP3"]);
                        rpmVM.CustomTemp4 = DisplayTemp((double)dev.Parameter["TempSP4"]);
                        rpmVM.CustomTemp5 = DisplayTemp((double)dev.Parameter["TempSP5"]);
                    }
                    else if (dev.Parameter.ContainsKey("CurveTemp"))
                    {
                        double[] curveValueArr = (double[])dev.Parameter["CurveTemp"];
                        rpmVM.CustomTemp1 = DisplayTemp(curveValueArr[0]);
                        rpmVM.CustomTemp2 = DisplayTemp(curveValueArr[1]);
                        rpmVM.CustomTemp3 = DisplayTemp(curveValueArr[2]);
                        rpmVM.CustomTemp4 = DisplayTemp(curveValueArr[3]);
                        rpmVM.CustomTemp5 = DisplayTemp(curveValueArr[4]);
                    }

                    SharedUIMain.EventAggr.Subscribe(rpmVM);
                    rpmVM.Init = false;

                    // A stopped fan or pump (0 RPM) is always reported as an error on this path.
                    if (rpmVM.Value <= 0)
                    {
                        rpmVM.Error = true;
                    }
                    AddToDeviceLists(rpmVM, isInit);
                    // PSU fans are also listed in PowerDeviceList, in addition to the general
                    // lists.
                    if (rpmVM.SubType == SubDeviceType.PSU)
                    {
                        CommonVM.PowerDeviceList.Add(rpmVM);
                    }
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Same build as CreateRPMDeviceVM for the T0 fan and pump types, with six set points
        /// instead of five and a Statistics counter. Fans read their mode from Mode into
        /// FanModeTypeCalvelin, and pumps read it from ModePump into PumpModeType.
        /// </summary>
        private void CreateRPMDeviceVMCalvelin(Model dev, DeviceType devType, bool isInit)
        {
            switch (devType)
            {
                case DeviceType.T0_Fan:
                case DeviceType.T0_Pump:
                    RPMDeviceViewModelCalvelin rpmVM = new RPMDeviceViewModelCalvelin
                    {
                        Init = true,
                        ID = dev.Udid,
                        Name = dev.Name,
                        Type = devType,
                        Device = dev,
                        Parent = dev.Parent,
                        SubType = GetSubType(dev),
                        Value = (double)dev.Value,
                        Units = "RPM",
                    };
                    rpmVM.BGColor = Colors.Black;
                    if (dev.Parameter.ContainsKey("Controller") == true)
                    {
                        rpmVM.Controller = (Guid)dev.Parameter["Controller"];
                    }
                    if (devType == DeviceType.T0_Fan)
                    {
                        if (dev.Parameter.ContainsKey("Mode") == true)
                        {
                            rpmVM.Mode = (FanModeTypeCalvelin)((int)dev.Parameter["Mode"]);
                        }
                    }
                    else if (devType == DeviceType.T0_Pump)
                    {
                        if (dev.Parameter.ContainsKey("ModePump") == true)
                        {
                            rpmVM.ModePump = (PumpModeType)((int)dev.Parameter["ModePump"]);
                        }
                    }
                    if (dev.Parameter.ContainsKey("TargetRpm") == true)
                    {
                        rpmVM.TargetRpm = (double)dev.Parameter["TargetRpm"];
                    }
                    if (dev.Parameter.ContainsKey("TargetPwm") == true)
                    {
                        rpmVM.TargetPwm = (double)dev.Parameter["TargetPwm"];
                    }
                    if (dev.Parameter.ContainsKey("MaxRpm") == true)
                    {
                        rpmVM.MaxRPM = (double)dev.Parameter["MaxRpm"];
                    }
                    if (dev.Parameter.ContainsKey("Detected") == true)
                    {
                        rpmVM.Error = !((bool)dev.Parameter["Detected"]);
                    }
                    if (dev.Parameter.ContainsKey("Statistics") == true)
                    {
                        // Statistics is cast to int and shown as the timer value.
                        rpmVM.TimerValue = (int)dev.Parameter["Statistics"];
                    }
                    // Any one of the six keys triggers reading all six; the CurveRpm and CurveTemp
                    // fallbacks need at least six entries.
                    if (dev.Parameter.ContainsKey("SpeedSP1") == true ||
                        dev.Parameter.ContainsKey("SpeedSP2") == true ||
                        dev.Parameter.ContainsKey("SpeedSP3") == true ||
                        dev.Parameter.ContainsKey("SpeedSP4") == true ||
                        dev.Parameter.ContainsKey("SpeedSP5") == true ||
                        dev.Parameter.ContainsKey("SpeedSP6") == true)
                    {
                        rpmVM.CustomRPM1 = (double)dev.Parameter["SpeedSP1"];
                        rpmVM.CustomRPM2 = (double)dev.Parameter["SpeedSP2"];
                        rpmVM.CustomRPM3 = (double)dev.Parameter["SpeedSP3"];
                        rpmVM.CustomRPM4 = (double)dev.Parameter["SpeedSP4"];
                        rpmVM.CustomRPM5 = (double)dev.Parameter["SpeedSP5"];
                        rpmVM.CustomRPM6 = (double)dev.Parameter["SpeedSP6"];
                    }
                    else if (dev.Parameter.ContainsKey("CurveRpm"))
                    {
                        double[] curveValueArr = (double[])dev.Parameter["CurveRpm"];
                        rpmVM.CustomRPM1 = curveValueArr[0];
                        rpmVM.CustomRPM2 = curveValueArr[1];
                        rpmVM.CustomRPM3 = curveValueArr[2];
                        rpmVM.CustomRPM4 = curveValueArr[3];
                        rpmVM.CustomRPM5 = curveValueArr[4];
                        rpmVM.CustomRPM6 = curveValueArr[5];
                    }

                    if (dev.Parameter.ContainsKey("TempSP1") == true ||
                        dev.Parameter.ContainsKey("TempSP2") == true ||
                        dev.Parameter.ContainsKey("TempSP3") == true ||
                        dev.Parameter.ContainsKey("TempSP4") == true ||
                        dev.Parameter.ContainsKey("TempSP5") == true ||
                        dev.Parameter.ContainsKey("TempSP6") == true)
                    {
                        rpmVM.CustomTemp1 = DisplayTemp((double)dev.Parameter["TempSP1"]);
                        rpmVM.CustomTemp2 = DisplayTemp((double)dev.Parameter["TempSP2"]);
                        rpmVM.CustomTemp3 = DisplayTemp((double)dev.Parameter["TempSP3"]);
                        rpmVM.CustomTemp4 = DisplayTemp((double)dev.Parameter["TempSP4"]);
                        rpmVM.CustomTemp5 = DisplayTemp((double)dev.Parameter["TempSP5"]);
                        rpmVM.CustomTemp6 = DisplayTemp((double)dev.Parameter["TempSP6"]);
                    }
                    else if (dev.Parameter.ContainsKey("CurveTemp"))
                    {
                        double[] curveValueArr = (double[])dev.Parameter["CurveTemp"];
                        rpmVM.CustomTemp1 = DisplayTemp(curveValueArr[0]);
                        rpmVM.CustomTemp2 = DisplayTemp(curveValueArr[1]);
                        rpmVM.CustomTemp3 = DisplayTemp(curveValueArr[2]);
                        rpmVM.CustomTemp4 = DisplayTemp(curveValueArr[3]);
                        rpmVM.CustomTemp5 = DisplayTemp(curveValueArr[4]);
                        rpmVM.CustomTemp6 = DisplayTemp(curveValueArr[5]);
                    }

                    SharedUIMain.EventAggr.Subscribe(rpmVM);
                    rpmVM.Init = false;

                    if (rpmVM.Value <= 0)
                    {
                        rpmVM.Error = true;
                    }
                    AddToDeviceLists(rpmVM, isInit);
                    if (rpmVM.SubType == SubDeviceType.PSU)
                    {
                        CommonVM.PowerDeviceList.Add(rpmVM);
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Turns a hub voltage channel into a TempDeviceViewModel with volts as the unit. The raw
        /// value is scaled by 100, so 0.12 shows as 12 V, and UpdateDeviceVM applies the same scale
        /// to later readings. These views are not added to PowerDeviceList.
        /// </summary>
        private void CreateVoltageDeviceVM(Model dev, DeviceType devType, bool isInit)
        {
            TempDeviceViewModel tempVM = new TempDeviceViewModel
            {
                Init = true,
                ID = dev.Udid,
                Name = dev.Name,
                Type = devType,
                Device = dev,
                Parent = dev.Parent,
                SubType = GetSubType(dev),
                Value = 100 * (double)dev.Value, // Protright hub voltages are 0-->1
                Units = "V",
            };
            tempVM.BGColor = Colors.Black;

            SharedUIMain.EventAggr.Subscribe(tempVM);
            tempVM.Init = false;
            AddToDeviceLists(tempVM, isInit);
        }

        /// <summary>
        /// Builds a temperature-style view whose unit depends on tempType and the unit flags: W for
        /// GPU power nodes, A for 12 V current sensors, otherwise °C or °F. If neither temperature
        /// flag is set, Units is left unassigned. Unlike the RPM views, the reading is set after
        /// Init is cleared.
        /// </summary>
        private void CreateTempDeviceVM(Model dev, DeviceType devType, bool isInit, TempDeviceType tempType)
        {
            TempDeviceViewModel tempVM = new TempDeviceViewModel
            {
                Init = true,
                ID = dev.Udid,
                Name = dev.Name,
                Type = devType,
                Device = dev,
                Parent = dev.Parent,
                SubType = GetSubType(dev),
                TempType = tempType
            };
            if (tempType == TempDeviceType.GPUPowerNode)
            {
                tempVM.Units = "W";
            }
            else if (tempType == TempDeviceType.CurrentSense12V)
            {
                tempVM.Units = "A";
            }
            else if (CommonVM.ShowTempCelsius)
            {
                tempVM.Units = "°C";
            }
            else if (CommonVM.ShowTempFahrenheit)
            {
                tempVM.Units = "°F";
            }
            tempVM.BGColor = Colors.Black;

            SharedUIMain.EventAggr.Subscribe(tempVM);
            tempVM.Init = false;
            // The unit string decides the conversion, so W and A readings are never converted,
            // even when Fahrenheit is shown.
            tempVM.Value = (tempVM.Units == "°F") ? SharedUIMain.TempCtoF((double)dev.Value) : (double)dev.Value;
            AddToDeviceLists(tempVM, isInit);

            if (tempVM.SubType == SubDeviceType.PSU)
            {
                CommonVM.PowerDeviceList.Add(tempVM);
            }
        }

        /// <summary>
        /// Builds LED views for the plain and T0 LED types. The reading is a colour string parsed
        /// with ColorConverter, which throws on text it cannot parse. Colour and temperature arrays
        /// are used only at their exact lengths (four cycle colours, three temperature colours,
        /// three thresholds) and are ignored otherwise.
        /// </summary>
        private void CreateLEDDeviceVM(Model dev, DeviceType devType, bool isInit)
        {
            switch (devType)
            {
                case DeviceType.Led:
                    LEDDeviceViewModel ledVM = new LEDDeviceViewModel
                    {
                        Init = true,
                        ID = dev.Udid,
                        Name = dev.Name,
                        Type = devType,
                        Device = dev,
                        Parent = dev.Parent,
                        SubType = GetSubType(dev),
                        Value = (Color)ColorConverter.ConvertFromString((string)dev.Value),
                    };
                    ledVM.BGColor = Colors.Black;
                    if (dev.Parameter.ContainsKey("Controller") == true)
                    {
                        ledVM.Controller = (Guid)dev.Parameter["Controller"];
                    }
                    if (dev.Parameter.ContainsKey("CycleStep") == true)
                    {
                        string[] colorArr = (string[])dev.Parameter["CycleStep"];
                        if (colorArr != null && colorArr.Length == 4)
                        {
                            ledVM.Color0 = (Color)ColorConverter.ConvertFromString(colorArr[0]);
                            ledVM.Color1 = (Color)ColorConverter.ConvertFromString(colorArr[1]);
                            ledVM.Color2 = (Color)ColorConverter.ConvertFromString(colorArr[2]);
                            ledVM.Color3 = (Color)ColorConverter.ConvertFromString(colorArr[3]);
                        }
                    }
                    if (dev.Parameter.ContainsKey("TempColor_Rgb") == true)
                    {
                        string[] colorArr = (string[])dev.Parameter["TempColor_Rgb"];
                        if (colorArr != null && colorArr.Length == 3)
                        {
                            ledVM.ColdColor = (Color)ColorConverter.ConvertFromString(colorArr[0]);
                            ledVM.WarmColor = (Color)ColorConverter.ConvertFromString(colorArr[1]);
                            ledVM.HotColor = (Color)ColorConverter.ConvertFromString(colorArr[2]);
                        }
                    }
                    if (dev.Parameter.ContainsKey("TempColor_Temp") == true)
                    {
                        double[] valueArr = (double[])dev.Parameter["TempColor_Temp"];

                        if (valueArr != null && valueArr.Length == 3)
                        {
                            ledVM.ColdTemp = DisplayTemp(valueArr[0]);
                            ledVM.WarmTemp = DisplayTemp(valueArr[1]);
                            ledVM.HotTemp = DisplayTemp(valueArr[2]);
                        }
                    }
                    // Mode 2 becomes four-colour cycling. Otherwise, an enabled PulseEnable gives
                    // Normal with pulsing and leaves Cycling as it was. Any other mode is cast
                    // straight to LedModeType with two-colour cycling. Example: Mode 0 with
                    // PulseEnable false gives (LedModeType)0, PulseOn false and Cycling Two.
                    if (dev.Parameter.ContainsKey("Mode") == true)
                    {
                        int ledMode = (int)dev.Parameter["Mode"];
                        if (ledMode == 2)
                        {
                            ledVM.Mode = LedModeType.Cycling;
                            ledVM.Cycling = LedCyclingType.Four;
                        }
                        else if (dev.Parameter.ContainsKey("PulseEnable") == true && (bool)dev.Parameter["PulseEnable"] == true)
                        {
                            ledVM.Mode = LedModeType.Normal;
                            ledVM.PulseOn = true;
                        }
                        else
                        {
                            ledVM.PulseOn = false;
                            ledVM.Mode = (LedModeType)ledMode;
                            ledVM.Cycling = LedCyclingType.Two;
                        }
                    }
                    SharedUIMain.EventAggr.Subscribe(ledVM);
                    ledVM.Init = false;
                    AddToDeviceLists(ledVM, isInit);
                    break;
                // The T0 LED adds high-temperature, fade and throb settings plus their enable
                // switches, and its mode 2 maps to LedModeTypeCalvelin.Temperature.
                case DeviceType.T0_Led:
                    LEDDeviceViewModelCalvelin ledVMCalvelin = new LEDDeviceViewModelCalvelin
                    {
                        Init = true,
                        ID = dev.Udid,
                        Name = dev.Name,
                        Type = devType,
                        Device = dev,
                        Parent = dev.Parent,
                        SubType = GetSubType(dev),
                        Value = (Color)ColorConverter.ConvertFromString((string)dev.Value),
                    };
                    ledVMCalvelin.BGColor = Colors.Black;
                    if (dev.Parameter.ContainsKey("Controller") == true)
                    {
                        ledVMCalvelin.Controller = (Guid)dev.Parameter["Controller"];
                    }
                    if (dev.Parameter.ContainsKey("CycleStep") == true)
                    {
                        string[] colorArr = (string[])dev.Parameter["CycleStep"];
                        if (colorArr != null && colorArr.Length == 4)
                        {
                            ledVMCalvelin.Color0 = (Color)ColorConverter.ConvertFromString(colorArr[0]);
                            ledVMCalvelin.Color1 = (Color)ColorConverter.ConvertFromString(colorArr[1]);
                            ledVMCalvelin.Color2 = (Color)ColorConverter.ConvertFromString(colorArr[2]);
                            ledVMCalvelin.Color3 = (Color)ColorConverter.ConvertFromString(colorArr[3]);
                        }
                    }
                    if (dev.Parameter.ContainsKey("TempColor_Rgb") == true)
                    {
                        string[] colorArr = (string[])dev.Parameter["TempColor_Rgb"];
                        if (colorArr != null && colorArr.Length == 3)
                        {
                            ledVMCalvelin.ColdColor = (Color)ColorConverter.ConvertFromString(colorArr[0]);
                            ledVMCalvelin.WarmColor = (Color)ColorConverter.ConvertFromString(colorArr[1]);
                            ledVMCalvelin.HotColor = (Color)ColorConverter.ConvertFromString(colorArr[2]);
                        }
                    }
                    if (dev.Parameter.ContainsKey("TempColor_Temp") == true)
                    {
                        double[] valueArr = (double[])dev.Parameter["TempColor_Temp"];

                        if (valueArr != null && valueArr.Length == 3)
                        {
                            ledVMCalvelin.ColdTemp = DisplayTemp(valueArr[0]);
                            ledVMCalvelin.WarmTemp = DisplayTemp(valueArr[1]);
                            ledVMCalvelin.HotTemp = DisplayTemp(valueArr[2]);
                        }
                    }
                    if (dev.Parameter.ContainsKey("highTemp") == true)
                    {
                        ledVMCalvelin.HighTemp = (int)dev.Parameter["highTemp"];
                    }
                    if (dev.Parameter.ContainsKey("fadeThrobInt") == true)
                    {
                        ledVMCalvelin.FadeThrobInt = (int)dev.Parameter["fadeThrobInt"];
                    }
                    if (dev.Parameter.ContainsKey("throbSeq") == true)
                    {
                        ledVMCalvelin.ThrobSeq = (int)dev.Parameter["throbSeq"];
                    }
                    if (dev.Parameter.ContainsKey("isLightEnable") == true)
                    {
                        ledVMCalvelin.LightEnable = (bool)dev.Parameter["isLightEnable"];
                    }
                    if (dev.Parameter.ContainsKey("isHighTempEnable") == true)
                    {
                        ledVMCalvelin.HighTempEnable = (bool)dev.Parameter["isHighTempEnable"];
                    }
                    if (dev.Parameter.ContainsKey("isThrobEnable") == true)
                    {
                        ledVMCalvelin.ThrobEnable = (bool)dev.Parameter["isThrobEnable"];
                    }
                    if (dev.Parameter.ContainsKey("isFadeEnable") == true)
                    {
                        ledVMCalvelin.FadeEnable = (bool)dev.Parameter["isFadeEnable"];
                    }
                    if (dev.Parameter.ContainsKey("Mode") == true)
                    {
                        int ledMode = (int)dev.Parameter["Mode"];
                        if (ledMode == 2)
                        {
                            ledVMCalvelin.Mode = LedModeTypeCalvelin.Temperature;
                            ledVMCalvelin.Cycling = LedCyclingType.Four;
                        }
                        else if (dev.Parameter.ContainsKey("PulseEnable") == true && (bool)dev.Parameter["PulseEnable"] == true)
                        {
                            ledVMCalvelin.Mode = LedModeTypeCalvelin.Normal;
                            ledVMCalvelin.PulseOn = true;
                        }
                        else
                        {
                            ledVMCalvelin.PulseOn = false;
                            ledVMCalvelin.Mode = (LedModeTypeCalvelin)ledMode;
                            ledVMCalvelin.Cycling = LedCyclingType.Two;
                        }
                    }

                    SharedUIMain.EventAggr.Subscribe(ledVMCalvelin);
                    ledVMCalvelin.Init = false;
                    AddToDeviceLists(ledVMCalvelin, isInit);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Fills the power view's readings through UpdatePowerItems, then inserts it into PowerList
        /// in ascending order of Device.Value. A null model or view is ignored, which is how
        /// skipped peripheral rails end up with no entry. Only an insert made outside initial
        /// loading publishes UpdateModuleEvent.
        /// </summary>
        private void InsertPowerItemVM(Model dev, PowerItemViewModel powerVM, bool isInit)
        {
            if (dev == null || powerVM == null)
            {
                return;
            }

            UpdatePowerItems(dev, powerVM);
            bool inserted = false;

            // Device.Value is unboxed as int, so power models must carry an int value. The view
            // goes before the first entry with a strictly larger value, so equal values keep
            // arrival order. Example: with values 1, 3, 5 and a new 3, it is inserted at index 2,
            // before 5. A value larger than all is appended.
            int deviceValue = (int)powerVM.Device.Value;
            for (int i = 0; i < CommonVM.PowerList.Count; i++)
            {
                if (deviceValue < (int)CommonVM.PowerList[i].Device.Value)
                {
                    CommonVM.PowerList.Insert(i, powerVM);
                    inserted = true;
                    break;
                }
            }
            if (inserted == false)
            {
                CommonVM.PowerList.Add(powerVM);
            }
            powerVM.Init = false;
            if (isInit == false)
            {
                SharedUIMain.EventAggr.Publish(new UpdateModuleEvent() { DeviceID = powerVM.ID, Type = typeof(PowerItemViewModel) });
            }
        }

        /// <summary>
        /// Chooses the power view by the OriginalName parameter. Names containing PciE become OCP
        /// views, names containing Main become main-power views, and the rest are aux candidates.
        /// PciE is tested first. A missing OriginalName is treated as empty and falls to the aux
        /// branch.
        /// </summary>
        private void CreatePowerItemVM(Model dev, DeviceType devType, bool isInit)
        {
            PowerItemViewModel powerVM = null;
            string originalName = string.Empty;

            if (dev.Parameter.ContainsKey("OriginalName") == true)
            {
                originalName = (string)dev.Parameter["OriginalName"];
            }
            if (originalName.Contains("PciE") == true)
            {
                powerVM = new OcpPowerViewModel(dev);
            }
            else if (originalName.Contains("Main") == true)
            {
                // For a parent whose name starts with AX, the extra view gets PowerType Main and
                // is inserted before the main view. UpdateUIValues later finds it for the same
                // device through its PowerType.Main lookup.
                powerVM = new MainPowerViewModel(dev);

                powerVM.UpdateCharts();
                Model parentDev = SharedUIMain.Inst.FindModel(dev.Parent);
                if (parentDev.Name.StartsWith("AX") == true)
                {
                    // create second aux power for AX
                    AuxPowerViewModel auxVM = new AuxPowerViewModel(dev);
                    auxVM.PowerType = PowerType.Main;
                    InsertPowerItemVM(dev, auxVM, isInit);
                }
            }
            else
            {
                Model parentDev = SharedUIMain.Inst.FindModel(dev.Parent);
                // Aux views are made for AX parents and for rails whose upper-cased name lacks
                // PERIPHERAL; otherwise powerVM stays null and InsertPowerItemVM drops it.
                if (parentDev.Name.StartsWith("AX") == true ||
                    dev.Name.ToUpper().Contains("PERIPHERAL") == false)    // hack: integrated device is not listed - skipping those for now
                {
                    powerVM = new AuxPowerViewModel(dev);
                }
            }
            
            InsertPowerItemVM(dev, powerVM, isInit);
        }

        /// <summary>
        /// Places a newly created view into the group structure. Fans, pumps and LEDs join the
        /// group headed by their Controller sensor, or go to GroupsDeviceList when they have no
        /// Controller or that group does not exist yet; CreateGroupVM pulls them out later, when
        /// the sensor's group appears. Temperature and load views attach to their own group,
        /// matched by their own Udid. Exact type tests are used, so derived view types match
        /// neither branch.
        /// </summary>
        private void AddDeviceToGroupVM(Model dev)
        {
            DeviceViewModel targetDevice = GetDeviceVM(dev.Udid);

            if (targetDevice == null)
            {
                return;
            }

            if (targetDevice.GetType() == typeof(RPMDeviceViewModel) ||
                targetDevice.GetType() == typeof(LEDDeviceViewModel) ||
                targetDevice.GetType() == typeof(RPMDeviceViewModelCalvelin) ||
                targetDevice.GetType() == typeof(LEDDeviceViewModelCalvelin))
            {
                Guid newControllerID = Guid.Empty;
                GroupsItemViewModel targetGroup = null;
                if (dev.Parameter.ContainsKey("Controller"))
                {
                    newControllerID = (Guid)dev.Parameter["Controller"];
                }
                if (newControllerID != Guid.Empty)
                {
                    targetGroup = GetGroup(newControllerID);

                    if (targetGroup != null)
                    {
                        targetDevice.ModifyGroup(targetGroup);
                    }
                }

                if (newControllerID == Guid.Empty || targetGroup == null)
                {
                    CommonVM.GroupsDeviceList.Add(targetDevice);
                }
            }
            else if (targetDevice.GetType() == typeof(TempDeviceViewModel) ||
                     targetDevice.GetType() == typeof(LoadDeviceViewModel))
            {
                // GetGroup matches on the head device's ID, so this finds the group that
                // CreateGroupVM made for this sensor.
                GroupsItemViewModel targetGroup = GetGroup(dev.Udid);

				if (targetGroup != null)
				{
					 targetDevice.ModifyGroup(targetGroup);
				}
            }
        }

        /// <summary>
        /// Every device view goes into both AllDeviceList and CanvasDeviceList. During initial
        /// loading (isInit true), no UpdateModuleEvent is published; later creations announce the
        /// new view with its concrete type.
        /// </summary>
        internal void AddToDeviceLists(DeviceViewModel devVM, bool isInit = false)
        {
            if (devVM.SubType == SubDeviceType.CPU)
            {
                Console.WriteLine("New CPU Device");
            }
            CommonVM.AllDeviceList.Add(devVM);
            CommonVM.CanvasDeviceList.Add(devVM);
            if (isInit == false)
            {
                SharedUIMain.EventAggr.Publish(new UpdateModuleEvent() { DeviceID = devVM.ID, Type = devVM.GetType() });
            }
        }

        /// <summary>
        /// Gives an ungrouped temperature view its own group, disabled at first, and takes the view
        /// out of the pool. A view already in a group is left alone.
        /// </summary>
        public void AddNewGroup(TempDeviceViewModel tempVM)
        {
            if (tempVM.Group != null)
            {
                return;
            }
            GroupsItemViewModel newGroupVM = new GroupsItemViewModel();
            newGroupVM.ID = this.AddGroupID(this.GetNextGroupID());
            newGroupVM.TempDevice = tempVM;
            tempVM.Group = newGroupVM;
            tempVM.GroupEnabled = false;
            this.CommonVM.GroupsList.Add(newGroupVM);
            if (CommonVM.GroupsDeviceList.Contains(tempVM))
            {
                CommonVM.GroupsDeviceList.Remove(tempVM);
            }
        }

        /// <summary>
        /// Looks in AllDeviceList first and then in PowerList, so power items are found too;
        /// returns null if neither holds the ID.
        /// </summary>
        public DeviceViewModel GetDeviceVM(Guid devID)
        {
            lock (commonLock)
            {
                DeviceViewModel devVM = CommonVM.AllDeviceList.FirstOrDefault(d => d.ID == devID);
                if (devVM == null)
                {
                    devVM = CommonVM.PowerList.FirstOrDefault(d => d.ID == devID);
                }
                return devVM;
            }
        }

        /// <summary>
        /// groupID is the head sensor's device ID, not the integer group number from
        /// GetNextGroupID.
        /// </summary>
        public GroupsItemViewModel GetGroup(Guid groupID)
        {
            lock (commonLock)
            {
                return CommonVM.GroupsList.FirstOrDefault(g => g.TempDevice.ID == groupID);
            }
        }

        public PowerItemViewModel GetPowerVM(Guid devID)
        {
            lock (commonLock)
            {
                return CommonVM.PowerList.FirstOrDefault(p => p.ID == devID);
            }
        }
        public BridgeViewModel GetBridgeVM(Guid devID)
        {
            lock (commonLock)
            {
                return CommonVM.BridgeList.FirstOrDefault(b => b.ID == devID);
            }
        }

        /// <summary>
        /// Returns the first backend model with the given Udid, or null when the device list is
        /// missing or has no match.
        /// </summary>
        public Model GetModel(Guid dataID)
        {
            if (CommonVM.deviceList == null)
            {
                return null;
            }
            List<Model> devList = CommonVM.deviceList.Where(d => d.Udid == dataID).ToList();
            if (devList.Count == 0 || devList == null)
            {
                return null;
            }
            return devList.First();
        }

        /// <summary>
        /// Requires a "Group" parameter. "NewCooling" counts only when "DeviceType" is Pump. Any
        /// unknown group gives None when "DeviceType" is Pump and Default otherwise.
        /// </summary>
        public SubDeviceType GetSubType(Model dev)
        {
            // Group must be present and must be a string. A null value matches no case and takes
            // the default branch. DeviceType must be an int for the NewCooling and default
            // branches.
            string strType = (string)dev.Parameter["Group"];
            switch (strType)
            {
                case "AFP":
                    return SubDeviceType.AFP;
                case "CPU":
                    return SubDeviceType.CPU;
                case "GPU":
                    return SubDeviceType.GPU;
                case "PSU":
                    return SubDeviceType.PSU;
                case "HDD":
                    return SubDeviceType.HDD;
                case "Old":
                    return SubDeviceType.Old;
                case "Hub":
                    return SubDeviceType.Hub;
                case "Robbins":
                    return SubDeviceType.Robbins;
                case "T0":
                    return SubDeviceType.T0;
                case "None":
                    return SubDeviceType.None;
                case "NewCooling":
                    if ((int)dev.Parameter["DeviceType"] == (int)DeviceType.Pump)
                    {
                        return SubDeviceType.NewCooling;
                    }
                    break;
                default:
                    if ((int)dev.Parameter["DeviceType"] == (int)DeviceType.Pump)
                    {
                        return SubDeviceType.None;
                    }
                    break;
            }
			return SubDeviceType.Default;
        }

        /// <summary>
        /// Puts a view into a group or, with a null group, into the ungrouped pool. It then points
        /// the view's Controller at the group's head sensor, or at Guid.Empty, and sets its Group.
        /// Temp, Power and Percent views are never added to ItemsList, since they head groups
        /// rather than belong to them. With isDragDrop true, the list changes are skipped and only
        /// Controller and Group are set.
        /// </summary>
        internal void AddDeviceVMToGroupList(DeviceViewModel devVM, GroupsItemViewModel group, bool isDragDrop = false)
        {
            if (isDragDrop == false)
            {
                // A view already in the group's ItemsList is not added again.
                if (group != null && !group.ItemsList.Contains(devVM))
                {
                    if (devVM.Type != DeviceType.Temp && devVM.Type != DeviceType.Power && devVM.Type != DeviceType.Percent)
                    {
                        group.ItemsList.Add(devVM);
                    }
                }
                else if (group == null)
                {
                    CommonVM.GroupsDeviceList.Add(devVM);
                }
            }
            // The T0 fan branch does not return, but none of the later exact-type tests can match
            // it, so nothing further happens.
            if (devVM.GetType() == typeof(RPMDeviceViewModelCalvelin))
            {
                RPMDeviceViewModelCalvelin rpmDevice = (RPMDeviceViewModelCalvelin)devVM;
                if (group == null)
                {
                    rpmDevice.Controller = Guid.Empty;
                }
                else
                {
                    rpmDevice.Controller = group.TempDevice.ID;
                }
                rpmDevice.Group = group;
            }
            if (devVM.GetType() == typeof(RPMDeviceViewModel))
            {
                RPMDeviceViewModel rpmDevice = (RPMDeviceViewModel)devVM;
                if (group == null)
                {
                    rpmDevice.Controller = Guid.Empty;
                }
                else
                {
                    rpmDevice.Controller = group.TempDevice.ID;
                }
                rpmDevice.Group = group;
                return;
            }
            if (devVM.GetType() == typeof(LEDDeviceViewModel))
            {
                LEDDeviceViewModel ledDevice = (LEDDeviceViewModel)devVM;
                if (group == null)
                {
                    ledDevice.Controller = Guid.Empty;
                }
                else
                {
                    ledDevice.Controller = group.TempDevice.ID;
                }
                ledDevice.Group = group;
                return;
            }
            if (devVM.GetType() == typeof(LEDDeviceViewModelCalvelin))
            {
                LEDDeviceViewModelCalvelin ledDevice = (LEDDeviceViewModelCalvelin)devVM;
                if (group == null)
                {
                    ledDevice.Controller = Guid.Empty;
                }
                else
                {
                    ledDevice.Controller = group.TempDevice.ID;
                }
                ledDevice.Group = group;
                return;
            }
            // Load views get only a Group; they have no Controller to set.
            if (devVM.GetType() == typeof(LoadDeviceViewModel))
            {
                LoadDeviceViewModel loadDevice = (LoadDeviceViewModel)devVM;
                loadDevice.Group = group;
                return;
            }
            if (devVM.GetType() == typeof(TempDeviceViewModel))
            {
                TempDeviceViewModel tempDevice = (TempDeviceViewModel)devVM;
                if (group == null)
                {
                    tempDevice.Controller = Guid.Empty;
                }
                else
                {
                    tempDevice.Controller = group.TempDevice.ID;
                }
                tempDevice.Group = group;
            }
        }

        /// <summary>
        /// Reverses the list change of AddDeviceVMToGroupList unless isDragDrop is set, and clears
        /// the Controller of fan, pump, LED and temperature views. The Group property is not
        /// touched, and load views see only the list removal.
        /// </summary>
        internal void RemoveDeviceVMFromGroupList(DeviceViewModel devVM, GroupsItemViewModel group, bool isDragDrop = false)
        {
            if (isDragDrop == false)
            {
                if (group != null)
                {
                    group.ItemsList.Remove(devVM);
                }
                else
                {
                    CommonVM.GroupsDeviceList.Remove(devVM);
                }
            }
            if (devVM.GetType() == typeof(RPMDeviceViewModel))
            {
                ((RPMDeviceViewModel)devVM).Controller = Guid.Empty;
                return;
            }
            if(devVM.GetType() == typeof(RPMDeviceViewModelCalvelin))
            {
                ((RPMDeviceViewModelCalvelin)devVM).Controller = Guid.Empty;
                return;
            }
            if (devVM.GetType() == typeof(LEDDeviceViewModel))
            {
                ((LEDDeviceViewModel)devVM).Controller = Guid.Empty;
                return;
            }
            if (devVM.GetType() == typeof(LEDDeviceViewModelCalvelin))
            {
                ((LEDDeviceViewModelCalvelin)devVM).Controller = Guid.Empty;
                return;
            }
            if (devVM.GetType() == typeof(TempDeviceViewModel))
            {
                ((TempDeviceViewModel)devVM).Controller = Guid.Empty;
            }
        }

        /// <summary>
        /// Sets every device and power view's background back to black, skipping devVM so it keeps
        /// its highlight; a null devVM clears all of them. It works on a combined copy, so the
        /// view-model collections themselves are not enumerated by the parallel loop.
        /// </summary>
        public void ClearPreviousHighlight(DeviceViewModel devVM)
        {
            var allList = new List<DeviceViewModel>();
            allList.AddRange(CommonVM.AllDeviceList);
            allList.AddRange(CommonVM.PowerList);
            if (devVM == null)
            {
                Parallel.ForEach(allList, (dev) =>
                {
                        dev.BGColor = Colors.Black;

                });
                return;
            }
            Parallel.ForEach(allList, (dev) =>
            {
                    if (dev != devVM)
                    {
                        dev.BGColor = Colors.Black;
                    }

            });

        }

        /// <summary>
        /// Builds a plain message from a fixed sender and sends it through the server that
        /// MailSetup describes. true means the send was started: SendAsync returns at once, so
        /// delivery errors do not show in this result. false comes from a null address or from an
        /// exception while setting up or starting the client, such as a non-numeric port.
        /// </summary>
        public bool SendEmail(MailSetup server, string addr, string subject, string body)
        {
            MailMessage message = new MailMessage();
            if (addr == null)
            {
                return false;
            }
            message.From = new MailAddress("notifier@mailer.example", "ElmetecLink Notifier");
            // To.Add is outside the try, so a malformed address throws to the caller instead of
            // returning false.
            message.To.Add(addr);
            message.Body = body;
            message.Subject = subject;

            try
            {
                SmtpClient client = new SmtpClient(server.ServerAddress, int.Parse(server.ServerPort));
                if (server.UseSSL == true)
                {
                    client.EnableSsl = true;
                }
                // Credentials are set only when UserName is not the empty string.
                if (server.UserName != string.Empty)
                {
                    NetworkCredential credential = new NetworkCredential(server.UserName, server.PassWord);
                    client.UseDefaultCredentials = false;
                    client.Credentials = credential;
                }

                client.SendAsync(message, null);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With both arguments null, it loads the startup flags from the registry into CommonVM,
        /// with each defaulting to "True". With either argument given, it saves CommonVM's current
        /// flags; the argument values only select saving. CreateSubKey opens the key, or creates it
        /// on first use.
        /// </summary>
        internal void AppStartup(bool? isStartup = null, bool? isStartMin = null)
        {
            RegistryKey appKey = rootKey.CreateSubKey(appKeyPath);

            if (isStartup == null && isStartMin == null)
            {
                object objStartup = appKey.GetValue("StartWithWindows", "True");
                object objStartMin = appKey.GetValue("ShowWindowOnStartup", "True");
                CommonVM.WindowsStartup = Convert.ToBoolean(objStartup);
                // ShowWindowOnStartup is stored as the inverse of StartMinimized. StartMinimized
                // true is written as "False", and reading "False" back sets StartMinimized true.
                CommonVM.StartMinimized = !Convert.ToBoolean(objStartMin);
                return;
            }

            appKey.SetValue("StartWithWindows", CommonVM.WindowsStartup.ToString());
            appKey.SetValue("ShowWindowOnStartup", (!CommonVM.StartMinimized).ToString());
        }

        /// <summary>
        /// Returns the smallest positive integer not in groupIDList. The range covers 1 to Count+1,
        /// so with Count IDs in use at least one number is always free. Examples: {1, 2, 4} gives
        /// 3, {1, 2, 3} gives 4, and an empty list gives 1.
        /// </summary>
        public int GetNextGroupID()
        {
            int next = 1;

            if (CommonVM.groupIDList.Count > 0)
            {

                next = Enumerable
                    .Range(1, CommonVM.groupIDList.Count + 1)
                    .Except(CommonVM.groupIDList)
                    .First();
            }
            return next;
        }

        /// <summary>
        /// Records the ID as taken and returns it, so callers can write
        /// AddGroupID(GetNextGroupID()) in one step.
        /// </summary>
        public int AddGroupID(int ID)
        {
            CommonVM.groupIDList.Add(ID);
            return ID;
        }

        /// <summary>
        /// Frees the number for reuse by GetNextGroupID; List.Remove drops only the first copy and
        /// ignores unknown IDs.
        /// </summary>
        public void RemoveGroupID(int ID)
        {
            CommonVM.groupIDList.Remove(ID);
        }

        /// <summary>
        /// Applies one backend model to the view models according to its ModelType. Bridges and
        /// nodes build the hardware tree in BridgeList, devices create or refresh their views and
        /// run the alarm check, and an ALERT data item shows a dialog. A node or device whose
        /// parent entry does not exist yet is parked in deferred_models and replayed, recursively,
        /// when that parent is handled. Null input is ignored.
        /// </summary>
        internal void UpdateUIValues(Model dev)
        {
            if (dev == null)
            {
                return;
            }
            
            {
                BridgeViewModel bridgeVM = null;

                switch (dev.Type)
                {
                    case ModelType.Bridge:
                        // A bridge already in BridgeList is not rebuilt, and nothing about it is
                        // refreshed.
                        bridgeVM = GetBridgeVM(dev.Udid);
                        if (bridgeVM != null)
                        {
                            break;
                        }
                        bridgeVM = new BridgeViewModel();
                        bridgeVM.Name = dev.Name;
                        bridgeVM.ID = dev.Udid;
                        bridgeVM.Parent = dev.Parent;
                        if (dev.Parameter != null)
                        {
                            if (dev.Parameter.ContainsKey("Version"))
                            {
                                bridgeVM.Version = (string)dev.Parameter["Version"];
                            }
                        }
                        bridgeVM.Channel = "";

                        bridgeVM.DeviceType = "Bridge";
         
                        // When the last entry is a bridge with no nodes yet (its DeviceType is
                        // still Bridge), a blank PlaceHolder entry is added first, so two such
                        // bridges are never adjacent. A bridge's DeviceType becomes Node once a
                        // node is attached.
                        if(CommonVM.BridgeList.Count > 0 && CommonVM.BridgeList[CommonVM.BridgeList.Count-1].DeviceType == "Bridge")
                        {
                            BridgeViewModel placeholder = new BridgeViewModel();
                            placeholder.DeviceType = "PlaceHolder";
                            placeholder.Name = " ";
                            placeholder.Version = "";
                            placeholder.Channel = "";
                            CommonVM.BridgeList.Add(placeholder);
                        }

                        CommonVM.BridgeList.Add(bridgeVM);

                        {
                            // Children parked before this bridge existed are replayed now. Each is
                            // removed before the recursive call, and one that still cannot be
                            // placed is parked again; the ToList copy keeps the loop valid while
                            // the dictionary changes.
                            var deferred = deferred_models.Values.Where(d => d.Parent == dev.Udid).ToList();
                            foreach (Model m in deferred)
                            {
                                deferred_models.Remove(m.Udid);
                                UpdateUIValues(m);
                            }
                        }
                        break;
                    case ModelType.Node:
                        {
                            bool isNewNode = false;

                            // Nodes hang directly under a bridge; without the bridge entry, the
                            // node waits in deferred_models.
                            bridgeVM = GetBridgeVM(dev.Parent);

                            if (bridgeVM == null)
                            {
                                deferred_models[dev.Udid] = dev;
                                break;
                            }

                            NodeViewModel nodeVM = bridgeVM.GetNodeVM(dev.Udid);

                            if (nodeVM == null)
                            {
                                isNewNode = true;

                                nodeVM = new NodeViewModel();
                                nodeVM.Name = dev.Name;
                                nodeVM.ID = dev.Udid;
                                nodeVM.Parent = dev.Parent;
                            }

                            if (dev.Parameter.ContainsKey("Info"))
                            {
                                // Info is a compressed string, and Compression.Decompress turns it
                                // into the node's information text on every update.
                                nodeVM.Information = Compression.Decompress((string)dev.Parameter["Info"]);
                            }
                            // Value is a zero-based channel index shown one-based, so 0 becomes
                            // "1"; a negative value means no channel and shows empty text.
                            nodeVM.Channel = ((int)dev.Value >= 0) ? ((int)dev.Value + 1).ToString() : "";

                            // Both flags only ever switch on: once any node reports a PSU NodeID
                            // or an Airflow name, ShowPower or ShowAFP stays true from then on in
                            // this code.
                            CommonVM.ShowPower |= (dev.Parameter.ContainsKey("NodeID") && (TextObject)dev.Parameter["NodeID"] == TextObject.PowerSupplyUnit);
                            CommonVM.ShowAFP   |= nodeVM.Name.Contains("Airflow");

                            if (dev.Parameter != null)
                            {
                                if (dev.Parameter.ContainsKey("Version"))
                                {
                                    nodeVM.Version = (string)dev.Parameter["Version"];
                                }
                            }
                            // Marks the bridge as having nodes, which stops a placeholder being
                            // inserted after it.
                            bridgeVM.DeviceType = "Node";
                            if (isNewNode)
                            {
                                bridgeVM.NodeList.Add(nodeVM);
                            }

                            {
                                // Devices parked because this node was missing are replayed now,
                                // in the same way as for bridges.
                                var deferred = deferred_models.Values.Where(d => d.Parent == dev.Udid).ToList();
                                foreach (Model m in deferred)
                                {
                                    deferred_models.Remove(m.Udid);
                                    UpdateUIValues(m);
                                }
                            }
                        }
                        break;
                    case ModelType.Device:
                        {
                            // A device's bridge is found through its node model's Parent. If the
                            // node model is missing, bridgeVM stays null, so the condition below
                            // short-circuits before node.Udid is read.
                            Model node = SharedUIMain.Inst.FindModel(dev.Parent);
                            if (node != null)
                            {
                                bridgeVM = GetBridgeVM(node.Parent);
                            }
                            // A device waits until both the bridge entry and this node's entry
                            // exist.
                            if (bridgeVM == null || bridgeVM.GetNodeVM(node.Udid) == null)
                            {
                                deferred_models[dev.Udid] = dev;
                                break;
                            }
                            DeviceViewModel devVM = GetDeviceVM(dev.Udid);
                            PowerItemViewModel powerVM = GetPowerVM(dev.Udid);

                            // A device with neither kind of view is new. The three creation steps
                            // run in order (view, group, grouping), and then both lookups are
                            // repeated to see which kind was made. Hub voltage channels whose
                            // temperature channel has not been seen may still have none.
                            if (devVM == null && powerVM == null)
                            {
                                CreateDeviceVM(dev, false);
                                CreateGroupVM(dev);
                                AddDeviceToGroupVM(dev);
                                devVM = GetDeviceVM(dev.Udid);
                                powerVM = GetPowerVM(dev.Udid);
                            }

                            if (powerVM != null)
                            {
                                bool isNew = false;
                                if (powerVM.Device == null)
                                {
                                    powerVM.Device = dev;
                                    isNew = true;
                                }
                                // Main and Power readings feed the PowerType.Main and
                                // PowerType.Power entries that share this device's ID, each looked
                                // up separately; a missing one is skipped by UpdatePowerItems.
                                if (powerVM.PowerType == PowerType.Main || powerVM.PowerType == PowerType.Power)
                                {
                                    PowerItemViewModel powerMain = CommonVM.PowerList.FirstOrDefault(p => p.PowerType == PowerType.Main && p.ID == dev.Udid);
                                    UpdatePowerItems(dev, powerMain, isNew);
                                    PowerItemViewModel powerRating = CommonVM.PowerList.FirstOrDefault(p => p.PowerType == PowerType.Power && p.ID == dev.Udid);
                                    UpdatePowerItems(dev, powerRating, isNew);
                                }
                                else
                                {
                                    UpdatePowerItems(dev, powerVM, isNew);
                                }
                                // The alarm check runs after the readings are stored, so it sees
                                // this update's values.
                                CheckNotify(powerVM);
                            }
                            else
                            {
                                if (devVM != null)
                                {
                                    if (devVM.Device == null)
                                    {
                                        devVM.Device = dev;
                                    }

                                    UpdateDeviceVM(dev, devVM);
                                    CheckNotify(devVM);
                                }
                            }
                        }
                        break;
                    case ModelType.Data:       
                        // Only a Data model named ALERT has an effect; its value becomes the
                        // content of a Telerik alert window.
                        if (dev.Name == "ALERT")
                        {
                            DialogParameters param = new DialogParameters()
                            {
                                Content = dev.Value,
                                Header = "Elmetec LINK"
                            };
                            RadWindow.Alert(param);
                        }
                        break;
                }
            }
        }

        private static byte[] ReadAllBytesFromStream(Stream stream)
        {
            // Use this method is used to read all bytes from a stream.
            byte[] byteArray = new byte[0];
            byte[] buffer = new byte[100];
            int lastBytes = 0;
            int offset = 0;
            while (true)
            {
                int bytesRead = stream.Read(buffer, 0, 100);
                if (bytesRead == 0)
                {
                    break;
                }
                offset += bytesRead;
                if (byteArray.Length < offset)
                {
                    byte[] enlarged = new byte[offset];
                    System.Buffer.BlockCopy(byteArray, 0, enlarged, 0, byteArray.Length);
                    byteArray = enlarged;
                }
                System.Buffer.BlockCopy(buffer, 0, byteArray, lastBytes, bytesRead);
                lastBytes = lastBytes + bytesRead;
            }
            return byteArray;
        }

        /// <summary>
        /// Copies a new reading into an existing view, chosen by exact view type. Fans and pumps
        /// also take MaxRpm and, unless the user has just picked a mode, the device's Mode. A user
        /// pick makes this update skip the mode and clears the flag, so the next update takes the
        /// device's mode again. Mode is read without a key check, so RPM devices must send it.
        /// </summary>
        internal void UpdateDeviceVM(Model dev, DeviceViewModel devVM)
        {
            if (devVM.GetType() == typeof(RPMDeviceViewModel))
            {
                ((RPMDeviceViewModel)devVM).Value = (double)dev.Value;
                if (dev.Parameter.ContainsKey("MaxRpm") == true)
                {
                    ((RPMDeviceViewModel)devVM).MaxRPM = (double)dev.Parameter["MaxRpm"];
                }
                if (((RPMDeviceViewModel)devVM).IsUserSelectedMode == false)
                {
                    ((RPMDeviceViewModel)devVM).Mode = (FanModeType)((int)dev.Parameter["Mode"]);
                    return;
                }
                ((RPMDeviceViewModel)devVM).IsUserSelectedMode = false;
                return;
            }
            if (devVM.GetType() == typeof(RPMDeviceViewModelCalvelin))
            {
                ((RPMDeviceViewModelCalvelin)devVM).Value = (double)dev.Value;
                if (dev.Parameter.ContainsKey("MaxRpm") == true)
                {
                    ((RPMDeviceViewModelCalvelin)devVM).MaxRPM = (double)dev.Parameter["MaxRpm"];
                }
                if (((RPMDeviceViewModelCalvelin)devVM).IsUserSelectedMode == false)
                {
                    ((RPMDeviceViewModelCalvelin)devVM).Mode = (FanModeTypeCalvelin)((int)dev.Parameter["Mode"]);
                    return;
                }
                ((RPMDeviceViewModelCalvelin)devVM).IsUserSelectedMode = false;
                return;
            }
            if (devVM.GetType() == typeof(TempDeviceViewModel))
            {
                // Readings arrive in °C and are converted only when Fahrenheit is shown and the
                // view's unit is °F, which leaves W, A and V views unconverted.
                double reading = (double)dev.Value;
                if (CommonVM.ShowTempFahrenheit == true && ((TempDeviceViewModel)devVM).Units == "°F")
                {
                    reading = SharedUIMain.TempCtoF(reading);
                }
                // Hub voltage channels are scaled by 100, as CreateVoltageDeviceVM does.
                else if (GetSubType(dev) == SubDeviceType.Hub && (int)dev.Parameter["Channel"] >= 4)
                {
                    reading = 100 * reading;
                }
                ((TempDeviceViewModel)devVM).Value = reading;
                return;
            }
            if (devVM.GetType() == typeof(LEDDeviceViewModel))
            {
                ((LEDDeviceViewModel)devVM).Value = (Color)ColorConverter.ConvertFromString((string)dev.Value);
                return;
            }
            if (devVM.GetType() == typeof(LEDDeviceViewModelCalvelin))
            {
                ((LEDDeviceViewModelCalvelin)devVM).Value = (Color)ColorConverter.ConvertFromString((string)dev.Value);
                return;
            }
            // Load views refresh both the overall reading and the Loads array, which must be
            // present.
            if (devVM.GetType() == typeof(LoadDeviceViewModel))
            {
                ((LoadDeviceViewModel)devVM).Value = (double)dev.Value;
                ((LoadDeviceViewModel)devVM).Values = (double[])dev.Parameter["Loads"];
            }
        }

        /// <summary>
        /// Device temperatures arrive in °C; view-model temperature setters take the shown unit.
        /// </summary>
        private double DisplayTemp(double celsius)
        {
            // Reads ShowTempFahrenheit at call time and converts through SharedUIMain.TempCtoF;
            // otherwise the °C value passes through unchanged.
            return CommonVM.ShowTempFahrenheit ? SharedUIMain.TempCtoF(celsius) : celsius;
        }

        /// <summary>
        /// Compares a device's reading (in the shown unit) with its alarm limits: crossing a checked
        /// limit fires the device's alarm, coming back inside clears it. LEDs have no reading.
        /// </summary>
        internal void CheckNotify(DeviceViewModel devVM)
        {
            // The is tests also match derived types, and the first test that matches supplies the
            // value. Aux power views are checked on Voltage. Types without a case, such as LED
            // views, leave value null and return.
            double? value = null;
            if (devVM is RPMDeviceViewModel) value = ((RPMDeviceViewModel)devVM).Value;
            else if (devVM is RPMDeviceViewModelCalvelin) value = ((RPMDeviceViewModelCalvelin)devVM).Value;
            else if (devVM is TempDeviceViewModel) value = ((TempDeviceViewModel)devVM).Value;
            else if (devVM is LoadDeviceViewModel) value = ((LoadDeviceViewModel)devVM).Value;
            else if (devVM is AuxPowerViewModel) value = ((AuxPowerViewModel)devVM).Voltage;
            if (value == null || CommonVM.NotifyManager == null)
            {
                return;
            }

            // The shutdown dialog pumps messages while it is open, so later readings must not fire
            // the alarm again before the first firing has been recorded.
            if (isCheckingNotify)
            {
                return;
            }
            isCheckingNotify = true;
            // The finally block releases the guard even when the notify manager throws, so one
            // failure does not block alarms for good.
            try
            {
            NotifyViewModel notify = devVM.Notify;
            // Example: an out-of-range reading of 1234.56 produces "<name>: reading 1234.6 is
            // outside the set limits". A reading back inside the limits clears the alarm only when
            // it is currently in the failed state.
            if (notify.IsOutOfRange(value.Value))
            {
                CommonVM.NotifyManager.FireEvent(notify, devVM.Name + ": reading " + value.Value.ToString("F1") + " is outside the set limits");
            }
            else if (notify.FailedState)
            {
                CommonVM.NotifyManager.ClearEvent(notify);
            }
            }
            finally
            {
                isCheckingNotify = false;
            }
        }
        /// <summary>
        /// Per-instance re-entry guard for CheckNotify.
        /// </summary>
        private bool isCheckingNotify = false;

        /// <summary>
        /// Copies power readings from the model into the view according to its PowerType. Main and
        /// Aux entries must be AuxPowerViewModel, Power entries MainPowerViewModel, and OCP entries
        /// OcpPowerViewModel, or the cast throws. Returns false only for a null view, and true
        /// otherwise, including for other PowerType values that change nothing.
        /// </summary>
        internal bool UpdatePowerItems(Model dev, PowerItemViewModel powerVM, bool newDevice = false)
        {
            if (powerVM == null)
            {
                return false;
            }
            switch (powerVM.PowerType)
            {
                case PowerType.Main:
                case PowerType.Aux:
                    {
                        AuxPowerViewModel auxVM = (AuxPowerViewModel)powerVM;
                        // Voltage falls back to 0 when absent, so a missing key shows as 0 V,
                        // while a missing Current keeps its previous value.
                        double voltage = 0;
                        if (dev.Parameter.ContainsKey("Voltage"))
                        {
                            voltage = (double)dev.Parameter["Voltage"];
                        }
                        auxVM.Voltage = voltage;
                        if (dev.Parameter.ContainsKey("Current") == true)
                        {
                            auxVM.Current = (double)dev.Parameter["Current"];
                        }
                    }
                    break;
                case PowerType.Power:
                    {
                        MainPowerViewModel mainVM = (MainPowerViewModel)powerVM;
                        // Each power figure is updated only when its key is present; absent ones
                        // keep their last value.
                        if (dev.Parameter.ContainsKey("PowerIn"))
                        {
                            mainVM.Power = (double)dev.Parameter["PowerIn"];
                        }
                        if (dev.Parameter.ContainsKey("PowerOut"))
                        {
                            mainVM.PowerOut = (double)dev.Parameter["PowerOut"];
                        }
                        if (dev.Parameter.ContainsKey("Efficiency"))
                        {
                            mainVM.Efficiency = (double)dev.Parameter["Efficiency"];
                        }
                    }
                    break;
                case PowerType.OCP:
                    {
                        OcpPowerViewModel ocpVM = (OcpPowerViewModel)powerVM;
                        if (dev.Parameter.ContainsKey("Current"))
                        {
                            ocpVM.Current = (double)dev.Parameter["Current"];
                        }
                        // The current limit and OCP state are taken only from the first update
                        // that holds them. Later changes from the device do not overwrite user edits.
                        if (ocpVM.IsNew == true && dev.Parameter.ContainsKey("CurrentLimit"))
                        {
                            ocpVM.IsNew = false;
                            ocpVM.CurrentLimit = (double)dev.Parameter["CurrentLimit"];
                            if (dev.Parameter.ContainsKey("OCPEnabled"))
                            {
                                ocpVM.IsOCP = (bool)dev.Parameter["OCPEnabled"];
                            }
                        }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// The work is queued through SmartDispatcher because it changes view-model collections and
        /// can show a dialog. An exception from one model is logged and swallowed, so later updates
        /// still run.
        /// </summary>
        public void Handle(UpdateDataUIEvent message)
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                try
                {
                    UpdateUIValues(message.Data);

                }
                catch (Exception e)
                {
                    SharedUIMain.Logging(e.ToString());
                }
            });

        }
    }
}
