/*
 * Carries a host's identity, address, label, ports, authentication token, credential and flags as
 * a data contract. It copies them either into a Host (CopyAsHost) or into another instance of
 * itself (Clone). Both copies take the same steps: rebuild the credential as a new object chosen
 * by its CredentialType, copy the scalar fields, then snapshot the ports into a new list. The
 * logic is duplicated, so a change to how credentials or ports are copied must be made in both
 * methods.
 */
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// DataContractSerializer serializes only members marked DataMember, so a new property needs
    /// the attribute to be carried.
    /// </summary>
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

        /// <summary>
        /// Declared as a sequence, so the stored value may be lazy or shared with its source; the
        /// copy methods turn it into a list, and ToList throws ArgumentNullException when it is
        /// null.
        /// </summary>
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
        /// A null host throws NullReferenceException on the first access. A credential of any type
        /// other than UserAccount or Network is left out, so the Host gets null Credentials. A
        /// credential whose runtime type does not match its CredentialType makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static Host CopyAsHost(BackupLocationParentHost host)
        {
            Credential credential = null;
            if (host.Credentials != null)
            {
                switch (host.Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                        var cred = (UserAccountCredential)host.Credentials;
                        // The new credential gets HashType.NoHash, zero iterations and true for
                        // the last argument, in place of whatever settings the source credential
                        // had.
                        credential = new UserAccountCredential(host.Credentials.ID,
                                                                cred.Username,
                                                                cred.Password,
                                                                HashType.NoHash,
                                                                0,
                                                                true);
                        break;
                    case CredentialTypes.Network:
                        var netCred = (NetworkCredential)host.Credentials;
                        credential = new NetworkCredential(host.Credentials.ID, netCred.Username, netCred.Password, netCred.Domain);
                        break;
                }
            }

            // ToList gives the Host its own list of ports, so later edits to one side's list do
            // not reach the other.
            return new Host()
            {
                ID = host.ID,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostName = host.HostName,
                HostPorts = host.HostPorts.ToList(),
                HostType = host.HostType,
                Credentials = credential,
                AuthenticationToken = host.AuthenticationToken,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                IsAzureStackHci = host.IsAzureStackHci
            };
        }

        /// <summary>
        /// Copies the host with fresh credential objects of the same two supported types.
        /// HostAddress is copied as is. HostPorts must be non-null,
        /// as in CopyAsHost.
        /// </summary>
        public object Clone()
        {
            Credential credential = null;
            if (Credentials != null)
            {
                switch (Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                        var cred = (UserAccountCredential)Credentials;
                        // The same reset as in CopyAsHost applies: NoHash, zero iterations and
                        // true, whatever the source credential carried.
                        credential = new UserAccountCredential(Credentials.ID,
                                                                cred.Username,
                                                                cred.Password,
                                                                HashType.NoHash,
                                                                0,
                                                                true);
                        break;
                    case CredentialTypes.Network:
                        var netCred = (NetworkCredential)Credentials;
                        credential = new NetworkCredential(Credentials.ID, netCred.Username, netCred.Password, netCred.Domain);
                        break;
                }
            }
            return new BackupLocationParentHost()
            {
                ID = ID,
                HostAddress = HostAddress,
                HostName = HostName,
                HostType = HostType,
                HostLabel = HostLabel,
                HostPorts = HostPorts.ToList(),
                Credentials = credential,
                AuthenticationToken = AuthenticationToken,
                ManagedByBackupAgentId = ManagedByBackupAgentId,
                IsAzureStackHci = IsAzureStackHci
            };
        }
    }
}
