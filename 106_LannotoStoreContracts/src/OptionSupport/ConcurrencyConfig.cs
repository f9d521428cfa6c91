/*
 * Holds concurrency limits for storage sessions: a degree of parallelism, a buffer degree, and
 * optional filters on session type, storage medium and S3 location type. In code the three filters
 * are enum arrays. For serialization they become string arrays through private properties that
 * reuse the public names, and incoming names are parsed case-insensitively. Matches treats a null
 * filter as no restriction, so a config applies to a session only when every non-null filter
 * contains the session's value. RenderTo copies the settings into a property dictionary for
 * rendering.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.OptionSupport
{
    [DataContract]
    public class ConcurrencyConfig : IConcurrencyConfig, IOptions, IRenderableAsProperties
    {
        // Declared before Default, so it is assigned when Default is built.
        private static readonly SessionType[] DefaultOperations = new SessionType[] { SessionType.Backup, SessionType.Restore };

        [IgnoreDataMember]
        public static readonly IConcurrencyConfig Default = new ConcurrencyConfig(4, (StorageMedium[])Enum.GetValues(typeof(StorageMedium)));

        [IgnoreDataMember]
        public SessionType[] Operations;

        [IgnoreDataMember]
        public StorageMedium[] Locations;

        [IgnoreDataMember]
        public S3BackupLocationType[] S3Types;

        [DataMember]
        public int DegreeOfParallelism { get; set; }

        [DataMember]
        public int BufferDegreeOfParallelism { get; set; }

        /// <summary>
        /// Operations is written as enum names rather than numbers, and read back by name ignoring
        /// case; each entry that fails to parse is reported through Tracer.Warn.
        /// </summary>
        [DataMember(Name = nameof(Operations))]
        private string[] OperationsInternal
        {
            get
            {
                return this.Operations?.Select(op => op.ToString()).ToArray();
            }
            set
            {
                SessionType[] ops = null;
                if (value != null)
                {
                    ops = new SessionType[value.Length];
                    for (int x = 0; x < value.Length; x++)
                    {
                        if (Enum.TryParse(value[x], true, out SessionType op))
                        {
                            ops[x] = op;
                        }
                        else
                        {
                            Tracer.Warn("The following operation entry could not be parsed", value[x], this, nameof(OperationsInternal));
                        }
                    }
                }
                // A null input leaves Operations null, which Matches reads as any operation.
                this.Operations = ops?.ToArray();
            }
        }

        [DataMember(Name = nameof(Locations))]
        private string[] LocationsInternal
        {
            get
            {
                return this.Locations?.Select(medium => medium.ToString()).ToArray();
            }
            set
            {
                StorageMedium[] locs = null;
                if (value != null)
                {
                    locs = new StorageMedium[value.Length];
                    for (int x = 0; x < value.Length; x++)
                    {
                        if (Enum.TryParse(value[x], true, out StorageMedium loc))
                        {
                            locs[x] = loc;
                        }
                        else
                        {
                            Tracer.Warn("The following location entry could not be parsed", value[x], this, nameof(LocationsInternal));
                        }
                    }
                }
                // As with Operations, a null input leaves Locations null, so every medium matches.
                this.Locations = locs?.ToArray();
            }
        }

        [DataMember(Name = nameof(S3Types))]
        private string[] S3TypesInternal
        {
            get
            {
                return S3Types?.Select(s3Type => s3Type.ToString()).ToArray();
            }
            set
            {
                S3BackupLocationType[] s3Types = null;
                if (value != null)
                {
                    s3Types = new S3BackupLocationType[value.Length];
                    for (int x = 0; x < value.Length; x++)
                    {
                        if (Enum.TryParse(value[x], true, out S3BackupLocationType type))
                        {
                            s3Types[x] = type;
                        }
                        else
                        {
                            Tracer.Warn("The following s3 type entry could not be parsed", value[x], this, nameof(S3TypesInternal));
                        }
                    }
                }
                S3Types = s3Types;
            }
        }

        public ConcurrencyConfig(int degreeOfParallelism, int bufferDegreeOfParallelism, SessionType[] operations, StorageMedium[] locations)
        {
            this.DegreeOfParallelism = degreeOfParallelism;
            this.BufferDegreeOfParallelism = bufferDegreeOfParallelism;
            this.Operations = operations;
            this.Locations = locations;
        }

        /// <summary>
        /// Integer division rounds the buffer degree down, so 4 gives 6 and 5 gives 7 (15/2).
        /// Operations default to Backup and Restore, and S3Types stays null.
        /// </summary>
        public ConcurrencyConfig(int degreeOfParallelism, params StorageMedium[] locations) : this(degreeOfParallelism, degreeOfParallelism * 3 / 2, DefaultOperations, locations) { }

        public bool Matches(SessionType operationType, StorageMedium storageMedium, S3BackupLocationType type)
        {
            // Each null filter counts as a match, and the non-short-circuit & evaluates all three
            // checks. For example, with Default, Matches(Restore, any medium, any type) is true,
            // while any operation other than Backup or Restore gives false.
            return (this.Operations?.Contains(operationType) ?? true) & (this.Locations?.Contains(storageMedium) ?? true) & (this.S3Types?.Contains(type) ?? true);
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Indexer assignment overwrites existing entries with these names. The filter arrays
            // go in as enum arrays, not strings, and may be null.
            props[nameof(DegreeOfParallelism)] = DegreeOfParallelism;
            props[nameof(BufferDegreeOfParallelism)] = BufferDegreeOfParallelism;
            props[nameof(Operations)] = Operations;
            props[nameof(Locations)] = Locations;
            props[nameof(this.S3Types)] = this.S3Types;
        }
    }
}
