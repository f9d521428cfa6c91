/*
 * Immutable key that names one backup by repository, user, host and virtual machine. The
 * constructor rejects any empty part and upper-cases the VM ID. ConstructSQLCondition turns the
 * four parts into a WHERE fragment with positional placeholders, and returns their values in
 * matching order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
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
        [DataMember]
        public string VirtualMachineID { get; private set; }

        /// <summary>
        /// Every part must be non-null and non-empty, or a plain Exception is thrown before any
        /// property is set.
        /// </summary>
        public BackupIdentifier(string repositoryID, string userID, string host, string virtualMachineID)
        {
            if (string.IsNullOrEmpty(userID) ||
                string.IsNullOrEmpty(host) ||
                string.IsNullOrEmpty(virtualMachineID) ||
                string.IsNullOrEmpty(repositoryID))
            {
                throw new Exception("The Repository ID, User ID, Host and Virtual Machine ID must all be specified in order to create a backup identifier");
            }

            RepositoryID = repositoryID;
            UserID = userID;
            Host = host;
            // Only the VM ID is normalised, so "vm-1" and "VM-1" give equal values; the other
            // three parts keep their case.
            VirtualMachineID = virtualMachineID.ToUpperInvariant();
        }

        /// <summary>
        /// Returns four ? placeholders and the values in the same order: RepositoryID, UserID,
        /// Host, VirtualMachineID. With tableName "b" the text reads "b.RepositoryID = ? AND
        /// b.UserID = ? ...", and with no name the columns are unqualified.
        /// </summary>
        public Tuple<string, IEnumerable<string>> ConstructSQLCondition(string tableName = "")
        {
            var condition = string.Format("{0}RepositoryID = ? AND {0}UserID = ? AND {0}Host = ? AND {0}VirtualMachineID = ?", FormatTableName(tableName));

            var parameters = new List<string>() { RepositoryID, UserID, Host, VirtualMachineID };

            return new Tuple<string, IEnumerable<string>>(condition, parameters);
        }

        public override string ToString()
        {
            return string.Format("{0} -- {1} -- {2} -- {3}", RepositoryID, UserID, Host, VirtualMachineID);
        }

        /// <summary>
        /// Null or empty gives no prefix; otherwise returns the name followed by a dot.
        /// </summary>
        private static string FormatTableName(string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                return string.Empty;
            }

            return string.Format("{0}.", tableName);
        }
    }
}
