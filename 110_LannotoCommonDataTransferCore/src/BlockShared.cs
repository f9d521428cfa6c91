/*
 * Holds the state shared by every BlockInfo that points at the same block content: plaintext and
 * treated length and checksum, the storage location, and one 16-bit field that packs the dedup
 * lookup state, the action status and three flags. Setters update the packed field under a lock on
 * the instance, so concurrent writes to different parts do not overwrite one another. Getters read
 * it without locking. BlockInfo instances that reference this object can be queued as piggy-backed
 * blocks and later taken in one batch; those methods take no lock.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;

#endregion

namespace Lannoto.Common.DataTransfer.Core
{
public class BlockShared : IRenderableAsProperties
{
  public int PlaintextLength;
  public byte[] PlaintextChecksum;
  public BlockLocation Location;

  // bit fields
  private ushort _bitField;

  /// <summary>
  /// The field is laid out as bits 0–2 for the lookup state, bit 3 for sanity checked, bits 4–6 for
  /// the action status, bit 7 for saved to DB and bit 8 for written. Three bits hold the six
  /// LookupState values and the seven ActionStatus values.
  /// </summary>
  private const ushort LookupBitMask         = 0b_0000_0111;
  private const ushort SanityCheckBitMask    = 0b_0000_1000;
  private const ushort ActiveStatusBitMask   = 0b_0111_0000;
  private const ushort SavedToDbBitMask      = 0b_1000_0000;
  private const ushort WrittenBitMask        = 0b_0001_0000_0000;

  private const int LookupBitShift           = 0;
  private const int ActiveStatusBitShift     = 4;

  public enum LookupState
  {
    Initial                   = 0,
    NewBlock                  = 1,
    DeduplicatedInPrevious    = 2,
    DeduplicatedInDedupService = 3,
    NotApplicable             = 4,
    BlockUnwanted             = 5,
  };

  public enum ActionStatus
  {
    Initial, AwaitingTreatment, 
    AwaitingSanityCheck, AwaitingTracking, Ready,
    Ignore, PendingTransfer
  };

  public int TreatedLength;
  public byte[] TreatedChecksum;

  public long FirstUsed;
  public long KCV;
  public byte Version;

  public bool IsBlank
  {
    get { return PlaintextChecksum == null; }
  }

  public LookupState DedupLookupState
  {
    get { return (LookupState) (_bitField & LookupBitMask); }
    set
    {
      // The value is ORed in without masking, so only values 0–7 leave the neighbouring bits
      // intact. Every defined LookupState fits in that range.
      lock (this)
        _bitField = (ushort) ((_bitField & ~LookupBitMask) | (ushort) value);
    }
  }

  public ActionStatus ActiveState
  {
    get { return (ActionStatus) ((_bitField & ActiveStatusBitMask) >> ActiveStatusBitShift); }
    set
    {
      // For example, Ready is 4, which shifts to 0x40. Only bits 4–6 are cleared and replaced.
      lock (this)
        _bitField = (ushort) ((_bitField & ~ActiveStatusBitMask) | ((ushort) value << ActiveStatusBitShift));
    }
  }

  public bool SanityChecked
  {
    get { return ( _bitField & SanityCheckBitMask ) != 0; }
    set
    {
      lock (this)
      {
        if (value)
          _bitField |= SanityCheckBitMask;
        else
          _bitField = (ushort) (_bitField & ~SanityCheckBitMask);
      }
    }
  }

  public bool SavedToDb
  {
    get { return ( _bitField & SavedToDbBitMask ) != 0; }
    set
    {
      lock (this)
      {
        if (value)
          _bitField |= SavedToDbBitMask;
        else
          _bitField = (ushort) (_bitField & ~SavedToDbBitMask);
      }
    }
  }

  public bool Written
  {
    get { return ( _bitField & WrittenBitMask ) != 0; }
    set
    {
      lock (this)
      {
        if (value)
          _bitField |= WrittenBitMask;
        else
          _bitField = (ushort) (_bitField & ~WrittenBitMask);
      }
    }
  }

  public bool IsPayloadSaved
  {
    get { return Location != null && Location.IsPayloadSaved; }
  }


  /// <summary>
  /// Throws for a null block or for a block whose SharedBlock is a different object. The list is
  /// created on first use.
  /// </summary>
  public void AddPiggyBackedBlock_NotThreadSafe( BlockInfo piggyBlock )
  {
    if (!ReferenceEquals( this, piggyBlock?.SharedBlock ))
      throw new ArgumentException( "Cannot piggy back a block that has a different shared block" );

    if (_piggyBackedBlocks == null)
      _piggyBackedBlocks = new List< BlockInfo >();

    _piggyBackedBlocks.Add( piggyBlock );
  }

  /// <summary>
  /// Hands the caller the existing list and detaches it, so the next add starts a new list. Returns
  /// an empty sequence when nothing is queued.
  /// </summary>
  public IEnumerable< BlockInfo > GetPiggyBackedBlocksAndClear_NotThreadSafe()
  {
    if (_piggyBackedBlocks == null)
      return Enumerable.Empty< BlockInfo >();

    IList< BlockInfo > blocks = _piggyBackedBlocks;
    _piggyBackedBlocks = null;
    return blocks;
  }

  public int PiggyBackedBlockCount_NotThreadSafe
  {
    get { return _piggyBackedBlocks?.Count ?? 0; }
  }

  private IList< BlockInfo > _piggyBackedBlocks;

  /// <summary>
  /// Only moves the status from AwaitingSanityCheck to AwaitingTracking, and only the first time.
  /// In any other state the call does nothing.
  /// </summary>
  public void SetSanityCheckPerformed()
  {
    if (ActiveState == ActionStatus.AwaitingSanityCheck && !SanityChecked)
    {
      SanityChecked = true;
      ActiveState   = ActionStatus.AwaitingTracking;
    }
  }


  public virtual void RenderTo( IDictionary<string, object> props )
  {
    props[ "PlaintextChecksum" ] = PlaintextChecksum;
    props[ "PlaintextLength" ] = PlaintextLength;
    props[ "TreatedChecksum" ] = TreatedChecksum;
    props[ "TreatedLength" ] = TreatedLength;
    props[ "FirstUsed" ] = FirstUsed;
    props[ "IsPayloadSaved" ] = IsPayloadSaved;
    props[ "ActiveState" ] = ActiveState;
    props[ "DedupLookupState" ] = DedupLookupState;
    props[ "SanityChecked" ] = SanityChecked;
    props[ "SavedToDb" ] = SavedToDb;
    props[ "Written" ] = Written;
    // For example, NewBlock plus Ready plus Written renders as 0x0141.
    props["BitField"] = $"0x{_bitField:X4}";

    props[ "IsBlank" ] = IsBlank;
    props[ "KCV" ] = KCV;

    if (Location != null)
    {
      var locationProps = new Dictionary< string, object >();
      Location?.RenderTo( locationProps );
      props[ "Location" ] = Location;
    }

    if (_piggyBackedBlocks != null)
    {
      var piggyBackProps = new Dictionary< string, object >();
      foreach (var block in _piggyBackedBlocks)
      {
        var blockProps = new Dictionary< string, object >();
        block.RenderNonSharedTo( blockProps );
        // Keys are numbered from the current count, giving Piggy 0, Piggy 1 and so on in queue
        // order.
        piggyBackProps.Add( $"Piggy {piggyBackProps.Count}", blockProps );
      }

      props[ "PiggyBackedBlocks" ] = piggyBackProps;
    }
  }
}
}
