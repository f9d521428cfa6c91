using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// Outcome of a tenant discovery run.
    /// </summary>
    [DataContract]
    [Serializable]
    public class DiscoveryResult
    {
    }
}
