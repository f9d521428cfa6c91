using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    /// <summary>
    /// Request for one level of a mailbox, drive or notebook folder tree at a given backup version.
    /// </summary>
    [DataContract]
    public class FolderStructureBrief
    {
        /// <summary>
        /// The Tenant of the office 365 account
        /// </summary>
        [DataMember]
        public string TenantId { get; set; }
        
        /// <summary>
        /// The Item Id of the Mailbox/drive/notebook
        /// </summary>
        [DataMember]
        public string ItemId { get; set; }

        /// <summary>
        /// Display Name of the Mailbox/Drive/Notebook
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }
        
        /// <summary>
        /// This should be the date time of when the backup was started
        /// </summary>
        [DataMember]
        public DateTime BackupVersion { get; set; }

        /// <summary>
        /// this is the node to get the children of, if its null it will only return the root folders
        /// </summary>
        [DataMember]
        public string NodeId { get; set; }

        /// <summary>
        /// Determines whether deleted items are included.
        /// </summary>
        [DataMember]
        public bool IncludeDeletedItems { get; set; }

        /// <summary>
        /// this is used for paging, the first request will have nulls and the api will generate a continuation token
        /// which will be used on the next call. the api will return an empty list when it has reach the end
        /// if you supply a continuation token on the first call then the api will simply return the data
        /// and will not generate new tokens.
        /// </summary>
        [DataMember]
        public string ContinuationToken { get; set; }

        /// <summary>
        /// This sets how many folders it fetches at once. This is so the client doesn't have to download everything at once.
        /// </summary>
        [DataMember]
        public int Limit { get; set; }
    }
}
