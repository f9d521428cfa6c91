/*
 * Holds connection data for the host above a backup location and offers two copying routes:
 * CopyAsHost converts it to a Host, and Clone makes another BackupLocationParentHost. Both rebuild
 * user-account and network credentials as new objects and copy the port list into a new list, so
 * the copy does not share those objects with the source. A credential of any other CredentialType
 * becomes null in the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class BackupLocationParentHost : ICloneable, IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public IEnumerable<int> HostPorts { get; set; }
        [DataMember]
        public string HostAddress { get; set; }
        [DataMember]
        public string AuthenticationToken { get; set; }
        [DataMember]
        public Credential Credentials { get; set; }
        [DataMember]
        public bool IsAzureStackHci { get; set; }
        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        /// <summary>
        /// The host and its HostPorts must be non-null because both are dereferenced. Credentials
        /// may be null, which gives a Host with null credentials.
        /// </summary>
        public static Host CopyAsHost(BackupLocationParentHost host)
        {
            Credential credentials = null;
            if (host.Credentials != null)
            {
                // Only these two credential types are rebuilt. For any other type the local
                // variable stays null.
                switch (host.Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                    {
                        var userAccountCredential = (UserAccountCredential)host.Credentials;
                        // Carries over the ID, username and password. The remaining constructor
                        // arguments are fixed values, whatever the source credential held.
                        credentials = new UserAccountCredential(host.Credentials.ID, userAccountCredential.Username, userAccountCredential.Password, HashType.NoHash, 0, true);
                        break;
                    }
                    case CredentialTypes.Network:
                    {
                        var networkCredential = (NetworkCredential)host.Credentials;
                        // The domain is carried over along with the ID, username and password.
                        credentials = new NetworkCredential(host.Credentials.ID, networkCredential.Username, networkCredential.Password, networkCredential.Domain);
                        break;
                    }
                }
            }

            // ToList gives the new Host its own port list. The other members are strings, enums or
            // a bool, which are assigned directly.
            return new Host
            {
                ID = host.ID,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostName = host.HostName,
                HostPorts = host.HostPorts.ToList(),
                HostType = host.HostType,
                Credentials = credentials,
                AuthenticationToken = host.AuthenticationToken,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                IsAzureStackHci = host.IsAzureStackHci
            };
        }

        /// <summary>
        /// Uses the same credential rebuild as CopyAsHost, applied to this instance. It returns
        /// object to satisfy ICloneable, so callers must cast the result.
        /// </summary>
        public object Clone()
        {
            Credential credentials = null;
            if (Credentials != null)
            {
                switch (Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                    {
                        var userAccountCredential = (UserAccountCredential)Credentials;
                        credentials = new UserAccountCredential(Credentials.ID, userAccountCredential.Username, userAccountCredential.Password, HashType.NoHash, 0, true);
                        break;
                    }
                    case CredentialTypes.Network:
                    {
                        var networkCredential = (NetworkCredential)Credentials;
                        credentials = new NetworkCredential(Credentials.ID, networkCredential.Username, networkCredential.Password, networkCredential.Domain);
                        break;
                    }
                }
            }

            // HostPorts is copied into a fresh list and throws if it is null. All other members
            // except Credentials are assigned directly.
            return new BackupLocationParentHost
            {
                ID = ID,
                HostName = HostName,
                HostType = HostType,
                HostLabel = HostLabel,
                HostPorts = HostPorts.ToList(),
                HostAddress = HostAddress,
                Credentials = credentials,
                AuthenticationToken = AuthenticationToken,
                ManagedByBackupAgentId = ManagedByBackupAgentId,
                IsAzureStackHci = IsAzureStackHci
            };
        }
    }
}
