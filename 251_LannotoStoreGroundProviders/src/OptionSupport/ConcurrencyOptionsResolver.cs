/*
 * Picks the concurrency settings for an operation from a serializable list of configuration
 * entries, using built-in defaults as a fallback. Resolve turns the backup location into a storage
 * medium and S3 type, then returns the first entry that matches the operation and location, trying
 * configured entries before the defaults. Validate bounds both parallelism values of every
 * configured entry.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
    /// <summary>
    /// Serialized under the contract name ConcurrencyOptions instead of this class's own name.
    /// </summary>
    [DataContract(Name = nameof(ConcurrencyOptions))]
    public class ConcurrencyOptionsResolver : BaseOptions, IConcurrencyOptionsResolver
    {
        public const int MaxDegreeOfParallelism = 200;
        public const int MaxBufferDegreeOfParallelism = 300;

        [DataMember]
        public ConcurrencyConfig[] Config { get; private set; }

        protected override void Initialize()
        {
            base.Initialize();

            // Config holds a reference to the shared static array, not a copy.
            Config = _Defaults;
        }

        protected override void Validate()
        {
            foreach (var c in Config)
            {
                // Both bounds are inclusive: 200 passes, and 0 or 201 fails; 250 fails here but
                // would pass the buffer check below.
                CheckBetweenInclusive(c.DegreeOfParallelism, 1, MaxDegreeOfParallelism, nameof(c.DegreeOfParallelism));
                CheckBetweenInclusive(c.BufferDegreeOfParallelism, 1, MaxBufferDegreeOfParallelism, nameof(c.BufferDegreeOfParallelism));
            }
        }

        public IConcurrencyConfig Resolve(SessionType operationType, BackupLocation location)
        {
            var (storageMedium, type) = GetLocationDetails(location);

            // Configured entries come first, so they override defaults for the same case; First
            // throws InvalidOperationException if nothing matches.
            var result =
                Config
                    .Concat(_Defaults)
                    .First(
                        config =>
                            config.Matches(
                                operationType,
                                storageMedium,
                                type));

            Tracer.Info("Concurrency config:", result, this);

            return result;
        }

        private static (StorageMedium, S3BackupLocationType) GetLocationDetails(BackupLocation location)
        {
            var storageMedium = location.BackupLocationType.GetStorageMedium();
            // Only S3 locations are cast; a location whose type maps to S3 but is not an
            // S3BackupLocation throws InvalidCastException.
            var type =
                storageMedium == StorageMedium.S3
                    ? ((S3BackupLocation)location).GetS3Type()
                    : S3BackupLocationType.Default;

            return (storageMedium, type);
        }

        [IgnoreDataMember]
        private static readonly ConcurrencyConfig[]
            _Defaults =
            {
                new ConcurrencyConfig(Math.Min(Environment.ProcessorCount, 4), StorageMedium.Local, StorageMedium.Network),
                new ConcurrencyConfig(16, StorageMedium.S3, StorageMedium.Azure),
                new ConcurrencyConfig(Math.Min(Environment.ProcessorCount, 4), null)
            };
    }
}
