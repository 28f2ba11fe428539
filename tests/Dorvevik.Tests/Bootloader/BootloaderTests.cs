/*
 * Runs the boot loader classes and the firmware-update view model against simulated HID devices
 * placed in HidDevices.Present. Each test checks what a flash protocol leaves in the simulated
 * device's memory and which status strings it reports. Helpers write S-record files with correct
 * checksums to the temp folder and open a SimpleIO on one device. The view-model tests wait on an
 * AutoResetEvent that fires when IsEnabled turns true again. The System.Windows types at the end
 * give the view model a dispatcher on a background thread of its own, so work queued to it really
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dorvevik.Bootloader;
using HidLibrary;
using Xunit;

namespace Dorvevik.Tests.Bootloader
{
    /// <summary>
    /// The boot loader's flash protocols run against the HidLibrary stand-in's devices. One class, so the
    /// static device list and S19 range are never shared by tests running at once.
    /// </summary>
    public class BootloaderTests
    {
        /// <summary>
        /// Collects every status string the loader raises; xunit builds a new instance for each
        /// test, so every test starts with an empty list.
        /// </summary>
        readonly List<string> status = new List<string>();

        /// <summary>
        /// Running this first puts the assembly-resolve hook in place before the view model or
        /// Application is loaded.
        /// </summary>
        static BootloaderTests()
        {
            // WPF does not run here: PresentationFramework resolves to this assembly (see Application below).
            WpfStandIns.Use();
        }

        static string WriteFile(params string[] lines)
        {
            // A GUID name keeps files written by different tests apart.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".S19");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>An S-record: count, address of addrBytes bytes, data, ones' complement checksum.</summary>
        static string Record(string type, int addrBytes, long addr, byte[] data)
        {
            // The count byte covers address, data and checksum: Record("S1", 2, 0x0100, Bytes(16,
            // 1)) gives 2 + 16 + 1 = 19, written as 0x13.
            var bytes = new List<byte> { (byte)(addrBytes + data.Length + 1) };
            // Address bytes go high byte first, so 0x0100 with two address bytes becomes 01 00.
            for (int i = addrBytes - 1; i >= 0; i--) bytes.Add((byte)(addr >> (8 * i)));
            bytes.AddRange(data);
            // Sum is an int, and the byte cast keeps the low byte of its complement. Count 05,
            // address 01 00 and data AA BB sum to 0x16B, whose low byte 0x6B complements to 0x94,
            // as in the hand-written record of the S19 test.
            bytes.Add((byte)~bytes.Sum(b => b));
            return type + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Consecutive values from seed, wrapping past 255 through the byte cast: Bytes(16, 100) is
        /// 100 to 115.
        /// </summary>
        static byte[] Bytes(int n, int seed) => Enumerable.Range(seed, n).Select(i => (byte)i).ToArray();

        /// <summary>A fresh folder's file of that name, as the firmware file to flash.</summary>
        static string FirmwareFile(string name, string file)
        {
            // A new folder per call lets several tests copy a file under the same firmware name
            // without a clash.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, name);
            File.Copy(file, path);
            return path;
        }

        /// <summary>The view model on this device; done is set each time an update ends and the buttons come back.</summary>
        static FWUpdateViewModel ViewModel(StandInDevice device, AutoResetEvent done)
        {
            // Present is replaced before the view model is built, so BridgeList[0] in the tests is
            // this device.
            HidDevices.Present = new List<StandInDevice> { device };
            var vm = new FWUpdateViewModel();
            // Only a change that leaves IsEnabled true sets done. AutoResetEvent clears itself
            // after each wait, so the loop below waits for every update separately.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "IsEnabled" && vm.IsEnabled) done.Set(); };
            return vm;
        }

        SimpleIO Open(StandInDevice device)
        {
            HidDevices.Present = new List<StandInDevice> { device };
            var usb = new SimpleIO();
            // The device is opened by its current ProductId, which the tests expect to change
            // after a bridge flash.
            usb.Open(device.ProductId);
            return usb;
        }

        [Fact]
        public void BridgeFlash_StoresImage_RetryingAPageWhoseLastReplyIsLost_AndUpdatesAgainAfterAnUpgrade()
        {
            var bridge = new StandInBridge(0x0C01);
            int finalChunks = 0;
            // Returning true drops the packet. finalChunks++ == 0 is true only for the first
            // matching packet, so exactly one reply is lost and later ones pass.
            bridge.Lost = p => p[1] == 0x50 && p[4] == 8 && finalChunks++ == 0;
            // Records at 0x0100 and 0x0300 leave a gap in between, so the comparison below also
            // covers filled bytes.
            var file = WriteFile(Record("S1", 2, 0x0100, Bytes(16, 1)), Record("S1", 2, 0x0300, Bytes(16, 100)));
            var loader = new USB_Bootloader(Open(bridge));
            loader.OnStatusAlertEvent += (s, e) => status.Add(e.status);

            loader.UpdateBridge(file);

            // Compares 0x400 bytes from 0x100 of the parsed image with the flash, gap included.
            Assert.Equal(Utils.ReadS19File(file).Skip(0x100).Take(0x400), bridge.Flash.Skip(0x100).Take(0x400));
            // The lost reply shows as an error for the page 0x0100 to 0x02FF, while the image
            // check above shows that page was stored anyway.
            Assert.Contains("Error Writing 0x0100 to 0x02FF", status);
            Assert.Equal(0x0C02, bridge.ProductId);

            // Through the view model: a version-1 unit is upgraded, then updated again with the version-2 command.
            var done = new AutoResetEvent(false);
            var vm = ViewModel(bridge = new StandInBridge(0x0C00), done);
            vm.SelectedNode = vm.BridgeList[0];
            vm.FilePath = FirmwareFile("ElmetecLinkUSBFW_2.S19", file);
            for (int update = 0; update < 2; update++)
            {
                // Setting 0xFF first means the 1 expected below, the first byte of Bytes(16, 1),
                // must come from this pass.
                bridge.Flash[0x100] = 0xFF;
                vm.StartCommand.Execute(null);
                Assert.True(done.WaitOne(10000), "update " + update + " did not end");
                Assert.Equal(new object[] { 0x0C02, (byte)1 }, new object[] { bridge.ProductId, bridge.Flash[0x100] });
            }
            vm.ClosedCommand.Execute(null);
        }

        [Fact]
        public void BridgeUpdate_EndsWhenTheBridgeIgnoresTheResetIntoItsBootLoader()
        {
            // Unlike the one-shot loss above, every packet with 0xFE in its second byte is dropped
            // on every try.
            var bridge = new StandInBridge { Lost = p => p[1] == 0xFE };
            var done = new AutoResetEvent(false);
            var vm = ViewModel(bridge, done);
            vm.SelectedNode = vm.BridgeList[0];
            vm.FilePath = FirmwareFile("ElmetecLinkUSBFW_2.S19", WriteFile(Record("S1", 2, 0x0100, Bytes(16, 1))));

            vm.StartCommand.Execute(null);

            // The longer limit gives the view model time to give up on the unanswered command.
            Assert.True(done.WaitOne(40000), "the update did not end");
            vm.ClosedCommand.Execute(null);
            Assert.Equal(0x0C02, bridge.ProductId);
        }

        [Fact]
        public void NodeFlash_StoresImage_WhenTheNodeNameFillsAllEightBytes()
        {
            var bridge = new StandInBridge();
            // Exactly eight characters, so the name fills the whole eight-byte field.
            bridge.Nodes[0].Name = "CoolNode";
            var file = WriteFile(Record("S1", 2, 0x0200, Bytes(16, 3)));
            var loader = new IIC_Bootloader(Open(bridge), 0);
            loader.OnStatusAlertEvent += (s, e) => status.Add(e.status);

            loader.UpdateNode(file, Utils.DeviceType.Manta, false);

            Assert.Contains("CoolNode Node is in bootloader mode", status);
            Assert.Equal("Bootloader done.", status.Last());
            Assert.Equal(Bytes(16, 3), bridge.Nodes[0].Flash.Skip(0x200).Take(16));
        }

        [Fact]
        public void Polling_APollQueuedBeforeANodeUpdateOrTheClose_SendsNothingAfterIt()
        {
            var bridge = new StandInBridge();
            var done = new AutoResetEvent(false);
            var vm = ViewModel(bridge, done);
            // The first child of the bridge, so the update takes the node path rather than the
            // bridge path.
            vm.SelectedNode = vm.BridgeList[0].Children[0];
            vm.FilePath = FirmwareFile("CLink_Cooling_v2_15_1234.S19", WriteFile(Record("S1", 2, 0x0200, Bytes(16, 3))));
            int scans = 0;
            var release = new ManualResetEvent(false);
            // A channel scan is a poll; the update's first identity read lets the window's thread go on.
            bridge.Lost = p =>
            {
                if (p[1] == 0x0B && p[2] == 0x49) release.Set();
                // Interlocked keeps the count exact if packets are sent from a thread other than
                // the test's.
                if (p[1] == 0x0F && p[2] == 2) Interlocked.Increment(ref scans);
                // Never drops a packet; the predicate only watches.
                return false;
            };
            // The window's thread is kept busy while a tick queues a poll behind it.
            Action busy = () =>
            {
                // Cleared first, so the item queued next blocks until a new Set, not one left over
                // from before.
                release.Reset();
                // Queued to the Application's dispatcher thread, this item blocks that thread
                // until release is set.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => release.WaitOne()));
                // Two seconds give the view model's timer time to queue a poll behind the blocked
                // item.
                Thread.Sleep(2000);
                // Zeroed after the wait, so only scans sent after the thread is unblocked are
                // counted.
                scans = 0;
            };

            busy();
            vm.StartCommand.Execute(null);
            Assert.True(done.WaitOne(20000), "the update did not end");
            // The poll queued before the update must send no channel scan once it finally runs.
            Assert.Equal(0, scans);
            Assert.Equal(Bytes(16, 3), bridge.Nodes[0].Flash.Skip(0x200).Take(16));

            busy();
            vm.ClosedCommand.Execute(null);
            // Released only after the close, so the queued poll runs after it; the sleep gives it
            // time to run.
            release.Set();
            Thread.Sleep(1500);
            Assert.Equal(0, scans);
        }

        [Fact]
        public void CheckChecksum_AcceptsThePacketAddChecksumWrote()
        {
            var packet = new byte[] { 0x01, 0x49, 0x00, 0x00 };
            // Passed by ref, so the check reads whatever array AddChecksum leaves in packet.
            Checksum.AddChecksum(ref packet);

            Assert.True(Checksum.CheckChecksum(packet));
        }

        [Fact]
        public void CoolerUpload_SendsS3RecordsThenFlashes()
        {
            var cooler = new StandInCooler();
            // The S0 header and S7 end record are literal; the two S3 records hold 20 contiguous
            // bytes from 0x2000.
            var file = WriteFile("S0030000FC", Record("S3", 4, 0x2000, Bytes(16, 7)), Record("S3", 4, 0x2010, Bytes(4, 50)), "S70500000000FA");
            var loader = new RefreshBootloader(Open(cooler));
            loader.OnStatusAlertEvent += (s, e) => status.Add(e.status);

            loader.UpdateBridge(file);

            // Exactly one status is expected, so no error may be raised along the way.
            Assert.Equal(new[] { "Bootloader Done!" }, status);
            // Image is indexed by absolute address.
            Assert.Equal(Bytes(16, 7).Concat(Bytes(4, 50)), Enumerable.Range(0x2000, 20).Select(a => cooler.Image[a]));
        }

        [Fact]
        public void CoolerUpload_DeviceStopsAnswering_ReportsLoadFailure()
        {
            // Drops every packet whose second byte is the character 'S'.
            var cooler = new StandInCooler { Lost = p => p[1] == (byte)'S' };
            var file = WriteFile(Record("S3", 4, 0x2000, Bytes(16, 7)), "S70500000000FA");
            var loader = new RefreshBootloader(Open(cooler));
            loader.OnStatusAlertEvent += (s, e) => status.Add(e.status);

            loader.UpdateBridge(file);

            Assert.Equal(new[] { "ERROR Loading Firmware File!" }, status);
        }

        [Fact]
        public void ReadS19_TakesEachFilesOwnRange_FillsGaps_AndRejectsBadChecksums()
        {
            // This parse sets the shared StartAddress and EndAddress; the next read must replace
            // them.
            Utils.ReadS19File(WriteFile("S1130000285F245F2212226A000424290008237C2A"));
            // The S9 record comes before the S1 record; 0xFF is the value gaps are filled with.
            var bin = Utils.ReadS19File(WriteFile("S9030000FC", "S1050100AABB94"), 0xFF);

            // Two data bytes from 0x0100 give a start of 0x0100 and an end of 0x0102, one past the
            // last byte.
            Assert.Equal(new[] { 0x0100, 0x0102 }, new[] { Utils.StartAddress, Utils.EndAddress });
            // Bytes 0xFF to 0x102: fill, AA, BB, fill.
            Assert.Equal(new byte[] { 0xFF, 0xAA, 0xBB, 0xFF }, bin.Skip(0xFF).Take(4));
            // Checksum 0x95 is one off the correct 0x94.
            Assert.Throws<BadImageFormatException>(() => Utils.ReadS19File(WriteFile("S1050100AABB95")));
        }

        [Theory]
        [InlineData(Utils.DeviceType.StingRay, "ElmetecLinkUSBFW_2.S19", true)]
        [InlineData(Utils.DeviceType.Manta, "CLink_Cooling_v2_15_1234.S19", true)]
        [InlineData(Utils.DeviceType.Refresh, "CLink_H100i_64k_v1_3_7.s19", true)]
        [InlineData(Utils.DeviceType.Conga, "CLink_Cooling_v2_15_1234.s19", false)]
        [InlineData(Utils.DeviceType.Manta, "ElmetecLinkCoolingFW.hex", false)]
        public void CheckFileName_MatchesFileToDevice(Utils.DeviceType type, string name, bool fits)
        {
            // The extension is passed separately, so both an upper-case and a lower-case .S19 name
            // are accepted; a .hex file and a Conga device are rejected.
            Assert.Equal(fits, Utils.CheckFileName(type, name, Path.GetExtension(name)));
        }
    }
}

namespace System.Windows
{
    /// <summary>WPF does not run here: PresentationFramework resolves to this assembly, whose Application only lends
    /// the view model the dispatcher of a thread of its own, which runs what is queued to it, as a window's thread would.</summary>
    public class Application : Threading.DispatcherObject
    {
        /// <summary>
        /// Built on first use and then shared by all tests.
        /// </summary>
        static Application current;

        /// <summary>
        /// Touching CurrentDispatcher creates the dispatcher of the thread building the
        /// Application, the one Dispatcher.Run then pumps.
        /// </summary>
        Application() { _ = Threading.Dispatcher.CurrentDispatcher; }

        public static Application Current
        {
            get
            {
                // The lock stops two first callers from each starting a dispatcher thread.
                lock (typeof(Application))
                {
                    if (current == null)
                    {
                        var ready = new System.Threading.ManualResetEvent(false);
                        // Dispatcher.Run blocks the new thread running queued work, so ready is
                        // set before it. A background thread does not keep the test process alive.
                        new System.Threading.Thread(() => { current = new Application(); ready.Set(); Threading.Dispatcher.Run(); }) { IsBackground = true }.Start();
                        // Returns only after the new thread has assigned current.
                        ready.WaitOne();
                    }
                    return current;
                }
            }
        }
    }

    /// <summary>Only for the Telerik stand-in's DialogParameters to load, as the view model's error alerts name it.</summary>
    public class Style { }
    public class Window { }

    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { None }
    public enum MessageBoxResult { None, OK }

    /// <summary>The node flash's message boxes: none is shown here.</summary>
    public static class MessageBox
    {
        /// <summary>
        /// Always answers OK without showing anything, so a flash that asks never waits on a user.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) { return MessageBoxResult.OK; }
    }
}
