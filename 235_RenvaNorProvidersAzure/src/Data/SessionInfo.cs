/*
 * Holds the Azure blob containers, tables, realm and virtual machine identifiers tied to one
 * session, all set from outside through plain properties. The Info and VirtualMachineIdentifier
 * accessors turn a list into a single value: null for a null or empty list, the sole element for
 * one, and an exception for more. VirtualMachineId joins an identifier and an info container name
 * with a hyphen. Its parameterless form takes both from those accessors, so it needs each list to
 * hold exactly one entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Shared.Protocol;
using Microsoft.Azure.Cosmos.Table;
using RenvaNor.Contracts.CloudStorage.Data;
using static RenvaNor.Contracts.CloudStorage.Data.CloudEnums;
using RenvaNor.Contracts.CloudStorage.Interfaces;

namespace RenvaNor.Providers.Azure.Data
{
    public class SessionInfo
    {
        public CloudBlobClient CloudBlobClient { get; set; }

        public CloudBlobContainer Data { get; set; }

        public CloudBlobContainer Retention { get; set; }

        public CloudTable FilesTable { get; set; }

        public CloudTable RetentionPoliciesTable { get; set; }

        public SessionType SessionType { get; set; }

        public CloudRealmSelector RealmSelector { get; set; }

        public Guid RealmId { get; set; }

        public List<CloudBlobContainer> Infos { get; set; }

        public CloudBlobContainer Info
        {
            get
            {
                if (Infos == null || Infos.Count == 0)
                    return null;

                if (Infos.Count > 1)
                    throw new Exception("ERROR_MULTIPLE_INFO_IDENTIFIERS");

                return Infos[0];
            }
        }

        public CloudBlobContainer Archive { get; set; }

        public List<CloudVirtualMachineIdentifier> VirtualMachineIdentifiers { get; set; }

        public CloudVirtualMachineIdentifier VirtualMachineIdentifier
        {
            get
            {
                if (VirtualMachineIdentifiers == null || VirtualMachineIdentifiers.Count == 0)
                    return null;
                if (VirtualMachineIdentifiers.Count > 1)
                    throw new Exception("ERROR_MULTIPLE_VM_IDENTIFIERS");
                return VirtualMachineIdentifiers[0];
            }
        }

        /// <summary>
        /// Lists info container names and then VM identifiers, one per line, each under a heading;
        /// a null list omits its section, while an empty list still writes its heading.
        /// </summary>
        public string RetentionToString()
        {
            StringBuilder sb = new StringBuilder();
            if (Infos != null)
            {
                sb.AppendLine("Info Containers");
                foreach (var container in Infos)
                {
                    sb.AppendLine(container.Name);
                }
            }
            if (VirtualMachineIdentifiers != null)
            {
                sb.AppendLine("Virtual Machine Identifiers");
                foreach (var id in VirtualMachineIdentifiers)
                {
                    sb.AppendLine(id.ToString());
                }
            }

            return sb.ToString();
        }

        public string VirtualMachineId(CloudVirtualMachineIdentifier virtualMachineIdentifier, CloudBlobContainer info)
        {
            return string.Format("{0}-{1}", virtualMachineIdentifier, info.Name);
        }


        /// <summary>
        /// Info.Name throws a null reference when Infos is null or empty, since Info then returns
        /// null; a null identifier formats as an empty string.
        /// </summary>
        public string VirtualMachineId()
        {
            return string.Format("{0}-{1}", VirtualMachineIdentifier, Info.Name);
        }

        public DateTime LastLeaseCheck { get; set; }
    }
}
