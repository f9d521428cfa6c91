/*
 * Exception that ties a sharing failure to a backup location identifier, with constructors for no
 * message, a message, or a message plus an inner exception.
 */
using System;

namespace Lannoto.Contracts.Data.Exceptions
{
    public class SharingException : Exception
    {
        public string BackupLocationId { get; private set; }

        /// <summary>
        /// Without a message, the base Exception supplies its default text.
        /// </summary>
        public SharingException(string backupLocationId)
        {
            BackupLocationId = backupLocationId;
        }

        public SharingException(string backupLocationId, string message) : base(message)
        {
            BackupLocationId = backupLocationId;
        }

        public SharingException(string backupLocationId, string message, Exception inner) : base(message, inner)
        {
            BackupLocationId = backupLocationId;
        }
    }
}
