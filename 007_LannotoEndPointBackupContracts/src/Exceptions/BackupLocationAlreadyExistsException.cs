/*
 * Exception type with no members beyond those inherited from Exception.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Exceptions
{
    public class BackupLocationAlreadyExistsException : Exception
    {
    }
}
