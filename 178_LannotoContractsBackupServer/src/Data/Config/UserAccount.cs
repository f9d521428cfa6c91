/*
 * Holds a backup-server user account: identity, display name, quota, retention periods, an
 * optional credential and its repositories. Clone builds a new account with a fresh credential
 * instance and a new list of per-repository clones, and the non-generic ICloneable.Clone routes to
 * it. ToString yields only the credential's text. SerializeForFriendlyFile writes labelled lines,
 * and the only credential field it writes is the username.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.BackupServer.Data.Config;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Contracts.Interfaces.Serialization; 
 
namespace Lannoto.Contracts.BackupServer.Data.Config
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("#{ID}: {DisplayName}")]
    public class UserAccount : IIdentifiable, ICloneable, IFriendlyFileSerializable
    {
        [DataMember] public string ID { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public long Quota { get; set; }
        [DataMember] public TimeSpan? RetainAllVMsPeriod { get; set; }
        [DataMember] public TimeSpan MaximumRetentionPeriod { get; set; }
        [DataMember] public UserAccountCredential Credential { get; set; }
        [DataMember] public IEnumerable<Repository> Repositories { get; set; }

        /// <summary>
        /// Starting with an empty list means a constructed account has non-null Repositories.
        /// Serializers that create instances without running constructors, such as
        /// DataContractSerializer, skip this step, which is why Clone still checks for null.
        /// </summary>
        public UserAccount()
        {
            Repositories = new List<Repository>();
        }

        /// <summary>
        /// Scalar members are copied directly; TimeSpan and the nullable TimeSpan are value types,
        /// so the copy shares no state through them.
        /// </summary>
        public UserAccount Clone()
        {
            UserAccount clone = new UserAccount
            {
                ID = ID,
                DisplayName = DisplayName,
                Quota = Quota,
                MaximumRetentionPeriod = MaximumRetentionPeriod,
                RetainAllVMsPeriod = RetainAllVMsPeriod
            };

            // A new UserAccountCredential is built from ID, Username and Password, so the clone
            // holds its own credential object rather than the original's.
            if (Credential != null)
            {
                clone.Credential = new UserAccountCredential(Credential.ID, Credential.Username, Credential.Password);
            }

            // When Repositories is null, the clone keeps the empty list from its constructor, so
            // it never ends up with null Repositories. Otherwise each repository goes through
            // Repository.Clone into a new List.
            if (Repositories != null)
            {
                clone.Repositories = this.Repositories.Select(repository => repository.Clone()).ToList();
            }

            return clone;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Returns String.Empty rather than null when there is no credential; the debugger display
        /// uses ID and DisplayName instead.
        /// </summary>
        public override string ToString()
        {
            if (Credential == null)
            {
                return String.Empty;
            }
        
            return Credential.ToString();
        }

        /// <summary>
        /// Take ID "7", display name "Ops", quota 1024 and no credential: the result is "ID: 7",
        /// "Display Name: Ops" and "Quota: 1024", each ending in Environment.NewLine. A credential
        /// adds a single Username line.
        /// </summary>
        public string SerializeForFriendlyFile()
        {
            var builder = new StringBuilder();
            builder.AppendLine(String.Format("ID: {0}", this.ID));
            builder.AppendLine(String.Format("Display Name: {0}", this.DisplayName));
            builder.AppendLine(String.Format("Quota: {0}", this.Quota));

            if (Credential != null)
            {
                builder.AppendLine(String.Format("Username: {0}", this.Credential.Username));
            }

            return builder.ToString();
        }
    }
}
