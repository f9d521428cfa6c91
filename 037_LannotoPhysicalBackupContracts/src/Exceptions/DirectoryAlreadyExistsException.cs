/*
 * A marker exception type that adds no members beyond those inherited from Exception.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Exceptions
{
    public class DirectoryAlreadyExistsException: Exception
    {
        
    }
}
