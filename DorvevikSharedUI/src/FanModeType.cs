/*
 * Declares the fan control modes as data-contract enums, and their Description attributes give
 * display text such as "Fixed (%)". Two variants exist: a full set with fixed RPM and maximum
 * speed, and a reduced Calvelin set.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    [DataContract]
    public enum FanModeType
    {
        [EnumMember]
        [Description("Quiet Mode")]
        Quiet = 0,
        [EnumMember]
        [Description("Balanced Mode")]
        Balanced = 1,
        [EnumMember]
        [Description("Performance Mode")]
        Performance = 2,
        [EnumMember]
        [Description("Custom Curve")]
        Custom = 3,
        [EnumMember]
        [Description("Fixed (RPM)")]
        FixedRPM = 4,
        [EnumMember]
        [Description("Fixed (%)")]
        FixedPWM = 5,
        [EnumMember]
        [Description("Maximum Speed")]
        Maximum = 6,
        [EnumMember]
        [Description("Default Mode")]
        Default = 7,
    }

    /// <summary>
    /// This variant drops FixedRPM and Maximum, so FixedPWM is 4 and Default is 5 here, against 5
    /// and 7 above. Convert between the two enums by name, not by number.
    /// </summary>
    [DataContract]
    public enum FanModeTypeCalvelin
    {
        [EnumMember]
        [Description("Quiet Mode")]
        Quiet = 0,
        [EnumMember]
        [Description("Balanced Mode")]
        Balanced = 1,
        [EnumMember]
        [Description("Performance Mode")]
        Performance = 2,
        [EnumMember]
        [Description("Custom Curve")]
        Custom = 3,
        [EnumMember]
        [Description("Fixed (%)")]
        FixedPWM = 4,
        [EnumMember]
        [Description("Default Mode")]
        Default = 5,
    }
}
