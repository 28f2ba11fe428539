/*
 * WPF value converter that shows an enum value as the text of its DescriptionAttribute. It falls
 * back to the value's ToString when no such attribute exists, and gives an empty string for null.
 * Binding back is not supported and yields an empty string.
 */
using System;
using System.Windows.Data;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Dorvevik.Shared.UI
{
    public class EnumDescriptionConverter : IValueConverter
    {
        /// <summary>
        /// Getting the description of enum
        /// </summary>
        private string GetEnumDescription(Enum enumObj)
        {
            if (enumObj == null)
                return "";
            // Only defined, single enum values have a field named by ToString. Other values yield
            // no field and show their ToString text.
            FieldInfo fieldInfo = enumObj.GetType().GetField(enumObj.ToString());
            if (fieldInfo == null)
                return enumObj.ToString();

            object[] attribArray = fieldInfo.GetCustomAttributes(false);

            if (attribArray.Length < 1)
            {
                return enumObj.ToString();
            }
            else
            {
                DescriptionAttribute attrib = null;
                foreach (object o in attribArray)
                {
                    // The type must match exactly, so a subclass of DescriptionAttribute is passed
                    // over; if several match, the last one found wins.
                    if (o.GetType() == typeof(DescriptionAttribute))
                        attrib = o as DescriptionAttribute;
                }
                // Example: a member marked Description("Fixed speed") shows "Fixed speed", and an
                // unmarked member shows its name.
                if (attrib != null)
                    return attrib.Description;
                else
                    return enumObj.ToString();
            }
        }
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that isn't an enum throws InvalidCastException here; null reaches the helper
            // and shows as an empty string.
            return GetEnumDescription((Enum)value);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
