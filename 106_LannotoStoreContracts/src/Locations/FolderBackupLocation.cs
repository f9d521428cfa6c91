/*
 * Adds a path to the base location for folder-style destinations; the path is rendered after the
 * base properties and compared case-insensitively after the base field checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    [DataContract]
    [KnownType(typeof(DriveBackupLocation))]
    [KnownType(typeof(NetworkBackupLocation))]
    public class FolderBackupLocation : BackupLocation
    {
        /// <summary>
        /// Protected like the base, so only subclasses build folder locations, each with its own
        /// type and restore mode.
        /// </summary>
        protected FolderBackupLocation(
            BackupLocationType locationType,
            RestoreTypes restoreType)
            : base(locationType, restoreType)
        {
        }

        /// <summary>
        /// Resource path to store the selected file
        /// </summary>
        [DataMember]
        public string Path;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Add, unlike the base's indexer writes, throws ArgumentException if props already
            // holds a Path key.
            props.Add(nameof(Path), Path);
        }

        /// <summary>
        /// new hides the base DeepComparer name within this class; InheritanceComparer uses this
        /// one for Local and Network locations.
        /// </summary>
        public new class DeepComparer : IEqualityComparer<FolderBackupLocation>
        {
            public static readonly DeepComparer Instance = new DeepComparer();
            public static readonly IEqualityComparer<string> PathComparer = StringComparer.OrdinalIgnoreCase;

            private DeepComparer()
            {
            }

            public bool Equals(FolderBackupLocation x, FolderBackupLocation y)
            {
                // The base check runs first and returns false when type, name or pool differ or
                // when exactly one argument is null.
                if (!BackupLocation.DeepComparer.Instance.Equals(x, y))
                {
                    return false;
                }

                // Paths such as D:\Data and d:\DATA count as equal.
                return PathComparer.Equals(x.Path, y.Path);
            }

            public int GetHashCode(FolderBackupLocation obj)
            {
                // OrdinalIgnoreCase GetHashCode throws ArgumentNullException on null,
                // so a null Path hashes to zero, as Equals accepts null paths.
                return
                    BackupLocation.DeepComparer.Instance.GetHashCode(obj) ^
                    (obj.Path == null ? 0 : PathComparer.GetHashCode(obj.Path));
            }
        }
    }
}
