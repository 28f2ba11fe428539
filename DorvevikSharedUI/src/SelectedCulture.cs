/*
 * Stores a culture name in a per-user registry key and reads it back as a CultureInfo. WriteReg
 * reports failure by returning false instead of throwing.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Globalization;
using System.Threading;

namespace Dorvevik.Shared.UI
{
    public class SelectedCulture
    {
        public string cul;
        public static bool WriteReg(SelectedCulture selected)
        {
            try
            {
                RegistryKey regkey = Registry.CurrentUser.CreateSubKey("Culture");
                regkey.SetValue("Name", selected.cul);
                regkey.Close();
                return true;
            }
            catch(Exception E)
            {
                return false;
            }

        }
        public static CultureInfo ReadReg()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // If the value is missing or not a valid culture name, the CultureInfo constructor
                // throws and the current thread culture is returned instead.
                culture = new CultureInfo((string)Registry.GetValue("HKEY_CURRENT_USER\\Culture", "Name", null));
            }
            catch(Exception E)
            {

            }
            return culture;
        }
    }
}
