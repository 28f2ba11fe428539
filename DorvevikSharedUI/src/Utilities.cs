using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Orders file paths by creation time, earliest first. Each comparison reads the file system.
    /// </summary>
    public class CompareFileTime : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return DateTime.Compare(File.GetCreationTime(x), File.GetCreationTime(y));
        }
    }

    public class RefreshUIEvent
    { }

    public class PumpModeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An exact type match is required, so subclasses and unresolved bindings
            // (DependencyProperty.UnsetValue) throw here. A null element throws a
            // NullReferenceException instead.
            if (values[0].GetType() != typeof(PumpModeType[]))
                throw new InvalidCastException("Unable to cast the first element in 'values' to type FanModeType[]. Was given " + values[0].GetType().ToString());

            if (values[1].GetType() != typeof(SubDeviceType))
                throw new InvalidCastException("Unable to cast the second element in 'values' to type SubDeviceType. Was given " + values[1].GetType().ToString());

            PumpModeType[] pumpModes = (PumpModeType[])values[0];
            SubDeviceType type = (SubDeviceType)values[1];

            // Every device type gets the list as given.
            return pumpModes;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns null, so this converter serves one-way bindings only.
            return null;
        }
    }

    /// <summary>
    /// Chooses which fan modes a device offers from the mode list and its SubDeviceType.
    /// </summary>
    public class FanModeConverterCalvelin : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[0].GetType() != typeof(FanModeTypeCalvelin[]))
                throw new InvalidCastException("Unable to cast the first element in 'values' to type FanModeType[]. Was given " + values[0].GetType().ToString());

            if (values[1].GetType() != typeof(SubDeviceType))
                throw new InvalidCastException("Unable to cast the second element in 'values' to type SubDeviceType. Was given " + values[1].GetType().ToString());

            FanModeTypeCalvelin[] fanModes = (FanModeTypeCalvelin[])values[0];
            SubDeviceType type = (SubDeviceType)values[1];

            // PSU always gets Default and FixedPWM, whatever list comes in.
            if (type == SubDeviceType.PSU)
                return new FanModeTypeCalvelin[] { FanModeTypeCalvelin.Default, FanModeTypeCalvelin.FixedPWM };
            else if (type == SubDeviceType.NewCooling)
                return new FanModeTypeCalvelin[] { FanModeTypeCalvelin.Default, FanModeTypeCalvelin.Performance };
            else if (type == SubDeviceType.Old)
                return fanModes.Where(val => val != FanModeTypeCalvelin.Default).ToArray();

            // Any other device type gets the incoming list unchanged.
            return fanModes;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class DisableOCPConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects a boxed int; any other type throws InvalidCastException. 1 maps to false, 2
            // to true, and anything else to null.
            int i = (int)value;

            if (i == 1)
                return false;
            else if (i == 2)
                return true;
            else
                return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Mirrors Convert: null stays null, true becomes 2, false becomes 1, so 1 and 2
            // survive a round trip.
            if (value == null)
                return null;

            bool b = (bool)value;

            if (b == true)
                return 2;
            else
                return 1;
        }
    }

    public static class ControlExtensions
    {
        /// <summary>
        /// Find the WPF ItemsControl parent of a WPF FrameworkElement.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static ItemsControl FindItemsControlParent(this FrameworkElement target)
        {
            //if the parent is an ItemsControl, return it
            ItemsControl ic = target.Parent as ItemsControl;

            // The logical parent is checked first, then the item-container mapping, then the
            // visual tree.
            if (ic != null) return ic;

            //try find the items control based on the framework element (for hierarchical data templates)
            ic = ItemsControl.ItemsControlFromItemContainer(target);

            if (ic != null) return ic;

            // Returns null when no ancestor is an ItemsControl.
            return FindVisualParent<ItemsControl>(target);
        }

        /// <summary>
        /// Finds the first matching parent of a given type in the visual tree of an element.
        /// </summary>
        /// <typeparam name="T">The type to search for</typeparam>
        /// <param name="target">The element to find the parent of.</param>
        /// <returns>The first matching element of the specified type T.</returns>
        public static T FindVisualParent<T>(FrameworkElement target) where T : FrameworkElement
        {
            while (target != null)
            {
                //get the parent of the target element
                DependencyObject parent = VisualTreeHelper.GetParent(target);

                //test if the parent is of the correct type
                T match = parent as T;
                // Returns the nearest matching ancestor and never target itself.
                if (match != null)
                    return match;
                else if (parent == null)
                    return null;

                //if not, continue up the tree to find the parent.
                target = parent as FrameworkElement;
            }
            return null;
        }

        /// <summary>
        /// Get a templated subcomponent of the current control, usually helpful to get internal composite controls that have not been exposed directly.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target">Control to look for the part in</param>
        /// <param name="templatePartName">The name of the control</param>
        /// <returns>The child of type T with the speicifed name</returns>
        public static T GetTemplateChild<T>(this Control target, string templatePartName) where T : FrameworkElement
        {
            if (target == null) throw new ArgumentNullException("target", "Cannot get the templated child of a null object");

            int rootChildrenCount = VisualTreeHelper.GetChildrenCount(target);
            // Returns null while the control has no visual children, for example before its
            // template is applied.
            if (rootChildrenCount == 0) return null;

            // The template root is the first visual child, and FindName searches its namescope.
            FrameworkElement fwElementRoot = VisualTreeHelper.GetChild(target, 0) as FrameworkElement; //Get the template root
            return fwElementRoot.FindName(templatePartName) as T; //Get the object with the given name as a '<T>'
        }
    }
}
