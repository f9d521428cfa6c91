/*
 * Defines the serializable base for backup destinations: a type, a restore mode, a name, an
 * optional drive pool and the service's key, plus how a location is rendered as properties and
 * compared. Equality and hashing on the class itself go to InheritanceComparer. It switches on
 * BackupLocationType and passes both values to the matching subclass's DeepComparer, and the
 * folder comparer starts with the base DeepComparer's check of type, case-insensitive name and
 * pool. RestoreType and Id take no part in equality or hashing. Types without a switch case make
 * Equals and GetHashCode throw NotSupportedException.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    /// <summary>
    /// Represents an endpoint to back up to. This is effectively a "combination" of medium
    /// and type, e.g. local/network/S3/Glacier are all distinct. Some things involving a medium
    /// (e.g. restore version map files) have medium-specific file names, so the Store hosts cannot
    /// generally wildcard enumerate file systems; the file perhaps being located within a particular 
    /// S3 Bucket, Glacier vault, etc.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ServerBackupLocation))]
    [KnownType(typeof(FolderBackupLocation))]
    [KnownType(typeof(AzureBackupLocation))]
    [KnownType(typeof(AzureSasBackupLocation))]
    [KnownType(typeof(BackupLocationPool))]
    [KnownType(typeof(S3BackupLocation))]
    public class BackupLocation : IEquatable<BackupLocation>, IRenderableAsProperties
    {
        [DataMember]
        public BackupLocationType BackupLocationType;

        [DataMember]
        public RestoreTypes RestoreType { get; private set; }

        [DataMember]
        public string Name;

        /// <summary>
        /// If BackupLocationType = DriveRotation, specifies the drives to rotate. Otherwise ignored.
        /// </summary>
        [DataMember]
        public BackupLocationPool BackupLocationPool;

        /// <summary>
        /// The store service's key for the location (see IStoreAdminService.DeleteBackupLocation).
        /// </summary>
        [DataMember]
        public Guid Id;

        public enum RestoreTypes
        {
            Unknown,
            GetRestoreableVersionsDirectly,
            UseCustomFileForRestoreableVersions,
        }

        /// <summary>
        /// Protected, so only subclasses create locations; each passes its own type and restore
        /// mode here, the only place in this code that sets RestoreType.
        /// </summary>
        protected BackupLocation(
            BackupLocationType locationType,
            RestoreTypes restoreType)
        {
            BackupLocationType = locationType;
            RestoreType = restoreType;
        }

        public override string ToString()
        {
            // For example a Local location named Main gives Local 'Main'; a null Name gives empty
            // quotes.
            return $"{BackupLocationType} '{Name}'";
        }

        /// <summary>
        /// Writes with the indexer, so keys with the same names already in props are overwritten
        /// rather than rejected; subclasses call this first and then add their own keys.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(BackupLocationType)] = BackupLocationType;
            props[nameof(RestoreType)] = RestoreType;
            props[nameof(Name)] = Name;

            // Pool properties are written into their own nested dictionary, so a pool's keys stay
            // apart from this location's keys.
            if (BackupLocationPool != null)
            {
                var poolProps = new Dictionary<string, object>();
                BackupLocationPool.RenderTo(poolProps);
                props[nameof(BackupLocationPool)] = poolProps;
            }
        }

        #region Equality

        /// <summary>
        /// Because this is never null, the comparer switches on this instance's type; a different
        /// class of other arrives at the subclass comparer as null, which gives false.
        /// </summary>
        public bool Equals(BackupLocation other)
        {
            return 
                // ReSharper disable once ExpressionIsAlwaysNull
                InheritanceComparer.Instance.Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            // An argument that is not a location becomes null through the as cast, which ends in
            // false.
            return Equals(obj as BackupLocation);
        }

        public override int GetHashCode()
        {
            // Uses the same comparer as Equals, so equal locations hash alike.
            return InheritanceComparer.Instance.GetHashCode(this);
        }

        /// <summary>
        /// Compares only the fields common to every location; subclass comparers call it first and
        /// then check their own fields.
        /// </summary>
        public class DeepComparer : IEqualityComparer<BackupLocation>
        {
            public static readonly DeepComparer Instance = new DeepComparer();

            /// <summary>
            /// Ordinal and case-insensitive, so the names Backup and BACKUP match and hash the
            /// same.
            /// </summary>
            public static readonly IEqualityComparer<string> NameComparer = StringComparer.OrdinalIgnoreCase;

            private DeepComparer()
            {
            }

            public bool Equals(BackupLocation x, BackupLocation y)
            {
                // Covers two nulls and the same instance passed twice.
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }

                // The pool goes through object.Equals, so two null pools match and otherwise the
                // pool's own Equals override decides.
                return
                    Equals(x.BackupLocationType, y.BackupLocationType) &&
                    NameComparer.Equals(x.Name, y.Name) &&
                    Equals(x.BackupLocationPool, y.BackupLocationPool);
            }

            public int GetHashCode(BackupLocation obj)
            {
                // XOR of the three parts; a null name or pool adds zero, and RestoreType and Id
                // stay out to match Equals.
                return
                    (obj.BackupLocationType.GetHashCode()) ^
                    (obj.Name == null ? 0 : NameComparer.GetHashCode(obj.Name)) ^
                    (obj.BackupLocationPool == null ? 0 : obj.BackupLocationPool.GetHashCode());
            }
        }

        public class InheritanceComparer : IEqualityComparer<BackupLocation>
        {
            public static readonly InheritanceComparer Instance = new InheritanceComparer();

            private InheritanceComparer()
            {
            }

            public bool Equals(BackupLocation x, BackupLocation y)
            {
                // Two nulls are equal; a null x against a location is not.
                if (x == null)
                {
                    return y == null;
                }

                // x decides which comparer runs; y is cast with as, so a y of another class
                // reaches that comparer as null and the result is false.
                switch (x.BackupLocationType)
                {
                    case BackupLocationType.Local:
                    // Both types are folder locations, so both are also compared on their path.
                    case BackupLocationType.Network:
                        return FolderBackupLocation.DeepComparer.Instance.Equals((FolderBackupLocation)x, y as FolderBackupLocation);
                    case BackupLocationType.DriveRotation:
                        return BackupLocationPool.DeepComparer.Instance.Equals((BackupLocationPool)x, y as BackupLocationPool);
                    case BackupLocationType.Azure:
                        return AzureBackupLocation.DeepComparer.Instance.Equals((AzureBackupLocation)x, y as AzureBackupLocation);
                    case BackupLocationType.AzureSas:
                        return AzureSasBackupLocation.DeepComparer.Instance.Equals((AzureSasBackupLocation)x, y as AzureSasBackupLocation);
                    default:
                        // GetType() here is the comparer's type, so the message names
                        // InheritanceComparer and the unhandled location type.
                        throw new NotSupportedException($"{GetType().Name} does not support {x.BackupLocationType}");
                }
            }

            public int GetHashCode(BackupLocation obj)
            {
                // Dispatches exactly as Equals does, so two equal locations pick the same hash
                // function.
                switch (obj.BackupLocationType)
                {
                    case BackupLocationType.Local:
                    case BackupLocationType.Network:
                        return FolderBackupLocation.DeepComparer.Instance.GetHashCode(obj as FolderBackupLocation);
                    case BackupLocationType.DriveRotation:
                        return BackupLocationPool.DeepComparer.Instance.GetHashCode(obj as BackupLocationPool);
                    case BackupLocationType.Azure:
                        return AzureBackupLocation.DeepComparer.Instance.GetHashCode(obj as AzureBackupLocation);
                    case BackupLocationType.AzureSas:
                        return AzureSasBackupLocation.DeepComparer.Instance.GetHashCode(obj as AzureSasBackupLocation);
                    default:
                        throw new NotSupportedException($"{GetType().Name} does not support {obj.BackupLocationType}");
                }
            }
        }

        #endregion Equality
    }
}
