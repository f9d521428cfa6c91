using System.Management;

namespace Lannoto.Providers.HyperV.Contracts
{
    /// <summary>
    /// One Msvm_VirtualSystemReferencePoint instance: the point a resilient change tracking
    /// backup was taken at.
    /// </summary>
    public class WMIReferencePoint
    {
        public string InstanceId;
        public string ElementName;
        public string VirtualSystemIdentifier;
        public string[] ResilientChangeTrackingIdentifiers;

        public override string ToString()
        {
            return ElementName + " :: " + InstanceId;
        }

        public WMIReferencePoint(ManagementObject obj)
        {
            InstanceId = obj["InstanceID"].ToString();
            ElementName = obj["ElementName"]?.ToString();
            VirtualSystemIdentifier = obj["VirtualSystemIdentifier"]?.ToString();
            ResilientChangeTrackingIdentifiers = obj["ResilientChangeTrackingIdentifiers"] as string[];
        }
    }
}
