/*
 * Converts a CDP backup type to the error-message backup type of the same name, one to one for
 * Interim, Unknown and Milestone.
 */
using System;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.Mappers.Messaging
{
    public static class ErrorMessageBackupTypeMapper
    {
        public static ErrorMessageBackupType ToErrorMessageBackupType(this CdpBackupType backupType)
        {
            switch (backupType)
            {
                case CdpBackupType.Interim: return ErrorMessageBackupType.Interim;
                case CdpBackupType.Unknown: return ErrorMessageBackupType.Unknown;
                case CdpBackupType.Milestone: return ErrorMessageBackupType.Milestone;
            }

            // Any other value, such as an integer cast to the enum, throws NotSupportedException
            // with the parameter name and value.
            throw new NotSupportedException($"{nameof(backupType)}: {backupType}");
        }
    }
}
