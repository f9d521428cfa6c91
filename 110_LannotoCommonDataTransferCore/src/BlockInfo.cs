/*
 * Describes one block of source data at a byte offset. Fields declared here belong to this
 * occurrence of the block, while the lengths, checksums and blank status are forwarded to a
 * BlockShared object that several BlockInfo instances may reference. A blank block is either
 * inactive, with a null Payload, or zero, with Payload set to the shared empty array. Writing -1
 * into the offset marks the block as corrupt. Blocks sort by offset.
 */
#region Using directives

using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;

#endregion

namespace Lannoto.Common.DataTransfer.Core
{
public class BlockInfo : IRenderableAsProperties, System.IComparable<BlockInfo>
{
  /// <summary>
  /// MarkCorrupted overwrites the real offset with this sentinel, so a corrupt block no longer
  /// records where it came from.
  /// </summary>
  private const long CorruptOffsetInSourceValue = -1L;

  /// <summary>
  /// IsZero compares Payload by reference against this exact array, so any other empty array
  /// assigned to Payload does not count as zero.
  /// </summary>
  public static readonly byte[] ZeroBlockPayload = new byte[ 0 ];
  public static readonly byte[] EmptyIV = new byte[ 4 ];

  public const int BlankBlockRawDataFileId = 0;

  public long OffsetInSource;
  public byte[] CompressedChecksum;
  public byte[] Payload;
  public byte[] EncryptionIV;
  public BlockShared SharedBlock;

  public bool IsBlankFragment;
  public bool SameAsPreviousVersion;
  public long LastUsed;
  public bool AlreadyEncountered;
  public bool NeedsTreatment;
  public Deadline ProcessingDeadline;

  public int SourceFileId;

  public BlockInfo()
  {
    // Each new block starts with its own BlockShared, whose null PlaintextChecksum keeps the block
    // blank until a checksum is set.
    SharedBlock       = new BlockShared();
    ProcessingDeadline = Deadline.Infinite;
    EncryptionIV      = EmptyIV;
  }

  #region Passthrough properties to shared block

  public int TreatedLength
  {
    get { return SharedBlock.TreatedLength; }
    set { SharedBlock.TreatedLength = value; }
  }

  public byte[] TreatedChecksum
  {
    get { return SharedBlock.TreatedChecksum; }
    set { SharedBlock.TreatedChecksum = value; }
  }

  public int PlaintextLength
  {
    get { return SharedBlock.PlaintextLength; }
    set { SharedBlock.PlaintextLength = value; }
  }

  public byte[] PlaintextChecksum
  {
    get { return SharedBlock.PlaintextChecksum; }
    set { SharedBlock.PlaintextChecksum = value; }
  }

  public bool IsBlank
  {
    get { return SharedBlock.IsBlank; }
  }

  #endregion

  public bool IsInactive
  {
    get { return IsBlank && Payload == null; }
  }

  public bool IsZero
  {
    get { return IsBlank && Payload == ZeroBlockPayload; }
  }


  /// <summary>
  /// For example, offset 4096 with PlaintextLength 1024 gives 5120, the offset where the following
  /// block begins.
  /// </summary>
  public long NextOffsetInSource
  {
    get { return OffsetInSource + PlaintextLength; }
  }

  public bool IsCorrupt
  {
    get { return OffsetInSource == CorruptOffsetInSourceValue; }
  }

  public void MarkCorrupted()
  {
    OffsetInSource = CorruptOffsetInSourceValue;
  }

  /// <summary>
  /// The fresh BlockShared has no checksum, so the block is blank. Passing inactive leaves Payload
  /// null, which gives IsInactive; otherwise the shared empty array gives IsZero.
  /// </summary>
  public static BlockInfo CreateBlankBlock( long offsetInSource, int length, bool inactive )
  {
    BlockInfo bi = new BlockInfo
    {
      OffsetInSource  = offsetInSource,
      PlaintextLength = length
    };

    if (!inactive)
      bi.Payload = ZeroBlockPayload;

    return bi;
  }

  /// <summary>
  /// Clearing the checksum on the shared object makes IsBlank true for every BlockInfo that
  /// references it. Setting the empty payload then makes IsZero true.
  /// </summary>
  public void MakeZeroBlock()
  {
    SharedBlock.PlaintextChecksum = null;
    Payload                       = ZeroBlockPayload;
  }

  /// <summary>
  /// BlockShared calls this for its piggy-backed blocks, so the shared fields are not repeated once
  /// per block.
  /// </summary>
  public void RenderNonSharedTo( IDictionary<string, object> props )
  {
    props[ "OffsetInSource" ]    = OffsetInSource;
    props[ "Payload" ]           = Payload == null ? "null" : Payload.Length + " B";
    props[ "EncryptionIV" ]      = EncryptionIV;
    props[ "CompressedChecksum" ] = CompressedChecksum;
    props[ "IsInactive" ]        = IsInactive;
    props[ "IsZero" ]            = IsZero;
    props[ "IsBlankFragment" ]   = IsBlankFragment;
    props[ "SameAsPreviousVersion" ] = SameAsPreviousVersion;
    props[ "AlreadyEncountered" ] = AlreadyEncountered;
    props[ "NeedsTreatment" ]    = NeedsTreatment;
    props[ "LastUsed" ]          = LastUsed;
    props[ "SourceFileId" ]      = SourceFileId;
    props[ "IsCorrupt" ]         = IsCorrupt;
  }

  public virtual void RenderTo( IDictionary<string, object> props )
  {
    RenderNonSharedTo( props );
    SharedBlock?.RenderTo( props );
  }

  /// <summary>
  /// Orders by OffsetInSource alone, so two blocks at the same offset compare equal. A null
  /// argument sorts after this block.
  /// </summary>
  public int CompareTo( BlockInfo other )
  {
    if (other == null)
      return -1;
    
    if (OffsetInSource < other.OffsetInSource)
      return -1;

    if (OffsetInSource == other.OffsetInSource)
      return 0;

    return 1;
  }

}
}
