/*
 * Declares a data-contract type with six serialized members under hyphenated names. Its
 * constructor fills fixed default values. The type is marked obsolete.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Proxmox.Contracts
{
    [DataContract]
    [Obsolete("Not used")]
    public class Data
    {
        /// <summary>
        /// Get-only, so only the constructor assigns it, and it is always "1.1" on a newly built
        /// instance.
        /// </summary>
        [DataMember(Name = "compat")]
        public string Compat { get; }
        
        [DataMember(Name = "compression-type")]
        public string CompressionType { get; set; }
        
        [DataMember(Name = "lazy-refcounts")]
        public bool LazyRefcounts { get; set; }
        
        [DataMember(Name = "refcount-bits")]
        public int RefcountBits { get; set; }
        
        [DataMember(Name = "corrupt")]
        public bool Corrupt { get; set; }
        
        [DataMember(Name = "extended-l2")]
        public bool ExtendedL2 { get; set; }

        /// <summary>
        /// Each member gets an explicit default, for example RefcountBits = 16 and CompressionType
        /// = "zlib".
        /// </summary>
        public Data()
        {
            Compat = "1.1";
            CompressionType = "zlib";
            LazyRefcounts = false;
            RefcountBits = 16;
            Corrupt = false;
            ExtendedL2 = false;
        }
    }
}
