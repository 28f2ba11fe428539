/*
 * Discovers USB HID controller bridges, enumerates the nodes behind their SMBus channels, and
 * keeps a live tree of bridge, node and device models that is polled and written back to hardware.
 * A scanner thread started by InitModule opens each listed vendor/product pair and gives every new
 * HID path its own bridge thread. That thread registers a bridge model whose callback probes
 * channel status and registers node models, and each node type's callback in turn registers its
 * fans, pumps, temperature sensors, LEDs or power rails. All models live in the static
 * managedDeviceMap, keyed by derived GUIDs and linked through Parent. Each callback is called both
 * to poll, when passed the stored model itself, and to apply settings, when passed a different
 * model that it copies into the stored one. Changed models are pushed through the message handler
 * while a client is connected.
 */
using Dorvevik.SharedBackend;
using Dorvevik;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Dorvevik.Shared;
using System.Threading;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;

namespace Dorvevik.Backend
{
    /// <summary>
    /// Plugin entry point whose static maps are shared by every nested node class. InitModule must
    /// run before AddDevice, GetSimpleIO or any node callback, because it is the only place that
    /// creates managedDeviceMap, managedDevices, bridgeSimpleIOMap and deviceCounter. Until then
    /// those fields are null and every lookup through them throws.
    /// </summary>
    public class Usb : IPlugin    
    {
        /// <summary>
        /// Table walked by the scanner thread in InitModule. Each entry gives the vendor id,
        /// product id, display name and default channel count passed to Hid.Open and then to
        /// BridgeManagerThread. The channel count becomes the bridge's "Channels" parameter, which
        /// sizes its ChannelMap arrays. The name of the second entry is the one UpdateBridgeData
        /// checks before reading the external dial.
        /// </summary>
        private readonly UsbDeviceTypes[] usbDevices = new UsbDeviceTypes[] {
            // hydro
            new UsbDeviceTypes(0x1B1C, 0x0C04, "Corsair Hydro USB", 2),
            // commander
            new UsbDeviceTypes(0x1B1C, 0x0C02, "Corsair Commander 2", 8),
            // ci-bridge
            new UsbDeviceTypes(0x1DED, 0x3002, "CI-Bridge 2", 8)
        };
        /// <summary>
        /// Exponential smoothing state for the dial reading in UpdateBridgeData. It is static, so
        /// every bridge that reads a dial feeds and shares this one value.
        /// </summary>
        private static double runningAvg = 0.0;
        /// <summary>
        /// Each LED polling thread that CongaNode.UpdateConga starts is appended here.
        /// </summary>
        public static List<Thread> CongaThreads = new List<Thread>();
        private static DateTime startUp = DateTime.Now;
        /// <summary>
        /// Raw dial readings between DialLow and DialHigh map linearly onto 0–100 percent. For
        /// example, a raw 54064 gives (54064 − 49999) / 8131 × 100 ≈ 50.0. Anything at or below
        /// DialLow gives zero or less, and the caller treats that as no dial attached.
        /// </summary>
        const double DialLow = 49999;
        const double DialHigh = 58130;
        /// <summary>
        /// Every registered model (bridge, node or device), keyed by Udid. The hierarchy exists
        /// only through each model's Parent field: a device's Parent is a node and a node's Parent
        /// is a bridge. Callbacks receive either this stored instance (a poll) or a different one
        /// (a settings change), and they tell the two apart by reference equality.
        /// </summary>
        private static ConcurrentDictionary<Guid, Model> managedDeviceMap;
        /// <summary>
        /// Set to zero for each id in AddDevice.
        /// </summary>
        private static ConcurrentDictionary<Guid, int> deviceCounter;
        /// <summary>
        /// Callback per Udid. AddDevice stores a null callback for non-temperature devices, so
        /// readers such as CheckUpdate must check for null before invoking.
        /// </summary>
        private static ConcurrentDictionary<Guid, Action<Model>> managedDevices;
        // Bridge GUID -> channel layout
        Dictionary<Guid, ChannelMap> bridgeChannelMap = new Dictionary<Guid, ChannelMap>();
        private static object traceLocker = new Object();
        /// <summary>
        /// Maps a bridge Udid to the SimpleIO wrapping its HID handle. GetSimpleIO climbs from any
        /// node or device to its bridge and reads the I/O object from here. BridgeManagerThread
        /// fills the entry before registering the bridge.
        /// </summary>
        private static ConcurrentDictionary<Guid, SimpleIO> bridgeSimpleIOMap;
        /// <summary>
        /// Set through SetMessageHandler and used only by Update, which sends through it while
        /// MessageHandler.IsConnected is true.
        /// </summary>
        private static MessageHandler Message { get; set; }
        // OS path for layout file
        public static string AppDataPath;

        /// <summary>
        /// Registers a model and immediately runs its callback once with the same instance. Node
        /// callbacks use that first call to discover and register their children, so registration
        /// recurses down the tree on the calling thread. The map entries are written before the
        /// callback runs, because callbacks look themselves up in managedDeviceMap. For example,
        /// UpdateHydro reads managedDeviceMap[node.Udid], and UpdateBridgeData reads
        /// bridgeSimpleIOMap for the same id. Registering an existing Udid again overwrites its
        /// model and callback, and resets its counter.
        /// </summary>
        public static void AddDevice(Model device, Action<Model> func)
        {
            // Both branches below index device.Parameter, so a missing list is replaced with an
            // empty one before any lookup.
            if (device.Parameter == null)
            {
                device.Parameter = new ParameterList();
            }

            // temperature and percentage devices are also registered in the temp map
            if ((device.Type == ModelType.Device) && device.Parameter.ContainsKey("DeviceType") && (device.Parameter["DeviceType"] == (int)Usb.Node.DeviceType.Temp || device.Parameter["DeviceType"] == (int)Usb.Node.DeviceType.Percent))
            {
                // Temperature and percent devices are made available through TempMap, which fan
                // and LED controllers use to resolve their "Controller" GUID to a live reading.
                TempMap.Add(device);
                device.Error = ErrorCode.Success;
                // Stored before the callback runs, so the callback can find the model by its own
                // id.
                managedDeviceMap[device.Udid] = device;
                deviceCounter[device.Udid] = 0;

                if (func != null)
                {
                    // In this branch a null callback is not stored, so the id has no
                    // managedDevices entry at all. CheckUpdate's ContainsKey test then skips it.
                    managedDevices[device.Udid] = func;
                    func(device);
                }
            }
            else
            {
                // for everything else
                device.Error = ErrorCode.Success;
                // Unlike the temperature branch, a null callback is stored here. The id is present
                // in managedDevices with a null value, which CheckUpdate's second condition guards
                // against.
                managedDevices[device.Udid] = func;
                managedDeviceMap[device.Udid] = device;
                deviceCounter[device.Udid] = 0;

                // This first call is the discovery pass. For a node, it is where its child devices
                // get created.
                if (func != null)
                {
                    func(device);
                }
            }
        }

        /// <summary>
        /// Swaps the two bytes at firstIndex and firstIndex+1 in place, so BitConverter on a
        /// little-endian host reads a big-endian word. For example, bytes C3 50 become 50 C3, and
        /// ToUInt16 then returns 0xC350 = 50000.
        /// </summary>
        private void ReverseEndianess(byte[] data, int firstIndex)
        {
            byte tmp = data[firstIndex];
            data[firstIndex] = data[firstIndex + 1];
            data[firstIndex + 1] = tmp;
        }
        /// <summary>
        /// Reverses the four bytes starting at firstIndex in place: byte 0 swaps with byte 3, and
        /// byte 1 swaps with byte 2. For example, 01 02 03 04 becomes 04 03 02 01.
        /// </summary>
        private void ReverseLongEndianess(byte[] data, int firstIndex)
        {
            byte tmp = data[firstIndex];
            data[firstIndex] = data[firstIndex + 3];
            data[firstIndex + 3] = tmp;
            tmp = data[firstIndex + 1];
            data[firstIndex + 1] = data[firstIndex + 2];
            data[firstIndex + 2] = tmp;
        }
        /// <summary>
        /// Bridge callback, run once from AddDevice and then every fourth pass of
        /// BridgeManagerThread through CheckUpdate. It sends a status request, retrying until a
        /// 64-byte reply arrives, and copies the per-channel status bytes into the bridge's
        /// ChannelMap. A changed status clears the cached node so that the channel is probed again.
        /// Each unprobed channel is identified by its status code, and a node model is registered
        /// for it with its type's callback from Node.Types. The bridge is pushed only when the read
        /// succeeded.
        /// </summary>
        private void UpdateBridgeData(Model bridge)
        {
            Guid bridgeUid = bridge.Udid;
            // Throws if the bridge has no I/O entry. BridgeManagerThread stores the entry before
            // calling AddDevice for exactly this first, synchronous call.
            SimpleIO device = bridgeSimpleIOMap[bridge.Udid];

            int channelCount = 0;
            byte[] data = null;
            int retryCount = 8; // Retry reading management data multiple times in case the SMBus channels are enumerated too slowly.
            // The request buffer is the full report length and starts zeroed, so any bytes after
            // the command pairs are sent as zeros.
            byte[] write = new byte[device.ReportLength];

            // Next free byte in the request. On the new protocol the one-byte prefix shifts every
            // command pair by one.
            int position = 0;
            if (device.NewProtocol)
            {
                // this AxLog_Seek ( read seek 0 ) command is required to activate the new protocol.
                write[position++] = 0x18;
            }

            // Appends twelve two-byte pairs: the first byte is 0x01+i and the second is (i << 4) |
            // 0xF. For example, i = 2 adds 03 2F, and i = 11 adds 0C BF. With the prefix this
            // fills 25 bytes, so ReportLength has to be at least that.
            for (int i = 0; i < 12; ++i)
            {
                write[position++] = (byte)(0x01 + i);
                write[position++] = (byte)( (i << 4) | 0xF);
            }
            // Up to eight attempts. A reply counts only if it is non-null and exactly 64 bytes
            // long; anything else uses up an attempt and is followed by a RandomSleep.About(200)
            // pause.
            while (0 < retryCount)
            {
                data = device.ReadWrite(write);
                if (null != data && 64 == data.Length) // Returned data is valid
                    break;

                // Counted before the legacy notification so that the loop ends after the eighth
                // failed read, whether or not the notification is sent.
                --retryCount;

                // If the device doesn't support the AxLog_Seek command.
                if (false == device.NewProtocol)
                {
                    // Just send the magic number to notify the device that the software is ready.
                    byte[] writeMagic = new byte[device.ReportLength];
                    writeMagic[0] = 0xFE;
                    writeMagic[1] = 0x5A;
                    device.ReadWrite(writeMagic);
                }

                RandomSleep.About(200);
            }

            // All eight attempts failed. The method logs and returns without touching the channel
            // map or pushing the bridge, so the next forced pass simply tries again.
            if (data == null || data.Length != 64)
            {
                ConsoleTrace.TraceWarning("Unable to reach bridge {" + bridge.Udid.ToString() + "}");
                return;
            }
            else
            {
                // The channel count comes from the bridge model rather than the HID table, because
                // BridgeManagerThread may have replaced the default. Status bytes are read from
                // data[14 + i], so any count up to 50 stays inside the 64-byte reply.
                channelCount = (int)bridge.Parameter["Channels"];
                // lock the channel map, it is shared between the bridge threads
                lock (bridgeChannelMap)
                {
                    // ChannelMap is a struct, but its two fields are arrays. Copies fetched from
                    // the dictionary therefore still write into the same stored arrays, which is
                    // why the per-channel updates below take effect without reassigning the entry.
                    if (bridgeChannelMap.ContainsKey(bridgeUid) == false || bridgeChannelMap[bridgeUid].ChannelBitmask == null)
                    {
                        var item = new ChannelMap();
                        item.ChannelBitmask = new byte[channelCount];
                        item.DeviceMap = new Model[channelCount];
                        bridgeChannelMap.Add(bridgeUid, item);
                    }

                    for (int i = 0; i < channelCount; i++)
                    {
                        ChannelMap item = bridgeChannelMap[bridgeUid];
                        // A channel whose status byte changed loses its cached node. For example,
                        // if channel 2 goes from 0xFF to 0x05, DeviceMap[2] becomes null and the
                        // loop below probes it on this same call.
                        if (item.ChannelBitmask[i] != data[i + 14])
                        {
                            item.ChannelBitmask[i] = data[i + 14];
                            item.DeviceMap[i] = null;
                        }
                    }
                }


                ReverseLongEndianess(data, 37);
                ReverseEndianess(data, 42);

                // The Commander may have an external dial connected to it
                if (bridge.Name == "Corsair Commander 2")
                {
                    // The dial word sits big-endian at offsets 28–29 and is byte-swapped in place
                    // before being read as an unsigned value.
                    ReverseEndianess(data, 28);
                    double dialValue = BitConverter.ToUInt16(data, 28);
                    // Scales the raw word into a percentage using DialLow and DialHigh. Results at
                    // or below zero mean no dial, so nothing further happens for this bridge's
                    // dial on this pass.
                    double dialReading = ((dialValue - DialLow) / (DialHigh - DialLow)) * 100.0f;

                    // Dial is only when physically connected
                    if (dialReading > 0)
                    {
                        // Values above DialHigh would give more than 100, so they are capped at
                        // 100.
                        if (dialReading > 100.0f)
                            dialReading = 100.0f;

                        Model realDevice = null;
                        // The id is derived from the bridge id and a fixed name. The existence
                        // check below only finds the earlier dial model if NewGuid maps equal
                        // inputs to equal ids, which is what lets later passes update it instead
                        // of adding another.
                        Guid deviceGuid = RandomGuid.NewGuid(bridge.Udid, "Chassis Dial");
                        if (!managedDeviceMap.ContainsKey(deviceGuid))
                        {
                            realDevice = new Model()
                            {
                                Name = "Chassis Dial",
                                Parent = bridge.Udid,
                                Type = ModelType.Device,
                                Udid = deviceGuid,
                                Value = 0.0,
                                Parameter = new ParameterList() { { "DeviceType", (int)Usb.Node.DeviceType.Percent } }
                            };
                            // No callback is passed. As a Percent device the dial goes into
                            // TempMap and gets no managedDevices entry; its value is set only here
                            // in UpdateBridgeData.
                            AddDevice(realDevice, null);
                        }
                        else
                        {
                            realDevice = managedDeviceMap[deviceGuid];
                        }

                        //update dial value if it changed
                        bool valueChanged = false;
                        // Weighted average of 70 percent old value and 30 percent new reading. For
                        // example, starting at 0 with a steady reading of 50 it goes 15, 25.5,
                        // 32.9 and so on, approaching 50.
                        runningAvg = runningAvg * 0.7 + 0.3 * dialReading;
                        // The smoothed value is always stored, but a push happens only when it
                        // moved more than 0.2 from the last stored value. This keeps a resting
                        // dial from flooding the client.
                        valueChanged = System.Math.Abs((double)realDevice.Value - runningAvg) > 0.2;
                        realDevice.Value = runningAvg;
                        if (valueChanged)
                            Update(realDevice);
                    }
                }

                // Second pass over the channels to identify nodes. It runs outside the lock, while
                // the first pass updated the shared map inside it.
                for (int channel = 0; channel < channelCount; channel++)
                {
                    // Only channels with no cached node and a status other than 0xFF are probed.
                    // After a node is cached, the channel is skipped until its status byte
                    // changes.
                    if (bridgeChannelMap[bridgeUid].DeviceMap[channel] == null && 0xFF != bridgeChannelMap[bridgeUid].ChannelBitmask[channel])
                    {
                        // Defaults for an unmatched status code: nodeId stays 0, which has no
                        // Node.Types entry, so nothing is registered for that channel.
                        byte nodeId = 0; string name = ""; ParameterList parameter = new ParameterList();
                        if (0x05 == bridgeChannelMap[bridgeUid].ChannelBitmask[channel])
                        {
                            // Reads the node id, a version word and the node id again in one
                            // batch. The two id reads must agree before the result is trusted.
                            List<SimpleIO.Return> rt = device.ReadWrite(new List<SimpleIO.Command>
                            {
                                new SimpleIO.Command(channel, SimpleIO.CommandSize.SmbCmdByte, 0),  // Node ID
                                new SimpleIO.Command(channel, SimpleIO.CommandSize.SmbCmdWord, 1),  // Version
                                new SimpleIO.Command(channel, SimpleIO.CommandSize.SmbCmdByte, 0),  // Verify Node ID
                            });
                            // The channel is skipped this pass, to be retried on a later one, if
                            // the batch failed, returned the wrong count, or gave two different
                            // node ids.
                            if (null == rt || 3 != rt.Count || rt[0].Data[0] != rt[2].Data[0])
                                continue;
                            nodeId = rt[0].Data[0];
                            // Ids missing from Node.Types have no name or callback, so such
                            // channels are left unregistered.
                            if (!Node.Types.ContainsKey(nodeId))
                                continue;
                            name = Node.Types[nodeId].Name;
                            // Data[1] holds major in its high nibble and minor in its low nibble,
                            // and Data[0] holds the revision. For example, Data = {0x07, 0x12}
                            // gives "1.2.7".
                            int majorV = rt[1].Data[1] >> 4;
                            int minorV = rt[1].Data[1] & 0xF;
                            int revisionV = rt[1].Data[0];
                            parameter.Add("Version", majorV + "." + minorV + "." + revisionV);
                        }
                        else if (0x01 == bridgeChannelMap[bridgeUid].ChannelBitmask[channel])
                        {
                            // For this status code the node id equals the status byte itself
                            // (0x01), which selects the PMBus entry in Node.Types.
                            nodeId = bridgeChannelMap[bridgeUid].ChannelBitmask[channel];
                            // The same seven-byte block is read twice, with a pause between. The
                            // first read only has to return one result; the second one's data
                            // becomes the name.
                            List<SimpleIO.Return> rt = device.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(channel, SimpleIO.CommandSize.SmbCmdBlock, 0x9a, 7) });

                            if (rt == null || rt.Count != 1)
                                continue;

                            RandomSleep.About(150);
                            rt = device.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(channel, SimpleIO.CommandSize.SmbCmdBlock, 0x9a, 7) });

                            if (rt == null || rt.Count != 1)
                                continue;

                            // The seven bytes are decoded as UTF-8, and trailing NUL padding is
                            // removed.
                            name = new System.Text.UTF8Encoding().GetString(rt[0].Data);
                            name = name.TrimEnd('\0');
                        }
                        else if (0x03 == bridgeChannelMap[bridgeUid].ChannelBitmask[channel])
                        {
                            // The 16-byte read is used only as a presence check: the channel
                            // counts only if exactly 16 bytes come back. The node id is taken from
                            // the status byte, and the name and version are fixed strings.
                            List<SimpleIO.Return> rt = device.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(channel, SimpleIO.CommandSize.SmbCmdBlock, 0, 16) });
                            if (rt == null || 0 == rt.Count || 16 != rt[0].Data.Length)
                                continue;

