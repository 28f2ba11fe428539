/*
 * Declares whether authentication is needed, as a data-contract enum. Only NotRequired carries a
 * display description.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    [DataContract]
    public enum AuthType
    {
        [EnumMember]
        [Description("Not Required")]
        NotRequired = 0,
        [EnumMember]
        Required = 1,
    }
}
