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
        readonly List<string> status = new List<string>();

        static string WriteFile(params string[] lines)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".S19");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>An S-record: count, address of addrBytes bytes, data, ones' complement checksum.</summary>
        static string Record(string type, int addrBytes, long addr, byte[] data)
        {
            var bytes = new List<byte> { (byte)(addrBytes + data.Length + 1) };
            for (int i = addrBytes - 1; i >= 0; i--) bytes.Add((byte)(addr >> (8 * i)));
            bytes.AddRange(data);
            bytes.Add((byte)~bytes.Sum(b => b));
            return type + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        static byte[] Bytes(int n, int seed) => Enumerable.Range(seed, n).Select(i => (byte)i).ToArray();

        SimpleIO Open(StandInDevice device)
        {
            HidDevices.Present = new List<StandInDevice> { device };
            var usb = new SimpleIO();
            usb.Open(device.ProductId);
            return usb;
        }

        [Fact]
        public void BridgeFlash_StoresImage_RetryingAPageWhoseLastReplyIsLost_AndUpdatesAgainAfterAnUpgrade()
        {
            var bridge = new StandInBridge(0x0C01);
            int finalChunks = 0;
            bridge.Lost = p => p[1] == 0x50 && p[4] == 8 && finalChunks++ == 0;
            var file = WriteFile(Record("S1", 2, 0x0100, Bytes(16, 1)), Record("S1", 2, 0x0300, Bytes(16, 100)));
            var loader = new USB_Bootloader(Open(bridge));
            loader.OnStatusAlertEvent += (s, e) => status.Add(e.status);

            loader.UpdateBridge(file);

            Assert.Equal(Utils.ReadS19File(file).Skip(0x100).Take(0x400), bridge.Flash.Skip(0x100).Take(0x400));
            Assert.Contains("Error Writing 0x0100 to 0x02FF", status);
            Assert.Equal(0x0C02, bridge.ProductId);

            // Through the view model: a version-1 unit is upgraded, then updated again with the version-2 command.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("PresentationFramework,") ? typeof(BootloaderTests).Assembly : null;
            HidDevices.Present = new List<StandInDevice> { (bridge = new StandInBridge(0x0C00)) };
            var vm = new FWUpdateViewModel();
            var done = new AutoResetEvent(false);
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "IsEnabled" && vm.IsEnabled) done.Set(); };
            vm.SelectedNode = vm.BridgeList[0];
            vm.FilePath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "ElmetecLinkUSBFW_2.S19");
            File.Copy(file, vm.FilePath);
            for (int update = 0; update < 2; update++)
            {
                bridge.Flash[0x100] = 0xFF;
                vm.StartCommand.Execute(null);
                Assert.True(done.WaitOne(10000), "update " + update + " did not end");
                Assert.Equal(new object[] { 0x0C02, (byte)1 }, new object[] { bridge.ProductId, bridge.Flash[0x100] });
            }
        }

        [Fact]
        public void CoolerUpload_SendsS3RecordsThenFlashes()
        {
            var cooler = new StandInCooler();
            var file = WriteFile("S0030000FC", Record("S3", 4, 0x2000, Bytes(16, 7)), Record("S3", 4, 0x2010, Bytes(4, 50)), "S70500000000FA");
            var loader = new RefreshBootloader(Open(cooler));
            loader.OnStatusAlertEvent += (s, e) => status.Add(e.status);

            loader.UpdateBridge(file);

            Assert.Equal(new[] { "Bootloader Done!" }, status);
            Assert.Equal(Bytes(16, 7).Concat(Bytes(4, 50)), Enumerable.Range(0x2000, 20).Select(a => cooler.Image[a]));
        }

        [Fact]
        public void CoolerUpload_DeviceStopsAnswering_ReportsLoadFailure()
        {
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
            Utils.ReadS19File(WriteFile("S1130000285F245F2212226A000424290008237C2A"));
            var bin = Utils.ReadS19File(WriteFile("S9030000FC", "S1050100AABB94"), 0xFF);

            Assert.Equal(new[] { 0x0100, 0x0102 }, new[] { Utils.StartAddress, Utils.EndAddress });
            Assert.Equal(new byte[] { 0xFF, 0xAA, 0xBB, 0xFF }, bin.Skip(0xFF).Take(4));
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
            Assert.Equal(fits, Utils.CheckFileName(type, name, Path.GetExtension(name)));
        }
    }
}

namespace System.Windows
{
    /// <summary>WPF does not run here: PresentationFramework resolves to this assembly, whose Application only lends
    /// the view model the dispatcher of the thread that first asks for it.</summary>
    public class Application : Threading.DispatcherObject
    {
        public static Application Current { get; } = new Application();
        Application() { _ = Threading.Dispatcher.CurrentDispatcher; }
    }
}
