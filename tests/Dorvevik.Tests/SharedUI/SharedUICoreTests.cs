/*
 * Checks the shared UI's event suppression, the temperature and mode writes of the LED and
 * Calvelin fan view models, and that a fan mode write waits for the view models' device lock. Each
 * test starts from the state the instance constructor sets up. A test that needs a unit setting
 * sets CommonVM itself; otherwise CommonVM stays null on the uninitialized SharedUIMain.
 */
extern alias sharedui;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dorvevik.Shared;
using Xunit;
using UI = sharedui::Dorvevik.Shared.UI;

namespace Dorvevik.Tests.SharedUI
{
    /// <summary>
    /// The shared UI's event aggregator and device view models. WPF does not run here: PresentationFramework and
    /// PresentationCore resolve to this assembly's stand-ins (see SharedUIDataTests), and the view models and the
    /// SharedUIMain instance are made without their constructors, which read string tables, the registry and fonts.
    /// Each test gives SharedUIMain the CommonVM it needs and a fresh EventAggr with no subscribers.
    /// </summary>
    public class SharedUICoreTests
    {
        static SharedUICoreTests()
        {
            // A static constructor runs once, before the first test here and ahead of any use of
            // the UI types.
            WpfStandIns.Use();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own SharedUIMain in the
        /// private static inst field and its own EventAggregator.
        /// </summary>
        public SharedUICoreTests()
        {
            typeof(UI.SharedUIMain).GetField("inst", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Make<UI.SharedUIMain>());
            UI.SharedUIMain.EventAggr = new UI.EventAggregator();
        }

        static T Make<T>() => (T)FormatterServices.GetUninitializedObject(typeof(T));

        /// <summary>
        /// Rounding to six decimals hides the floating-point error of converting between Fahrenheit
        /// and Celsius.
        /// </summary>
        static double[] Rounded(params double[] values) => values.Select(v => Math.Round(v, 6)).ToArray();

        class Ping { }

        [Fact]
        public void Suppression_StillEnds_AfterAThrowingActionOrHandler()
        {
            // An exception thrown by the action must pass out of SuppressEvents.
            Assert.Throws<InvalidOperationException>(() => UI.EventAggregator.SuppressEvents(() => throw new InvalidOperationException()));
            var aggregator = new UI.EventAggregator();
            aggregator.Subscribe<Ping>(p => throw new InvalidOperationException());
            Assert.ThrowsAny<Exception>(() => aggregator.Publish(new Ping()));

            // Running this on another thread with a timeout means a suppression left in force
            // after the throws fails the test instead of hanging it.
            Assert.True(Task.Run(() => UI.EventAggregator.SuppressEvents(() => { })).Wait(5000), "suppression did not end");
        }

        [Fact]
        public void Led_WritesOverriddenAndRestoredMode_AndCelsiusThresholdsWithoutCommonVM()
        {
            var led = Make<UI.LEDDeviceViewModel>();
            // Without CommonVM the thresholds read and write as Fahrenheit.
            led.ColdTemp = 68;
            led.WarmTemp = 95;
            led.HotTemp = 131;
            var device = new Model { Parameter = new ParameterList() };
            led.Device = device;
            // 68, 95 and 131 °F are 20, 35 and 55 °C, and those are the values the device
            // parameter receives.
            Assert.Equal(Rounded(20, 35, 55), Rounded((double[])device.Parameter["TempColor_Temp"]));

            led.OverrideMode(UI.LedModeType.Temperature);
            // Overriding to Temperature writes mode 3, and restoring writes 0 back.
            Assert.Equal(3, (int)device.Parameter["Mode"]);
            led.RestoreMode();
            Assert.Equal(0, (int)device.Parameter["Mode"]);
        }

        [Fact]
        public void CalvelinCustomPoints_ReadBackWhatWasSet_InTheShownUnit()
        {
            var common = Make<UI.CommonViewModel>();
            // The points are set while Celsius is shown and read while Fahrenheit is: 30 and 40 °C
            // read back as 86 and 104 °F.
            common.ShowTempCelsius = true;
            UI.SharedUIMain.Inst.CommonVM = common;
            var fan = Make<UI.RPMDeviceViewModelCalvelin>();
            fan.Name = "ChillControl VI Fan";
            fan.CustomTemp1 = 30;
            fan.CustomTemp2 = 40;
            common.ShowTempFahrenheit = true;
            Assert.Equal(Rounded(86, 104), Rounded(fan.CustomTemp1, fan.CustomTemp2));

            fan.Name = "Calvelin VI USB Device Fan";
            fan.CustomRPM5 = 80;
            Assert.Equal(80, fan.CustomRPM5);
        }

        [Fact]
        public void CalvelinUpdate_WaitsForTheDeviceLock()
        {
            var fan = Make<UI.RPMDeviceViewModelCalvelin>();
            fan.Name = "Fan 1";
            var device = new Model { Parameter = new ParameterList { ["Mode"] = 0 } };
            fan.Device = device;
            // The private static devLock is one lock object for every DeviceViewModel.
            var deviceLock = typeof(UI.DeviceViewModel).GetField("devLock", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var held = new ManualResetEvent(false);
            int modeWhileHeld = -1;
            // The holder takes the lock first and reads Mode 800 ms later, while the main thread's
            // Mode write is pending.
            var holder = new Thread(() =>
            {
                lock (deviceLock)
                {
                    held.Set();
                    Thread.Sleep(800);
                    modeWhileHeld = (int)device.Parameter["Mode"];
                }
            });
            holder.Start();
            held.WaitOne();

            // This setter must block until the holder releases the lock; if it wrote at once,
            // modeWhileHeld would read 3 instead of 0.
            fan.Mode = UI.FanModeTypeCalvelin.Custom;
            holder.Join();
            // Custom is written as mode 3 once the lock is free.
            Assert.Equal(new[] { 0, 3 }, new[] { modeWhileHeld, (int)device.Parameter["Mode"] });
        }
    }
}
