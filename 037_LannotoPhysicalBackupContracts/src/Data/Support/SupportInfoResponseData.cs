/*
 * Support contact data: lists of telephone numbers, email addresses and KBQs, none of which this
 * class creates.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Support
{
    [DataContract]
    public class SupportInfoResponseData
    {
        [DataMember]
        public List<string> TelNumbers { get; set; }

        [DataMember]
        public List<string> EmailAddresses { get; set; }

        [DataMember]
        public List<string> KBQs { get; set; }
    }
}
