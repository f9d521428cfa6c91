/*
 * Lists the raw, file and qcow2 image formats with lowercase names in DataMember attributes; Raw
 * is 0.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Proxmox.Contracts
{
    [DataContract]
    [Obsolete("Not used")]
    public enum Type
    {
        [DataMember(Name = "raw")]
        Raw = 0,
        [DataMember(Name = "file")]
        File,
        [DataMember(Name = "qcow2")]
        Qcow2
    }
}
