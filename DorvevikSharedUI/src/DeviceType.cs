/*
 * Lists the device kinds as a data-contract enum with fixed numbers 0–10. TempDeviceViewModel
 * casts its own type to this enum by number, so the numbers must stay stable.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    [DataContract]
    public enum DeviceType
    {
        [EnumMember]
        Fan = 0,
        [EnumMember]
        Pump = 1,
        [EnumMember]
        Led = 2,
        [EnumMember]
        Power = 3,
        [EnumMember]
        Percent = 4,
        [EnumMember]
        Temp = 5,
        [EnumMember]
        PMBus = 6,
        [EnumMember]
        T0_Fan = 7,
        [EnumMember]
        T0_Led = 8,
        [EnumMember]
        T0_Pump = 9,
        [EnumMember]
        Null = 10,
    }
}
