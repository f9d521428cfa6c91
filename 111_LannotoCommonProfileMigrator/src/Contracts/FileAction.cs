/*
 * Wraps the callback MigrateAsync runs instead of copying a file.
 */
using System;

namespace Lannoto.Common.ProfileMigrator.Contracts
{
    public class FileAction
    {
        public Action Action { get; set; }
    }
}
