/*
 * Identifies one virtual machine's backups by four required strings (repository, user, host and VM
 * ID) and turns them into a parameterised SQL WHERE fragment. The constructor validates all four,
 * so every instance built through it holds non-empty values. ConstructSQLCondition returns the
 * condition text together with the values, and each "?" placeholder matches the value at the same
 * position in the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{" + nameof(UserID) + "} -- {" + nameof(Host) + "} -- {"+ nameof(VirtualMachineID)+"}")]
    public class BackupIdentifier
    {
        [DataMember]
        public string RepositoryID { get; private set; }
        [DataMember]
        public string UserID { get; private set; }
        [DataMember]
        public string Host { get; private set; }
        [DataMember]
        public string VirtualMachineID { get; private set; }

        public BackupIdentifier(string repositoryID, string userID, string host, string virtualMachineID)
        {
            // A null or empty value for any of the four arguments throws, so the properties set
            // below are never empty after construction.
            if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(host) || string.IsNullOrEmpty(virtualMachineID) || string.IsNullOrEmpty(repositoryID))
            {
                throw new Exception("The Repository ID, User ID, Host and Virtual Machine ID must all be specified in order to create a backup identifier");
            }
            RepositoryID = repositoryID;
            UserID = userID;
            Host = host;
            // Only the VM ID is upper-cased, using the invariant culture, so "vm-a1" and "VM-A1"
            // give the same identifier and the same SQL value. The other three keep their case.
            VirtualMachineID = virtualMachineID.ToUpperInvariant();
        }

        public Tuple<string, IEnumerable<string>> ConstructSQLCondition(string tableName = "")
        {
            // With tableName "b" this gives "b.RepositoryID = ? AND b.UserID = ? AND b.Host = ?
            // AND b.VirtualMachineID = ?". With no table name the columns are left bare.
            string sqlCondition = $"{FormatTableName(tableName)}RepositoryID = ? AND {FormatTableName(tableName)}UserID = ? AND {FormatTableName(tableName)}Host = ? AND {FormatTableName(tableName)}VirtualMachineID = ?";
            // The order must match the placeholders above: repository, user, host, then VM.
            List<string> values = new List<string> { RepositoryID, UserID, Host, VirtualMachineID };
            return new Tuple<string, IEnumerable<string>>(sqlCondition, values);
        }

        public override string ToString()
        {
            return $"{RepositoryID} -- {UserID} -- {Host} -- {VirtualMachineID}";
        }

        private static string FormatTableName(string tableName)
        {
            // Null and empty both mean no prefix, so no stray "." is emitted.
            if (string.IsNullOrEmpty(tableName))
            {
                return string.Empty;
            }
            return $"{tableName}.";
        }
    }
}