                            nodeId = bridgeChannelMap[bridgeUid].ChannelBitmask[channel];
                            name = "Airflow Pro";
                            parameter.Add("Version", "1.0");
                        }

                        Model node = null;
                        if (Node.Types.ContainsKey(nodeId))
                        {

                            Guid nodeGuid;
                            // PMBus nodes get a GUID independent of the bridge and channel
                            if (nodeId == 0x01) {
                                nodeGuid = RandomGuid.NewGuid(System.Guid.Empty, name);

                            }
                            else {
                                // Other nodes mix in the bridge id, then the channel and node id.
                                // Two identical nodes on different channels of one bridge
                                // therefore still get distinct ids.
                                nodeGuid = RandomGuid.NewGuid(bridge.Udid, name);
                                nodeGuid = RandomGuid.NewGuid(nodeGuid, new byte[] { (byte)channel, nodeId });


                            }
                             

                            // "New" acts as a one-shot flag: UpdateConga and UpdateAfp do their
                            // first-time device creation when it is present and then remove it.
                            parameter.Add("NodeID", nodeId);
                            parameter.Add("New", "");

                            // The node's Value holds its channel. GetSimpleIO returns it as the
                            // address used by every command sent for the node and its devices.
                            if (!managedDeviceMap.ContainsKey(nodeGuid))
                            {
                                node = new Model()
                                {
                                    Name = name,
                                    Parent = bridge.Udid,
                                    Type = ModelType.Node,
                                    Udid = nodeGuid,
                                    Value = channel,
                                    Parameter = parameter
                                };
                                // Registering the node runs its type's callback at once on this
                                // bridge thread. For several node types that call creates all
                                // child devices before this loop moves on.
                                AddDevice(node, Node.Types[nodeId].Func);
                            }
                            else
                            {
                                // The node was already registered, for example before its
                                // channel's status byte changed. The existing model is cached
                                // again rather than recreated, and the freshly built parameter
                                // list is discarded.
                                node = managedDeviceMap[nodeGuid];
                            }
                            // Caching the node makes the check at the top of this loop skip the
                            // channel on later passes.
                            bridgeChannelMap[bridgeUid].DeviceMap[channel] = node;
                        }
                    }
                }
            }
            // Reached only after a valid 64-byte reply.
            Update(bridge);
        }

        /// <summary>
        /// Body of the per-bridge thread. For one product id it first probes the node on channel 0
        /// to pick the bridge name and channel count, folding the node type into the id. It then
        /// registers the bridge model with UpdateBridgeData as its callback and loops forever,
        /// polling the bridge and its descendants in a four-phase cycle.
        /// </summary>
        private void BridgeManagerThread(UsbDeviceTypes usb, Hid hidDevice, Guid udid)
        {
            string name = usb.Name;
            int channels = usb.Channels;
            SimpleIO hidIo = new SimpleIO(hidDevice);

            // Names the thread after the bridge.
            Thread.CurrentThread.Name = name + " Thread";
            // Dynamically add the extra Corsair Hydro USB channels.
            if (usb.Pid == 0x0c04)
            {
                // Reads the node id twice. If the batch fails or the two reads disagree, the
                // thread ends without registering a bridge, and this HID path gets no bridge
                // model.
                List<SimpleIO.Return> rt = hidIo.ReadWrite(new List<SimpleIO.Command>
                {
                    new SimpleIO.Command(0, SimpleIO.CommandSize.SmbCmdByte, 0),  // Node ID
                    new SimpleIO.Command(0, SimpleIO.CommandSize.SmbCmdByte, 0),  // Verify Node ID
                });
                if (null == rt || 2 != rt.Count)
                    return;
                if (rt[0].Data[0] != rt[1].Data[0])
                    return;

                byte nodeType = rt[0].Data[0];

                // Three known node types replace the table's name and channel count. Any other
                // type keeps the defaults from usbDevices.
                if (nodeType == 0x3B || nodeType == 0x3C || nodeType == 0x3E)
                {
                    name = "Corsair Hydro USB";
                    channels = 2;
                }
                else if (nodeType == 0x3D)
                {
                    name = "Corsair Chassis Controller";
                    channels = 5;
                }
                else if (nodeType == 0x3F)
                {
                    name = "Corsair USB Hub";
                    channels = 5;
                }


                // Mixing the node type and channel count into the id gives different controllers
                // behind the same kind of HID device different bridge ids.
                udid = RandomGuid.NewGuid(udid, new byte[] { nodeType, (byte)channels });
            }
            else
            {
                ConsoleTrace.TraceInformation("Corsair Commander connected");
            }

            // Folding in the final name completes the bridge id. If that id is already managed, or
            // InitModule has not created the maps, the thread exits, so one bridge never gets two
            // polling threads.
            udid = RandomGuid.NewGuid(udid, name);
            if (managedDevices == null || managedDevices.ContainsKey(udid))
                return;

            // Root of this bridge's tree: its Parent is Guid.Empty, and GetSimpleIO resolves it to
            // itself. UpdateBridgeData reads the "Channels" parameter set here.
            Model realDevice = new Model()
            {
                Name = name,
                Error = ErrorCode.Success,
                Parent = System.Guid.Empty,
                Udid = udid,
                Type = ModelType.Bridge,
                Parameter = new ParameterList() { 
                    { "Channels", channels }, 
                    { "SubDeviceType", "Commander"}, 
                    { "Version", hidDevice.Version}
                }
            };
            // Must precede AddDevice, because AddDevice runs UpdateBridgeData synchronously and
            // that method indexes bridgeSimpleIOMap with this id.
            bridgeSimpleIOMap[realDevice.Udid] = hidIo;
            AddDevice(realDevice, UpdateBridgeData);

            // Pass counter. Its low two bits choose what each pass polls.
            int index = 0;

            // Wait until the device map has been populated.
            while (0 == managedDeviceMap.Count)
                Thread.Sleep(200);

            // Runs for the life of the process. The thread is a background thread, so it does not
            // keep the application alive.
            while (true)
            {
                // While the HID handle is closed and cannot be reopened, the thread waits with
                // RandomSleep.About(900) and skips polling.
                if (hidDevice.IsConnected == false && !hidDevice.Reopen())
                {
                    RandomSleep.About(900);
                    continue;
                }
                // Snapshot of this bridge's subtree: the bridge itself, nodes whose parent is the
                // bridge, and devices whose parent node's parent is the bridge. ToList fixes the
                // set for this pass, so devices registered while it runs are picked up on the next
                // pass.
                List<Model> models = managedDeviceMap.Values.Where(p =>
                    (p.Type == ModelType.Bridge && p.Udid == udid) ||
                    (p.Type == ModelType.Node && p.Parent == udid) ||
                    (p.Type == ModelType.Device && managedDeviceMap[p.Parent].Parent == udid)).ToList();

                models.Shuffle();

                foreach (Model dev in models)
                {
                    string trace = "";
                    // Pass schedule, taking index modulo 4. At 0 every model is polled and pushed,
                    // and nodes refresh their Info text. At 2 everything except the bridge is
                    // polled and pushed only if stale. At 1 and 3 only devices are polled. For
                    // example, passes 0, 4 and 8 are full, so the bridge callback runs once every
                    // four passes.
                    if ((index & 3) == 0)
                    {
                        if (dev.Type == ModelType.Node)
                            UpdateNodeInfo(dev, models);

                        trace = CheckUpdate(dev, true);
                    }
                    else if ((index & 3) == 2)
                    {
                        if (dev.Type == ModelType.Bridge)
                            continue;
                        trace = CheckUpdate(dev, false);
                    }
                    else
                    {
                        if (dev.Type == ModelType.Device)
                            trace = CheckUpdate(dev, false);
                        else
                            Thread.Sleep(1);
                    }

                    // Only non-empty traces are logged. A stale device produces one line per push,
                    // and a failed callback produces one line with its exception text.
                    if (trace != "")
                        ConsoleTrace.TraceInformation(trace);
                }
                // Pause between passes.
                RandomSleep.About(250);
                index++;
            }
        }

        /// <summary>
        /// Runs the model's callback with the stored instance, which callbacks treat as a poll. It
        /// then pushes the model when forced or when the callback marked it stale. Errors are
        /// returned as trace text instead of thrown, so one failing device cannot end its bridge
        /// thread.
        /// </summary>
        private string CheckUpdate(Model dev, bool force)
        {
            string trace = "";
            try
            {
                // Both checks are needed because AddDevice may store a null callback for a
                // registered id.
                if (managedDevices.ContainsKey(dev.Udid) && managedDevices[dev.Udid] != null)
                    managedDevices[dev.Udid](dev);

                // Non-forced passes push only models whose callbacks cleared UpToDate, such as a
                // fan whose rpm changed.
                if (force || !dev.UpToDate)
                {
                    Update(dev);
                    trace = DumpUpdate(dev);
                    // Marks the model clean after the push, so it is not sent again until its
                    // callback clears the flag.
                    dev.UpToDate = true;
                }
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
            catch (Exception e)
            {
                trace = "Update device failed for " + dev.Name + "\r\n" + e.ToString();
            }
            return trace;
        }

        /// <summary>
        /// Builds a summary of a node's children by counting the Fan, Temp, Led and Pump devices
        /// whose Parent is this node. Other device types are not counted. The text is stored
        /// compressed in the node's "Info" parameter. Every child in the list must carry a
        /// "DeviceType" parameter for the switch cast.
        /// </summary>
        private void UpdateNodeInfo(Model node, List<Model> devices)
        {
            int fan = 0, temp = 0, led = 0, pump = 0;
            foreach (Model device in devices)
            {
                if (device.Parent == node.Udid)
                {
                    switch ((Node.DeviceType)(int)device.Parameter["DeviceType"])
                    {
                        case Node.DeviceType.Fan:
                            ++fan;
                            break;
                        case Node.DeviceType.Temp:
                            ++temp;
                            break;
                        case Node.DeviceType.Led:
                            ++led;
                            break;
                        case Node.DeviceType.Pump:
                            ++pump;
                            break;
                    }
                }
            }

            string info = "";
            if (fan > 0)
            {
                info += "Connected fan(s): " + fan;
                // The fan total is suffixed with a capacity chosen by the node id. For example,
                // node 0x38 with three fans gives "Connected fan(s): 3 of 5". Node 0x01 gets no
                // suffix, and unlisted ids get " of 4".
                if (node.Parameter["NodeID"] == 0x37)
                    info += " of 2";
                else if (node.Parameter["NodeID"] == 0x38)
                    info += " of 5";
                else if (node.Parameter["NodeID"] == 0x01)
                    info = info ?? "";
                else
                    info += " of 4";
                info += "\r\n";
            }
            if (led > 0)
                info += "Available LED channels: " + led + "\r\n";

            if (pump > 0)
                info += "Connected pump(s): " + pump + "\r\n";

            if (temp > 0)
            {

                info += "Detected temp sensors: " + temp;
                // Only two node ids get a temperature capacity suffix; all others show the bare
                // count.
                if (node.Parameter["NodeID"] == 0x38)
                    info += " of 4";
                else if (node.Parameter["NodeID"] == 0x3F)
                    info += " of 8";
                info += "\r\n";
            }

            // Info holds the compressed form of the summary, not the plain text.
            info = Compression.Compress(info);
            node.Parameter["Info"] = info;
        }

        /// <summary>
        /// Holds only the most recently started bridge thread; each AddNewBridge call replaces it.
        /// </summary>
        private Thread deviceUpdateThread;

        /// <summary>
        /// Starts one background thread per discovered HID path. The scanner in InitModule calls
        /// this once per new udid.
        /// </summary>
        private void AddNewBridge(UsbDeviceTypes usb, Hid device, Guid udid)
        {
            deviceUpdateThread = new Thread(() => { BridgeManagerThread(usb, device, udid); })
            {
                IsBackground = true,
            };
            deviceUpdateThread.Start();
        }

        /// <summary>
        /// Formats one trace line: the last five characters of the Udid, the name, then a value
        /// formatted by device type. For example, a fan at 1234.4 rpm with an id ending in 1a2b3
        /// gives "{ID-1a2b3} Name, 1234 rpm". Non-device models end with "Updated". A device with
        /// no DeviceType yields an empty string, so nothing is logged for it.
        /// </summary>
        private static string DumpUpdate(Model device)
        {
            if (device == null || device.Udid == null || device.Name == null)
                return "";
            string uuid = device.Udid.ToString();
            // Substring of the last five characters; a Guid's ToString form is long enough for
            // that.
            string stringified = "{ID-" + uuid.Substring(uuid.Length - 5) + "} " + device.Name.ToString() + ", ";
            if (ModelType.Device == device.Type)
            {
                if (device.Parameter.ContainsKey("DeviceType") == false)
                    return "";

                if (device.Parameter["DeviceType"] == (int)Node.DeviceType.Fan || device.Parameter["DeviceType"] == (int)Node.DeviceType.Pump)
                    return (stringified + ((double)device.Value).ToString("#0") + " rpm");
                else if (device.Parameter["DeviceType"] == (int)Node.DeviceType.Temp)
                    return (stringified + ((double)device.Value).ToString("#0.0") + "°C");
                else if (device.Parameter["DeviceType"] == (int)Node.DeviceType.Fan)
                    return (stringified + ((double)device.Value).ToString("#0") + " rpm");
                else if (device.Parameter["DeviceType"] == (int)Node.DeviceType.Temp)
                    return (stringified + ((double)device.Value).ToString("#0.0") + "°C");
                else if (device.Parameter["DeviceType"] == (int)Node.DeviceType.Percent)
                {
                    // A Percent device whose value text contains '|' is printed from its "Loads"
                    // array instead of Value; otherwise Value is printed as a whole percentage.
                    if (device.Value.ToString().Contains('|'))
                    {
                        double[] loads = (double[])device.Parameter["Loads"];
                        return stringified + "[ " + string.Join(", ", loads) + " ]";
                    }
                    else
                    {
                        return (stringified + ((double)device.Value).ToString("#0") + "%");
                    }
                }
                else if (device.Parameter["DeviceType"] == (int)Node.DeviceType.PMBus)
                {
                    // A power device without "Voltage" has not completed a read yet, so it
                    // produces no trace. Efficiency and current limit are appended only when
                    // present.
                    if (!device.Parameter.ContainsKey("Voltage"))
                        return "";
                    string data;

                    string voltage = ((double)device.Parameter["Voltage"]).ToString("#0.0");
                    string current = ((double)device.Parameter["Current"]).ToString("#0.0");

                    data = stringified + voltage + "V, " + current + "A";

                    if (device.Parameter.ContainsKey("Efficiency"))
                    {
                        string efficiency = ((double)device.Parameter["Efficiency"]).ToString("#0.0");
                        data = data + ", " + efficiency + "% efficiency";
                    }

                    if (device.Parameter.ContainsKey("CurrentLimit"))
                    {
                        string currentLimit = ((double)device.Parameter["CurrentLimit"]).ToString("#0.0");
                        data = data + ", " + currentLimit + " A(max)";
                    }

                    return data;

                }

                // Remaining device types, such as LEDs, carry a string Value (for example a colour
                // like "#FF8000") and print it unchanged.
                return stringified + (string)device.Value;
            }

            return stringified + ("Updated");
        }

        /// <summary>
        /// Sends a model to the client only while MessageHandler.IsConnected is true. Otherwise
        /// this method sends nothing and keeps nothing back for later.
        /// </summary>
        private static void Update(Model device)
        {
            if (MessageHandler.IsConnected)
            {
                Message.Update(device);
            }
        }

        /// <summary>
        /// Stores the handler in the static Message property used by Update.
        /// </summary>
        public void SetMessageHandler(MessageHandler message)
        {
            Message = message;
        }

        /// <summary>
        /// The path is read by MantaNode.InitMantaNode to place its mapped file, so it has to be
        /// set before that call.
        /// </summary>
        public void SetAppDataPath(string appDataPath)
        {
            AppDataPath = appDataPath;
        }

        /// <summary>
        /// Seed for every bridge id; computed by GetRootUdid during InitModule.
        /// </summary>
        Guid rootUdid;
        /* Figure out what should be the root GUID */
        void GetRootUdid()
        {
            // Collects the physical address of the first Ethernet adapter that is up. The loop
            // stops at the first match, so additional adapters do not change the result.
            string rootPath = "";

            // Mostly to ensure that laptops and desktops all use the same UDIDs. (Laptops may have both wifi and ethernet.)
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                    ni.OperationalStatus == OperationalStatus.Up)
                {
                    rootPath += ni.GetPhysicalAddress().ToString();
                    break;
                }
            }
            // Bridge ids are derived from this root plus the HID path. The same adapter and the
            // same USB path therefore produce the same bridge id on each start, as long as NewGuid
            // maps equal inputs to equal ids.
            rootUdid = RandomGuid.NewGuid(System.Guid.Empty, rootPath);
        }

        /// <summary>
        /// Scanner thread started by InitModule.
        /// </summary>
        Thread usbManager = null;

        /// <summary>
        /// Creates fresh shared maps, replacing any earlier contents, and computes the root id. It
        /// then starts the scanner thread and returns a snapshot of the callbacks registered so
        /// far. The scanner runs asynchronously, so bridges found later appear only through
        /// UpdateModule.
        /// </summary>
        public Dictionary<Guid, Action<Model>> InitModule()
        {
            managedDeviceMap = new ConcurrentDictionary<Guid, Model>();
            managedDevices = new ConcurrentDictionary<Guid, Action<Model>>();
            bridgeSimpleIOMap = new ConcurrentDictionary<Guid, SimpleIO>();
            deviceCounter = new ConcurrentDictionary<Guid, int>();

            GetRootUdid();

            usbManager = new Thread(() =>
            {
                // Hid.Count as seen after the previous type was opened. The HID list is walked
                // only when the count has grown since then.
                uint prevDevCount = 0;
                // Udids that already have a bridge thread, so each HID path is handed to
                // AddNewBridge once for the life of the scanner.
                HashSet<Guid> currDevices = new HashSet<Guid>();

                while (true)
                {
                    ConsoleTrace.TraceInformation("Bridge thread scanning for new devices.");

                    foreach (UsbDeviceTypes type in usbDevices)
                    {
                        try{
                            // Failures to open a vendor/product pair are swallowed, and the scan
                            // continues with the next table entry.
                            Hid.Open(type.Vid, type.Pid);
                        }catch{Console.WriteLine();}
                        if (Hid.Count > prevDevCount)
                        {
                            // Walks the whole HID list, not only the devices just opened, and
                            // relies on currDevices to skip paths already started.
                            for (var hid = Hid.First; hid != null; hid = hid.Next)
                            {
                                // Derived from the root id and the HID path, so reconnecting the
                                // same device at the same path yields the same udid and is
                                // skipped.
                                Guid udid = RandomGuid.NewGuid(rootUdid, hid.Path);
                                if (!currDevices.Contains(udid))
                                {
                                    AddNewBridge(type, hid, udid);
                                    currDevices.Add(udid);
                                }
                            }
                        }
                        // Updated after every table entry, so the growth check at the top compares
                        // against the count left by the previous entry's open.
                        prevDevCount = Hid.Count;
                    }
                    // Pause between scans.
                    RandomSleep.About(2750);
                }
            })
            {
                Name = "Usb Manager",
                IsBackground = true
            };
            usbManager.Start();
            // A copy is returned, so the caller can enumerate it while bridge threads keep
            // registering devices.
            return ToDictionary(managedDevices);
        }

        /// <summary>
        /// Returns a fresh snapshot, including every callback registered since InitModule or the
        /// previous call.
        /// </summary>
        public Dictionary<Guid, Action<Model>> UpdateModule()
        {
            return ToDictionary(managedDevices);
        }

        /// <summary>
        /// Copies the callbacks into an ordinary Dictionary, so callers can enumerate or hold the
        /// result without racing the bridge threads that keep adding to the source.
        /// </summary>
        public static Dictionary<Guid, Action<Model>> ToDictionary(ConcurrentDictionary<Guid, Action<Model>> source)
        {
            // Snapshot the concurrent dictionary before copying it.
            var sourceCopy = source.ToList();
            var dictionary = new Dictionary<Guid, Action<Model>>();
            foreach (var kvp in sourceCopy)
            {
                dictionary[kvp.Key] = kvp.Value;
            }
            return dictionary;
        }

        public void DisposeModule()
        {
        }

        /// <summary>
        /// Holds the registry of known node types and the GetSimpleIO lookup. The node classes
        /// below derive from it so they can use both without qualification.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// Pairs a node type's display name with the callback registered for its node model.
            /// </summary>
            public struct NodeDef
            {
                /// <summary>
                /// Name given to the node model when UpdateBridgeData registers it.
                /// </summary>
                public string Name;
                /// <summary>
                /// Callback passed to AddDevice for the node; it runs first to create child devices
                /// and then on each poll.
                /// </summary>
                public Action<Model> Func;
                public NodeDef(string name, Action<Model> func)
                {
                    Name = name;
                    Func = func;
                }
            }

            /* Map from node type to item name and update function */
            public static Dictionary<byte, NodeDef> Types = new Dictionary<byte, NodeDef>
            {
                { 0x01, new NodeDef("Corsair AX", PmbusNode.UpdatePmbus) },
                { 0x03, new NodeDef("Corsair Airflow Pro", AfpNode.UpdateAfp) },
                { 0x37, new NodeDef("Corsair H80", MantaNode.UpdateManta) },
                { 0x38, new NodeDef("Corsair Cooling Node", MantaNode.UpdateManta) },
                { 0x39, new NodeDef("Corsair Lighting Node", CongaNode.UpdateConga) },
                { 0x3A, new NodeDef("Corsair H100", MantaNode.UpdateManta) },
                { 0x3B, new NodeDef("Corsair H80i", HydroNode.UpdateHydro) },
                { 0x3C, new NodeDef("Corsair H100i", HydroNode.UpdateHydro) },
                { 0x3D, new NodeDef("Corsair C-Link Chassis Control", HydroNode.UpdateHydro) },
                { 0x3E, new NodeDef("Corsair H130i", HydroNode.UpdateHydro) },
                { 0x3F, new NodeDef("Corsair USB Hub", HydroNode.UpdateHydro) },
                { 0x58, new NodeDef("CoolIT Fan Node", MantaNode.UpdateManta) },
                { 0x59, new NodeDef("CoolIT LED Node", CongaNode.UpdateConga) }
            };

            /* Device types and parameters use to decide updating method and dump information */
            public enum DeviceType
            {
                /// <summary>
                /// Stored as an int in each device's "DeviceType" parameter. Values run from Fan =
                /// 0 to PMBus = 6; for example, a temperature sensor carries 5.
                /// </summary>
                Fan, Pump, Led, Power, Percent, Temp, PMBus,
                /// <summary>
                /// Aliases share the values of the names they point at, so a parameter equal to
                /// Load compares equal to Percent.
                /// </summary>
                Temperature = Temp, FanTachometer = Fan, Load = Percent
            }

            /* Fetch device from UUID */
            public static KeyValuePair<SimpleIO, int> GetSimpleIO(Model model)
            {
                // Climbs from a bridge, node or device model to its bridge and returns that
                // bridge's I/O object paired with the channel stored in the node's Value. A bridge
                // yields channel −1, because no node was passed through. Any broken Parent link is
                // logged and leaves the I/O object null, which every caller checks before sending
                // commands.
                Model bridge = null;
                Model node = null;
                Model device = null;
                SimpleIO simpleIO = null;
                int channel = -1;

                // A null model produces a warning and falls through with a null I/O object and
                // channel −1.
                if (null == model)
                {
                    ConsoleTrace.TraceWarning("Passed null reference in GetHid");
                }
                else
                {
                    switch (model.Type)
                    {
                        case ModelType.Bridge:
                            bridge = model;
                            break;
                        case ModelType.Node:
                            node = model;
                            // A node with no parent has no bridge, so only a warning is logged and
                            // the I/O object stays null.
                            if (System.Guid.Empty == node.Parent)
                            {
                                string uuid = node.Udid.ToString();
                                ConsoleTrace.TraceWarning("Node {ID-" + uuid.Substring(uuid.Length - 5) + "} parent UDID is empty");
                            }
                            else if (managedDeviceMap.ContainsKey(node.Parent))
                            {
                                bridge = managedDeviceMap[node.Parent];
                            }
                            else
                            {
                                string uuid = node.Parent.ToString();
                                ConsoleTrace.TraceWarning("Node parent UDID not found: {ID-" + uuid.Substring(uuid.Length - 5) + "} ");
                            }
                            break;
                        case ModelType.Device:
                            device = model;
                            // A device needs two lookups, device to node and then node to bridge,
                            // and each missing link is logged separately.
                            if (System.Guid.Empty == device.Parent)
                            {
                                string uuid = device.Udid.ToString();
                                ConsoleTrace.TraceWarning("Device {ID-" + uuid.Substring(uuid.Length - 5) + "} parent UDID is empty");
                            }
                            else if (managedDeviceMap.ContainsKey(device.Parent))
                            {
                                node = managedDeviceMap[device.Parent];
                                if (System.Guid.Empty == node.Parent)
                                {
                                    string uuid = node.Udid.ToString();
                                    ConsoleTrace.TraceWarning("Node {ID-" + uuid.Substring(uuid.Length - 5) + "} parent UDID is empty");
                                }
                                else if (managedDeviceMap.ContainsKey(node.Parent))
                                {
                                    bridge = managedDeviceMap[node.Parent];
                                }
                                else
                                {
                                    string uuid = node.Parent.ToString();
                                    ConsoleTrace.TraceWarning("Node parent UDID not found: {ID-" + uuid.Substring(uuid.Length - 5) + "} ");
                                }
                            }
                            else
                            {
                                string uuid = device.Parent.ToString();
                                ConsoleTrace.TraceWarning("Device parent UDID not found: {ID-" + uuid.Substring(uuid.Length - 5) + "} ");
                            }
                            break;
                        default:
                            ConsoleTrace.TraceWarning("Device type invalid (" + (int)model.Type + ")");
                            // Unlike the other failure paths, an unknown model type returns the
                            // default pair: a null I/O object with channel 0 rather than −1.
                            return new KeyValuePair<SimpleIO, int>();
                    }
                }

                // The channel is the node's Value, which UpdateBridgeData set to the bridge
                // channel. For example, a node found on channel 3 makes every command for it and
                // its devices address 3.
                if (node != null)
                    channel = (int)node.Value;
                // A bridge not present in bridgeSimpleIOMap leaves the I/O object null even when
                // the bridge model itself was found.
                if (bridge != null && bridgeSimpleIOMap.ContainsKey(bridge.Udid))
                    simpleIO = bridgeSimpleIOMap[bridge.Udid];

                return new KeyValuePair<SimpleIO, int>(simpleIO, channel);
            }
        }

        /// <summary>
        /// Node type with two LED channels. On its first call, UpdateConga creates both LED
        /// devices, reading their stored settings from hardware and starting a colour polling
        /// thread for each. UpdateLedDevice is each device's callback: on a poll it reads the
        /// colour and forwards the controller temperature; when given a different model it writes
        /// changed settings.
        /// </summary>
        public class CongaNode : Node
        {
            private static readonly Object congaLock = new Object();

            /// <summary>
            /// Parses "#RRGGBB" (the '#' is optional) into three bytes. For example, "#FF8000"
            /// gives {255, 128, 0}. Text that is not hexadecimal makes uint.Parse throw.
            /// </summary>
            private static byte[] ToRgb(string s_rgb)
            {
                System.Globalization.NumberStyles style;
                style = System.Globalization.NumberStyles.HexNumber;
                s_rgb = s_rgb.Trim('#');
                uint num = uint.Parse(s_rgb, style);
                byte[] rgb = { (byte)((num >> 16) & 0xff), (byte)((num >> 8) & 0xff), (byte)(num & 0xff) };
                return rgb;
            }

            /// <summary>
            /// Inverse of ToRgb. Anything other than exactly three bytes, including null, becomes
            /// "#000000".
            /// </summary>
            private static string FromRgb(byte[] data)
            {
                if (data == null || 3 != data.Length)
                    return "#000000";
                return string.Format("#{0:X2}{1:X2}{2:X2}", data[0], data[1], data[2]);
            }

            /* New conga node, read info and create the devices for it */
            private static void GetNewLedDevice(Model realDevice, int channel, byte addr)
            {
                // Reads an LED channel's stored settings in one 12-command batch and copies them
                // into the device's parameters. The registers are offset by addr, which is 0 or 32
                // for the two channels.
                var io = GetSimpleIO(realDevice);
                if (io.Key == null)
                    return;

                if (!io.Key.IsConnected)
                    return;

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                // Result 0 is the mode byte, at 0x10 + addr.
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x10 + addr));
                for (int i = 0; i < 3; i++)
                {
                    // Results 1–6 are three pairs of a temperature word and a colour block, five
                    // registers apart. For example, with addr 32 and i = 1 the pair is read from
                    // 0x36 and 0x38.
                    cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x11 + addr + i * 5));
                    cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x13 + addr + i * 5, 3));
                }
                for (int i = 0; i < 4; i++)
                    cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x20 + addr + i * 4, 3));
                // Result 11 is the current colour, three registers per channel. For example,
                // channel 1 reads from register 9.
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 6 + channel * 3, 3));

                var raw = io.Key.ReadWrite(cmds);
                // With any other result count, the device keeps only its initial parameters
                // (Channel, DeviceType, Controller, Group).
                if (raw == null || raw.Count != 12)
                    return;

                byte mode = raw[0].Data[0];
                // The mode is the top two bits of the mode byte. For example, 0x45 gives mode 1.
                realDevice.Parameter["Mode"] = mode >> 6;
                realDevice.Parameter["CycleSpeed"] = 4;

                double[] temps = new double[3];
                string[] colors = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    // Temperatures are signed 8.8 fixed point. For example, the word 0x2800 gives
                    // 10240 / 256 = 40.0.
                    temps[i] = BitConverter.ToInt16(raw[i * 2 + 1].Data, 0) / 256.0;
                    colors[i] = FromRgb(raw[i * 2 + 2].Data);
                }
                realDevice.Parameter["TempColor_Rgb"] = colors;
                realDevice.Parameter["TempColor_Temp"] = temps;

                string[] cycle = new string[4];
                for (int i = 0; i < 4; i++)
                    cycle[i] = FromRgb(raw[i + 7].Data);
                realDevice.Parameter["CycleStep"] = cycle;

                // Reuses any temperature controller TempMap already associates with this device
                // id, so a reconnected LED keeps its earlier binding.
                var tempId = TempMap.GetDevice(realDevice.Udid);
                if (tempId != System.Guid.Empty)
                    TempMap.SetDevice(realDevice.Udid, tempId);
                realDevice.Parameter["Controller"] = tempId;
                // Pulse is inferred when mode 1 has a black second cycle step. UpdateLedDevice
                // encodes pulse the same way when it writes.
                if (cycle[1] == "#000000" && mode >> 6 == 1)
                    realDevice.Parameter["PulseEnable"] = true;
                else
                    realDevice.Parameter["PulseEnable"] = false;

                // Value is the colour currently shown, as "#RRGGBB".
                realDevice.Value = FromRgb(raw[11].Data);
            }

            /* Thread to affect pulse/cycle effect by polling color */
            private static void conga_cycling(System.Guid device_uuid)
            {
                // Poll loop for one LED, run on its own thread. It reads the shown colour and
                // pushes it every 950 ms in mode 0 and every 100 ms in other modes. It returns
                // when the device's bridge cannot be resolved.
                int sleep_interval = 950;

                while (true)
                {
                    Model device = managedDeviceMap[device_uuid];

                    if (device == null)
                        return;

                    var io = GetSimpleIO(device);
                    if (io.Key == null)
                        return;

                    // While neither the client nor the HID handle is connected, the loop only
                    // waits; it reads nothing.
                    if (!MessageHandler.IsConnected && !io.Key.IsConnected)
                    {
                        // Wait for a while and postpone the HID access when the client is not connected yet.
                        RandomSleep.About(950);

                        continue;
                    }

                    // Mode 0 is read less often; the animated modes are sampled every 100 ms so
                    // that the client can follow colour changes.
                    sleep_interval = (device.Parameter["Mode"] == 0) ? 950 : 100;

                    int channel = (int)device.Parameter["Channel"];

                    List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                    // The current colour register: three bytes per channel starting at 6.
                    cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 6 + channel * 3, 3));

                    var raw = io.Key.ReadWrite(cmds);
                    // Only a three-byte reply updates the value, and every successful read is
                    // pushed, changed or not.
                    if (raw != null && raw.Count > 0 && raw[0].Data.Length == 3)
                    {
                        device.Value = FromRgb(raw[raw.Count - 1].Data);
                        Update(device);
                    }

                    RandomSleep.About(sleep_interval);
                }

            }

            /* Update a color and the settings for it, including target and such */
            private static void UpdateLedDevice(Model device)
            {
                // Callback for both LED channels. When given the stored model, it reads the shown
                // colour and writes the controller's temperature. When given a different model, it
                // finds which settings changed, copies them in and writes only those tables,
                // bracketed by the mode byte. A device no longer in the map is ignored.
                if (!managedDeviceMap.ContainsKey(device.Udid))
                {
                    // Exit the update timer immediately when getting expired model.
                    return;
                }

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();

                Model realDevice = managedDeviceMap[device.Udid];
                var io = GetSimpleIO(realDevice);
                if (io.Key == null || !io.Key.IsConnected)
                    return;

                int channel = (int)realDevice.Parameter["Channel"];

                // Poll path. TryEnter without a timeout returns at once if a settings write holds
                // the lock, so this poll is simply skipped.
                if (realDevice == device)
                {
                    // Use TryEnter to avoid blocking the caller.
                    if (!Monitor.TryEnter(realDevice))
                        return;

                    cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 6 + channel * 3, 3));

                    // With a temperature controller bound, its reading is written as 8.8 fixed
                    // point to 12 + channel × 2. For example, 35.5 °C becomes 9088, written to
                    // register 14 for channel 1.
                    Guid controller = (Guid)realDevice.Parameter["Controller"];
                    if (controller != System.Guid.Empty)
                    {
                        Model temp = TempMap.Get(controller);
                        if (temp != null)
                        {
                            TempMap.SetDevice(realDevice.Udid, controller);

                            double celcius = (double)temp.Value;
                            cmds.Add(new SimpleIO.Command(io.Value, 12 + channel * 2, (short)(celcius * 256.0)));
                        }
                    }
                    var raw = io.Key.ReadWrite(cmds);
                    // A changed colour marks the device stale so the next bridge pass pushes it. A
                    // failed read sets UpToDate to true, so nothing is pushed for that pass.
                    if (raw != null && raw.Count > 0 && raw[0].Data.Length == 3)
                    {
                        var color = FromRgb(raw[0].Data);
                        if (device.Value != color)
                        {
                            device.Value = color;
                            realDevice.UpToDate = false;
                        }
                    }
                    else
                    {
                        realDevice.UpToDate = true;
                    }
                    Monitor.Exit(realDevice);
                }
                else
                {
                    // Changes are detected before Copy overwrites the stored values. Array
                    // parameters compare by reference, so any newly supplied array counts as
                    // changed even when its contents are equal.
                    bool tempTarget = device.Parameter.ContainsKey("TempColor_Temp") && realDevice.Parameter["TempColor_Temp"] != device.Parameter["TempColor_Temp"];
                    tempTarget = tempTarget || (device.Parameter.ContainsKey("TempColor_Rgb") && realDevice.Parameter["TempColor_Rgb"] != device.Parameter["TempColor_Rgb"]);
                    bool cycleSteps = device.Parameter.ContainsKey("CycleStep") && realDevice.Parameter["CycleStep"] != device.Parameter["CycleStep"];
                    bool mode = device.Parameter.ContainsKey("Mode") && realDevice.Parameter["Mode"] != device.Parameter["Mode"];
                    bool pulse = device.Parameter.ContainsKey("PulseEnable") && realDevice.Parameter["PulseEnable"] != device.Parameter["PulseEnable"];

                    // The new settings are stored even if the lock below cannot be taken within
                    // 100 ms; in that case nothing is written to hardware.
                    realDevice.Copy(device);

                    if (!Monitor.TryEnter(realDevice, 100))
                        return;

                    // Mode 3 always resends the temperature table, and every other mode always
                    // resends the cycle steps, whether or not they changed.
                    tempTarget |= (realDevice.Parameter["Mode"] == 3);
                    cycleSteps |= (realDevice.Parameter["Mode"] != 3);

                    // Each channel's settings block is 0x20 registers apart. For example, channel
                    // 1 has its mode byte at 0x30.
                    byte addrInc = (byte)(0x20 * channel);

                    string[] cycles = (string[])realDevice.Parameter["CycleStep"];
                    SimpleIO.Command? modeCmd = null;
                    if (mode || pulse)
                    {
                        byte modeByte;
                        // Only the low three bits of CycleSpeed are sent.
                        int speed = (int)realDevice.Parameter["CycleSpeed"] & 0x07;
                        // Mode 0 with pulse is sent as mode 1 with a black second step, the form
                        // GetNewLedDevice recognises as pulse. For example, speed 4 gives 0x44.
                        // Other cases put the mode in the top two bits above the speed.
                        if (realDevice.Parameter["Mode"] == 0 && realDevice.Parameter["PulseEnable"] == true)
                        {
                            modeByte = (byte)(0x40 | speed);
                            cycles[1] = "#000000";
                        }
                        else
                            modeByte = (byte)(((int)realDevice.Parameter["Mode"] << 6) | speed);
                        // The same mode command is queued here and again after the tables, so it
                        // goes out both before and after them in one batch.
                        modeCmd = new SimpleIO.Command(io.Value, 0x10 + addrInc, modeByte);
                        cmds.Add((SimpleIO.Command)modeCmd);
                    }

                    if (tempTarget)
                    {
                        // Three five-byte entries, each a little-endian 8.8 temperature followed
                        // by RGB. For example, 30.0 °C becomes 7680 and is sent as 00 1E.
                        byte[] tdata = new byte[15];
                        double[] temps = (double[])realDevice.Parameter["TempColor_Temp"];
                        string[] rgbs = (string[])realDevice.Parameter["TempColor_Rgb"];
                        for (int i = 0; i < 3; i++)
                        {
                            int pos = i * 5;
                            short temp = (short)(temps[i] * 256.0);
                            byte[] rgb = ToRgb(rgbs[i]);
                            tdata[pos] = (byte)(temp & 0xff);
                            tdata[pos + 1] = (byte)(temp >> 8);
                            tdata[pos + 2] = rgb[0];
                            tdata[pos + 3] = rgb[1];
                            tdata[pos + 4] = rgb[2];
                        }

                        cmds.Add(new SimpleIO.Command(io.Value, 0x11 + addrInc, tdata));
                    }
                    if (cycleSteps || pulse)
                    {
                        // Four colours at a stride of four within a 15-byte buffer, at offsets 0,
                        // 4, 8 and 12. Bytes 3, 7 and 11 stay zero, and step 4 ends at byte 14.
                        byte[] sdata = new byte[15];
                        for (int i = 0; i < 4; i++)
                        {
                            int pos = i * 4;
                            byte[] rgb = ToRgb(cycles[i]);
                            sdata[pos] = rgb[0];
                            sdata[pos + 1] = rgb[1];
                            sdata[pos + 2] = rgb[2];
                        }

                        cmds.Add(new SimpleIO.Command(io.Value, 0x20 + addrInc, sdata));
                    }
                    if (modeCmd != null)
                    {
                        cmds.Add((SimpleIO.Command)modeCmd);
                    }
                    if (cmds.Count > 0)
                    {
                        // The write results are not checked; the stored model already holds the
                        // new settings.
                        io.Key.ReadWrite(cmds);
                    }
                    Monitor.Exit(realDevice);
                }
            }

            /* Update conga node and create devices if new */
            public static void UpdateConga(Model node)
            {
                // Runs its creation once per node: UpdateBridgeData sets "New" on a fresh node,
                // and removing it first makes later calls do nothing.
                if (node.Parameter.ContainsKey("New"))
                {
                    node.Parameter.Remove("New");

                    // Two LED channels. The loop stops at the first one that already exists, so if
                    // "Led 1" is registered, "Led 2" is not checked on this call.
                    for (uint i = 0; i < 2; i++)
                    {
                        string name = "Led " + (i + 1);
                        Guid udid = RandomGuid.NewGuid(node.Udid, name);
                        if (managedDeviceMap.ContainsKey(udid))
                            break;

                        Model realDevice = new Model
                        {
                            Name = name,
                            Parent = node.Udid,
                            Type = ModelType.Device,
                            Udid = udid,
                            Parameter = new ParameterList
                            {
                                { "Channel", i },
                                { "DeviceType", (int)Usb.Node.DeviceType.Led },
                                { "Controller", System.Guid.Empty },
                                { "Group", "Cooling" }
                            }
                        };

                        // Called before AddDevice so the first callback sees the settings read
                        // from hardware. GetSimpleIO only needs this device's parent node, which
                        // is already registered.
                        GetNewLedDevice(realDevice, (int)i, (byte)(32 * i));

                        // Create the device to control the LED.
                        AddDevice(realDevice, UpdateLedDevice);

                        // Create the thread to affect its pulse/cycle effect.
                        Thread congaManage = new Thread(() => { conga_cycling(udid); })
                        {
                            // background thread ends with the app
                            Name = name + " Manager",
                            IsBackground = true
                        };
                        // The thread polls the LED until its bridge can no longer be resolved.
                        CongaThreads.Add(congaManage);
                        congaManage.Start();
                    }
                }
            }
        }


        /// <summary>
        /// Power supply node. Its first UpdatePmbus call registers the main input, fan, temperature
        /// and per-rail devices and restores saved OCP limits; later calls save the limits to
        /// config. Rail readings need a page or rail selection before each read, so each
        /// select-and-read runs under Monitor.TryEnter on the SimpleIO, and a busy lock skips that
        /// read. isNew and ocp_defaults are static, so this state is shared by the whole process.
        /// </summary>
        public class PmbusNode : Node
        {
            /// <summary>
            /// Internal rail names, index-aligned with rail12v_names. Entries 0–7 are the numbered
            /// rails; entries 8 and 9 are registered separately.
            /// </summary>
            private static string[] rail12v = new string[] { "PciE1", "PciE2", "PciE3", "PciE4", "PciE5", "PciE6", "PciE7", "PciE8", "Atx12V ", "Sata12V" };
            /// <summary>
            /// Index-aligned with rail_Xv_names; the index becomes the device's Value, which
            /// update_psu turns into a page.
            /// </summary>
            private static string[] rail_Xv = new string[] { "Psu5V", "Psu33V" };
            private static string[] rail12v_names = new string[] { "PCIe 1", "PCIe 2", "PCIe 3", "PCIe 4", "PCIe 5", "PCIe 6", "PCIe 7", "PCIe 8", "24 PIN ATX  12V", "PERIPHERAL 12V" };
            private static string[] rail_Xv_names = new string[] { "PSU 5V", "PSU 3.3V" };
            /// <summary>
            /// Rail Udid mapped to its current limit. It is loaded from config when the devices are
            /// created, updated by WriteOCP and saved on each later UpdatePmbus call. Disabled
            /// rails are recorded as 40.
            /// </summary>
            private static Dictionary<Guid, double> ocp_defaults;
            /// <summary>
            /// Written by update_mains from its third read and reused by update_pci as every rail's
            /// voltage, so rail voltages are only as fresh as the last mains read.
            /// </summary>
            private static double twelveVdc = 0.0;
            /// <summary>
            /// Toggled by update_mains, so mains readings happen on alternate calls, and rail
            /// readings run only while the counter is zero.
            /// </summary>
            private static int update_mains_counter = 0;
            /// <summary>
            /// True until the first UpdatePmbus call registers the devices.
            /// </summary>
            private static bool isNew = true;
            /// <summary>
            /// Source of the random efficiency factor in update_mains.
            /// </summary>
            private static System.Random Rnd = new System.Random();

            /// <summary>
            /// Applies a rail's stored current limit. The limit is clamped to 20–40 and the clamped
            /// value is written back to the parameter. Then page 0 and the rail index are selected,
            /// and either the limit is written and OCP enabled, or OCP is disabled. For example, 45
            /// becomes 40 and 15 becomes 20. If the I/O lock is busy, only the clamped parameter
            /// changes.
            /// </summary>
            private static void WriteOCP(KeyValuePair<SimpleIO, int> io, Model realDevice)
            {
                if (!realDevice.Parameter.ContainsKey("CurrentLimit"))
                {
                    return;
                }

                double current = (double)realDevice.Parameter["CurrentLimit"];
                if (current < 20)
                    current = 20;
                if (current > 40)
                    current = 40;

                /* record final */
                realDevice.Parameter["CurrentLimit"] = current;
                // The rail's Value is the index passed to new_power_device, used here as the rail
                // selector.
                int index = (int)realDevice.Value;

                if (Monitor.TryEnter(io.Key))
                {
                    set_page(io, 0, index);
                    if (realDevice.Parameter.ContainsKey("OCPEnabled") && (bool)realDevice.Parameter["OCPEnabled"])
                    {
                        // The limit is written in linear format and checked by read-back before
                        // the enable byte is written.
                        write_linear_apx(io, 0xEA, (double)realDevice.Parameter["CurrentLimit"]);
                        write_verify(io, 0xEC, new byte[] { 1 }, 300);
                        // Records the limit actually written, so the next save keeps it.
                        ocp_defaults[realDevice.Udid] = current;
                    }
                    else
                    {
                        write_verify(io, 0xEC, new byte[] { 0 }, 300);
                        // A disabled rail is recorded as 40, which get_new_devices reads back as
                        // disabled at 40 A.
                        ocp_defaults[realDevice.Udid] = 40;
                    }
                    Monitor.Exit(io.Key);
                }
            }

            /// <summary>
            /// Writes value in linear format, waits 100 ms and reads it back, accepting the write
            /// once the decoded read is within 0.25 of the target. After five failed attempts it
            /// logs a warning and gives up.
            /// </summary>
            private static void write_linear_apx(KeyValuePair<SimpleIO, int> io, int register, double value)
            {
                byte[] raw = Linear.FromFloat(value, 4);

                int attempts = 5;

                do
                {
                    if (attempts == 0)
                    {
                        ConsoleTrace.TraceWarning("Unable to write/verify to register " + register);
                        return;
                    }

                    attempts--;

                    io.Key.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(io.Value, register, raw) });

                    Thread.Sleep(100);
                    var rt = io.Key.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, register) });

                    // A missing, short or differing read-back triggers another attempt.
                    if (rt == null || (rt[0].Data == null) || (rt[0].Data.Length != 2) || (System.Math.Abs(Linear.ToFloat(rt[0].Data, 0) - value) > 0.25))
                        continue;

                    break;

                } while (true);
            }

            /// <summary>
            /// Writes one or two bytes to a register and reads them back until they match, for at
            /// most three attempts with 100 ms between them. With a delay over 16 ms the write and
            /// read are sent separately with a sleep between; otherwise they go in one batch. Other
            /// sizes are rejected without writing.
            /// </summary>
            private static void write_verify(KeyValuePair<SimpleIO, int> io, int register, byte[] data, int delay = 0)
            {
                int attempts = 3;
                int value = 0;
                int size = 0;
                SimpleIO.Command wr;
                SimpleIO.Command rd;

                if (data.Length == 1)
                {
                    value = data[0];
                    size = 1;
                    wr = new SimpleIO.Command(io.Value, register, (byte)value);
                    rd = new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, register);
                }
                else if (data.Length == 2)
                {
                    // A two-byte value is read as a little-endian short.
                    value = BitConverter.ToInt16(data, 0);
                    size = 2;
                    wr = new SimpleIO.Command(io.Value, register, (short)value);
                    rd = new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, register);
                }
                else
                {
                    ConsoleTrace.TraceError("Unsupported size.");
                    return;
                }

                while (true)
                {
                    if (attempts == 0)
                    {
                        ConsoleTrace.TraceWarning("Unable to verify register " + register);
                        return;
                    }

                    attempts--;

                    List<SimpleIO.Return> rt = new List<SimpleIO.Return>();
                    if (delay > 16)
                    {
                        io.Key.ReadWrite(new List<SimpleIO.Command> { wr });
                        Thread.Sleep(delay);
                        rt = io.Key.ReadWrite(new List<SimpleIO.Command> { rd });
                    }
                    else
                    {
                        rt = io.Key.ReadWrite(new List<SimpleIO.Command> { wr, rd });
                        if (rt != null && rt.Count > 1)
                        {
                            // The batch returns a result for the write as well; removing it leaves
                            // only the read-back for the check below.
                            rt.RemoveAt(0);
                        }
                    }

                    if (rt != null && (rt.Count == 1) && (rt[0].Data != null) && (rt[0].Data.Length == size) &&
                        ((size != 1) || (rt[0].Data[0] == value)) &&
                        ((size != 2) || (BitConverter.ToInt16(rt[0].Data, 0) == value)))
                        break;

                    Thread.Sleep(100);
                }
            }

            /// <summary>
            /// Selects a page, then, when index is zero or more, a rail through register 0xE7. For
            /// example, set_page(io, 0, 3) selects page 0 and rail 3, while passing −1 changes only
            /// the page.
            /// </summary>
            private static void set_page(KeyValuePair<SimpleIO, int> io, int page, int index = -1)
            {
                write_verify(io, 0, new byte[] { (byte)page }); // page

                if (index >= 0)
                    write_verify(io, 0xE7, new byte[] { (byte)index });
            }

            #region 12v FAN
            /// <summary>
            /// Reads the fan speed word and decodes it from linear format. Only when it differs
            /// from the stored value does it mark the device stale and update the running maximum.
            /// For example, a stored maximum of 1500 and a reading of 1600 give MaxRpm 1600.
            /// </summary>
            private static void update_fan(KeyValuePair<SimpleIO, int> io, Model fan_device)
            {
                double rpm = 0; double maxrpm = 0;

                var rt = io.Key.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x90) });
                if (rt != null && rt.Count == 1)
                {
                    rpm = Linear.ToFloat(rt[0].Data, 0);

                    if (fan_device.Value != rpm)
                    {
                        fan_device.UpToDate = false;

                        if (fan_device.Parameter.ContainsKey("MaxRpm"))
                            maxrpm = (double)fan_device.Parameter["MaxRpm"];

                        if (rpm > maxrpm)
                            maxrpm = rpm;

                        fan_device.Parameter["MaxRpm"] = maxrpm;
                        fan_device.Value = rpm;
                    }
                }

                return;
            }

            /// <summary>
            /// The id comes from the node id plus fixed bytes, so each node has at most one fan
            /// device. Mode starts at 7.
            /// </summary>
            private static Model new_pmbusfan_device(Model node)
            {
                return new Model
                {
                    Name = node.Name + " Fan",
                    Error = ErrorCode.Success,
                    Parent = node.Udid,
                    Udid = RandomGuid.NewGuid(node.Udid, new byte[] { 0x11, 0x22 }),
                    Type = ModelType.Device,
                    Value = 0.0,
                    Parameter = new ParameterList
                    {
                        { "DeviceType", (int)Node.DeviceType.Fan },
                        { "Mode", 7 },
                        { "TargetPwm", 0.0 },
                        { "Group", "PSU" }
                    }
                };
            }

            /// <summary>
            /// Fan callback: a poll reads the speed, while a different model is copied in and its
            /// mode and duty are written. Both paths stop if the bridge cannot be resolved or is
            /// disconnected.
            /// </summary>
            public static void UpdateFan(Model data)
            {
                Model realDevice = managedDeviceMap[data.Udid];

                var io = GetSimpleIO(realDevice);
                if (io.Key == null)
                    return;

                if (!io.Key.IsConnected)
                    return;

                if (data == realDevice) // rpm
                {
                    update_fan(io, realDevice);
                }
                else // pwm
                {
                    realDevice.Copy(data);

                    if (realDevice.Parameter.ContainsKey("Mode") && realDevice.Parameter.ContainsKey("TargetPwm"))
                    {
                        byte fanMode;
                        byte duty;
                        // Only Mode 5 switches the fan on, with duty set to TargetPwm truncated
                        // and capped at 100; for example, 72.9 gives 72. Every other mode writes
                        // mode 0x00 with duty 0. Each write is sent twice in the batch.
                        if (5 == (int)realDevice.Parameter["Mode"])
                        {
                            // on
                            fanMode = 0x01;
                            duty = (byte)(double)realDevice.Parameter["TargetPwm"];
                            if (duty > 100)
                                duty = 100;
                        }
                        else
                        {
                            // off
                            fanMode = 0x00;
                            duty = 0;
                        }

                        io.Key.ReadWrite(new List<SimpleIO.Command> {
                            new SimpleIO.Command(io.Value, 0xF0, fanMode),  // Fan mode
                            new SimpleIO.Command(io.Value, 0xF0, fanMode),  // Fan mode again
                            new SimpleIO.Command(io.Value, 0x3B, duty),  // Duty
                            new SimpleIO.Command(io.Value, 0x3B, duty)   // Duty again
                        });
                    }

                }
            }
            #endregion


            #region Temperature
            /// <summary>
            /// Builds the supply's single temperature device, its id derived from the node id and
            /// fixed bytes, and adds it to TempMap before returning it.
            /// </summary>
            private static Model new_temp_device(Model node)
            {
                Model realDevice = new Model
                {
                    Name = node.Name + " Temp",
                    Error = ErrorCode.Success,
                    Parent = node.Udid,
                    Udid = RandomGuid.NewGuid(node.Udid, new byte[] { 0x33, 0x44 }),
                    Type = ModelType.Device,
                    Value = 0.0,
                    Parameter = new ParameterList
                    {
                        { "DeviceType", (int)Node.DeviceType.Temp },
                        { "Group", "PSU" }
                    }
                };
                TempMap.Add(realDevice);
                return realDevice;
            }

            /// <summary>
            /// Reads the temperature word, decodes it from linear format and stores it through
            /// TempMap. No page is selected and no lock is taken for this read.
            /// </summary>
            private static void update_temp(KeyValuePair<SimpleIO, int> io, Model temp_device)
            {
                var rt = io.Key.ReadWrite(new List<SimpleIO.Command> { new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x8E) });
                if (rt != null && rt.Count > 0)
                {
                    TempMap.Update(temp_device, Linear.ToFloat(rt[0].Data, 0));
                }
            }

            /// <summary>
            /// Temperature callback; it polls on every call, whichever model it is given.
            /// </summary>
            public static void UpdateTemp(Model data)
            {
                var realDevice = managedDeviceMap[data.Udid];

                var io = GetSimpleIO(realDevice);
                if (io.Key == null || !io.Key.IsConnected)
                    return;

                update_temp(io, realDevice);
            }
            #endregion


            #region Power
            /// <summary>
            /// Reads input voltage and current, the 12 V output, input power and output power on
            /// alternate calls, after selecting page 0 under the I/O lock. It blends these into an
            /// input current, an input power and an efficiency figure. If the read fails, zeros are
            /// stored only when the device has never held values, so earlier readings stay visible.
            /// </summary>
            private static void update_mains(KeyValuePair<SimpleIO, int> io, Model main_device)
            {
                // Every second call returns at once and resets the counter; update_psu and
                // update_pci run only after such a skipped call.
                if (1 == update_mains_counter)
                {
                    update_mains_counter = 0;
                    return;
                }
                update_mains_counter = 1;

                double vin = 0, iin = 0, vout = 0, pin = 0, pout = 0;

                List<SimpleIO.Return> rt = null;
                if (Monitor.TryEnter(io.Key))
                {
                    set_page(io, 0, -1);

                    rt = io.Key.ReadWrite(new List<SimpleIO.Command> {
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x88),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x89),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x8B),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x97),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0xEE),
                    });

                    Monitor.Exit(io.Key);
                }

                if (rt == null || rt.Count != 5)
                {
                    if (!main_device.Parameter.ContainsKey("Voltage"))
                    {
                        main_device.Parameter["Voltage"] = 0.0;
                        main_device.Parameter["Current"] = 0.0;
                        main_device.Parameter["Efficiency"] = 0.0;
                        main_device.Parameter["PowerOut"] = 0.0;
                        main_device.Parameter["PowerIn"] = 0.0;
                    }
                }
                else
                {
                    // The five results land in vin, iin, twelveVdc, pin and pout in command order.
                    // Next, iin is averaged with pin / vin, and pin with vin × iin.
                    vin = ((rt[0].Data == null) ? 0.0 : Linear.ToFloat(rt[0].Data, 0));
                    iin = ((rt[1].Data == null) ? 0.0 : Linear.ToFloat(rt[1].Data, 0));
                    twelveVdc = ((rt[2].Data == null) ? 0.0 : Linear.ToFloat(rt[2].Data, 0));
                    pin = ((rt[3].Data == null) ? 0.0 : Linear.ToFloat(rt[3].Data, 0));
                    pout = ((rt[4].Data == null) ? 0.0 : Linear.ToFloat(rt[4].Data, 0));

                    //Average the estimation from Efficiency and the amps reported
                    double newIin = (iin + (pin / vin)) / 2;
                    double newPin = (pin + vin * iin) / 2;
                    //Set the final estimation back to adjust values.
                    iin = newIin;
                    pin = newPin;

                    double efficiency = 0.0;
                    // Load is input power as a percentage of 1200 W, clamped to 0–100. For
                    // example, vin 230, iin 2.0 and pin 440 average to pin 450, which is a load of
                    // 37.5 %.
                    double loadPercent = 100.0 * pin / 1200.0;
                    if (loadPercent < 0.0) loadPercent = 0.0;
                    else if (loadPercent > 100.0) loadPercent = 100.0;

                    // Below 172.5 V the first curve applies; otherwise the second. Continuing the
                    // example at 230 V and 37.5 % load: 92.5 + 17.5 × 0.03333 ≈ 93.08.
                    if (vin < (172.5))
                    {
                        // 100V Curve
                        if (loadPercent < 10.0) { efficiency = (loadPercent * 9.2); }
                        else if (loadPercent < 20) { efficiency = ((90.2) + (loadPercent - 10.0) * .110); }
                        else if (loadPercent < 50) { efficiency = ((91.3) + (loadPercent - 20.0) * .040); }
                        else if (loadPercent < 100) { efficiency = ((92.1) - (loadPercent - 50.0) * .050); }
                        else { efficiency = (89.6); }
                    }
                    else
                    {
                        // 200V Curve
                        if (loadPercent < 10.0) { efficiency = (loadPercent * 8.75); }
                        else if (loadPercent < 20) { efficiency = ((87.5) + (loadPercent - 10.0) * .05); }
                        else if (loadPercent < 50) { efficiency = ((92.5) + (loadPercent - 20.0) * .03333); }
                        else if (loadPercent < 100) { efficiency = ((93.5) - ((loadPercent - 50.0) * .060)); }
                        else { efficiency = (90.5); }
                    }

                    // The curve value is scaled by a random factor between 0.9 and 1.1, so the
                    // reported efficiency varies from call to call.
                    efficiency *= (.90 + (.20 * Rnd.NextDouble()));

                    // Output power is capped at input power before the measured efficiency is
                    // formed.
                    if (pout > pin)
                        pout = pin;

                    //Adjust Again.
                    double average = (((100.0 * pout / pin) + efficiency * 3) / 4);

                    // The final efficiency weights the measured ratio once and the curve three
                    // times. For example, pout 420 over pin 450 is 93.33, and with a curve value
                    // of 93.08 the result is 93.15. Output power is then recomputed from it: 450 ×
                    // 0.9315 ≈ 419.2.
                    pout = (pin * (average / 100.0));

                    main_device.Parameter["Voltage"] = vin;
                    main_device.Parameter["Current"] = iin;
                    main_device.Parameter["Efficiency"] = average;
                    main_device.Parameter["PowerOut"] = pout;
                    main_device.Parameter["PowerIn"] = pin;
                }
            }

            /// <summary>
            /// Reads voltage, current and power for one supply rail while the mains counter is
            /// zero. The page is the rail's Value plus one: index 0 uses page 1 and index 1 uses
            /// page 2. A failed read fills zeros only if the device has never held values.
            /// </summary>
            private static void update_psu(KeyValuePair<SimpleIO, int> io, Model psu_device)
            {
                if (0 == update_mains_counter)
                {
                    // subpage numbering skips a bit
                    int index = (int)psu_device.Value;
                    double voltage, current, power;

                    List<SimpleIO.Return> rt = null;
                    if (Monitor.TryEnter(io.Key))
                    {
                        set_page(io, index + 1, -1);

                        rt = io.Key.ReadWrite(new List<SimpleIO.Command> {
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x8B),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x8C),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x96),
                        });

                        Monitor.Exit(io.Key);
                    }

                    if (rt == null || rt.Count != 3)
                    {
                        if (!psu_device.Parameter.ContainsKey("Voltage"))
                        {
                            voltage = current = power = 0.0;

                            psu_device.Parameter["Voltage"] = voltage;
                            psu_device.Parameter["Current"] = current;
                            psu_device.Parameter["Power"] = power;
                        }
                    }
                    else
                    {
                        voltage = ((rt[0].Data == null) ? 0.0 : Linear.ToFloat(rt[0].Data, 0));
                        current = ((rt[1].Data == null) ? 0.0 : Linear.ToFloat(rt[1].Data, 0));
                        power = ((rt[2].Data == null) ? 0.0 : Linear.ToFloat(rt[2].Data, 0));

                        psu_device.Parameter["Voltage"] = voltage;
                        psu_device.Parameter["Current"] = current;
                        psu_device.Parameter["Power"] = power;
                    }
                }
            }

            /// <summary>
            /// Reads current, power and current limit for one rail, selected on page 0 by its
            /// index. Voltage is taken from the last mains reading rather than read here.
            /// </summary>
            private static void update_pci(KeyValuePair<SimpleIO, int> io, Model device)
            {
                if (0 == update_mains_counter)
                {
                    int index = (int)device.Value;
                    double voltage, current, power, currentLimit;
                    bool ocpEnabled;

                    List<SimpleIO.Return> rt = null;
                    if (Monitor.TryEnter(io.Key))
                    {
                        set_page(io, 0, index);

                        rt = io.Key.ReadWrite(new List<SimpleIO.Command> {
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0xE8),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0xE9),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0xEB),
                        });

                        Monitor.Exit(io.Key);
                    }

                    if (rt == null || rt.Count != 3)
                    {
                        if (!device.Parameter.ContainsKey("Voltage"))
                        {
                            voltage = current = power = currentLimit = 0.0; ocpEnabled = false;

                            device.Parameter["Voltage"] = voltage;
                            device.Parameter["Current"] = current;
                            device.Parameter["Power"] = power;
                            device.Parameter["CurrentLimit"] = currentLimit;
                            device.Parameter["OCPEnabled"] = ocpEnabled;
                        }
                    }
                    else
                    {
                        voltage = twelveVdc;
                        current = ((rt[0].Data == null) ? 0.0 : Linear.ToFloat(rt[0].Data, 0));
                        power = ((rt[1].Data == null) ? 0.0 : Linear.ToFloat(rt[1].Data, 0));

                        // A missing limit, or FF FF, leaves any existing limit alone and sets 40 A
                        // with OCP off only the first time.
                        if (rt[2].Data == null || (rt[2].Data[0] == 0xFF && rt[2].Data[1] == 0xFF))
                        {
                            if (!device.Parameter.ContainsKey("OCPEnabled"))
                            {
                                currentLimit = 40.0; ocpEnabled = false;

                                device.Parameter["CurrentLimit"] = currentLimit;
                                device.Parameter["OCPEnabled"] = ocpEnabled;
                            }
                        }
                        else
                        {
                            // Any limit below 40 counts as OCP enabled. For example, 35 A reads as
                            // enabled and 40 A as disabled.
                            currentLimit = Linear.ToFloat(rt[2].Data, 0);
                            ocpEnabled = ((currentLimit < 40) ? true : false);

                            device.Parameter["CurrentLimit"] = currentLimit;
                            device.Parameter["OCPEnabled"] = ocpEnabled;
                        }

                        device.Parameter["Voltage"] = voltage;
                        device.Parameter["Current"] = current;
                        device.Parameter["Power"] = power;
                    }
                }
            }

            /// <summary>
            /// The id comes from the node name plus the rail's display name, so rails sharing an
            /// index (such as the supply rails 0 and 1 and numbered rails 0 and 1) still get
            /// distinct ids. Value is the index used for page or rail selection.
            /// </summary>
            private static Model new_power_device(Model node, int Channel, string originalName, string name)
            {
                return new Model
                {
                    Name = name,
                    Error = ErrorCode.Success,
                    Parent = node.Udid,
                    Type = ModelType.Device,
                    Udid = RandomGuid.NewGuid(node.Udid, System.Text.Encoding.ASCII.GetBytes(node.Name + " " + name)),
                    Value = Channel,
                    Parameter = new ParameterList
                    {
                        { "DeviceType", (int)Node.DeviceType.PMBus },
                        { "OriginalName", originalName},
                        { "Group", "PSU" }
                    }
                };
            }

            /// <summary>
            /// Rail callback. A poll dispatches on OriginalName: "Main" reads the input, names
            /// starting "Psu" read a supply rail, and everything else reads a numbered rail. A poll
            /// always marks the device stale so it is pushed. A different model is copied in and
            /// its OCP settings are written, optionally resetting every sibling rail first.
            /// </summary>
            public static void UpdatePower(Model data)
            {
                Model realDevice = managedDeviceMap[data.Udid];

                var io = GetSimpleIO(realDevice);
                if (io.Key == null)
                    return;

                if (!io.Key.IsConnected)
                    return;

                if (data == realDevice)
                {
                    if (realDevice.Parameter["OriginalName"] == "Main")
                    {
                        update_mains(io, realDevice);
                    }
                    else if (((string)realDevice.Parameter["OriginalName"]).StartsWith("Psu"))
                    {
                        update_psu(io, realDevice);
                    }
                    else
                    {
                        update_pci(io, realDevice);
                    }

                    realDevice.UpToDate = false;
                }
                else
                {
                    realDevice.Copy(data);

                    WriteOCP(io, realDevice);

                    // The power pane's Reset: every rail back to OCP off at 40 A, as a rail is met
                    // first, and no stored OCP defaults (the config holds this dictionary).
                    if (realDevice.Parameter["ResetToDefaults"] == 1234)
                    {
                        realDevice.Parameter.Remove("ResetToDefaults");
                        // Walks every device under the same node that has a CurrentLimit,
                        // including this one, and writes OCP off at 40 A to each.
                        foreach (Model rail in managedDeviceMap.Values.Where(m => m.Parent == realDevice.Parent && m.Parameter.ContainsKey("CurrentLimit")))
                        {
                            rail.Parameter["OCPEnabled"] = false;
                            rail.Parameter["CurrentLimit"] = 40.0;
                            WriteOCP(io, rail);
                        }
                        // Emptying the saved limits means the next save stores no overrides for
                        // any rail.
                        ocp_defaults.Clear();
                    }

                    // Marked clean after applying, so the apply path itself does not push.
                    realDevice.UpToDate = true;
                }
            }


            #region PMBUS info dump
            // Only vendor: Corsair AX series
            private static void get_new_devices(Model psu, KeyValuePair<SimpleIO, int> io)
            {
                // One-time creation of the supply's devices. It loads saved limits, copies the
                // node into its stored model, registers the devices, and then writes each saved
                // limit to its rail. The rail count is 6 for two specific model names and 8
                // otherwise.
                Model realDevice = managedDeviceMap[psu.Udid];

                int num_pci_rails = 0;
                ocp_defaults = Dorvevik.Config.Get<Dictionary<Guid, double>>("PMBus.OCPDefaults", new Dictionary<Guid, double>());

                realDevice.Copy(psu);

                if (realDevice.Name == "AX860i")
                {
                    num_pci_rails = 6;
                }
                else if (realDevice.Name == "AX760i")
                {
                    num_pci_rails = 6;
                }
                else
                {
                    num_pci_rails = 8;
                }

                // Each AddDevice call runs the device's callback at once, so the main reading, the
                // fan and the temperature are read before the rails are registered.
                AddDevice(new_power_device(psu, 0, "Main", "MAIN"), UpdatePower);
                AddDevice(new_pmbusfan_device(psu), UpdateFan);
                AddDevice(new_temp_device(psu), UpdateTemp);

                for (int i = 0; i < num_pci_rails; i++)
                {
                    AddDevice(new_power_device(psu, i, rail12v[i], rail12v_names[i]), UpdatePower);
                }


                // Rails 8 and 9 are registered whatever the numbered-rail count, so a six-rail
                // supply skips indices 6 and 7 but still has these two.
                AddDevice(new_power_device(psu, 8, rail12v[8], rail12v_names[8]), UpdatePower);
                AddDevice(new_power_device(psu, 9, rail12v[9], rail12v_names[9]), UpdatePower);

                for (int i = 0; i < 2; i++)
                {
                    AddDevice(new_power_device(psu, i, rail_Xv[i], rail_Xv_names[i]), UpdatePower);
                }

                // Call this once, after devices are populated.
                foreach (var item in ocp_defaults.ToList())
                {
                    if (managedDeviceMap.ContainsKey(item.Key))
                    {
                        double v = item.Value;
                        Model pciRail = managedDeviceMap[item.Key];
                        // A stored limit outside 20–40 restores the rail to OCP off at 40 A; an
                        // in-range one enables OCP at that value. For example, 45 disables the
                        // rail and 30 enables it at 30 A.
                        if ((v > 40.0) || (v < 20.0))
                        {
                            pciRail.Parameter["OCPEnabled"] = false;
                            pciRail.Parameter["CurrentLimit"] = 40.0;
                        }
                        else
                        {
                            pciRail.Parameter["OCPEnabled"] = true;
                            pciRail.Parameter["CurrentLimit"] = item.Value;
                        }

                        WriteOCP(io, pciRail);
                    }
                    else
                    {
                        // Saved limits for ids not registered on this run are dropped.
                        ocp_defaults.Remove(item.Key);
                    }
                }
            }

            #endregion PMBUS info dump

            /* Update PMBUS node and create new devices if last read was first time */
            public static void UpdatePmbus(Model psu)
            {
                // Node callback. The first call in the process selects page 0 and rail 0, waits
                // one second and creates all devices. Every later call saves the current OCP
                // limits to config.
                var io = GetSimpleIO(psu);
                if (io.Key == null || !io.Key.IsConnected)
                    return;

                if (isNew)
                {
                    set_page(io, 0, 0);
                    System.Threading.Thread.Sleep(1000);
                    get_new_devices(psu, io);
                    isNew = false;
                }
                else
                {
                    Config.Set("PMBus.OCPDefaults", ocp_defaults);
                }
            }
            #endregion


        }

        /// <summary>
        /// Node type that reports its own LED, temperature and fan counts. UpdateHydro creates
        /// temperature devices first so fans and LEDs can bind to them, then fans (with the last
        /// channel as a pump except on chassis controllers), then LEDs with a polling thread each.
        /// UpdateHydroDevice is every child's callback, dispatching by DeviceType to poll or write.
        /// </summary>
        public class HydroNode : Node
        {
            public enum FanMode
            {
                /// <summary>
                /// Stored as an int in a fan's "Mode" parameter, from Quiet = 0 to Default = 7.
                /// </summary>
                Quiet, Balanced, Performance, Custom, Rpm, Pwm, Maximum, Default
            }

            private static System.Random Rnd = new System.Random();

            /// <summary>
            /// Parses "#RRGGBB" into three bytes. For example, "#00FF00" gives {0, 255, 0}.
            /// </summary>
            private static byte[] ToRgb(string s_rgb)
            {
                System.Globalization.NumberStyles style;
                style = System.Globalization.NumberStyles.HexNumber;
                s_rgb = s_rgb.Trim('#');
                uint num = uint.Parse(s_rgb, style);
                byte[] rgb = { (byte)((num >> 0x10) & 0xff), (byte)((num >> 8) & 0xff), (byte)(num & 0xff) };
                return rgb;
            }

            /// <summary>
            /// Formats the three bytes starting at start as "#RRGGBB". For example, start 3 in a
            /// 12-byte block gives the second colour. A null array or too few bytes gives black.
            /// </summary>
            private static string FromRgb(byte[] data, int start = 0)
            {
                if (data == null)
                    return "#000000";
                if (start + 3 > data.Length)
                    return "#000000";
                return string.Format("#{0:X2}{1:X2}{2:X2}", data[start], data[start + 1], data[start + 2]);
            }

            /// <summary>
            /// Packs the first num colours as consecutive RGB triples. For example, four steps give
            /// 12 bytes.
            /// </summary>
            private static byte[] GetSteps(string[] steps, int num)
            {
                byte[] ret = new byte[num * 3];
                for (int i = 0; i < num; i++)
                {
                    byte[] rgb = ToRgb(steps[i]);
                    for (int j = 0; j < 3; j++)
                        ret[i * 3 + j] = rgb[j];
                }
                return ret;
            }

            /// <summary>
            /// Packs three temperatures as little-endian 8.8 words. For example, 25.5 becomes 6528
            /// = 0x1980, sent as 80 19.
            /// </summary>
            private static byte[] GetTemps(double[] temps)
            {
                byte[] ret = new byte[6];
                for (int i = 0; i < 3; i++)
                {
                    byte[] temp = BitConverter.GetBytes((short)(256 * temps[i]));
                    ret[i * 2] = temp[0];
                    ret[i * 2 + 1] = temp[1];
                }

                return ret;
            }

            /// <summary>
            /// Resolves a device's controller into the channel code sent to the node. A sensor on
            /// the same node returns its own channel, with temp 0. A sensor on another node returns
            /// 7, with temp set to its reading in 8.8 form. No controller returns 0. For example, a
            /// remote sensor at 42.0 °C gives 7 and 10752.
            /// </summary>
            private static int GetTempChannel(Model dev, out short temp)
            {
                if (dev.Parameter.ContainsKey("Controller"))
                {
                    Guid controller = (Guid)dev.Parameter["Controller"];
                    if (controller != System.Guid.Empty)
                    {
                        TempMap.SetDevice(dev.Udid, controller);
                        Model other = TempMap.Get(controller);
                        if (other != null)
                        {
                            if (dev.Parent == other.Parent)
                            {
                                temp = 0;
                                return (int)other.Parameter["Channel"];
                            }
                            else
                            {
                                temp = (short)((double)other.Value * 256.0);
                                return 7;
                            }
                        }
                    }
                }

                temp = 0;
                return 0;
            }

            /// <summary>
            /// Builds one batch for a fan or pump: select the channel, read speed and maximum, pass
            /// a remote temperature if one is bound, and on an update write the mode and target.
            /// The mode register is always read back last. The results set the speed, maximum, pin
            /// mode and detection state.
            /// </summary>
            private static void UpdateFanDevice(Model dev, bool update, List<SimpleIO.Command> cmds)
            {
                var io = GetSimpleIO(dev);
                if (io.Key == null || !io.Key.IsConnected)
                    return;

                short temp;
                byte mode = 0;
                int addr = io.Value;
                int channel = (int)dev.Parameter["Channel"];
                int tempChannel = GetTempChannel(dev, out temp);
                // Result order matters: the speed and maximum are taken from results 1 and 2, and
                // the final read-back from the last result.
                cmds.Add(new SimpleIO.Command(addr, 0x10, (byte)(channel)));
                cmds.Add(new SimpleIO.Command(addr, SimpleIO.CommandSize.SmbCmdWord, 0x16));
                cmds.Add(new SimpleIO.Command(addr, SimpleIO.CommandSize.SmbCmdWord, 0x17));

                // external temperature is sent for controllers on other nodes
                if (tempChannel == 7)
                    cmds.Add(new SimpleIO.Command(addr, 0x15, temp));

                if (update)
                {
                    // The controller channel goes in bits 4–6 of the mode byte and the mode code
                    // in the low bits. For example, a remote sensor (7) with Balanced gives 0x7A.
                    mode = (byte)(tempChannel << 4);

                    // TargetPwm is a percentage scaled to 0–255. For example, 60 % gives 153.
                    double target = (double)dev.Parameter["TargetPwm"] * 2.55;
                    if (target < 0.0)
                        target = 0.0;
                    else if (target > 0xff)
                        target = 0xff;

                    byte pwm = (byte)(target);
                    switch ((FanMode)(int)dev.Parameter["Mode"])
                    {

                        case FanMode.Maximum:
                            // Operating at Max
                            pwm = 0xff;
                            mode |= 0x2;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            cmds.Add(new SimpleIO.Command(addr, 0x13, pwm));
                            break;
                        case FanMode.Pwm:
                            mode |= 0x2;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            cmds.Add(new SimpleIO.Command(addr, 0x13, pwm));
                            break;
                        case FanMode.Rpm:
                            mode |= 0x4;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            // Target speed is written as a 16-bit word.
                            cmds.Add(new SimpleIO.Command(addr, 0x14, (short)dev.Parameter["TargetRpm"]));
                            break;
                        case FanMode.Default:
                            mode |= 0x6;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            break;
                        case FanMode.Quiet:
                            mode |= 0x8;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            break;
                        case FanMode.Balanced:
                            mode |= 0x0a;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            break;
                        case FanMode.Performance:
                            mode |= 0x0c;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));
                            break;
                        case FanMode.Custom:
                            // A custom curve sends five speeds and five 8.8 temperatures as
                            // ten-byte blocks.
                            double[] curveRpms = (double[])dev.Parameter["CurveRpm"];
                            byte[] curveRpm = new byte[5 * 2];
                            double[] curveTemps = (double[])dev.Parameter["CurveTemp"];
                            byte[] curveTemp = new byte[5 * 2];

                            mode |= 0x0e;
                            cmds.Add(new SimpleIO.Command(addr, 0x12, mode));

                            for (int i = 0; i < 5; i++)
                            {
                                byte[] rpmBytes = BitConverter.GetBytes((short)curveRpms[i]);
                                curveRpm[(i * 2)] = rpmBytes[0];
                                curveRpm[(i * 2) + 1] = rpmBytes[1];

                                byte[] tempBytes = BitConverter.GetBytes((short)(curveTemps[i] * 256));
                                curveTemp[(i * 2)] = tempBytes[0];
                                curveTemp[(i * 2) + 1] = tempBytes[1];
                            }

                            cmds.Add(new SimpleIO.Command(addr, 0x19, curveRpm));
                            cmds.Add(new SimpleIO.Command(addr, 0x1a, curveTemp));
                            break;
                    }
                }

                // Verification
                cmds.Add(new SimpleIO.Command(addr, SimpleIO.CommandSize.SmbCmdByte, 0x12));

                // Every command in the batch must return a result, or no values are updated.
                var rt = io.Key.ReadWrite(cmds);
                if (rt == null || (rt.Count != cmds.Count))
                {
                    return;
                }

                int readMode = rt[rt.Count - 1].Data[0];
                // Speed and maximum are read as signed words.
                double rpm = BitConverter.ToInt16(rt[1].Data, 0);
                double max = BitConverter.ToInt16(rt[2].Data, 0);

                // pumps report half their speed
                if (dev.Parameter["DeviceType"] == (int)Node.DeviceType.Pump)
                {
                    rpm *= 2;
                    max *= 2;
                }

                // A new speed marks the device stale so it is pushed on a later pass, and
                // refreshes MaxRpm at the same time.
                if (dev.Value != rpm)
                {
                    dev.UpToDate = false;
                    dev.Value = rpm;
                    dev.Parameter["MaxRpm"] = max;
                }

                if ((readMode & 0x80) == 0x80)   // 0x80 = connection status: connected (0x80) or disconnected (0x0)
                {
                    string pinMode = "3-Pin";

                    // Chassis controllers drive DC fans.
                    if (managedDeviceMap.ContainsKey(dev.Parent) && managedDeviceMap[dev.Parent].Name.EndsWith("Chassis Control"))
                        pinMode = "DC";

                    if ((readMode & 0x1) == 0x1)  // 0x1 = Force 4-pin operation ( even for 3-pin fans)
                    {
                        dev.Parameter["PinMode"] = "4-Pin";
                    }
                    else
                    {
                        dev.Parameter["PinMode"] = pinMode;
                    }
                    // Detected requires both the connected bit and a speed above 300 rpm.
                    dev.Parameter["Detected"] = ((double)dev.Value > 300);
                }
                else
                {
                    dev.Parameter["Detected"] = false;
                }
            }

            /// <summary>
            /// Builds one batch for an LED channel: select it, read the shown colour, and on an
            /// update write the colour tables and mode byte. Parents whose Version is "1.0.0" take
            /// the new path: for temperature mode the colour is blended on the host, and the
            /// temperature table is not sent.
            /// </summary>
            private static void UpdateLedDevice(Model dev, bool update, List<SimpleIO.Command> cmds)
            {
                var io = GetSimpleIO(dev);
                if (io.Key == null || !io.Key.IsConnected)
                    return;

                short temp;
                byte mode = 0;
                int addr = io.Value;
                int channel = (int)dev.Parameter["Channel"];
                int tempChannel = GetTempChannel(dev, out temp);
                // The protocol is chosen from the parent node's "Version" string.
                bool newProtocol = Usb.managedDeviceMap[dev.Parent].Parameter["Version"] == "1.0.0";

                // Result 1 is the shown colour, used at the end to refresh Value.
                cmds.Add(new SimpleIO.Command(addr, 0x04, (byte)channel));
                cmds.Add(new SimpleIO.Command(addr, SimpleIO.CommandSize.SmbCmdBlock, 0x07, 3));
                // Only the older protocol receives the remote temperature; the new one gets a
                // blended colour instead.
                if (tempChannel == 7 && !newProtocol)
                {
                    cmds.Add(new SimpleIO.Command(addr, 0x08, temp));
                }

                // The controller temperature picks a segment of the three-point gradient and a
                // fraction along it. For example, with points 30, 40 and 50 °C, colours #00FF00,
                // #FFFF00 and #FF0000, and 35 °C, it blends halfway to (127, 255, 0). Without a
                // remote controller temp is 0, so the first colour is used.
                if (newProtocol && (int)dev.Parameter["Mode"] == 3)
                {
                    double[] temps = (double[])dev.Parameter["TempColor_Temp"];
                    string[] colors = (string[])dev.Parameter["TempColor_Rgb"];
                    mode = 0;
                    double temperature = temp / 256.0;
                    int gradient = 0;
                    double gradDelta = 0.0;
                    if (temperature < temps[0])
                    {
                        gradient = 0;
                        gradDelta = 0.0;
                    }
                    else if (temperature < temps[1])
                    {
                        gradient = 0;
                        gradDelta = (temperature - temps[0]) / (temps[1] - temps[0]);
                    }
                    else if (temperature < temps[2])
                    {
                        gradient = 1;
                        gradDelta = (temperature - temps[1]) / (temps[2] - temps[1]);
                    }
                    else
                    {
                        gradient = 2;
                        gradDelta = 0.0;
                    }

                    byte[] c1 = ToRgb(colors[gradient]);
                    // At or above the last point the second colour index is capped at 2, so the
                    // third colour is sent unblended.
                    byte[] c2 = ToRgb(colors[System.Math.Min(gradient + 1, 2)]);
                    // Twelve bytes are sent, but only the first three hold the blended colour; the
                    // rest stay zero.
                    byte[] blendedColor = new byte[12];
                    blendedColor[0] = clip(c1[0] + (c2[0] - c1[0]) * gradDelta);
                    blendedColor[1] = clip(c1[1] + (c2[1] - c1[1]) * gradDelta);
                    blendedColor[2] = clip(c1[2] + (c2[2] - c1[2]) * gradDelta);
                    cmds.Add(new SimpleIO.Command(addr, 0x0b, blendedColor));
                }

                if (update)
                {
                    string[] cycles = (string[])dev.Parameter["CycleStep"];
                    double[] temps = (double[])dev.Parameter["TempColor_Temp"];
                    string[] colors = (string[])dev.Parameter["TempColor_Rgb"];

                    // Mode 0 sends 0x00, or 0x4B with a black second step when pulsing; mode 1
                    // sends 0x4B; mode 2 sends 0x8B. All three send four cycle colours. Mode 3 on
                    // the older protocol sends 0xC0 with the controller channel and both tables.
                    // On the new protocol mode 3 sends 0.
                    switch ((int)dev.Parameter["Mode"])
                    {
                        case 0:
                            if ((bool)dev.Parameter["PulseEnable"])
                            {
                                mode = 0x4B;
                                cycles[1] = "#000000";
                                cmds.Add(new SimpleIO.Command(addr, 0x0b, GetSteps(cycles, 4)));
                            }
                            else
                            {
                                mode = 0x00;
                                cmds.Add(new SimpleIO.Command(addr, 0x0b, GetSteps(cycles, 4)));
                            }
                            break;
                        case 1:
                            mode = 0x4B;
                            cmds.Add(new SimpleIO.Command(addr, 0x0b, GetSteps(cycles, 4)));
                            break;
                        case 2:
                            mode = 0x8B;
                            cmds.Add(new SimpleIO.Command(addr, 0x0b, GetSteps(cycles, 4)));
                            break;
                        case 3:
                            switch (tempChannel)
                            {
                                case 0:
                                case 7:
                                    if (!newProtocol)
                                    {
                                        mode = (byte)(0xc0 | tempChannel);

                                        cmds.Add(new SimpleIO.Command(addr, 0x09, GetTemps(temps)));
                                        cmds.Add(new SimpleIO.Command(addr, 0x0a, GetSteps(colors, 3)));
                                    }
                                    break;
                                default:
                                    // Any other controller channel returns without sending the
                                    // batch, so not even the colour read happens.
                                    return;
                            }
                            break;
                    }
                    // The mode byte is written after the tables.
                    cmds.Add(new SimpleIO.Command(addr, 0x06, mode));
                }

                var rt = io.Key.ReadWrite(cmds);
                if (rt == null || (rt.Count != cmds.Count))
                {
                    return;
                }

                // Value changes only when the shown colour differs, which marks the device for a
                // push.
                string color = FromRgb(rt[1].Data, 0);
                if (dev.Value != color)
                {
                    dev.UpToDate = false;
                    dev.Value = color;
                }
            }

            /* Verify/clip to byte value */
            static byte clip(double x)
            {
                // Clamps to 0–255 and truncates. For example, 127.5 gives 127 and −3 gives 0.
                if (x < 0.0)
                {
                    return 0;
                }
                else if (x > 255)
                {
                    return 255;
                }

                return (byte)(x);
            }

            private static void UpdateTempDevice(Model dev, bool update, List<SimpleIO.Command> cmds)
            {
                // Selects the sensor channel and reads its 8.8 value into TempMap. For example, a
                // reading of 9088 gives 35.5 °C. A short reply leaves the stored reading as it
                // was.
                var io = GetSimpleIO(dev);
                if (io.Key == null)
                    return;

                if (!io.Key.IsConnected)
                    return;

                int addr = io.Value;
                int channel = (int)dev.Parameter["Channel"];

                cmds.Add(new SimpleIO.Command(addr, 0x0c, (byte)channel));
                cmds.Add(new SimpleIO.Command(addr, SimpleIO.CommandSize.SmbCmdWord, 0x0e));

                var rt = io.Key.ReadWrite(cmds);
                if (rt == null || (rt.Count != cmds.Count) || rt[1].Data.Length < 2)
                {
                    return;
                }

                TempMap.Update(dev, BitConverter.ToInt16(rt[1].Data, 0) / 256.0);
            }

            private static void UpdateHydroDevice(Model device)
            {
                // Child callback for every device made below. The stored model means a poll; any
                // other model is first copied in as new settings. It then dispatches by
                // DeviceType; other types do nothing.
                if (!managedDeviceMap.ContainsKey(device.Udid))
                {
                    // Expired model
                    return;
                }

                Model realDevice = managedDeviceMap[device.Udid];

                // True when a settings model was passed, which tells the sub-updates to write as
                // well as read.
                bool update = realDevice != device;

                if (update)
                    realDevice.Copy(device);

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                switch ((Node.DeviceType)(int)realDevice.Parameter["DeviceType"])
                {
                    case Node.DeviceType.Fan:
                    case Node.DeviceType.Pump:
                        UpdateFanDevice(realDevice, update, cmds);
                        break;
                    case Node.DeviceType.Led:
                        UpdateLedDevice(realDevice, update, cmds);
                        break;
                    case Node.DeviceType.Temp:
                        UpdateTempDevice(realDevice, update, cmds);
                        break;
                    default:
                        break;
                }
                // After applying settings the device is forced clean. After a poll the flag stays
                // as the sub-update left it.
                realDevice.UpToDate |= update;
            }


            /* Add the temp device associated with the node, each node physical has temps used to control it */
            private static Model AddTempDevice(Model node, int i)
            {
                // Creates or refreshes the temperature device for sensor i. A new device is
                // created only when the first read is above 0 °C, except for the last four hub
                // channels, which skip that check. It returns null when the sensor is absent or
                // the read fails.
                string parentName = GetParentName(node);
                string name;
                bool detect = true;
                // Special case for the USB hub
                if (parentName == "Corsair USB Hub ")
                {
                    // First 4 are DIMM, and second 4 are LED bar.
                    name = "DIMM " + ((i < 4 ? i : i - 4) + 1);

                    // On the hub the sensors are numbered 1–4 twice; for example, i = 5 becomes
                    // "DIMM 2", and detection applies only to the first four.
                    detect = i < 4;
                }
                else
                {
                    name = parentName + "Temp " + (i + 1);
                }

                // The index goes on both sides of the name in the seed. For example, i = 1 with
                // name "X Temp 2" seeds "1X Temp 21".
                Guid tempGuid = RandomGuid.NewGuid(node.Udid, i + name + i);

                var io = GetSimpleIO(node);

                if (io.Key.IsConnected == false)
                    return null;

                // A known sensor is polled through UpdateHydroDevice with its stored model, so it
                // is read rather than written.
                if (managedDeviceMap.ContainsKey(tempGuid))
                {
                    Model dev = managedDeviceMap[tempGuid];
                    // Keep updating if reconnected
                    UpdateHydroDevice(dev);
                    return dev;
                }

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                cmds.Add(new SimpleIO.Command(io.Value, 0x0c, (byte)i));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x0e));

                var raw = io.Key.ReadWrite(cmds);
                if (raw == null || raw.Count != 2)
                {
                    return null;
                }

                double temperature = BitConverter.ToInt16(raw[1].Data, 0) / 256.0;
                // With detection on, a zero or negative first reading means no sensor, so no
                // device is made.
                if (detect && (temperature <= 0))
                {
                    return null;
                }

                Model tempDevice = new Model
                {
                    Name = name,
                    Parent = node.Udid,
                    Type = ModelType.Device,
                    Udid = tempGuid,
                    Value = temperature,
                    Parameter = new ParameterList
                    {
                        { "Channel", i },
                        { "DeviceType", (int)Node.DeviceType.Temp }
                    }
                };

                // The group depends only on the node id.
                if (node.Parameter["NodeID"] == 0x3f) // Corsair USB Hub
                    tempDevice.Parameter["Group"] = "Hub";
                else
                    tempDevice.Parameter["Group"] = "Cooling";

                AddDevice(tempDevice, UpdateHydroDevice);

                return tempDevice;
            }

            private static string GetParentName(Model node)
            {
                // Builds the name prefix for child devices, with a trailing space. Names
                // containing either of two model tags are cut from their first capital 'H'; names
                // containing "Chassis" are cut from that word; any other name is used whole.
                if (node.Name.Contains("H80i") || node.Name.Contains("H100i"))
                {
                    return node.Name.Substring(node.Name.IndexOf("H")) + " ";
                }
                else if (node.Name.Contains("Chassis"))
                {
                    return node.Name.Substring(node.Name.IndexOf("Chassis")) + " ";
                }
                else
                {
                    return node.Name + " ";
                }
            }

            private static Model AddRpmDevice(Model node, int i, List<Guid> temps, bool is_pump = false)
            {
                // Creates a fan or pump device from one batch of eight reads, but only when the
                // mode register reports the connected bit. It maps the mode bits to a FanMode and
                // a controller from temps, and doubles the speed values for a pump. An existing
                // device is returned unchanged.
                string parentName = GetParentName(node);
                string name = parentName + (is_pump ? "Pump" : "Fan " + (i + 1));
                Guid deviceGuid = RandomGuid.NewGuid(node.Udid, name);

                var io = GetSimpleIO(node);

                if (io.Key.IsConnected == false)
                    return null;

                // Chassis controllers default to "DC"; others to "3-pin". The default applies when
                // the mode byte does not force 4-pin.
                string defaultPinMode = node.Name.EndsWith("Chassis Control") ? "DC" : "3-pin";

                if (managedDeviceMap.ContainsKey(deviceGuid))
                {
                    return managedDeviceMap[deviceGuid];
                }

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                // After selecting the channel the results are: 1 mode, 2 speed, 3 maximum, 4
                // target duty, 5 target speed, 6 five curve speeds and 7 five curve temperatures.
                cmds.Add(new SimpleIO.Command(io.Value, 0x10, (byte)(i & 0xff)));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x12));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x16));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x17));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x13));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, 0x14));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x19, 10));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x1a, 10));

                var rt = io.Key.ReadWrite(cmds);
                if (rt == null || rt.Count < 8)
                {
                    return null;
                }

                byte target = rt[4].Data[0];
                byte mode = rt[1].Data[0];

                // Without the connected bit (0x80) no device is created.
                if ((mode & 0x80) != 0x80)
                {
                    return null;
                }

                Guid tempController = System.Guid.Empty;
                // Bits 4–6 of the mode byte index the temps list. For example, 0x9A gives 1, so
                // temps[1] becomes the controller. An index at or beyond the list leaves
                // Guid.Empty.
                for (int j = 0; j < temps.Count; j++)
                {
                    if (((mode >> 4) & 0x07) == j)
                        tempController = temps[j];
                }

                FanMode fanMode;
                // The low mode bits choose the fan mode. For example, 0x9A & 0x0E = 0x0A gives
                // Balanced, and an unlisted value such as 0x08 falls back to Quiet.
                switch (mode & 0x0e)
                {
                    case 0x2:
                        if (target == 0xff)
                            fanMode = FanMode.Maximum;
                        else
                            fanMode = FanMode.Pwm;
                        break;
                    case 0x4:
                        fanMode = FanMode.Rpm;
                        break;
                    case 0x6:
                        fanMode = FanMode.Default;
                        break;
                    case 0x0e:
                        fanMode = FanMode.Custom;
                        break;
                    default:
                        fanMode = FanMode.Quiet;
                        break;
                    case 0x0a:
                        fanMode = FanMode.Balanced;
                        break;
                    case 0x0c:
                        fanMode = FanMode.Performance;
                        break;
                }

                double value = BitConverter.ToUInt16(rt[2].Data, 0);
                double max = BitConverter.ToUInt16(rt[3].Data, 0);
                double targetRpm;

                if (fanMode == FanMode.Rpm)
                {
                    // Only Rpm mode reads the stored target speed; other modes use the maximum as
                    // the target.
                    targetRpm = BitConverter.ToUInt16(rt[5].Data, 0);
                }
                else
                {
                    targetRpm = max;
                }

                double[] curveTemp = new double[5];
                double[] curveRpm = new double[5];
                for (int j = 0; j < 5; j++)
                {
                    curveRpm[j] = BitConverter.ToUInt16(rt[6].Data, j * 2);
                    curveTemp[j] = BitConverter.ToInt16(rt[7].Data, j * 2) / 256.0;
                }

                // Pumps report half speed, so every speed figure is doubled.
                if (is_pump)
                {
                    value *= 2;
                    max *= 2;
                    targetRpm *= 2;
                }

                Node.DeviceType fan_type = is_pump ? Node.DeviceType.Pump : Node.DeviceType.Fan;
                Model rpmDevice = new Model
                {
                    Error = ErrorCode.Success,
                    Parent = node.Udid,
                    Type = ModelType.Device,
                    Udid = deviceGuid,
                    Name = name,
                    Value = value,
                    Parameter = new ParameterList
                    {
                        { "Channel", i },
                        { "Mode", (int)fanMode },
                        { "MaxRpm", max },
                        { "DeviceType", (int)fan_type },
                        { "Controller", tempController },
                        { "TargetRpm", targetRpm },
                        { "TargetPwm", target / 2.55 },
                        { "CurveRpm", curveRpm },
                        { "CurveTemp", curveTemp }
                    }
                };

                if (node.Parameter["NodeID"] == 0x3f) // Corsair USB Hub
                    rpmDevice.Parameter["Group"] = "Hub";
                else
                    rpmDevice.Parameter["Group"] = "Cooling";

                // The connected bit was checked above, so Detected is true on this path; bit 0
                // then chooses between forced 4-pin and the default pin mode.
                if ((mode & 0x80) == 0x80)
                {
                    rpmDevice.Parameter["Detected"] = true;
                    if ((mode & 0x1) == 0x1)  // 0x1 = Force 4-pin operation ( even for 3-pin fans)
                    {
                        rpmDevice.Parameter["PinMode"] = "4-Pin";
                    }
                    else
                    {
                        rpmDevice.Parameter["PinMode"] = defaultPinMode;
                    }
                }
                else
                {
                    rpmDevice.Parameter["Detected"] = false;
                }


                AddDevice(rpmDevice, UpdateHydroDevice);
                return rpmDevice;
            }

            private static Model AddLedDevice(Model node, int channel, List<Guid> temps)
            {
                // Creates an LED device from two batches: first mode, shown colour and cycle
                // steps, then the temperature table. It binds a temperature controller, detects
                // pulse, registers the device and starts its polling thread. An existing device is
                // returned unchanged.
                string parentName = GetParentName(node);
                string name = parentName + "Led " + (channel + 1);
                Guid tempGuid;

                Guid deviceGuid = RandomGuid.NewGuid(node.Udid, name);

                var io = GetSimpleIO(node);

                if (io.Key.IsConnected == false)
                    return null;

                if (managedDeviceMap.ContainsKey(deviceGuid))
                {
                    return managedDeviceMap[deviceGuid];
                }

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                // First batch results: 1 mode byte, 2 shown colour, 3 the four cycle colours as 12
                // bytes.
                cmds.Add(new SimpleIO.Command(io.Value, 0x04, (byte)channel));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x06));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x07, 3));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x0b, 12));

                var raw = io.Key.ReadWrite(cmds);
                if (raw == null)
                {
                    return null;
                }

                cmds = new List<SimpleIO.Command>();
                cmds.Add(new SimpleIO.Command(io.Value, 0x04, (byte)channel));
                // Second batch results: 1 three temperatures as six bytes, 2 three colours as nine
                // bytes.
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x09, 6));
                cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x0a, 9));

                var tempraw = io.Key.ReadWrite(cmds);
                if (tempraw == null)
                {
                    return null;
                }

                // Mode is the top two bits of the mode byte.
                int mode = raw[1].Data[0] >> 6;

                // An existing TempMap binding wins. Otherwise, in mode 3 the low three bits pick a
                // sensor from temps, and 7 picks none. An index past the list falls back to 0; for
                // example, 5 with two sensors binds temps[0].
                tempGuid = TempMap.GetDevice(deviceGuid);
                if (mode == 3)
                {
                    int id = raw[1].Data[0] & 0x7;
                    if (temps.Count > 0 && tempGuid == System.Guid.Empty)
                    {
                        if (id < 7)
                        {
                            if (id >= temps.Count)
                                id = 0;
                            tempGuid = temps[id];
                        }
                    }
                }

                if (tempGuid != System.Guid.Empty)
                {
                    TempMap.SetDevice(deviceGuid, tempGuid);
                }
                double[] tempColorTemps = new double[3];
                string[] tempColorRgbs = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    tempColorTemps[i] = BitConverter.ToInt16(tempraw[1].Data, i * 2) / 256.0;
                    tempColorRgbs[i] = FromRgb(tempraw[2].Data, i * 3);
                }

                string[] cycles = new string[4];
                for (int i = 0; i < 4; i++)
                    cycles[i] = FromRgb(raw[3].Data, i * 3);

                bool pulse;
                // Mode 1 with a black second step is presented as mode 0 with pulse, matching what
                // UpdateLedDevice writes back.
                if (mode == 1 && cycles[1] == "#000000")
                {
                    mode = 0;
                    pulse = true;
                }
                else
                {
                    pulse = false;
                }

                Model ledDev = new Model
                {
                    Name = name,
                    Parent = node.Udid,
                    Type = ModelType.Device,
                    Udid = deviceGuid,
                    Value = FromRgb(raw[2].Data, 0),
                    Parameter = new ParameterList
                    {
                        { "Channel", channel },
                        { "DeviceType", (int)Node.DeviceType.Led },
                        { "TempColor_Rgb", tempColorRgbs },
                        { "TempColor_Temp", tempColorTemps },
                        { "CycleStep", cycles },
                        { "PulseEnable", pulse },
                        { "Mode", mode },
                        { "CycleSpeed", 11 },
                        { "Controller", tempGuid },
                        { "Group", "Cooling" }
                    }
                };

                // Registration runs UpdateHydroDevice once with the stored model, which reads the
                // channel again.
                AddDevice(ledDev, UpdateHydroDevice);

                // Each LED gets its own background poller; the thread holds the device model it
                // starts with.
                Thread ledManager = new Thread(() => { cycling(ledDev); })
                {
                    // background thread ends with the app
                    Name = name + " Manager",
                    IsBackground = true
                };

                ledManager.Start();

                return ledDev;
            }

            private static void cycling(Model device)
            {
                // Polling loop for one LED. It idles while no client is connected or while the LED
                // is static (mode 0 without pulse). Otherwise it reads the shown colour every 100
                // ms, pushes it, and refetches the stored model so that setting changes take
                // effect.
                while (device != null)
                {
                    if (MessageHandler.IsConnected == false || (((bool)device.Parameter["PulseEnable"] == false) && device.Parameter["Mode"] == 0))
                    {
                        // Wait for a while and postpone the HID access when the client is not connected yet.
                        RandomSleep.About(950);
                        continue;
                    }
                    else
                    {
                        var io = GetSimpleIO(device);
                        if (io.Key != null && io.Key.IsConnected)
                        {
                            int channel = (int)device.Parameter["Channel"];


                            List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                            cmds.Add(new SimpleIO.Command(io.Value, 0x04, (byte)channel));
                            cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x07, 3));
                            var raw = io.Key.ReadWrite(cmds);
                            if (raw == null || raw.Count != 2)
                            {
                                // A failed read retries at once, without the pause or the model
                                // refetch below.
                                continue;
                            }

                            device.Value = FromRgb(raw[1].Data, 0);
                            Update(device);

                        }

                        RandomSleep.About(100);
                        // Periodically refetch the latest device info in case config has changed

                        device = Usb.managedDeviceMap[device.Udid];
                    }
                }
            }

            public static void UpdateHydro(Model node)
            {

                // Node callback. It reads the LED, sensor and fan counts and creates or refreshes
                // every child, so each poll also picks up sensors or fans connected since the last
                // one.
                Model parent_device = Usb.managedDeviceMap[node.Udid];

                var io = GetSimpleIO(node);
                if (io.Key == null)
                    return;
                if (!io.Key.IsConnected)
                    return;

                // Three one-byte reads give the LED count, temperature sensor count and fan
                // channel count.
                var raw = io.Key.ReadWrite(new List<SimpleIO.Command> {
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x05, 1),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x0D, 1),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x11, 1)});

                if (raw == null || raw.Count != 3)
                {
                    return;
                }

                int numLeds = raw[0].Data[0];
                int numTemps = raw[1].Data[0];
                int numRpms = raw[2].Data[0];

                List<Guid> temps = new List<Guid>();
                // Sensors are created first, so fans and LEDs can bind controllers from this list.
                // Absent sensors are skipped, so list positions can differ from channel numbers.
                for (int step = 0; step < numTemps; step++)
                {
                    var tempDevice = AddTempDevice(node, step);
                    if (tempDevice != null)
                    {
                        temps.Add(tempDevice.Udid);
                    }
                }

                /* Chassis controllers have no pump; on other nodes the last channel is the pump. */
                if (parent_device.Name.EndsWith("Chassis Control"))
                {
                    for (int step = 0; step < numRpms; step++)
                    {
                        AddRpmDevice(node, step, temps, false);
                    }
                }
                else
                {
                    // The last channel is treated as the pump. For example, three channels give
                    // fans 0 and 1 and the pump on channel 2.
                    for (int step = 0; step < numRpms - 1; step++)
                    {
                        AddRpmDevice(node, step, temps, false);
                    }
                    AddRpmDevice(node, numRpms - 1, temps, true);
                }
                for (int step = 0; step < numLeds; step++)
                {
                    AddLedDevice(node, step, temps);
                }
            }
        }

        /// <summary>
        /// Node type with up to six sensor blocks. On its first call UpdateAfp creates an averaged
        /// temperature device and a six-slot load device, then starts a thread that reads the
        /// blocks and updates both. The two device fields are static, so every node of this type
        /// shares them.
        /// </summary>
        public class AfpNode : Node
        {
            /* Airflow SSD temp sensors */
            private static Model tempDevice;
            /* Airflow activity indicators */
            private static Model activityDevice;

            private static Thread AfpThread = null;

            /* Update thread that reads host usage and prepares array of load percentages */
            private static void UpdateAfpThread(Model afp)
            {
                // Slots default to zero, so a failed pass publishes zero loads.
                double[] loads = new double[6];

                // The model captured when the thread started is copied into the stored one on
                // every pass.
                Model afp_original = Usb.managedDeviceMap[afp.Udid];
                afp_original.Copy(afp);

                var io = GetSimpleIO(afp_original);
                if (!io.Key.IsConnected)
                    return;

                double tempAvg = 0;
                try
                {
                    int count = 0;
                    int temps = 0;

                    bool[] master = new bool[6];
                    double[] load = new double[6];
                    double[] activity = new double[6];

                    // Two batches of three 16-byte blocks fill data[0..5].
                    byte[][] data = new byte[6][];
                    var raw = io.Key.ReadWrite(new List<SimpleIO.Command> {
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x00, 16),  // Master1-3 + SSD Temp1
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x10, 16),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x20, 16),
                        });

                    if (raw == null || raw.Count != 3)
                    {
                        ConsoleTrace.TraceWarning("Failed to read AFP information.");
                        return;
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        data[i] = raw[i].Data;
                    }


                    raw = io.Key.ReadWrite(new List<SimpleIO.Command> {
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x30, 16),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x40, 16),
                            new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x50, 16),
                        });

                    if (raw == null || raw.Count != 3)
                    {
                        ConsoleTrace.TraceWarning("Failed to read AFP information.");
                        return;
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        data[i + 3] = raw[i].Data;
                    }

                    for (int step = 0; step < 6; step++)
                    {
                        // Any short block ends the whole pass before the devices are updated.
                        if (data[step].Length != 16)
                        {
                            return;
                        }

                        // an empty memory chain reports 0 and is skipped
                        if (data[step][0] != 0)
                        {
                            // Byte 2 is a temperature unless it is 0xFE. Readings are clamped to
                            // at most 60 and summed for the average.
                            if (data[step][2] != 0xfe)
                            {
                                ++temps;
                                double temp = data[step][2];
                                if (temp < 0.0)
                                    temp = 0.0;
                                else if (temp > 60.0)
                                    temp = 60.0;

                                tempAvg += temp;
                            }

                            // The denominators are at least 1, so a zero word cannot divide by
                            // zero. For example, words 300 and 600 give a load of 50.
                            double mLoad = System.Math.Max(1.0, BitConverter.ToInt16(data[step], 6));

                            // A non-zero byte 1 marks a master block, whose activity comes from
                            // words 10 and 12. A non-master copies its load as its activity.
                            master[count] = (0x00 != data[step][1]);
                            load[count] = 100 * BitConverter.ToInt16(data[step], 4) / mLoad;
                            if (load[count] > 100.0)
                                load[count] = 100.0;
                            else if (load[count] < 0.0)
                                load[count] = 0.0;

                            if (master[count])
                            {
                                double aLoad = System.Math.Max(1.0, BitConverter.ToInt16(data[step], 12));
                                activity[count] = 100 * BitConverter.ToInt16(data[step], 10) / aLoad;
                                if (activity[count] > 100.0)
                                    activity[count] = 100.0;
                                else if (activity[count] < 0.0)
                                    activity[count] = 0.0;
                            }
                            else
                            {
                                activity[count] = load[count];
                            }

                            // count counts only blocks with a non-zero byte 0, so present blocks
                            // are packed into the first slots in read order.
                            count++;
                        } // SSD?
                    } // for(each node)

                    if (temps > 0)
                        tempAvg /= temps;

                    // Maps the present blocks onto six slots. For example, with two blocks, slots
                    // 0–1 take the first, slots 4–5 the second, and slots 2–3 their maxima. With
                    // four or more, pairs are averaged. With no blocks, or more than six, every
                    // slot stays zero.
                    switch (count)
                    {
                        case 1:
                            loads[0] = activity[0];
                            loads[1] = load[0];
                            loads[2] = activity[0];
                            loads[3] = load[0];
                            loads[4] = activity[0];
                            loads[5] = load[0];
                            break;
                        case 2:
                            loads[0] = activity[0];
                            loads[1] = load[0];
                            loads[4] = activity[1];
                            loads[5] = load[1];
                            loads[2] = System.Math.Max(loads[0], loads[4]);
                            loads[3] = System.Math.Max(loads[1], loads[5]);
                            break;
                        case 3:
                            loads[0] = activity[0];
                            loads[1] = load[0];
                            loads[2] = activity[1];
                            loads[3] = load[1];
                            loads[4] = activity[2];
                            loads[5] = load[2];
                            break;
                        case 4:
                            loads[0] = (activity[1] + load[1]) / 2;
                            loads[1] = (activity[0] + load[0]) / 2;
                            loads[4] = (activity[3] + load[3]) / 2;
                            loads[5] = (activity[2] + load[2]) / 2;
                            loads[2] = System.Math.Max(loads[0], loads[4]);
                            loads[3] = System.Math.Max(loads[1], loads[5]);
                            break;
                        case 5:
                            loads[0] = (activity[1] + load[1]) / 2;
                            loads[1] = (activity[0] + load[0]) / 2;
                            loads[3] = (activity[2] + load[2]) / 2;
                            loads[4] = (activity[4] + load[4]) / 2;
                            loads[5] = (activity[3] + load[3]) / 2;
                            loads[2] = System.Math.Max(loads[1], loads[4]);
                            break;
                        case 6:
                            loads[0] = (activity[1] + load[1]) / 2;
                            loads[1] = (activity[0] + load[0]) / 2;
                            loads[2] = (activity[3] + load[3]) / 2;
                            loads[3] = (activity[2] + load[2]) / 2;
                            loads[4] = (activity[5] + load[5]) / 2;
                            loads[5] = (activity[4] + load[4]) / 2;
                            break;
                    }

                }
                catch (Exception e)
                {
                    ConsoleTrace.TraceError("Airflow Pro threw exception: " + e.ToString());
                }

                activityDevice.Parameter["Loads"] = loads;
                // The device value is the mean of the six slots; for example, all slots at 50 give
                // 50.
                TempMap.Update(activityDevice, loads.Sum() / loads.Length);
                Update(activityDevice);

                Thread.MemoryBarrier();
                // The temperature average is 0 when no block reported a sensor.
                TempMap.Update(tempDevice, tempAvg);
                return;
            }

            /// <summary>
            /// First-call setup for a node, keyed on the "New" flag: it registers the two shared
            /// devices with no callbacks and starts the reading thread. The flag is removed at the
            /// end, so later calls do nothing.
            /// </summary>
            public static void UpdateAfp(Model afp)
            {
                if (afp.Parameter.ContainsKey("New"))
                {
                    /* One device of combined SSD temps from all masters */
                    string name_temp = "Memory Avg Temp";

                    // Stored in static fields, so another node of this type would replace them.
                    tempDevice = new Model
                    {
                        Name = name_temp,
                        Udid = RandomGuid.NewGuid(afp.Udid, name_temp),
                        Parent = afp.Udid,
                        Type = ModelType.Device,
                        Value = 0.0,
                        Parameter = new ParameterList
                        {
                            { "DeviceType", (int)Node.DeviceType.Temp },
                            { "Group", "AFP" }
                        }
                    };
                    AddDevice(tempDevice, null);

                    /* One device of activity indicators to represent up to 6 spinners on afp */
                    string name_activity = "Memory Activity";

                    activityDevice = new Model
                    {
                        Name = name_activity,
                        Udid = RandomGuid.NewGuid(afp.Udid, name_activity),
                        Parent = afp.Udid,
                        Type = ModelType.Device,
                        Value = 0.0,
                        Parameter = new ParameterList
                        {
                            { "DeviceType", (int)Node.DeviceType.Percent },
                            { "Group", "AFP" },
                            { "Loads", new double[6] }
                        }
                    };
                    AddDevice(activityDevice, null);

                    // Reads every 200 ms or so for the life of the process.
                    AfpThread = new Thread(() =>
                    {
                        while (true)
                        {
                            UpdateAfpThread(afp);
                            RandomSleep.About(200);
                        }
                    })
                    {
                        // background thread ends with the app
                        Name = "Airflow Pro",
                        IsBackground = true
                    };
                    AfpThread.Start();

                    afp.Parameter.Remove("New");
                }
            }
        }

        /* MantaNode Class: used by the H100 AIO */
        #region MantaNode
        public class MantaNode : Node
        {
            /// <summary>
            /// No Default member here: values run from Quiet = 0 to Maximum = 6 and are stored as
            /// an int in "Mode".
            /// </summary>
            public enum FanMode { Quiet, Balanced, Performance, Custom, Rpm, Pwm, Maximum }

            /// <summary>
            /// Per-node record of created devices: four temperature ids and five fan ids, with
            /// Guid.Empty meaning not created yet. It is serializable so the whole map can be saved
            /// to the mapped file.
            /// </summary>
            [Serializable]
            private class MantaDevice
            {
                public List<Guid> tempDevices = new List<Guid> { Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty };
                public List<Guid> rpmDevices = new List<Guid> { Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty };
            }
            /// <summary>
            /// File-backed store for deviceTree, 128000 bytes in size.
            /// </summary>
            private static MemoryMappedFile mmf;
            /// <summary>
            /// Signals the saver thread; set by every assignment to deviceTree.
            /// </summary>
            private static AutoResetEvent deviceTreeUpdate;
            /// <summary>
            /// Node model mapped to its record. Add on the dictionary does not go through the
            /// setter, so it does not signal the saver.
            /// </summary>
            private static Dictionary<Model, MantaDevice> _deviceTree = new Dictionary<Model, MantaDevice>();
            private static Dictionary<Model, MantaDevice> deviceTree
            {
                get
                {

                    return _deviceTree;
                }
                set
                {
                    _deviceTree = value;
                    deviceTreeUpdate.Set();
                }
            }
            /// <summary>
            /// Opens or creates the mapped file under AppDataPath, restores deviceTree from it,
            /// falling back to an empty map, and starts a thread that saves the map after about a
            /// second. deviceTree's setter uses deviceTreeUpdate, so this must run before anything
            /// assigns deviceTree.
            /// </summary>
            public static void InitMantaNode()
            {
                string path = AppDataPath + "\\devicemap_mmf.dat";
                deviceTreeUpdate = new AutoResetEvent(true);

                // OpenOrCreate creates the file when it is missing, so the existence check below
                // holds and a new, zero-filled file is also deserialized. That throws, takes the
                // warning path and leaves an empty map.
                mmf = MemoryMappedFile.CreateFromFile(path, FileMode.OpenOrCreate, "devicemap_mmf", 128000);

                if (File.Exists(path))
                {
                    using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                    {
                        try
                        {
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            deviceTree = (Dictionary<Model, MantaDevice>)(binFormatter.Deserialize(stream));
                        }
                        catch
                        {
                            ConsoleTrace.TraceWarning("Failed to deserialize memory mapped file in NodeManta");
                            deviceTree = null;
                        }
                    }
                }

                if (deviceTree == null)
                {
                    deviceTree = new Dictionary<Model, MantaDevice>();
                }

                new Thread(() =>
                {
                    RandomSleep.About(1000);

                    // The event was set by the assignments above, so the thread writes the map
                    // once after its initial wait.
                    deviceTreeUpdate.WaitOne();
                    using (var stream = mmf.CreateViewStream())
                    {
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        binFormatter.Serialize(stream, deviceTree);
                    }
                })
                {
                    // background thread ends with the app
                    Name = "Node Background Saver",
                    IsBackground = true
                }.Start();
            }
            /// <summary>
            /// Fan callback. A poll only marks the device clean, because UpdateManta reads the
            /// speeds. A settings model is compared for curve changes, copied in, and written as
            /// mode, target and, when changed, the curve blocks.
            /// </summary>
            private static void UpdateFanDevice(Model device)
            {
                Model realDevice = Usb.managedDeviceMap[device.Udid];

                if (realDevice == device)
                {
                    realDevice.UpToDate = true;
                    return;
                }

                List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();


                bool CurveTempChanged = (device.Parameter.ContainsKey("CurveTemp")) && (device.Parameter["CurveTemp"] != realDevice.Parameter["CurveTemp"]);
                bool CurveRpmChanged = (device.Parameter.ContainsKey("CurveRpm")) && (device.Parameter["CurveRpm"] != realDevice.Parameter["CurveRpm"]);


                realDevice.Copy(device);



                var io = GetSimpleIO(realDevice);
                if (io.Key == null)
                    return;

                if (!io.Key.IsConnected)
                    return;

                int channel = (int)realDevice.Parameter["Channel"];
                byte mode = 0;

                Guid controller = (Guid)realDevice.Parameter["Controller"];

                if (controller != System.Guid.Empty)
                {
                    TempMap.SetDevice(realDevice.Udid, controller);
                    Model other = TempMap.Get(controller);

                    if (other != null)
                    {
                        if (realDevice.Parent == other.Parent)
                        {
                            // A sensor on the same node puts its channel (0–3) in bits 4–5; for
                            // example, channel 2 gives 0x20.
                            mode |= (byte)(((int)(other.Parameter["Channel"]) & 3) << 4);
                        }
                        else
                        {
                            // A sensor on another node sets 0x70. If that sensor is healthy, its
                            // reading is also written in 8.8 form to 0x1A + channel; for example,
                            // 50.0 °C becomes 12800.
                            mode |= 0x70;
                            if (other.Error == ErrorCode.Success)
                            {
                                short cput = (short)((double)other.Value * 256.0);
                                cmds.Add(new SimpleIO.Command(io.Value, (byte)(0x1A + channel), cput));
                            }
                        }
                    }
                }

                // Duty has a floor of 25 out of 255. For example, 5 % gives 12.75, which is raised
                // to 25.
                double value = (double)realDevice.Parameter["TargetPwm"] * 2.55;

                if (value < 25)
                    value = 25;
                else if (value > 0xff)
                {
                    value = 255;
                }
                byte pwm = (byte)value;

                switch ((FanMode)(int)realDevice.Parameter["Mode"])
                {
                    case FanMode.Maximum:
                        pwm = 0xFF;
                        mode |= 0x02;
                        break;
                    case FanMode.Pwm:
                        mode |= 0x02;
                        break;
                    case FanMode.Rpm:
                        mode |= 0x04;
                        break;
                    case FanMode.Quiet:
                        mode |= 0x08;
                        break;
                    case FanMode.Balanced:
                        mode |= 0x0a;
                        break;
                    case FanMode.Performance:
                        mode |= 0x0c;
                        break;
                    case FanMode.Custom:
                        mode |= 0x0e;
                        break;
                }

                if (mode > 0)
                {
                    // Each channel's block is 0x10 registers apart. For channel 1: mode 0x30, duty
                    // 0x31, target speed 0x32, curve speeds 0x33, curve temperatures 0x38.
                    cmds.Add(new SimpleIO.Command(io.Value, 0x20 + channel * 0x10, new byte[2] { mode, 0x00 }));

                    switch ((FanMode)(int)realDevice.Parameter["Mode"])
                    {
                        case FanMode.Pwm:
                        case FanMode.Maximum:
                            cmds.Add(new SimpleIO.Command(io.Value, 0x21 + channel * 0x10, new byte[2] { pwm, 0x00 }));
                            break;
                        case FanMode.Rpm:
                            byte[] bytes = BitConverter.GetBytes((short)realDevice.Parameter["TargetRpm"]);
                            cmds.Add(new SimpleIO.Command(io.Value, 0x22 + channel * 0x10, new byte[2] { bytes[0], bytes[1] }));
                            break;
                    }
                }
                else
                    ConsoleTrace.TraceError("Mode is zero!");

                // Curve blocks are written only when the incoming model supplied a different
                // array.
                if (CurveRpmChanged)
                {
                    byte[] curveRpmBytes = new byte[5 * 2];
                    double[] curveRpms = (double[])realDevice.Parameter["CurveRpm"];

                    for (int i = 0; i < 5; i++)
                    {
                        byte[] bytes = BitConverter.GetBytes((short)curveRpms[i]);
                        curveRpmBytes[i * 2] = bytes[0];
                        curveRpmBytes[i * 2 + 1] = bytes[1];
                    }

                    cmds.Add(new SimpleIO.Command(io.Value, 0x23 + channel * 0x10, curveRpmBytes));
                }


                if (CurveTempChanged)
                {
                    byte[] curveTempBytes = new byte[5 * 2];
                    double[] curveTemps = (double[])realDevice.Parameter["CurveTemp"];

                    for (int i = 0; i < 5; i++)
                    {
                        byte[] bytes = BitConverter.GetBytes((short)(curveTemps[i] * 256));
                        curveTempBytes[i * 2] = bytes[0];
                        curveTempBytes[i * 2 + 1] = bytes[1];
                    }

                    cmds.Add(new SimpleIO.Command(io.Value, 0x28 + channel * 0x10, curveTempBytes));
                }

                if (cmds.Count > 0)
                {
                    io.Key.ReadWrite(cmds);
                }
            }


            /// <summary>
            /// Node callback. The first time a node is seen, it creates its record, plus sensor 0
            /// and the pump for single-sensor nodes. Every poll reads the sensors before and after
            /// one batch of fan reads and keeps the lower value of each pair. Fans are created when
            /// their connected bit appears, and their speeds refresh the devices.
            /// </summary>
            public static void UpdateManta(Model node)
            {
                int maxChan = 5;
                int maxTemps = 4;

                // Single temp sensor nodes
                if (node.Name == "Corsair H80")
                {
                    maxTemps = 1;
                    maxChan = 2;
                }
                if (node.Name == "Corsair H100")
                {
                    maxTemps = 1;
                    maxChan = 4;
                }

                Model node_real = Usb.managedDeviceMap[node.Udid];

                MantaDevice dev;

                var io = GetSimpleIO(node);
                if (io.Key == null)
                    return;
                if (!io.Key.IsConnected)
                    return;

                // The record is added directly to the dictionary, which does not trigger a save.
                if (!deviceTree.ContainsKey(node_real))
                {
                    dev = new MantaDevice();
                    deviceTree.Add(node_real, dev);
                    if (maxTemps == 1)
                    {
                        dev.tempDevices[0] = AddTempDevice(node, 0).Udid;
                        // The pump is built on channel 4 with mode 2, which maps to Pwm before the
                        // pump override sets Maximum.
                        dev.rpmDevices[4] = AddRpmDevice(node, 4, 2, true).Udid;
                    }
                }
                else
                {
                    dev = deviceTree[node_real];
                }

                // Four sensors as four 8.8 words.
                var before = io.Key.ReadWrite(new List<SimpleIO.Command> {
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x07, 2*4)
                    });
                if (before == null || before.Count != 1 || before[0].Data.Length != 2 * 4)
                {
                    return;
                }

                Thread.MemoryBarrier();

                // Results 0–4 are the five mode bytes, 0x10 registers apart; 5 is the five maxima
                // and 6 the five current speeds.
                var raw = io.Key.ReadWrite(new List<SimpleIO.Command> {
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x20),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x30),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x40),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x50),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdByte, 0x60),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x10, 2*5),
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x0b, 2*5)});
                if (raw == null || raw.Count != 7)
                {
                    return;
                }

                Thread.MemoryBarrier();

                var after = io.Key.ReadWrite(new List<SimpleIO.Command> {
                        new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x07, 2*4)
                    });
                if (after == null || after.Count != 1 || after[0].Data.Length != 2 * 4)
                {
                    return;
                }

                for (int i = 0; i < maxTemps; i++)
                {
                    double t1, t2;
                    t1 = BitConverter.ToInt16(before[0].Data, i * 2) / 256.0;
                    t2 = BitConverter.ToInt16(after[0].Data, i * 2) / 256.0;

                    // use lowest (most conservative) value between nodes or devices -- if a pump dies we want to make sure the cpu still cools.
                    double temp = System.Math.Min(t1, t2);

                    // A sensor device is created only once a positive reading appears; before that
                    // the reading goes to the Empty id.
                    if (temp > 0.0 && dev.tempDevices[i] == System.Guid.Empty)
                    {
                        dev.tempDevices[i] = AddTempDevice(node, i).Udid;
                    }

                    TempMap.Update(dev.tempDevices[i], temp);
                }

                for (int channel = 0; channel < maxChan; channel++)
                {
                    // Bit 0x80 marks a connected fan, which gets a device the first time it
                    // appears.
                    int mode = raw[channel].Data[0];

                    if ((mode & 0x80) == 0x80 && dev.rpmDevices[channel] == System.Guid.Empty)
                    {
                        dev.rpmDevices[channel] = AddRpmDevice(node, channel, mode).Udid;
                    }
                    if (dev.rpmDevices[channel] != System.Guid.Empty)
                    {
                        double max = BitConverter.ToUInt16(raw[5].Data, channel * 2);
                        Model rpmDev = Usb.managedDeviceMap[dev.rpmDevices[channel]];

                        // The current speed is the word at channel × 2. A change updates the
                        // value, marks it stale and refreshes MaxRpm.
                        double rpm = BitConverter.ToUInt16(raw[6].Data, channel * 2);
                        if (rpmDev.Value != rpm)
                        {
                            rpmDev.Value = rpm;
                            rpmDev.UpToDate = false;
                            rpmDev.Parameter["MaxRpm"] = max;
                        }
                    }
                }
                if (maxTemps == 1)  // the pump is read from the fifth channel
                {
                    //pump max rpm
                    Model pumpDevice = Usb.managedDeviceMap[dev.rpmDevices[4]];
                    // Single-sensor nodes loop over fewer than five channels, so the pump on
                    // channel 4 is read here from offset 8.
                    double pumpRpm = BitConverter.ToUInt16(raw[6].Data, 8);
                    if (pumpDevice.Value != pumpRpm)
                    {
                        pumpDevice.Value = pumpRpm;
                        pumpDevice.UpToDate = false;
                        pumpDevice.Parameter["MaxRpm"] = (uint)BitConverter.ToUInt16(raw[5].Data, 8);
                    }
                }
            }

            /// <summary>
            /// Builds a fan or pump device from one 24-byte block at 0x21 + i × 0x10. That block
            /// holds the duty at byte 0, the target speed at bytes 2–3, five curve speeds and five
            /// curve temperatures. Without a connected bridge the device is registered with only
            /// its starting parameters.
            /// </summary>
            private static Model AddRpmDevice(Model node, int i, int mode, bool isPump = false)
            {
                /* Total up node properties from sub-properties */
                Model rpmDevice = new Model()
                {
                    Parent = node.Udid,
                    Type = ModelType.Device,
                };

                rpmDevice.Parameter = new ParameterList
                {
                    { "Channel", i },
                    { "MaxRpm", 0.0 },
                    { "Detected", (mode & 0x80) == 0x80 },
                    { "Group", "Old" }
                };

                var io = GetSimpleIO(node);
                if (io.Key != null && io.Key.IsConnected)
                {
                    List<SimpleIO.Command> cmds = new List<SimpleIO.Command>();
                    cmds.Add(new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdBlock, 0x021 + i * 0x10, 24));
                    var raw = io.Key.ReadWrite(cmds);

                    byte target = raw[0].Data[0];
                    // Bit 0 of the mode byte selects forced 4-pin.
                    rpmDevice.Parameter["PinMode"] = (((mode & 1) == 1) ? "4-Pin" : "3-Pin");


                    FanMode fanMode;
                    // The low mode bits choose the fan mode; unmatched values fall to Pwm, or
                    // Maximum when the duty byte is 0xFF.
                    switch (mode & 0x0e)
                    {
                        case 0x4:
                        case 0x5:
                            fanMode = FanMode.Rpm;
                            break;
                        case 0x8:
                        case 0x9:
                            fanMode = FanMode.Quiet;
                            break;
                        case 0x0a:
                        case 0x0b:
                            fanMode = FanMode.Balanced;
                            break;
                        case 0x0c:
                        case 0x0d:
                            fanMode = FanMode.Performance;
                            break;
                        case 0x0e:
                        case 0x0f:
                            fanMode = FanMode.Custom;
                            break;
                        case 0x2:
                        case 0x3:
                        default:
                            if (target == 0xff)
                                fanMode = FanMode.Maximum;
                            else
                                fanMode = FanMode.Pwm;
                            break;
                    }

                    double[] curveTemp = new double[5];
                    double[] curveRpm = new double[5];
                    // Curves and target speed are filled only from a full 24-byte block; otherwise
                    // the curves stay zero.
                    if (raw[0].Data.Length == 24)
                    {
                        if (fanMode == FanMode.Rpm)
                        {
                            rpmDevice.Parameter["TargetRpm"] = (uint)BitConverter.ToUInt16(raw[0].Data, 2);
                        }


                        for (int j = 0; j < 5; j++)
                        {
                            curveRpm[j] = BitConverter.ToUInt16(raw[0].Data, 4 + j * 2);
                            curveTemp[j] = BitConverter.ToUInt16(raw[0].Data, 14 + j * 2) / 256.0;
                        }
                    }
                    rpmDevice.Parameter["CurveRpm"] = curveRpm;
                    rpmDevice.Parameter["CurveTemp"] = curveTemp;


                    /* Add device to node */
                    string prefix = "";
                    if (node.Name.Contains("H80"))
                    {
                        prefix = "H80 ";
                    }
                    else if (node.Name.Contains("H100"))
                    {
                        prefix = "H100 ";
                    }
                    else
                    {
                        prefix = "Cooling ";
                    }

                    // A pump is forced to Maximum with duty 255 and marked as detected.
                    if (isPump)
                    {
                        fanMode = FanMode.Maximum;
                        rpmDevice.Name = prefix + "Pump";
                        rpmDevice.Parameter["DeviceType"] = (int)Node.DeviceType.Pump;
                        rpmDevice.Parameter["TargetPwm"] = 255;
                        rpmDevice.Parameter["Detected"] = true;
                    }
                    else
                    {
                        rpmDevice.Name = prefix + "Fan " + (i + 1);

                        rpmDevice.Parameter["DeviceType"] = (int)Node.DeviceType.Fan;
                        rpmDevice.Parameter["TargetPwm"] = target / 2.55;

                    }

                    rpmDevice.Parameter["Mode"] = (int)fanMode;

                    // The id is derived from the name, so it is assigned only after the name is
                    // set.
                    rpmDevice.Udid = RandomGuid.NewGuid(node.Udid, rpmDevice.Name);

                    // Bits 4–6 choose the controller. 7 keeps the existing TempMap binding; the
                    // curve modes bind this node's sensor, which is created if missing and
                    // remapped to 0 when above 3. For example, mode 0x9A is channel 1, Balanced,
                    // which binds sensor 1.
                    int controlChannel = ((mode & 0x70) >> 4);

                    if (controlChannel == 7)
                    {
                        Guid uuid = TempMap.GetDevice(rpmDevice.Udid);

                        rpmDevice.Parameter["Controller"] = uuid;
                        TempMap.SetDevice(rpmDevice.Udid, uuid);
                    }
                    else if (fanMode == FanMode.Custom || fanMode == FanMode.Performance || fanMode == FanMode.Quiet || fanMode == FanMode.Balanced)
                    {
                        if (controlChannel > 3)
                            controlChannel = 0;

                        Guid uuid = deviceTree[node].tempDevices[controlChannel];
                        if (uuid == Guid.Empty)
                        {
                            uuid = AddTempDevice(node, controlChannel).Udid;
                            deviceTree[node].tempDevices[controlChannel] = uuid;
                        }

                        rpmDevice.Parameter["Controller"] = uuid;
                        TempMap.SetDevice(rpmDevice.Udid, uuid);
                    }
                    else
                    {
                        rpmDevice.Parameter["Controller"] = Guid.Empty;
                    }
                }
                AddDevice(rpmDevice, UpdateFanDevice);
                return rpmDevice;
            }

            /// <summary>
            /// Creates a sensor device named in reverse order, so i = 0 becomes "Temp 4" and i = 3
            /// becomes "Temp 1". It is registered without a callback; UpdateManta pushes its
            /// readings through TempMap.
            /// </summary>
            private static Model AddTempDevice(Model node, int i)
            {
                /* Total up node properties from sub-properties */
                string prefix = "";
                if (node.Name.Contains("H80"))
                {
                    prefix = "H80 ";
                }
                else if (node.Name.Contains("H100"))
                {
                    prefix = "H100 ";
                }
                else
                {
                    prefix = "Cooling ";
                }
                string name = prefix + "Temp " + (4 - i);
                Guid tempGuid = RandomGuid.NewGuid(node.Udid, name);

                Model tempDevice = new Model
                {
                    Name = name,
                    Parent = node.Udid,
                    Type = ModelType.Device,
                    Udid = tempGuid,
                    Value = 0.0,
                    Parameter = new ParameterList
                    {
                        { "Channel", i },
                        { "DeviceType", (int)Node.DeviceType.Temp },
                        { "Group", "Old" }
                    }
                };
                AddDevice(tempDevice, null);

                return tempDevice;
            }
        }

        #endregion

        /* Config information for USB devices */
        private struct UsbDeviceTypes
        {
            /// <summary>
            /// One table row: vendor id, product id, display name and default channel count.
            /// </summary>
            public UsbDeviceTypes(UInt16 vid, UInt16 pid, string name, UInt16 channels)
            {
                Vid = vid;
                Pid = pid;
                Name = name;
                Channels = channels;
            }

            public UInt16 Vid;
            public UInt16 Pid;
            public UInt16 Channels;
            public string Name;
        }

        /* Cached version of device layout for quick lookup -- must be kept up to date */
        public struct ChannelMap
        {
            /// <summary>
            /// Status byte per channel, copied from the bridge reply. 0xFF means the channel is not
            /// probed, and a change clears the cached node.
            /// </summary>
            public byte[] ChannelBitmask;
            /// <summary>
            /// Node cached per channel; null means the channel will be probed on the next
            /// UpdateBridgeData call.
            /// </summary>
            public Model[] DeviceMap;
        }
    }
}
