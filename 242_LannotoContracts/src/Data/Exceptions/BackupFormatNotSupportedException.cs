/*
 * NotSupportedException for an unsupported backup format that can record which BackupVersionFormat
 * value caused it.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Contracts.Data.Exceptions
{
    public class BackupFormatNotSupportedException : NotSupportedException
    {
        public BackupVersionFormat BackupVersionFormat { get; private set; }

        /// <summary>
        /// Leaves BackupVersionFormat at the enum's default value.
        /// </summary>
        public BackupFormatNotSupportedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Builds the message from the enum member's name; an undefined value makes Enum.GetName
        /// return null, which concatenates as empty text.
        /// </summary>
        public BackupFormatNotSupportedException(BackupVersionFormat backupVersionFormat) : base(
            "BackupVersionFormat: " + Enum.GetName(typeof(BackupVersionFormat), backupVersionFormat) + " not supported")
        {
            BackupVersionFormat = backupVersionFormat;
        }
    }
}
