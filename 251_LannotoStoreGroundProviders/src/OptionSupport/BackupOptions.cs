/*
 * Holds backup tuning options as a data contract: in-memory block-count bounds, checkpoint size
 * and interval, realm size and entity limits, and several timeouts. Initialize assigns every
 * default. Validate checks each value against its lower bound, and also caps the two database
 * timeouts at 30 days. The InMemoryBlocksThreshold member maps one single value onto both the
 * upper and lower block bounds.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport;

[DataContract]
public class BackupOptions : BaseOptions, IBackupOptions
{
    /// <summary>
    /// Validate enforces this as the floor for InMemoryBlockLowerbound, and the
    /// InMemoryBlocksThreshold setter assigns it as the lower bound.
    /// </summary>
    public const int MinInMemoryBlockLowerbound = 100;

    [DataMember]
    public SanityCheckMode SanityCheckMode { get; set; }

    [DataMember]
    public Boolean MergeInterimsSuppressCheckValidBoundaries { get; set; }

    [DataMember]
    public int InMemoryBlockUpperbound { get; set; }

    [DataMember]
    public int InMemoryBlockLowerbound { get; set; }

    [DataMember]
    public int ShrinkLumpSize { get; set; }

    [DataMember]
    public UInt64 CheckpointSizeInBytes { get; set; }

    [DataMember]
    public TimeSpan CheckpointInterval { get; set; }

    [DataMember]
    public TimeSpan RebuildTimeout { get; set; }

    [DataMember]
    public Int64 RealmSizeLimit { get; set; }

    [DataMember]
    public int MaxEntitiesPerFolderRealm { get; set; }

    [DataMember]
    public int MaxEntitiesPerCloudRealm { get; set; }

    [DataMember]
    public TimeSpan WaitForConfigTransferTimeout { get; set; }

    [DataMember]
    public TimeSpan DbQueryTimeout { get; set; }

    [DataMember]
    public TimeSpan DbCloseTimeout { get; set; }

    [DataMember]
    public TimeSpan FileLockShortTimeout { get; set; }

    [DataMember]
    public TimeSpan FileLockLongTimeout { get; set; }

    //This field exists to migrate away from the InMemoryBlocksThreshold option. We will check if it's present during deserialization and assign its value to
    //InMemoryBlockUpperbound, setting the InMemoryBlockLowerbound to 100 to imitate prior behavior (max 100 blocks in memory)
    //When this is deserialized as part of the options, the field InMemoryBlockUpperbound will be overridden by this one. (Since this is what the only place we manually set this attribute.)
    [DataMember(Name = "InMemoryBlocksThreshold", EmitDefaultValue = false)]
    public int? Deprecated_InMemoryBlocksThreshold
    {
        // Always reads as null, and EmitDefaultValue = false leaves a null member out of
        // serialized output, so this name is only ever read, never written.
        get { return null; }
        set
        {
            // A value of 500 sets the upper bound to 500 and the lower bound to 100. Validate then
            // needs the upper bound above 100, so a threshold of 100 or less fails.
            if (value != null)
            {
                InMemoryBlockUpperbound = (int)value;
                InMemoryBlockLowerbound = MinInMemoryBlockLowerbound;
            }
        }
    }

    protected override void Initialize()
    {
        base.Initialize();
        SanityCheckMode = SanityCheckMode.Normal;
        MergeInterimsSuppressCheckValidBoundaries = false;
        InMemoryBlockUpperbound = 10000000;
        InMemoryBlockLowerbound = 7000000;
        ShrinkLumpSize = 10000;
        // The UL and L suffixes keep these products in 64-bit arithmetic. As int, 2 GiB here and 5
        // TiB for RealmSizeLimit would overflow.
        CheckpointSizeInBytes = 2UL * 1024 * 1024 * 1024;
        CheckpointInterval = TimeSpan.FromMinutes(2);
        RebuildTimeout = TimeSpan.FromHours(2);
        RealmSizeLimit = 5L * 1024 * 1024 * 1024 * 1024;
        MaxEntitiesPerFolderRealm = 20;
        MaxEntitiesPerCloudRealm = 15;
        WaitForConfigTransferTimeout = TimeSpan.FromMinutes(30);
        DbQueryTimeout = TimeSpan.FromHours(12);
        DbCloseTimeout = TimeSpan.FromHours(12);
        FileLockShortTimeout = TimeSpan.FromMinutes(5);
        FileLockLongTimeout = TimeSpan.FromMinutes(30);
    }

    protected override void Validate()
    {
        base.Validate();
        // SanityCheckMode must be a defined enum member, so an unknown numeric value read from
        // serialized data is rejected.
        CheckEnumDefined(SanityCheckMode, nameof(SanityCheckMode));
        CheckGreaterThanOrEqual(InMemoryBlockLowerbound, MinInMemoryBlockLowerbound, nameof(InMemoryBlockLowerbound));
        // The upper bound must be strictly above the lower one. The defaults 10,000,000 and
        // 7,000,000 pass, and a lower bound under 100 already fails the line above.
        CheckGreaterThan(InMemoryBlockUpperbound, InMemoryBlockLowerbound, nameof(InMemoryBlockUpperbound));
        CheckGreaterThan(ShrinkLumpSize, 0, nameof(ShrinkLumpSize));
        CheckGreaterThanOrEqual(CheckpointSizeInBytes, 1000UL, nameof(CheckpointSizeInBytes));
        CheckGreaterThanOrEqual(CheckpointInterval, TimeSpan.FromSeconds(1), nameof(CheckpointInterval));
        CheckGreaterThanOrEqual(RebuildTimeout, TimeSpan.FromSeconds(1), nameof(RebuildTimeout));
        CheckGreaterThanOrEqual(RealmSizeLimit, 10000L, nameof(RealmSizeLimit));
        CheckGreaterThanOrEqual(MaxEntitiesPerFolderRealm, 1, nameof(MaxEntitiesPerFolderRealm));
        CheckGreaterThanOrEqual(MaxEntitiesPerCloudRealm, 1, nameof(MaxEntitiesPerCloudRealm));
        CheckGreaterThanOrEqual(WaitForConfigTransferTimeout, TimeSpan.FromSeconds(1), nameof(WaitForConfigTransferTimeout));
        CheckGreaterThan(DbQueryTimeout, TimeSpan.Zero, nameof(DbQueryTimeout));
        // Database timeouts are bounded on both sides: above zero and at most 30 days. The 12-hour
        // defaults pass.
        CheckLessThanOrEqual(DbQueryTimeout, TimeSpan.FromDays(30), nameof(DbQueryTimeout));
        CheckGreaterThan(DbCloseTimeout, TimeSpan.Zero, nameof(DbCloseTimeout));
        CheckLessThanOrEqual(DbCloseTimeout, TimeSpan.FromDays(30), nameof(DbCloseTimeout));
        CheckGreaterThanOrEqual(FileLockShortTimeout, TimeSpan.FromSeconds(1), nameof(FileLockShortTimeout));
        CheckGreaterThanOrEqual(FileLockLongTimeout, TimeSpan.FromSeconds(1), nameof(FileLockLongTimeout));
    }
}
