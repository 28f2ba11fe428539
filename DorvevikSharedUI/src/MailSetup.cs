using System;
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Mail server settings used for alarm and test mails. The port is kept as text, as typed.
    /// </summary>
    [DataContract(Name = "MailSetup")]
    public class MailSetup : ICloneable
    {
        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public string ServerPort { get; set; }

        [DataMember]
        public bool UseSSL { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string PassWord { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
