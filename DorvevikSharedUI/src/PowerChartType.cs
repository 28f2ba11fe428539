/*
 * Selects the chart series (Power, PowerOut or Efficiency) as data-contract enum members.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    [DataContract]
    public enum PowerChartType
    {
        [EnumMember]
        Power = 0,
        [EnumMember]
        PowerOut = 1,
        [EnumMember]
        Efficiency = 2,
    }
}
