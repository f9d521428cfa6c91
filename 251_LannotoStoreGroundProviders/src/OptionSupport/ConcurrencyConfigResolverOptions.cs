/*
 * Picks the concurrency settings for a session type and backup location. Resolve reduces the
 * location to a storage medium, plus an S3 type for S3 locations. It then scans the configured
 * entries followed by built-in defaults, returns the first entry that matches and traces the
 * choice.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;
using S3ServiceUrlHelper = Lannoto.Vmb.SharedContracts.Data.Config.S3ServiceUrlHelper;
using System;
using System.Linq;
using System.Runtime.Serialization;


namespace Lannoto.Store.Ground.Providers.OptionSupport;

[DataContract(Name = "ConcurrencyOptions")]
public class ConcurrencyConfigResolverOptions : BaseOptions, IConcurrencyOptionsResolver
{
    [DataMember]
    public ConcurrencyConfig[] Config { get; private set; } = [];

    /// <summary>
    /// Built once per process, so ProcessorCount is read at type initialization. The last entry's
    /// second argument is the first times 3/2 in integer math: 4 gives 6 and 1 gives 1.
    /// </summary>
    [IgnoreDataMember]
    private static readonly ConcurrencyConfig[] _Defaults =
    [
        new ConcurrencyConfig(
            // allow no more than 4 blocking operations (compression, code-signing, encryption) in parallel
            degreeOfParallelism: Math.Min(Environment.ProcessorCount, 4),
            locations: [StorageMedium.Folder]
        ),

        new ConcurrencyConfig(
            // network-based upload benefit from high concurrency
            degreeOfParallelism: 16,
            locations: [StorageMedium.S3, StorageMedium.Azure]),

        new ConcurrencyConfig(
            // default config for all other cases (no operations or mediums named: matches every one)
            Math.Min(Environment.ProcessorCount, 4), Math.Min(Environment.ProcessorCount, 4) * 3 / 2, null, null)
    ];

    public IConcurrencyConfig Resolve(SessionType operationType, BackupLocation location)
    {
        var (medium, s3Type) = GetLocationDetails(location);

        // Configured entries come first, so they take precedence over the defaults. If no entry
        // matches, First throws InvalidOperationException.
        var best = Config.Concat(_Defaults).First(
            config => config.Matches(operationType, medium, s3Type)
        );
        Tracer.Info("Concurrency config:", best, this, nameof(Resolve));
        return best;
    }

    private static (StorageMedium, S3BackupLocationType) GetLocationDetails(BackupLocation location)
    {
        var medium = location.BackupLocationType.GetStorageMedium();
        var s3Type = S3BackupLocationType.NotDefined;
        // Other media keep NotDefined. The cast assumes that S3-medium locations are
        // S3BackupLocation instances.
        if (medium == StorageMedium.S3)
        {
            s3Type = S3ServiceUrlHelper.GetS3Type((S3BackupLocation)location);
        }
        return (medium, s3Type);
    }
}
