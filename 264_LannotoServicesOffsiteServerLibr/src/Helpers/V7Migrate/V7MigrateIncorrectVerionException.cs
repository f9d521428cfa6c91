/*
 * Exception that carries two dates, PrimaryBackupVersion and MigrateVersion, which each public
 * constructor sets alongside the usual message and inner-exception overloads.
 */
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Exceptions;
using Lannoto.Resources.Strings;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate {
    public class V7MigrateIncorrectVerionException : Exception {
        /// <summary>
        /// The private setters mean both dates can only be assigned by the constructors.
        /// </summary>
        public DateTime PrimaryBackupVersion {
            get; private set;
        }
        public DateTime MigrateVersion {
            get; private set;
        }

        public V7MigrateIncorrectVerionException(DateTime primary, DateTime migrate) : base() {
            PrimaryBackupVersion = primary;
            MigrateVersion = migrate;
        }
        public V7MigrateIncorrectVerionException(DateTime primary, DateTime migrate, string message) : base(message) {
            PrimaryBackupVersion = primary;
            MigrateVersion = migrate;
        }
        public V7MigrateIncorrectVerionException(DateTime primary, DateTime migrate, string message, System.Exception innerException) : base(message, innerException) {
            PrimaryBackupVersion = primary;
            MigrateVersion = migrate;
        }
        /// <summary>
        /// Deserialization restores only the base Exception state; the two dates are left at
        /// DateTime's default value.
        /// </summary>
        protected V7MigrateIncorrectVerionException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
