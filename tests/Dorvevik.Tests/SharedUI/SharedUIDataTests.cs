/*
 * Covers profile selection, the Profiles store's rename, delete and reload, the enum description
 * converter, and the shutdown countdown's single close request. The System.Windows namespaces at
 * the end of this file declare the WPF names that the UI assembly refers to. NewCommonVM puts a
 * fresh uninitialized SharedUIMain into the private static inst field and gives it a new CommonVM,
 * so each test that calls it starts with no current profile. The profile store test checks its
 * results through Settings, which it points at a key under the current user's registry hive.
 */
extern alias sharedui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using UI = sharedui::Dorvevik.Shared.UI;

namespace Dorvevik.Tests.SharedUI
{
    /// <summary>
    /// The shared UI's profiles, converter and shutdown countdown. WPF does not run here: PresentationFramework and
    /// PresentationCore resolve to this assembly, whose stand-ins below give the types that the view models' fields
    /// and interfaces name. The SharedUIMain instance, its CommonVM and Profiles are made without their constructors,
    /// which read string tables, fonts and the registry.
    /// </summary>
    public class SharedUIDataTests
    {
        static SharedUIDataTests()
        {
            WpfStandIns.Use();
        }

        static T Make<T>() => (T)FormatterServices.GetUninitializedObject(typeof(T));

        static UI.CommonViewModel NewCommonVM()
        {
            // Replacing inst each time drops any CommonVM that an earlier test left behind.
            typeof(UI.SharedUIMain).GetField("inst", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Make<UI.SharedUIMain>());
            return UI.SharedUIMain.Inst.CommonVM = Make<UI.CommonViewModel>();
        }

        [Fact]
        public void UntickingAProfile_ClearsTheCurrentOneOnlyWhenItIsThatProfile()
        {
            var common = NewCommonVM();
            var a = new UI.ProfilesViewModel { ProfileName = "A", ProfilePath = "A.xml" };
            var b = new UI.ProfilesViewModel { ProfileName = "B", ProfilePath = "B.xml" };
            common.CurrentProfile = a;
            common.CurrentProfile = b;

            // Unticking a while b is current leaves b as it is.
            a.CheckedProfile(a);
            Assert.Same(b, common.CurrentProfile);
            b.IsSelected = false;
            // Once b is no longer selected, its own check clears the current profile.
            b.CheckedProfile(b);
            Assert.Null(common.CurrentProfile);
        }

        [Fact]
        public void Profiles_RenameAndDeleteKeepTheCurrentOne_AndAMissingFileReloadsWithoutThrowing()
        {
            // Mono drops a registry key handle when another handle to the same key is closed (the hardware
            // monitor's host does so every tick), so Settings gets a fresh one.
            typeof(UI.Settings).GetField("Key").SetValue(null, Registry.CurrentUser.CreateSubKey("SOFTWARE\\Elmetec\\ElmetecLink"));
            // The folder gets a new Guid name on every run and holds empty A.xml and B.xml files.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "A.xml"), "");
            File.WriteAllText(Path.Combine(folder, "B.xml"), "");
            var profiles = Make<UI.Profiles>();
            // The binding flags let each private field be found by name whether it is static or
            // per instance.
            Action<string, object> set = (name, value) => typeof(UI.Profiles).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).SetValue(profiles, value);
            set("profilesFolder", folder);
            set("profileFilename", "A.xml");
            set("profileFileList", new List<string> { "A.xml", "B.xml" });
            var common = NewCommonVM();
            var a = new UI.ProfilesViewModel { ProfileName = "A", ProfilePath = "A.xml" };
            var b = new UI.ProfilesViewModel { ProfileName = "B", ProfilePath = "B.xml" };
            common.ProfileList.Add(a);
            common.ProfileList.Add(b);
            common.CurrentProfile = a;

            profiles.Rename(b, "C.xml");
            // The stored list is colon-separated: renaming B changes only its own entry and leaves
            // the current profile at A.xml.
            Assert.Equal(new[] { "A.xml:C.xml", "A.xml" }, new[] { UI.Settings.Get("Profiles", ""), UI.Settings.Get("CurrentProfile", "") });
            profiles.Delete(b);
            profiles.Delete(a);
            // Deleting the current profile empties both settings and clears CommonVM's current
            // profile.
            Assert.Equal(new[] { "", "" }, new[] { UI.Settings.Get("Profiles", ""), UI.Settings.Get("CurrentProfile", "") });
            Assert.Null(common.CurrentProfile);

            // There is no assertion: the test passes as long as reloading a missing file does not
            // throw.
            profiles.Reload("Gone.xml");
        }

        [Fact]
        public void EnumDescription_OfAnUndefinedValue_IsItsNumber()
        {
            // The converter is made through Activator and used through the IValueConverter
            // interface declared at the end of this file.
            var converter = (System.Windows.Data.IValueConverter)Activator.CreateInstance(typeof(UI.EnumDescriptionConverter));

            Assert.Equal("Voltage", converter.Convert(UI.TempDeviceType.Voltage, typeof(string), null, null));
            // 0 is not a defined TempDeviceType value, so the converter returns the number as
            // text.
            Assert.Equal("0", converter.Convert((UI.TempDeviceType)0, typeof(string), null, null));
        }

        [Fact]
        public void CancelledShutdown_RequestsTheCloseOnce()
        {
            var shutdown = new UI.ShutdownViewModel { DelayTime = 2 };
            int closes = 0;
            var closed = new ManualResetEvent(false);
            // The handler may run on another thread, so the count goes through Interlocked and the
            // test waits on an event.
            shutdown.RequestClose += (s, e) => { Interlocked.Increment(ref closes); closed.Set(); };
            shutdown.Start();

            // Cancelling straight after Start must still request exactly one close.
            shutdown.CancelShutdown();
            Assert.True(closed.WaitOne(5000), "no close was requested");
            // The extra wait gives a countdown still running after the cancel time to raise a
            // second close, which the count would catch.
            Thread.Sleep(1500);
            Assert.Equal(1, closes);
        }
    }
}

// Stand-ins for the WPF types (PresentationCore, PresentationFramework) that the shared UI's view models name.
namespace System.Windows
{
    /// <summary>
    /// Only the names and members are needed here, so that the view models' fields and interfaces
    /// resolve.
    /// </summary>
    public enum Visibility { Visible, Hidden, Collapsed }
    public enum WindowState { Normal, Minimized, Maximized }
}

namespace System.Windows.Media
{
    public struct Color { public byte A, R, G, B; }
}

namespace System.Windows.Controls
{
    public class Control { }
    public class UserControl : Control { }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        /// <summary>
        /// The converter test calls only Convert.
        /// </summary>
        object Convert(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
    }
}
