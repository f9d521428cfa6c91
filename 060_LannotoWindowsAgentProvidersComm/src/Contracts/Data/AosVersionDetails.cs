/*
 * Holds a key check value and a timestamp for one version, with no serialization attributes.
 */
using System;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    public class AosVersionDetails
    { 
        public string KeyCheckValue { get; set; }
 
        public DateTime VersionTimestamp { get; set; } 
    }
}
