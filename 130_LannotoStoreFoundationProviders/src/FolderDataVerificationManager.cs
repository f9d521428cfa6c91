/*
 * Verifies folder-stored block data by plugging folder-specific rules into the base verification
 * manager. The base is given the idle time before a rerun and a healing mode with no caching. When
 * reading a block throws, CheckExceptionForBlock decides whether verification stops or carries on.
 * UpdateBlocksToHealedCore records healed blocks in the blacklist database.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.Resource;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Blocks;
using Lannoto.Store.Foundation.Providers.Common.Helpers;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers
{
  public class FolderDataVerificationManager : BaseDataVerificationManager
  {
    #region Properties

    protected override TimeSpan IdleTimeBeforeRerun
    {
      get { return DataVerificationOptions.PPFIdleTimeBeforeHealthMonitor; }
    }

    protected override HealingMode HealingMode
    {
      get { return HealingMode.NoCaching; }
    }

    #endregion Properties

    #region Constructors

    public FolderDataVerificationManager(
      IStore store,
      IDeduplicationService deduplicationService,
      IDataVerificationOptions dataVerificationOptions,
      ILocalFolderProvider localFolderProvider,
      IBlockManager blockManager)
      : base(store, deduplicationService, dataVerificationOptions, localFolderProvider, blockManager)
    {
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Returns null for errors that indicate block corruption. Returns " {logic error}" for
    /// logic-category format errors while suppression is active. Throws for everything else.
    /// </summary>
    protected override string CheckExceptionForBlock(Exception ex, int ppfId)
    {
      // An HResult in DiskTempErrors means the backup location could not be reached, so the whole
      // session aborts and no bad blocks are updated.
      if (OperationHelper.DiskTempErrors.Contains(ex.HResult))
      {
        Tracer.Fatal("Could not access backup location due network error, aborting operation (bad blocks were not updated)", ex.Message, this);
        throw new StoreSessionException("CannotConnectToBackupLocation", ex);
      }

      string additionalInfo = null;
      if (!ex.IndicatesBlockCorruption())
      {
        // Logic errors are tolerated only while the current UTC time is before the configured
        // cutoff. After that they are fatal like any other non-corruption error.
        if (DateTime.UtcNow < DataVerificationOptions.SuppressFailingLogicErrorsUntil && BlockFormatExceptionHelpers.IndicatesCategory(ex, BlockFormatErrorReason.LogicCategory))
        {
          additionalInfo = " {logic error}";
        }
        else
        {
          Tracer.Fatal($"Unexpected error while verifying PPF {ppfId}, stopping operation", ex, this);
          // Rethrows the original exception with its original stack trace kept, rather than
          // wrapping it.
          ExceptionDispatchInfo.Capture(ex).Throw();
        }
      }

      return additionalInfo;
    }

    protected override void UpdateBlocksToHealedCore(BlacklistDatabase bldb, BlockBlack block)
    {
      // Stores the good copy's PPF id and block address against the block's plaintext checksum.
      bldb.UpdateBlacklist(block.PlaintextChecksum, block.GoodPPFId, block.GoodBlockAddress);
    }

    #endregion Methods
  }
}
