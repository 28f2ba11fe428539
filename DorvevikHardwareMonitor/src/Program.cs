using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dorvevik.Backend;
using Dorvevik.Shared;
using ElmetecLink.NetSerializer;
using Microsoft.Win32;

namespace Dorvevik.HardwareMonitor
{
    /// <summary>
    /// The hardware monitor: hosts the back-end plug-ins, sends what they publish to the UI over loopback and hands the
    /// models the UI sends back to the plug-in that owns them.
    /// </summary>
    public class Program
    {
        static void Main()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElmetecLINK_HardwareMonitor");
            using (var host = new Host(appData, MessageHandler.Port, new Usb(), new OpenHardware()))
            {
                Console.WriteLine("Hardware monitor serving 127.0.0.1:{0}, data in {1}", MessageHandler.Port, appData);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public class Host : IDisposable
    {
        const string SettingsKey = "SOFTWARE\\Elmetec\\ElmetecLink";
        readonly IPlugin[] plugins;
        readonly Dictionary<Guid, Action<Model>> actions = new Dictionary<Guid, Action<Model>>();
        readonly BlockingCollection<Model> writes = new BlockingCollection<Model>();
        readonly MessageHandler handler;
        readonly Timer timer;

        public Host(string appDataPath, int port, params IPlugin[] plugins)
        {
            this.plugins = plugins;
            Serializer.Initialize(new[]
            {
                typeof(ParameterList), typeof(Model), typeof(TextObject), typeof(Model[]), typeof(Dictionary<Guid, Model>),
                typeof(Dictionary<Guid, double>), typeof(Dictionary<string, byte[]>)
            });
            Directory.CreateDirectory(appDataPath);
            Config.FilePath = Path.Combine(appDataPath, "Config.bin");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ConsoleTrace.TraceError("Unhandled: " + e.ExceptionObject);
            handler = new MessageHandler(writes.Add, port);
            foreach (IPlugin plugin in plugins)
                Call(plugin, () =>
                {
                    plugin.SetAppDataPath(appDataPath);
                    plugin.SetMessageHandler(handler);
                    Merge(plugin.InitModule());
                });
            new Thread(WriteBack) { IsBackground = true, Name = "Write Back" }.Start();
            timer = new Timer(_ => Tick(), null, 1000, 500);
        }

        /// <summary>Devices appear later than InitModule: the plug-ins' maps are merged again on every tick.</summary>
        void Tick()
        {
            MergeAll();
            Config.Save();
            Call(null, WatchReset);
        }

        void MergeAll()
        {
            foreach (IPlugin plugin in plugins)
                Call(plugin, () => Merge(plugin.UpdateModule()));
        }

        void Merge(Dictionary<Guid, Action<Model>> map)
        {
            if (map == null)
                return;
            KeyValuePair<Guid, Action<Model>>[] pairs = null;
            while (pairs == null)
            {
                try
                {
                    pairs = map.ToArray();
                }
                catch (InvalidOperationException)
                {
                    // The plug-in's thread added a device meanwhile: read the map again.
                }
            }
            lock (actions)
                foreach (var pair in pairs)
                    if (pair.Value != null || !actions.ContainsKey(pair.Key))
                        actions[pair.Key] = pair.Value;
        }

        /// <summary>Each model a UI client sends (a copy of its own) goes to the action registered for its Udid.</summary>
        void WriteBack()
        {
            foreach (Model model in writes.GetConsumingEnumerable())
            {
                Action<Model> action;
                lock (actions)
                    actions.TryGetValue(model.Udid, out action);
                if (action == null)
                {
                    MergeAll();
                    lock (actions)
                        actions.TryGetValue(model.Udid, out action);
                }
                if (action != null)
                    Call(null, () => action(model));
            }
        }

        /// <summary>
        /// The service's side of the UI's "reset to defaults": on "NOW" the stored back-end settings are cleared and the
        /// UI is let on; once it writes "DONE" the value is emptied so that the next reset runs again.
        /// </summary>
        void WatchReset()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                string state = key.GetValue("ResetToDefaults") as string;
                if (state == "NOW")
                {
                    foreach (string setting in new[] { "PMBus.OCPDefaults", "OHM.KnownFans", "TempMap.Links" })
                        Config.Set(setting, null);
                    Config.Save();
                    key.CreateSubKey("Devices").Close();
                    key.SetValue("ResetToDefaults", "RESET");
                }
                else if (state == "DONE")
                    key.SetValue("ResetToDefaults", "");
            }
        }

        static void Call(IPlugin plugin, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ConsoleTrace.TraceError((plugin == null ? "Host" : plugin.GetType().Name) + ": " + e);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            foreach (IPlugin plugin in plugins)
                Call(plugin, plugin.DisposeModule);
            Config.Save();
            writes.CompleteAdding();
            handler.Dispose();
        }
    }
}
