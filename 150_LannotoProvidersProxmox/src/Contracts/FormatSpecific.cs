/*
 * Pairs a format type with a Data payload under data-contract names. The constructor sets Type to
 * Qcow2 and leaves Data null.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Proxmox.Contracts
{
    [DataContract]
    [Obsolete("Not used")]
    public class FormatSpecific
    {
        [DataMember(Name = "type")] 
        public Type Type {get; set;}

        [DataMember(Name = "data")]
        public Data Data { get; set; }

        public FormatSpecific()
        {
            Type = Type.Qcow2;
        }
    }
}
