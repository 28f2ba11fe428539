using System;
using System.Windows.Data;

namespace Dorvevik.Bootloader
{
    /// <summary>
    /// Yields false when a new reference (or null) arrives and true when the same one arrives twice
    /// in a row. A weak reference is used so the last value is not kept alive.
    /// </summary>
    public class ObjectToFalseConverter : IValueConverter
    {
        // Holds weak reference of old value
        private WeakReference oldValue = new WeakReference(null);

        #region IValueConverter Members
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Make sure, the new value is not the same as the previous value
            if (value != oldValue.Target || oldValue.Target == null)
            {
                // Store value for next time
                oldValue.Target = value;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the last stored object, or null once it has been collected.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // for two-way
            return oldValue.Target;
        }
        #endregion
    }
}
