using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// SharePoint sites found in one tenant.
    /// </summary>
    [DataContract]
    [Serializable]
    public class SharePointSiteDiscoveryParameters
    {
    }
}
