/*
 * WPF multi-value converter that chooses which temperature sensor kinds to offer for a sub-device.
 * It reads a TempDeviceType array and a SubDeviceType and returns a fixed array for each type. The
 * returned array is the same whatever array was passed in.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Dorvevik.Backend;

namespace Dorvevik.Shared.UI
{
    public class TempTypeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecked casts: values of other types throw InvalidCastException.
            TempDeviceType[] tempModes = (TempDeviceType[])values[0];

            SubDeviceType type = (SubDeviceType)values[1];

            switch (type)
            {
                // A Hub offers no sensor kinds at all.
                case SubDeviceType.Hub: return new TempDeviceType[] { };
                case SubDeviceType.Robbins: return new TempDeviceType[] { TempDeviceType.CurrentSense12V };
                case SubDeviceType.PSU:
                case SubDeviceType.AFP:
                case SubDeviceType.CPU:
                case SubDeviceType.GPU:
                case SubDeviceType.HDD:
                case SubDeviceType.T0:
                case SubDeviceType.None: return new TempDeviceType[] { TempDeviceType.Temperature };
                case SubDeviceType.Default:
                // Default and Old offer the three kinds, in this order.
                case SubDeviceType.Old: return new TempDeviceType[] { TempDeviceType.Temperature, TempDeviceType.GPUPowerNode, TempDeviceType.CurrentSense12V };
                case SubDeviceType.Case: return new TempDeviceType[] { TempDeviceType.ChassisDial };
            }

            // Types with no case above fall back to Temperature alone.
            return new TempDeviceType[] { TempDeviceType.Temperature };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Returns null, so the binding cannot be written back.
            return null;
        }
    }
}
