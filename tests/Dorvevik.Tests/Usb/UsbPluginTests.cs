using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dorvevik.Backend;
using Dorvevik.HardwareMonitor;
using Dorvevik.Shared;
using Xunit;

namespace Dorvevik.Tests.Usb
{
    /// <summary>
    /// Starts the Usb plug-in once per test run against the native stand-in (stubs/UsbClink, one bridge with a
    /// HydroNode 3C on channel 0, a MantaNode 38 on 1, a CongaNode 39 on 2, a PSU on 3 and an AFP on 4), and
    /// receives what it publishes through a MessageClient, as the UI does.
    /// </summary>
    public sealed class UsbPluginFixture : IDisposable
    {
        public readonly ConcurrentDictionary<Guid, Model> Models = new ConcurrentDictionary<Guid, Model>();
        /// <summary>Each model as first published, from the stand-in's registers, whatever tests ran before.</summary>
        public readonly ConcurrentDictionary<Guid, Model> First = new ConcurrentDictionary<Guid, Model>();
        public readonly Dorvevik.Backend.Usb Plugin = new Dorvevik.Backend.Usb();
        public readonly Host Host;
        public readonly MessageClient Client;

        /// <summary>The plug-in runs in the hardware monitor's host, once per test run: its threads never stop.</summary>
        public UsbPluginFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = new Host(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorvevik-" + Guid.NewGuid().ToString("N")), port, Plugin);
            Client = new MessageClient(m => { First.TryAdd(m.Udid, m); Models[m.Udid] = m; }, port);
            UsbPluginTests.WaitFor(() => MessageHandler.IsConnected);
        }

        /// <summary>Disconnects, so that later tests start with no UI client (the plug-in's threads keep running).</summary>
        public void Dispose()
        {
            Client.Stop();
            Host.Dispose();
            UsbPluginTests.WaitFor(() => !MessageHandler.IsConnected, 5000);
        }

        public Model Node(int nodeId)
        {
            Model node = null;
            UsbPluginTests.WaitFor(() => (node = Models.Values.FirstOrDefault(m => m.Type == ModelType.Node && m.Parameter["NodeID"] == nodeId)) != null);
            return node;
        }

        /// <summary>The latest published device of the node whose name ends with the given text.</summary>
        public Model Device(int nodeId, string nameEnd)
        {
            Guid parent = Node(nodeId).Udid;
            Model device = null;
            UsbPluginTests.WaitFor(() => (device = Models.Values.FirstOrDefault(m => m.Parent == parent && m.Name.EndsWith(nameEnd))) != null);
            return device;
        }

        public Model Latest(Model model) { return Models[model.Udid]; }

        /// <summary>A PSU rail's register word as the device holds it (EB: the OCP limit, FFFF with OCP off).</summary>
        public byte[] RailRegister(Model rail, byte register)
        {
            var io = Dorvevik.Backend.Usb.Node.GetSimpleIO(rail);
            lock (io.Key)
                return io.Key.ReadWrite(new SimpleIO.Command(io.Value, 0, (byte)0), new SimpleIO.Command(io.Value, 0xE7, (byte)(int)rail.Value),
                    new SimpleIO.Command(io.Value, SimpleIO.CommandSize.SmbCmdWord, register))[2].Data;
        }

        /// <summary>Sends a changed copy to the write-back action, as the host does for a model the UI sent.</summary>
        public void Write(Model model, Action<Model> change)
        {
            var copy = new Model(model);
            change(copy);
            Plugin.UpdateModule()[model.Udid](copy);
        }
    }

    [CollectionDefinition("Hardware monitor")]
    public class HardwareMonitorCollection : ICollectionFixture<UsbPluginFixture>
    {
    }

    [Collection("Hardware monitor")]
    public class UsbPluginTests
    {
        readonly UsbPluginFixture usb;
        public UsbPluginTests(UsbPluginFixture fixture) { usb = fixture; }

