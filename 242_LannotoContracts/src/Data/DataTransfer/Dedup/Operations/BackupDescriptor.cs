using System;
using System.Collections.Generic;
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class BackupDescriptor : EntityDescriptor
    {
        public DateTime BackupTimestamp { get; set; }
        public DateTime? PreviousTimestamp { get; set; }
        /// <summary>
        /// True exactly when PreviousTimestamp is null; there is no separate flag to keep in step.
        /// </summary>
        public bool FirstBackup => !PreviousTimestamp.HasValue;

        public CdpBackupType CdpBackupType { get; set; }

        /// <summary>
        /// Adds no properties of its own, so only base values reach the dictionary.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
        }
    }
}
