using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// OneDrive accounts found in one tenant.
    /// </summary>
    [DataContract]
    [Serializable]
    public class OneDriveAccountDiscoveryParameters
    {
    }
}