        internal static void WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void DiscoveryCreatesBridgeNodesAndDevicesFromTheRegisters()
        {
            Model bridge = null;
            WaitFor(() => (bridge = usb.Models.Values.FirstOrDefault(m => m.Type == ModelType.Bridge)) != null);
            Assert.Equal(8, (int)bridge.Parameter["Channels"]);
            foreach (int id in new[] { 0x3C, 0x38, 0x39, 0x01, 0x03 })
                Assert.Equal(bridge.Udid, usb.Node(id).Parent);

            // HydroNode: fan 1 in PWM mode at register 13 = 102 (40 %), rpm = max 2000 * 102 / 255; the pump reads doubled.
            Model fan = usb.First[usb.Device(0x3C, "Fan 1").Udid];
            Assert.Equal(40.0, (double)fan.Parameter["TargetPwm"], 3);
            Assert.Equal((int)Dorvevik.Backend.Usb.HydroNode.FanMode.Pwm, (int)fan.Parameter["Mode"]);
            Assert.Equal(800.0, (double)fan.Value);
            Assert.Equal(2 * 1400.0, (double)usb.Device(0x3C, "Pump").Value);
            Assert.Equal(31.5, (double)usb.Device(0x3C, "Temp 1").Value);
            Assert.Equal("#102030", (string)usb.Device(0x3C, "Led 1").Value);

            // MantaNode: four temperatures, two connected fans.
            WaitFor(() => usb.Latest(usb.Device(0x38, "Temp 1")).Value == 33.0);
            Assert.Equal(128 / 2.55, (double)usb.Device(0x38, "Fan 1").Parameter["TargetPwm"], 3);
            WaitFor(() => usb.Latest(usb.Device(0x38, "Fan 2")).Value == 1100.0);

            // CongaNode: two LED channels showing their first cycle colour.
            Assert.Equal("#555555", (string)usb.Device(0x39, "Led 2").Value);

            // PSU: rail PCIe 1 (rail 0) reads rail 0's current; eight PCIe rails, two 12 V, two others, main, fan, temperature.
            Model pcie1 = usb.Device(0x01, "PCIe 1");
            WaitFor(() => usb.Latest(pcie1).Parameter["Current"] == 1.0);
            WaitFor(() => usb.Models.Values.Count(m => m.Parent == pcie1.Parent) == 15);

            // AFP: one temperature (41) and six loads from two records.
            WaitFor(() => usb.Device(0x03, "Avg Temp").Value == 41.0);
            Model activity = usb.Device(0x03, "Activity");
            WaitFor(() => usb.Latest(activity).Value == 35.0);
            Assert.Equal(new[] { 30.0, 50, 30, 50, 25, 25 }, (double[])usb.Latest(activity).Parameter["Loads"]);

            // The dial word (big-endian 0xD300 at bytes 28-29) gives about 49.4 %.
            Model dial = null;
            WaitFor(() => (dial = usb.Models.Values.FirstOrDefault(m => m.Parent == bridge.Udid && m.Type == ModelType.Device)) != null);
            Assert.InRange((double)dial.Value, 0.1, 49.5);
        }

        [Fact]
        public void FanWriteReachesTheDeviceAndThePollReadsItBack()
        {
            Model fan = usb.Device(0x3C, "Fan 2");
            Assert.Equal((int)Dorvevik.Backend.Usb.HydroNode.FanMode.Quiet, (int)fan.Parameter["Mode"]);
            usb.Write(fan, m => { m.Parameter["Mode"] = (int)Dorvevik.Backend.Usb.HydroNode.FanMode.Pwm; m.Parameter["TargetPwm"] = 75.0; });
            // pwm 75 % = 191 of 255, so max 2100 rpm gives 1572 rpm.
            WaitFor(() => usb.Latest(fan).Value == 1572.0);
            Assert.Equal(75.0, (double)usb.Latest(fan).Parameter["TargetPwm"]);
        }

        [Fact]
        public void LedColourWriteReachesTheDeviceAndThePollReadsItBack()
        {
            Model led = usb.Device(0x39, "Led 1");
            usb.Write(led, m => m.Parameter["CycleStep"] = new[] { "#FF8000", "#000010", "#000020", "#000030" });
            WaitFor(() => (string)usb.Latest(led).Value == "#FF8000");
        }

        [Fact]
        public void OcpLimitBelowTwentyAmpsIsRaisedAndWrittenToTheRailShown()
        {
            Model rail = usb.Device(0x01, "PCIe 2");
            // The write gives up when the poll holds the bridge, so it is sent again until it lands.
            WaitFor(() =>
            {
                usb.Write(rail, m => { m.Parameter["OCPEnabled"] = true; m.Parameter["CurrentLimit"] = 12.0; });
                return Dorvevik.SharedBackend.Linear.ToFloat(usb.RailRegister(rail, 0xEB), 0) == 20.0;
            });
            WaitFor(() => usb.Latest(rail).Parameter["CurrentLimit"] == 20.0 && usb.Latest(rail).Parameter["OCPEnabled"] == true);
        }

        [Fact]
        public void ReplyWithAnErrorStatusIsDropped()
        {
            usb.Node(0x3C);
            var io = new SimpleIO(Hid.First);
            // channel 5 has no node: the bridge answers with an error status
            Assert.Null(io.ReadWrite(new SimpleIO.Command(5, SimpleIO.CommandSize.SmbCmdByte, 0)));
            Assert.Equal(0x3C, io.ReadWrite(new SimpleIO.Command(0, SimpleIO.CommandSize.SmbCmdByte, 0))[0].Data[0]);
        }

        [Fact]
        public void CommandsWhoseReplyOverrunsOneReportAreRefusedBeforeSending()
        {
            usb.Node(0x3C);
            var io = new SimpleIO(Hid.First);
            // 17 word reads answer with 17 * 4 = 68 bytes, 5 block reads of 11 with 5 * 14 = 70: more than the 64 of a report.
            Assert.Throws<Exception>(() => io.ReadWrite(Enumerable.Repeat(new SimpleIO.Command(0, SimpleIO.CommandSize.SmbCmdWord, 0x0E), 17).ToArray()));
            Assert.Throws<Exception>(() => io.ReadWrite(Enumerable.Repeat(new SimpleIO.Command(0, SimpleIO.CommandSize.SmbCmdBlock, 0x0B, 11), 5).ToArray()));
        }
    }
}
