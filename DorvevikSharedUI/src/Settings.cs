/*
 * Stores string values under one per-user registry key, which is opened or created once when the
 * class is first used. A lock serializes access only within this process. Reset runs a handshake
 * on the ResetToDefaults value with another party that watches the same key.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace Dorvevik.Shared.UI
{
    public static class Settings
    {
        private static readonly object locker = new object();

		public static readonly RegistryKey Key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Elmetec\\ElmetecLink");

		public static void Set(string name, object value)
		{
			// Strings are stored as they are and other values as their ToString text, so every
			// value is a registry string. A null value throws on GetType.
			Type type = value.GetType();
			if (type == typeof(string))
			{
				lock (locker)
				{
					Key.SetValue(name, value);
				}
			}
			else
			{
				lock (locker)
				{
					Key.SetValue(name, value.ToString());
				}
			}
		}

		/// <summary>
		/// A missing value is written as the default and the default is returned, so reading a name
		/// also creates it.
		/// </summary>
		public static string Get(string name, string def = "")
		{
			string value = def;
            lock (locker)
                {
				if (Key.GetValue(name) == null)
				{
					Key.SetValue(name, def);
				}
				else
				{
					value = (string)Key.GetValue(name, def);
				}
			}
			return value;
		}

		/// <summary>
		/// The default is formatted, and the stored text parsed, with the current culture.
		/// </summary>
		public static double Get(string name, double def = 0.0)
		{
			string value = Get(name, def.ToString());
			double result = def;
			// An unparsable value yields def; TryParse sets result to 0 on failure.
			if (!double.TryParse(value, out result))
			{
				result = def;
			}
			return result;
		}

        public static void Reset()
        {
            //First Call?
            if (Get("ResetToDefaults", "") != "")
            {
                // Only a missing or empty value lets the reset proceed.
                return;
            }

            // Writes NOW and then polls every 500 ms, with no time limit, until another writer
            // changes the value. It then deletes the Devices subkey tree, writes DONE and pauses
            // for 5 s.
            Set("ResetToDefaults", "NOW");
            while (Get("ResetToDefaults", "NOW") == "NOW")
            {
                Thread.Sleep(500);
            }

            //Clear 1.X values
            Key.DeleteSubKeyTree("Devices", false);

            //Message to service that things are done
            Set("ResetToDefaults", "DONE");
            Thread.Sleep(5000);
        }
    }
}
