using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Identifies one VM's backups by repository, user, host and hypervisor VM ID. All four are
    /// required, and the VM ID is kept upper-case so lookups are case-insensitive on that part.
    /// </summary>
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{UserID} -- {Host} -- {VirtualMachineID}")]
    public class BackupIdentifier
    {
        [DataMember]
        public string RepositoryID { get; private set; }

        [DataMember]
        public string UserID { get; private set; }

        [DataMember]
        public string Host { get; private set; }

        /// <summary>
        /// This is the ID as reported by the hypervisor.
        /// So for VMware, it's the unique ID reported.
        /// for HyperV, it's the GUID.
        /// We go forward with -- friendly names don't work across all platforms. 
        /// </summary>
        [DataMember]
        public string VirtualMachineID { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachineID"></param>
        public BackupIdentifier(string repositoryID, string userID, string host, string virtualMachineID)
        {
            // Null or empty in any of the four parts is rejected, so the SQL condition below never
            // binds an empty key.
            if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(host) || string.IsNullOrEmpty(virtualMachineID) || string.IsNullOrEmpty(repositoryID))
            {
                throw new Exception("The Repository ID, User ID, Host and Virtual Machine ID must all be specified in order to create a backup identifier");
            }
            RepositoryID = repositoryID;
            UserID = userID;
            Host = host;
            // Upper-casing here means two identifiers that differ only in VM ID case compare and
            // query the same. Rows must store the ID upper-cased as well to match.
            VirtualMachineID = virtualMachineID.ToUpperInvariant();
        }

        /// <summary>
        /// Constructs an SQL condition fragment from this identifier.  
        /// </summary>
        /// <param name="tableName">The name of the table in which this identifier will be applied.</param>
        /// <returns></returns>
        public Tuple<string, IEnumerable<string>> ConstructSQLCondition(string tableName = "")
        {
            // Example: tableName "b" gives "b.RepositoryID = ? AND b.UserID = ? AND b.Host = ? AND
            // b.VirtualMachineID = ?". An empty name gives the same text with no prefixes.
            var condition = $"{FormatTableName(tableName)}RepositoryID = ? AND {FormatTableName(tableName)}UserID = ? AND {FormatTableName(tableName)}Host = ? AND {FormatTableName(tableName)}VirtualMachineID = ?";
            // The order must match the placeholders above, because "?" parameters bind by
            // position, not by name.
            var parameters = new List<string>() { RepositoryID, UserID, Host, VirtualMachineID };

            return new Tuple<string, IEnumerable<string>>(condition, parameters);
        }

        public override string ToString()
        {
            return string.Format("{0} -- {1} -- {2} -- {3}", RepositoryID, UserID, Host, VirtualMachineID);
        }

        /// <summary>
        /// Formats the table name okay.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private static string FormatTableName(string tableName)
        {
            // Empty or null means no qualifier; otherwise the name gets a trailing dot so it can
            // prefix a column directly.
            if (string.IsNullOrEmpty(tableName))
            {
                return string.Empty;
            }

            return string.Format("{0}.", tableName);
        }
    }
}
