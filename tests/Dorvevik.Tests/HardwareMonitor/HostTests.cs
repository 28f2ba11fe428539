using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dorvevik.Shared;
using Dorvevik.SharedBackend;
using Dorvevik.Tests.Usb;
using Microsoft.Win32;
using Xunit;

namespace Dorvevik.Tests.HardwareMonitor
{
    /// <summary>The hardware monitor's host with the Usb plug-in and the device stand-in, reached by a UI client.</summary>
    [Collection("Hardware monitor")]
    public class HostTests
    {
        readonly UsbPluginFixture monitor;
        public HostTests(UsbPluginFixture fixture) { monitor = fixture; }

        [Fact]
        public void FanModelSentByTheUiChangesTheDeviceReading()
        {
            Model fan = monitor.Device(0x3C, "Fan 1");
            Assert.Equal(ModelType.Device, fan.Type);
            Assert.Equal(ModelType.Node, monitor.Node(0x3C).Type);
            foreach (double pwm in new[] { 60.0, 40.0 })
            {
                var copy = new Model(monitor.Latest(fan));
                copy.Parameter["TargetPwm"] = pwm;
                monitor.Client.Update(copy);
                // The stand-in fan turns at 2000 rpm * pwm.
                UsbPluginTests.WaitFor(() => Math.Abs((double)monitor.Latest(fan).Value - 20 * pwm) < 10);
            }
        }

        [Fact]
        public void PowerPaneResetPutsEveryRailBackToOcpOffAt40Amps()
        {
            Model rail = monitor.Device(0x01, "PCIe 3"), main = monitor.Device(0x01, "MAIN");
            // Until the rail is first read, the back end fills its values with zeros.
            UsbPluginTests.WaitFor(() => (double?)monitor.Latest(rail).Parameter["Voltage"] > 0);
            Action<Model, Action<Model>> send = (model, change) =>
            {
                var copy = new Model(monitor.Latest(model));
                change(copy);
                monitor.Client.Update(copy);
                Thread.Sleep(200);
            };
            // A write gives up when the poll holds the bridge, so each is sent again until the device has it.
            UsbPluginTests.WaitFor(() =>
            {
                send(rail, m => { m.Parameter["OCPEnabled"] = true; m.Parameter["CurrentLimit"] = 30.0; });
                return Linear.ToFloat(monitor.RailRegister(rail, 0xEB), 0) == 30.0;
            });
            Assert.Equal(30.0, Config.Get<Dictionary<Guid, double>>("PMBus.OCPDefaults", null)[rail.Udid]);

            UsbPluginTests.WaitFor(() =>
            {
                send(main, m => m.Parameter["ResetToDefaults"] = 1234);
                return monitor.RailRegister(rail, 0xEB).SequenceEqual(new byte[] { 0xFF, 0xFF });
            });
            UsbPluginTests.WaitFor(() => monitor.Latest(rail).Parameter["OCPEnabled"] == false && monitor.Latest(rail).Parameter["CurrentLimit"] == 40.0
                && !monitor.Latest(main).Parameter.ContainsKey("ResetToDefaults")
                && Config.Get<Dictionary<Guid, double>>("PMBus.OCPDefaults", null).Count == 0);
        }

        [Fact]
        public void ResetToDefaultsIsAnsweredForTheUi()
        {
            Func<RegistryKey> settings = () => Registry.CurrentUser.CreateSubKey("SOFTWARE\\Elmetec\\ElmetecLink");
            settings().SetValue("ResetToDefaults", "NOW");
            UsbPluginTests.WaitFor(() => (string)settings().GetValue("ResetToDefaults") != "NOW", 5000);
            // The service made sure the key exists, or this throws (the UI itself no longer needs it).
            settings().DeleteSubKeyTree("Devices");
            settings().SetValue("ResetToDefaults", "DONE");
            UsbPluginTests.WaitFor(() => (string)settings().GetValue("ResetToDefaults") == "", 5000);
        }
    }
}
