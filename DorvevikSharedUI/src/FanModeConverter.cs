/*
 * WPF multi-value converter that picks which fan modes to offer for a sub-device. It takes the
 * device's full FanModeType array and its SubDeviceType. It returns a fixed list, a filtered list
 * or the full list depending on that type.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Dorvevik.Backend;
using System.Linq;

namespace Dorvevik.Shared.UI
{
    public class FanModeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The check is for the exact array type; a null first value throws
            // NullReferenceException from GetType.
            if (values[0].GetType() != typeof(FanModeType[]))
                throw new InvalidCastException("Unable to cast the first element in 'values' to type FanModeType[]. Was given " + values[0].GetType().ToString());

            if (values[1].GetType() != typeof(SubDeviceType))
                throw new InvalidCastException("Unable to cast the second element in 'values' to type SubDeviceType. Was given " + values[1].GetType().ToString());

            FanModeType[] fanModes = (FanModeType[])values[0];

            SubDeviceType type = (SubDeviceType)values[1];

            if (type == SubDeviceType.PSU)
            {
                // PSU and NewCooling get fixed lists that ignore the given modes.
                return new FanModeType[] { FanModeType.Default, FanModeType.FixedPWM };
            }
            else if (type == SubDeviceType.NewCooling)
            {
                return new FanModeType[] { FanModeType.Default, FanModeType.Performance };
            }
            else if (type == SubDeviceType.Old)
            {
                // Example: modes {Default, FixedPWM} for an Old device become {FixedPWM}.
                return fanModes.Where(val => val != FanModeType.Default).ToArray();
            }
            else if (type == SubDeviceType.Default)
            {
                return fanModes;
            }
            
            // Any sub-device type not handled above offers Default alone.
            return new FanModeType[] { FanModeType.Default };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Returns null, so the binding cannot be written back.
            return null;
        }
    }
}
