/*
 * Declares the LED cycling and mode enums for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    [DataContract]
    public enum LedCyclingType
    {
        [EnumMember]
        Two = 1,
        [EnumMember]
        Four = 2,
    }

    [DataContract]
    public enum LedModeType
    {
        [EnumMember]
        Normal = 0,
        [EnumMember]
        Cycling = 1,
        /// <summary>
        /// Value 2 is not used. The Calvelin variant below numbers Temperature as 1, so the two
        /// enums match only by name.
        /// </summary>
        [EnumMember]
        Temperature = 3,
    }

    [DataContract]
    public enum LedModeTypeCalvelin
    {
        [EnumMember]
        Normal = 0,
        [EnumMember]
        Temperature = 1,
    }
}
