/*
 * Reader filters that pull data for a pipe from a full file, a seed, a dump file or the process's
 * source stream, and push it as byte arrays onto OutQueue for the filters that follow. Each nested
 * class follows one lifecycle. Initialize opens its streams and databases and fixes the mode.
 * DoWork enqueues buffers and sets BreakLoop when there is nothing left. Resume, where overridden,
 * seeks back to a restart offset, GetProgress reports bytes, and Cleanup closes what Initialize
 * opened. Treated data is fetched one whole block at a time from a PagingStream addressed by
 * plaintext offset, while plaintext is read directly from a file stream. Delta databases choose
 * which blocks incremental readers send, signature databases must end exactly at the plaintext
 * size, and an extents database records active areas for QCDA scans.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Providers.V6DT.Paging;
using DeltaDb = Lannoto.Providers.V6DT.Databases.Delta;
using ExtentsDb = Lannoto.Providers.V6DT.Databases.ActiveExtents;
using RestoreDb = Lannoto.Providers.V6DT.Databases.Restore;
using SignatureDb = Lannoto.Providers.V6DT.Databases.Signature;

namespace Lannoto.Providers.V6DT.Filters
{
  #region Local V6

  // ReSharper disable once InconsistentNaming
  class LocalRdReaders
  {
    #region Nested type: LocalRdFullReadShadowOrSeed

    /// <summary>
    /// Reads a whole file in one of two modes fixed by Initialize. In plaintext mode it defers to
    /// the plain reader it derives from. In treated mode it reads whole paging blocks addressed by
    /// plaintext offset. Initialize must run before DoWork or Cleanup, because both branch on
    /// plainText.
    /// </summary>
    public class LocalRdFullReadShadowOrSeed :  LocalSimpleReaders.LocalSimpleReadPlain
    {
      /// <summary>
      /// Only created in treated mode and null otherwise, which is why Cleanup closes it with a
      /// null-conditional call.
      /// </summary>
      PagingStream pagingStream;

      /// <summary>
      /// Set to true for the shadow full and incremental scan pipe types whatever the treatment;
      /// for every other pipe type it comes from the primary treatment.
      /// </summary>
      bool plainText;

      public LocalRdFullReadShadowOrSeed( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor ) 
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialising filter" );

        plainText = false;

        // Rd VolBackup, or rd DP with incremental fallback, can never be treated
        if( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupFullFromShadow
         || PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupIncrementalScanFile )
        {
          plainText = true;
        }
        else
        {
          plainText = Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext( ProcessDescriptor.Treatments.PrimaryTreatment );
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Plaintext set as: " + plainText );

        // Example of the check below: a last signature at offset 1000 with length 24 ends at 1024,
        // so the existing plaintext size must also be 1024. Any other size throws error 242 before
        // a stream is opened.
        if( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.ClientRdBackupFull )
        {
          // If the last signature is not the end of the file then we need to bail.
          using( var sigDatabase = new SignatureDb( ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, ProcessDescriptor.LogProvider ) )
          {
            sigDatabase.Open( true );
            var lastSig = sigDatabase.GetLastEntry();

            if( lastSig.Offset + lastSig.Length != ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext )
            {
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Last entry in signature database and size of full plain file don't match: " +
                "Full plain size = " + ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext + ", DB size = " + ( lastSig.Offset + lastSig.Length ).ToString( CultureInfo.InvariantCulture ) );

              throw new Exception( "ALTERR_DATA_FILTER_242" );
            }
          }
        }

        // In plaintext mode all opening is left to the base reader. In treated mode only the
        // paging stream is opened, and DoWork then reads through it alone.
        if( plainText )
        {
          base.Initialize();
        }
        else
        {
          // Only open paging stream and not a file stream since we use the paging database.
          pagingStream = new PagingStream(
            new PagingStreamConfiguration( ProcessDescriptor.FileNames.Source.TempFolder.PagingDb, true, false, false ),
            new CacheConfiguration(),
            PipeDescriptor.FilesToOpen.Source,
            ProcessDescriptor.LogProvider );
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised" );
      }

      /// <summary>
      /// Seeks the base Stream to the restart offset and stops with error 045 if the seek lands
      /// anywhere else. TotalBytesRead is reset because the treated DoWork uses it as the address
      /// of the next paging block.
      /// </summary>
      public override void Resume( long offset )
      {
        string method = MethodBase.GetCurrentMethod().Name;

        FilterTrace( method, "Resume on reader filter: rewinding to offset: " + offset );

        if( Stream.Seek( offset, SeekOrigin.Begin ) != offset )
        {
          throw new Exception( "ALTERR_DATA_FILTER_045|^|" + offset );
        }

        TotalBytesRead = offset;

        base.Resume( offset );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered filter cleanup..." );

        if( plainText )
        {
          base.Cleanup();
        }
        else
        {
          pagingStream?.Close();
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Cleanup complete." );
      }

      protected override int DoWork()
      {
        if( plainText )
        {
          return base.DoWork();
        }

        // ReadBlock takes a plaintext offset and returns the stored block, whose length can differ
        // from the plaintext it stands for. The offset therefore advances by the fixed BLOCK_FINE
        // and not by the buffer length. For example, after three blocks TotalBytesRead is 3 ×
        // BLOCK_FINE whatever the treated sizes were.
        WorkingBuffer = pagingStream.ReadBlock( TotalBytesRead );
        TotalBytesRead += Constant.BLOCK_FINE;

        OutQueue.Enqueue( WorkingBuffer );

        // The end test uses the plaintext size, so the last block can carry TotalBytesRead past
        // it. A size of 2.5 × BLOCK_FINE stops after the third block, with TotalBytesRead at 3 ×
        // BLOCK_FINE.
        if( TotalBytesRead >= ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext )
        {
          FilterTrace( "DoWork", "Breaking loop: Reached end of file at: " + TotalBytesRead );
          BreakLoop = true;
        }

        // The value returned is the treated length that was enqueued, not the plaintext distance
        // advanced.
        return WorkingBuffer.Length;
      }
    }

    #endregion

    #region Nested type: LocalRdFullReadStreamQcda

    /// <summary>
    /// Adds nothing to the absorb stream reader except its type. The base Initialize and DoWork
    /// compare GetType() with this class to choose a QCDA full scan. In that scan the extents
    /// database is opened without a previous database, changed blocks come from the CBT database,
    /// and gaps are filled with zeros. Only Resume is overridden.
    /// </summary>
    public class LocalRdFullReadStreamQcda : LocalRdIncAbsorbReadStream
    {
      public LocalRdFullReadStreamQcda( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor ) 
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Resume( long offset )
      {
        string method = MethodBase.GetCurrentMethod().Name;

        FilterTrace( method, "Resume on reader filter: rewinding to offset: " + offset );

        // A seek that lands anywhere but the requested offset ends the resume with error 046
        // rather than reading from the wrong place.
        if( Stream.Seek( offset, SeekOrigin.Begin ) != offset )
        {
          throw new Exception( "ALTERR_DATA_FILTER_046|^|" + offset );
        }

        base.Resume( offset );
      }
    }

    #endregion

    #region Nested type: LocalRdFullReadStreamAll

    /// <summary>
    /// Copies the whole source stream from byte 0 in chunks of FILE_BUFFER_LENGTH. It uses the
    /// stream and size already held by the process descriptor rather than opening its own. Progress
    /// is the byte offset reached.
    /// </summary>
    public class LocalRdFullReadStreamAll : ReaderFilter
    {
      /// <summary>
      /// Taken from the process descriptor in Initialize. This class has no Cleanup override of its
      /// own that closes it.
      /// </summary>
      protected Stream Stream;
      long maximumSize;

      long currentOffset;

      public LocalRdFullReadStreamAll( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor ) 
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialising filter" );

        Stream = ProcessDescriptor.Files.SourceStream;
        maximumSize = ProcessDescriptor.FileSizes.Source.StreamFileSize;
        currentOffset = 0;

        // Rewinds the shared stream so that a run that does not resume starts at byte 0, even if
        // the stream was read earlier.
        Stream.Seek( 0, SeekOrigin.Begin );
        
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised" );
      }

      public override void Resume( long offset )
      {
        string method = MethodBase.GetCurrentMethod().Name;

        FilterTrace( method, "Resume on reader filter: rewinding to offset: " + offset );

        if( Stream.Seek( offset, SeekOrigin.Begin ) != offset )
        {
          throw new Exception( "ALTERR_DATA_FILTER_047|^|" + offset );
        }

        // currentOffset follows the seek so that the remaining length in DoWork is counted from
        // the restart point.
        currentOffset = offset;

        base.Resume( offset );
      }

      public override long GetProgress()
      {
        return currentOffset;
      }

      protected override int DoWork()
      {
        // With an empty source this flag is set but the method carries on. The length below comes
        // out as 0, so an empty buffer is read and enqueued and the call returns 0.
        if( maximumSize == 0 )
        {
          // Nothing to do
          FilterTrace( "DoWork", "Breaking loop: nothing to read." );
          BreakLoop = true;
        }

        // The chunk is FILE_BUFFER_LENGTH while that much remains, otherwise the remainder. A size
        // of 2.5 × FILE_BUFFER_LENGTH gives two full chunks and then a half chunk. After the half
        // chunk currentOffset equals maximumSize and the loop is told to stop.
        long length = ( maximumSize - currentOffset >= Constant.FILE_BUFFER_LENGTH ) ? Constant.FILE_BUFFER_LENGTH : ( maximumSize - currentOffset );
        // WorkingBuffer is assigned inside the argument list before WorkingBuffer.Length is read,
        // because C# evaluates arguments left to right. The count is therefore the length of the
        // new buffer.
        int read = Stream.Read( WorkingBuffer = new byte[length], 0, WorkingBuffer.Length );

        // A short read is not retried; it ends the run with error 048 and carries both counts in
        // the inner exception.
        if( WorkingBuffer.Length != read )
        {
          throw new Exception( "ALTERR_DATA_FILTER_048",
            new Exception( "Expected to read: " + WorkingBuffer.Length + " bytes, but read: " + read ) );
        }

        OutQueue.Enqueue( WorkingBuffer );

        currentOffset += read;

        if( currentOffset >= maximumSize )
        {
          FilterTrace( "DoWork", "Breaking loop: Reached end of file at: " + currentOffset );
          BreakLoop = true;
        }

        return read;
      }
    }

    #endregion

    #region Nested type: LocalRdIncDeltaReadSeed

    /// <summary>
    /// Sends the seed blocks named by a delta database, for either the primary copy (the
    /// LocalRdBackupIncrementalDelta pipe) or the offsite copy. When the source has shrunk below
    /// the seed, it then appends the seed's remaining blocks and records them in the same delta
    /// database. All of this happens in one DoWork call, which sets BreakLoop before it returns.
    /// </summary>
    public class LocalRdIncDeltaReadSeed : ReaderFilter
    {
      /// <summary>
      /// Holds a PagingStream in treated mode or a plain file stream otherwise. The treated
      /// branches only read through it when it is a PagingStream.
      /// </summary>
      AltFileStream stream;

      /// <summary>
      /// treated is true for every offsite run, and for a primary run whose primary treatment is
      /// not plaintext. primaryBackup selects the primary or offsite databases and sizes
      /// throughout.
      /// </summary>
      bool treated;
      bool primaryBackup;

      /// <summary>
      /// Position of the plain file stream, used to turn absolute offsets into relative seeks. It
      /// is not used in treated mode.
      /// </summary>
      long currentOffset;
      /// <summary>
      /// Plaintext size of the seed, taken from the primary or offsite sizes. It bounds both the
      /// delta pass and the appending pass.
      /// </summary>
      long seedLength;

      /// <summary>
      /// The real count adds the length of each buffer actually enqueued, headers included. The
      /// theoretical count adds the plaintext bytes those buffers stand for. GetProgress chooses
      /// between them with ProgressTheoreticalBytes.
      /// </summary>
      long realTotalBytesRead;
      long theoreticalTotalBytesRead;

      public LocalRdIncDeltaReadSeed( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor )
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        string method = MethodBase.GetCurrentMethod().Name;

        FilterTrace( method, "Initialising filter" );

        currentOffset = 0;
        primaryBackup = ( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupIncrementalDelta );

        // Example: an offsite pipe makes primaryBackup false, so treated is true whatever the
        // treatment. A primary pipe with a plaintext primary treatment makes it false, and the
        // seed is read as plain file bytes.
        treated = ( !primaryBackup || !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext( ProcessDescriptor.Treatments.PrimaryTreatment ) );

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Treated set as: " + treated );

        if( treated )
        {
          // Only open paging stream and not a file stream since we use the paging database.
          var pagingDatabase = primaryBackup ? ProcessDescriptor.FileNames.Source.TempFolder.PagingDb : ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb;
          stream = new PagingStream(
            new PagingStreamConfiguration( pagingDatabase, true, false, false ),
            new CacheConfiguration(),
            PipeDescriptor.FilesToOpen.Source,
            ProcessDescriptor.LogProvider );
        }
        else
        {
          stream = new AltFileStream( PipeDescriptor.FilesToOpen.Source, AltFileStream.OpenMode.OpenForReadAfterFilterDoesOwnWrite, ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions );
        }

        // The seed length and the signature database follow the same primary/offsite choice as the
        // paging database, so all three describe the same copy.
        seedLength = primaryBackup ? ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext : ProcessDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext;
        FilterTrace( method, "Seed length = " + seedLength );

        using( var sigDatabase = new SignatureDb( primaryBackup ? ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed : ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb, ProcessDescriptor.LogProvider ) )
        {
          sigDatabase.Open( true );

          var lastSig = sigDatabase.GetLastEntry();

          // The last signature must end exactly at seedLength. Otherwise error 242 is thrown from
          // Initialize and no block is read.
          if( lastSig.Offset + lastSig.Length != seedLength )
          {
            FilterTrace( method, "Last entry in signature database and size of full plain file don't match: " +
              "Full plain size = " + seedLength + ", DB size = " + ( lastSig.Offset + lastSig.Length ).ToString( CultureInfo.InvariantCulture ) );

            throw new Exception( "ALTERR_DATA_FILTER_242" );
          }
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised." );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered filter cleanup..." );
        stream?.Close();
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Cleanup complete." );
      }

      public override long GetProgress()
      {
        if( PipeDescriptor.ProgressTheoreticalBytes == false )
        {
          return realTotalBytesRead;
        }
        return theoreticalTotalBytesRead;
      }

      /// <summary>
      /// Walks the delta entries in the order LoopDelta yields them, reads each entry's block from
      /// the seed and enqueues it. It returns the plaintext end of the last block handled, which
      /// DoWork treats as the length already sent. It returns 0 if the first entry already lies at
      /// or beyond seedLength, or if there are no entries.
      /// </summary>
      long ProcessSeedWithCurrentDatabase()
      {
        string method = MethodBase.GetCurrentMethod().Name;
        string databaseFile = ( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupIncrementalDelta ) ?
          ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain : ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlainS8;

        FilterTrace( method, "Processing seed with current database: " + databaseFile );

        long previousOffset = 0;

        using( var deltaDatabase = new DeltaDb( databaseFile ) )
        {
          deltaDatabase.Open( true );

          FilterTrace( "DoWork", "Opened delta DB input" );

          // The tail entry supplies the length used at its own offset. Once that offset has been
          // processed, any further entry below seedLength raises error 028, so the tail must come
          // last.
          var tailEntry = deltaDatabase.GetTailEntry();
          bool hitTail = false;

          FilterTrace( "DoWork", "Got tail entry: " + tailEntry.OrigOffset + ", length " + tailEntry.OrigLength );

          foreach( var entry in deltaDatabase.LoopDelta() )
          {
            // Exit if backed up more than we have
            if( entry.OrigOffset >= seedLength )
            {
              FilterTrace( method, "Breaking loop because " + entry.OrigOffset + " is greater or equal to " + seedLength );
              break;
            }

            // Exit if there is more data after the tail
            if( hitTail )
            {
              FilterTrace( "DoWork", "Hit tail with more data remaining! - original offset = " + entry.OrigOffset );
              throw new Exception( "ALTERR_DATA_FILTER_028|^|" + PipeDescriptor.FilesToOpen.Source );
            }

            // hitTail is set after the check above, so the tail entry itself passes and only an
            // entry after it fails. Example: with the tail at 4 × BLOCK_FINE and OrigLength 100,
            // that entry reads 100 bytes and every other entry uses its own length.
            hitTail = ( entry.OrigOffset == tailEntry.OrigOffset );
            int readLength = hitTail ? tailEntry.OrigLength : entry.OrigLength;

            // Treated seed file
            if( treated )
            {
              if( stream is PagingStream pagingStream )
              {
                // Treated data is fetched as a whole stored block by plaintext offset, so no seek
                // state is kept in this branch.
                WorkingBuffer = pagingStream.ReadBlock( entry.OrigOffset );
              }

              if( WorkingBuffer.Length <= 4 )
              {
                FilterTrace( "DoWork", "CANNOT LOAD PAGING STREAM ENTRTY FOR OFFSET: " + entry.OrigOffset );
              }

              // Layout of a treated block: the first four bytes hold the treated payload length
              // and the next four the plaintext length. The buffer must be the treated length plus
              // 8 or plus 12 bytes; a treated length of 500 allows 508 or 512. The plaintext
              // length in the header must equal the length expected for the entry, or error 039 is
              // raised.
              int treatedLength = BitConverter.ToInt32( WorkingBuffer, 0 );
              int origLength = BitConverter.ToInt32( WorkingBuffer, 4 );

              Enforce.Condition( WorkingBuffer.Length == ( treatedLength + 8 ) || WorkingBuffer.Length == ( treatedLength + 12 ),
                "ALTERR_DATA_FILTER_038|^|" + PipeDescriptor.FilesToOpen.Source + 
                "|^|Bytes read = " + WorkingBuffer.Length +
                ", expected length = " + treatedLength +
                ", original offset = " + entry.OrigOffset);

              Enforce.Condition( readLength == origLength,
                "ALTERR_DATA_FILTER_039|^|" + PipeDescriptor.FilesToOpen.Source +
                "|^|Original length expected = " + readLength +
                ", original length in header = " + origLength +
                ", original offset = " + entry.OrigOffset );

            }
            else
            {
              // Seek to starting point if required
              if( currentOffset != entry.OrigOffset )
              {
                // Relative seek from the tracked position, and the value Seek returns becomes the
                // new currentOffset. For example, a tracked position of 4096 and an entry at 12288
                // give a move of +8192.
                currentOffset = stream.Seek( entry.OrigOffset - currentOffset, SeekOrigin.Current );
              }

              // Read in bytes
              int read = stream.Read( WorkingBuffer = new byte[readLength], 0, readLength );

              if( read != readLength )
              {
                throw new Exception( "ALTERR_FILTER_201|^|" + PipeDescriptor.FilesToOpen.Source );
              }

              currentOffset += read;
            }

            // The real count adds the stored buffer size and the theoretical count adds
            // readLength; the two are equal for plain reads.
            realTotalBytesRead += WorkingBuffer.Length;
            theoreticalTotalBytesRead += readLength;

            // previousOffset is overwritten on every entry, so the return value is the end of the
            // last entry processed.
            previousOffset = ( entry.OrigOffset + readLength );

            OutQueue.Enqueue( WorkingBuffer );

            // Abort throws at once. AbandonReaderFilter only leaves the loop, and the offset
            // returned then covers the blocks enqueued so far.
            if( ProcessDescriptor.Control.Abort )
            {
              throw new OperationCanceledException( "ABORTED" );
            }

            if( AbandonReaderFilter )
            {
              break;
            }
          }
        }

        FilterTrace( method, "Finished processing seed with current database." );

        return previousOffset;
      }

      /// <summary>
      /// Runs the delta pass first, and only then decides whether the seed's tail beyond the source
      /// still has to be sent.
      /// </summary>
      protected override int DoWork()
      {
        // Server side, Source is actually the shadow at ALL times - outside of freezes that is - but this is overidden by the size specified in the handshake
        long sourceLength = ProcessDescriptor.WcfOptions.ServerSide ?
          ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext : ProcessDescriptor.FileSizes.Source.CommonSourceFileSize;

        FilterTrace( "DoWork", "Source length = " + sourceLength + ", seed length = " + seedLength );

        // Backup blocks and record maximum backed up length
        long backedUpLength = ProcessSeedWithCurrentDatabase();

        // Cases 5/7 apply only when the source and the data sent so far are both shorter than the
        // seed. Blocks from the larger of backedUpLength and sourceLength up to seedLength are
        // then appended.
        if( ( sourceLength < seedLength ) && ( backedUpLength < seedLength ) )
        {
          // BACKUP (if source > seed):
          // Since full is not quicker, we backup up to whichever length source is
          FilterTrace( "DoWork", "Proceeding with case 5/7. Source/Seed lengths = " + sourceLength + "/" + seedLength +
            ", last seed position = " + backedUpLength );

          if( backedUpLength < sourceLength )
          {
            FilterTrace( "DoWork", "Last seed position is currently: " + backedUpLength + ", adjusting to: " + sourceLength );
            backedUpLength = sourceLength;
          }

          // Opens the same delta database path as ProcessSeedWithCurrentDatabase, this time to
          // record each appended block with Write.
          using( var deltaDatabase = new DeltaDb( ( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupIncrementalDelta ) ? ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain : ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlainS8 ) )
          {
            deltaDatabase.Open( true );

            FilterTrace( "DoWork", "Opened delta database: " + deltaDatabase );

            bool foundTail = false;

            // Example: seed 3.5 × BLOCK_FINE, start 2 × BLOCK_FINE. The first pass reads
            // BLOCK_FINE. The second pass at 3 × BLOCK_FINE gets 0.5 × BLOCK_FINE and sets
            // foundTail. backedUpLength then reaches seedLength and the loop ends. A further pass
            // after a short block would throw error 781.
            while( backedUpLength < seedLength )
            {
              if( foundTail )
              {
                FilterTrace( "DoWork", "Case 7: The tail block should only be at the end. Seed length = " + seedLength );
                throw new Exception( "ALTERR_FILTER_781|^|" + PipeDescriptor.FilesToOpen.Source );
              }

              // The length is BLOCK_FINE unless that would pass seedLength, and any shorter length
              // marks the tail. The cast to int only applies to a remainder below BLOCK_FINE.
              int length = ( ( backedUpLength + Constant.BLOCK_FINE ) > seedLength ) ? ( int ) ( seedLength - backedUpLength ) : Constant.BLOCK_FINE;
              foundTail = ( length != Constant.BLOCK_FINE );

              // Each appended block is written to the delta database at its plaintext offset with
              // its length before it is read; the other two arguments are passed as 0.
              deltaDatabase.Write( backedUpLength, 0, length, 0 );

              if( treated )
              {
                if( stream is PagingStream pagingStream )
                {
                  WorkingBuffer = pagingStream.ReadBlock( backedUpLength );
                }

                // The same header rules as in the delta pass, reported with errors 338 and 339 so
                // the two passes can be told apart.
                int treatedLength = BitConverter.ToInt32( WorkingBuffer, 0 );
                int origLength = BitConverter.ToInt32( WorkingBuffer, 4 );

                Enforce.Condition( WorkingBuffer.Length == ( treatedLength + 8 ) || WorkingBuffer.Length == ( treatedLength + 12 ), 
                  "ALTERR_DATA_FILTER_338|^|" + PipeDescriptor.FilesToOpen.Source +
                  "|^|Bytes read = " + WorkingBuffer.Length +
                  ", expected length = " + treatedLength +
                  ", original offset = " + backedUpLength );

                Enforce.Condition( length == origLength,
                  "ALTERR_DATA_FILTER_339|^|" + PipeDescriptor.FilesToOpen.Source +
                  "|^|Original length expected = " + length +
                  ", original length in header = " + origLength +
                  ", original offset = " + backedUpLength );

                // Here the theoretical count is added inside each branch, using the header length
                // for treated blocks and the bytes read for plain blocks.
                theoreticalTotalBytesRead += origLength;
              }
              else
              {
                // Seek to starting point if required
                if( currentOffset != backedUpLength )
                {
                  // Relative seek as in the delta pass. After a full block the position already
                  // equals the next start, so consecutive blocks need no seek.
                  currentOffset = stream.Seek( backedUpLength - currentOffset, SeekOrigin.Current );
                }

                // Read in bytes
                int read = stream.Read( WorkingBuffer = new byte[length], 0, length );

                if( read != length )
                {
                  throw new Exception( "ALTERR_FILTER_411|^|" + PipeDescriptor.FilesToOpen.Source );
                }

                currentOffset += read;

                theoreticalTotalBytesRead += read;
              }

              realTotalBytesRead += WorkingBuffer.Length;

              OutQueue.Enqueue( WorkingBuffer );

              if( ProcessDescriptor.Control.Abort )
              {
                throw new OperationCanceledException( "ABORTED" );
              }

              if( AbandonReaderFilter )
              {
                break;
              }

              // backedUpLength advances only after the abandon check. On abandon, the last block
              // has been recorded and enqueued, and the loop then exits.
              backedUpLength += length;
            }
          }
        }

        FilterTrace( "DoWork", "Exiting local delta read seed." );

        // The loop is ended whichever branches ran. The return value 0 does not reflect the bytes
        // enqueued; those are reported by GetProgress.
        BreakLoop = true;
        return 0;
      }
    }

    #endregion

    #region Nested type: LocalRdIncAbsorbReadShadowOrSeed

    /// <summary>
    /// Enqueues every block listed in the source plain delta database. The blocks come from the
    /// paging database when treated, or from the source file otherwise. The walk stops at the first
    /// entry at or beyond the opened stream's length, and one DoWork call does all the work.
    /// </summary>
    public class LocalRdIncAbsorbReadShadowOrSeed : ReaderFilter
    {
      AltFileStream stream;

      // treated only available when backing up from source
      bool treated;
      bool primaryBackup;

      long currentOffset;
      long maximumSize;

      long realTotalBytesRead;
      long theoreticalTotalBytesRead;

      public LocalRdIncAbsorbReadShadowOrSeed( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor )
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialising filter" );

        currentOffset = 0;

        // Incremental absorb: We can get here from local backup, local restore, or client-side DP. In all of these cases we can be in the plaintext-primary case.
        // Local backup, local restore on server: IF primary-only-backup, use source as primary.
        primaryBackup = ( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile )
                      || ( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile );

        // On client side, when _not_ sending plaintext, however Treated can be up or down when the "primary-only" flag is off
        treated = ( !primaryBackup && !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext( ProcessDescriptor.Treatments.PrimaryTreatment ) );

        // Example: both absorb file pipe types make primaryBackup true, so treated is false even
        // when the primary treatment is not plaintext. For any other pipe, treated is true exactly
        // when the primary treatment is not plaintext.
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Treated set as: " + treated );

        // Check dump file is up to date - i.e.
        if( PipeDescriptor.PipeType == Pipes.PipeProperties.PipeType.ClientRdBackupIncrementalDump )
        {
          // Last sig in the primary db should have an offset/length that matches the size of the primary so that absorb will work OK.
          using( var sigDatabase = new SignatureDb( ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, ProcessDescriptor.LogProvider ) )
          {
            // For the dump pipe the seed signature database must end exactly at the existing
            // primary plaintext size, or error 242 is raised.
            sigDatabase.Open( true );
            var lastSig = sigDatabase.GetLastEntry();

            // Size of file should be equal to the last sig.
            if( lastSig.Offset + lastSig.Length != ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext )
            {
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Last entry in signature database and size of full plain file don't match: " +
                "Full plain size = " + ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext + ", DB size = " + ( lastSig.Offset + lastSig.Length ).ToString( CultureInfo.InvariantCulture ) );

              throw new Exception( "ALTERR_DATA_FILTER_242" );
            }
          }
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Opening stream..." );

        if( treated )
        {
          // Only open paging stream and not a file stream since we use the paging database.
          stream = new PagingStream(
            new PagingStreamConfiguration( ProcessDescriptor.FileNames.Source.TempFolder.PagingDb, true, false, false ),
            new CacheConfiguration(),
            PipeDescriptor.FilesToOpen.Source,
            ProcessDescriptor.LogProvider );
        }
        else
        {
          stream = new AltFileStream( PipeDescriptor.FilesToOpen.Source, AltFileStream.OpenMode.OpenForReadAfterFilterDoesOwnWrite, ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions );
        }

        // maximumSize is the Length of whichever stream was opened, so in treated mode it is
        // whatever the paging stream reports.
        maximumSize = stream.Length;

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Maximum size set at: " + maximumSize );
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised" );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered filter cleanup..." );

        stream?.Close();

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Cleanup complete." );
      }

      public override long GetProgress()
      {
        if( PipeDescriptor.ProgressTheoreticalBytes == false )
        {
          return realTotalBytesRead;
        }
        return theoreticalTotalBytesRead;
      }

      protected override int DoWork()
      {
        using( var deltaDatabase = new DeltaDb( ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain ) )
        {
          deltaDatabase.Open( true );

          foreach( var entry in deltaDatabase.LoopDelta() )
          {
            // The loop stops at the first entry at or beyond maximumSize rather than skipping it.
            if( entry.OrigOffset >= maximumSize )
            {
              break;
            }

            if( treated )
            {
              // Treated blocks are fetched whole by plaintext offset, so currentOffset is not used
              // in this branch.
              if( stream is PagingStream pagingStream ) 
                WorkingBuffer = pagingStream.ReadBlock( entry.OrigOffset );
            }
            else
            {
              // Paging Read Primary and Read Offsite are NOT treated
              // Seek to starting point if required
              currentOffset = stream.Seek( entry.OrigOffset - currentOffset, SeekOrigin.Current );

              // Read in bytes
              int read = stream.Read( WorkingBuffer = new byte[entry.OrigLength], 0, entry.OrigLength );

              // A relative seek is issued for every plain entry, even a zero move when the entry
              // starts at currentOffset. A read shorter than OrigLength raises error 412. After a
              // full read, currentOffset is OrigOffset plus OrigLength, the base for the next
              // seek.
              if( read != entry.OrigLength )
              {
                throw new Exception( "ALTERR_FILTER_412|^|" + PipeDescriptor.FilesToOpen.Source );
              }

              currentOffset += read;
            }

            // The real count adds the stored buffer size and the theoretical count adds the
            // plaintext length of the entry.
            realTotalBytesRead += WorkingBuffer.Length;
            theoreticalTotalBytesRead += entry.OrigLength;

            OutQueue.Enqueue( WorkingBuffer );

            if( ProcessDescriptor.Control.Abort )
            {
              throw new OperationCanceledException( "ABORTED" );
            }

            if( AbandonReaderFilter )
            {
              break;
            }
          }
        }

        BreakLoop = true;
        return 0;
      }
    }

    #endregion

    #region Nested type: LocalRdIncAbsorbReadStream

    /// <summary>
    /// Reads the changed areas named by a delta database from the process's source stream.
    /// Contiguous entries are merged into runs, and each run is read at once and then split into
    /// pieces of at most BLOCK_FINE. For a QCDA full scan, the gaps between runs are filled with
    /// zeros so the output covers the whole stream. When an extents database is open, every block
    /// offset is added to it, and Cleanup stores the total extent length.
    /// </summary>
    public class LocalRdIncAbsorbReadStream :  ReaderFilter
    {
      /// <summary>
      /// Borrowed from the process descriptor rather than opened here.
      /// </summary>
      protected Stream Stream;

      // For QCDA
      ExtentsDb activeExtents;

      /// <summary>
      /// Stream size from the descriptor. Entries at or beyond it end the walk, and QCDA zero
      /// filling stops here.
      /// </summary>
      long maximumSize;
      /// <summary>
      /// Counts bytes read plus zero bytes represented; it is the value GetProgress reports.
      /// </summary>
      long totalBytesRead;

      // Block refactoring
      int sequentialBytes;
      /// <summary>
      /// Start of the pending run that has not been read yet; sequentialBytes is its length.
      /// </summary>
      long currentOffset;
      /// <summary>
      /// Where the stream is taken to be after the last read. It lets a run that starts exactly
      /// there skip the seek.
      /// </summary>
      long caretPosition;

      // readstream
      long zerosPumped;

      public LocalRdIncAbsorbReadStream( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor ) 
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialising filter" );

        // Open source directly - do not use entry function, because direct calls to Open break in the loopback, since both sides behave as the client
        Stream = ProcessDescriptor.Files.SourceStream;

        // Size of stream is returned after opening the file.
        maximumSize = ProcessDescriptor.FileSizes.Source.StreamFileSize;

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Maximum size set at: " + maximumSize );

        // CBT with QCDA support: the extents database is opened and needs a previous extents
        // database. An existing saved file is used if there is one. Otherwise one is built from
        // the all-active CBT database if that exists. If neither exists, extents are dropped for
        // this run.
        if( ProcessDescriptor.Options.IncrementalCbt && ProcessDescriptor.Options.QcdaSupported )
        {
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Using extents database because process is a CBT process and active disk areas are supported" );
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Opening extents DB" );

          activeExtents = new ExtentsDb( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, ProcessDescriptor.LogProvider );
          activeExtents.Open( false );

          FilterTrace( MethodBase.GetCurrentMethod().Name, "Assigning previous extents DB" );

          if( !FileOp.Exists( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious ) )
          {
            if( FileOp.Exists( ProcessDescriptor.CbtDatabaseAllActive ) )
            {
              // Synthetically create this
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Assigning injected active areas path:" );
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Synthetically created previous file: " + ProcessDescriptor.CbtDatabaseAllActive );
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Assigning injected active areas path:" + ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious );

              int changedExtents = 0;
              // The synthetic previous database gets one AddBlock per entry of the all-active
              // delta database, keyed only by OrigOffset. changedExtents counts them for the
              // trace.
              using( var previousDatabase = new DeltaDb( ProcessDescriptor.CbtDatabaseAllActive, ProcessDescriptor.LogProvider ) )
              {
                using( var extentsDatabase = new ExtentsDb( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious ) )
                {
                  previousDatabase.Open( true );
                  extentsDatabase.Open( false );

                  foreach( var entry in previousDatabase.LoopDelta() )
                  {
                    extentsDatabase.AddBlock( entry.OrigOffset );
                    changedExtents++;
                  }
                }
              }

              FilterTrace( MethodBase.GetCurrentMethod().Name, "Done. Change count = " + changedExtents );

              activeExtents.SetPreviousDatabase( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious );
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Set previous database OK" );
            }
            else
            {
              // Not available this time
              FilterTrace( MethodBase.GetCurrentMethod().Name, "Neither previous file nor synthetic previous file is there - must be that Active disk areas is currently not available although supported." );
              activeExtents.Dispose(); // Opened above

              // Delay and delete the DB
              Thread.Sleep( 500 );
              // After disposing, a 500 ms pause comes before the delete. With activeExtents null,
              // DoWork records no blocks and Cleanup skips the extent total.
              FileOp.SafeDelete( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, true );
              activeExtents = null;
            }
          }
          else
          {
            FilterTrace( MethodBase.GetCurrentMethod().Name, "Assigning previous extents DB as exising file: " + ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious );

            // Use the file that was already saved
            activeExtents.SetPreviousDatabase( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious );
            FilterTrace( MethodBase.GetCurrentMethod().Name, "Set previous database OK" );
          }
        }
        else if( ProcessDescriptor.Options.QcdaSupported && GetType() == typeof( LocalRdFullReadStreamQcda ) )
        {
          // A QCDA full scan without CBT opens the extents database with no previous database.
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Scanning full stream - use extents in scanning stage" );
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Opening extents DB" );

          activeExtents = new ExtentsDb( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, ProcessDescriptor.LogProvider );
          activeExtents.Open( false );
        }

        // Resets the run state. caretPosition 0 matches the rewind to 0 at the start of DoWork.
        sequentialBytes = 0;
        caretPosition = 0;
        currentOffset = 0;
        zerosPumped = 0;

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised" );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered cleanup" );

        if( activeExtents != null )
        {
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Completing extents" );

          // The extents are completed and disposed first, and after the pause the database is
          // reopened only to sum the extent lengths into RestoreVersionSizeActive.
          activeExtents.CompleteExtents();

          FilterTrace( MethodBase.GetCurrentMethod().Name, "Disposing extents DB" );

          activeExtents.Dispose();

          // Delay before reopening (WFN syncronisation - i.e. asyncronous file system committing)
          Thread.Sleep( 500 );

          using( var databaseAfterCompletion = new ExtentsDb( ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, ProcessDescriptor.LogProvider ) )
          {
            databaseAfterCompletion.Open( true );
            FilterTrace( MethodBase.GetCurrentMethod().Name, "Getting total extent length" );

            // Set S1_RESTORE_VERSION_LENGTH_ACTIVE in txn file - 
            ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive = databaseAfterCompletion.GetTotalExtentLength();

            FilterTrace( MethodBase.GetCurrentMethod().Name, "Set extents at: " + ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive );
          }
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Exiting cleanup" );
        // The base cleanup runs whether or not an extents database was used.
        base.Cleanup();
      }

      public override long GetProgress()
      {
        return totalBytesRead;
      }

      /// <summary>
      /// Reads the pending run from currentOffset for sequentialBytes in one read, then enqueues
      /// copies of at most BLOCK_FINE. It does not clear sequentialBytes or move currentOffset;
      /// callers reset both.
      /// </summary>
      void ReadSequentialBytes()
      {
        // An empty run does nothing. This is the case at the first entry and when no entry was
        // merged yet.
        if( sequentialBytes == 0 )
        {
          return;
        }

        // Seek to starting point if required
        if( caretPosition != currentOffset )
        {
          // A seek happens only when the run does not start where the last read ended. A run cut
          // at FILE_BUFFER_LENGTH is followed by one starting at the caret, so that one reads
          // without seeking.
          caretPosition = Stream.Seek( currentOffset, SeekOrigin.Begin );
        }

        // Read in bytes
        int read = Stream.Read( WorkingBuffer = new byte[sequentialBytes], 0, sequentialBytes );

        if( read != sequentialBytes )
        {
          throw new Exception( "ALTERR_FILTER_413",
            new Exception( "Tried to read: " + sequentialBytes + " bytes, but read " + read ) );
        }

        caretPosition += read;
        totalBytesRead += read;

        // Split into blocks of at most BLOCK_FINE in size.
        int bytesWritten = 0;
        // Splitting example: a run of 2.5 × BLOCK_FINE enqueues BLOCK_FINE, BLOCK_FINE and 0.5 ×
        // BLOCK_FINE, in stream order.
        while( bytesWritten < WorkingBuffer.Length )
        {
          var temp = new byte[Math.Min( Constant.BLOCK_FINE, WorkingBuffer.Length - bytesWritten )];
          Buffer.BlockCopy( WorkingBuffer, bytesWritten, temp, 0, temp.Length );

          bytesWritten += temp.Length;

          OutQueue.Enqueue( temp );
        }
      }

      /// <summary>
      /// Enqueues items that stand for length zero bytes, in one of two forms chosen by
      /// incremental. Both forms add the full zero count to the counters.
      /// </summary>
      void PumpZerosToQueue( long length, bool incremental = false )
      {
        long written = 0;
        while( written < length )
        {
          byte[] temp = null;
          int tempLength;

          if( incremental )
          {
            // Incremental form: real zero-filled arrays of up to FILE_BUFFER_LENGTH each.
            temp = new byte[Math.Min( Constant.FILE_BUFFER_LENGTH, length - written )];
            tempLength = temp.Length;
          }
          else
          {
            // Full form: each item is a 4-byte int array holding a count of at most BLOCK_FINE.
            // Example: 2.5 × BLOCK_FINE gives three 4-byte items holding BLOCK_FINE, BLOCK_FINE
            // and 0.5 × BLOCK_FINE.
            tempLength = ( int ) Math.Min( Constant.BLOCK_FINE, length - written );
            temp = BitConverter.GetBytes( tempLength ); // Only need the length to know how many zeros to write out.
          }

          OutQueue.Enqueue( temp );

          written += tempLength;
          // The counters add the zero count represented, not the size of the array enqueued.
          zerosPumped += tempLength;
          totalBytesRead += tempLength;
        }
      }

      /// <summary>
      /// Does the whole walk in one call, then ends the loop and returns 0.
      /// </summary>
      protected override int DoWork()
      {
        // There are 2 circumstances in which we need to prefill the VMDK with zeros - QCDA on full and "include unused disk" flag on full BVA only.
        // Both only on client side.
        bool qcdaScan = ( GetType() == typeof( LocalRdFullReadStreamQcda ) );
        // A QCDA scan walks the CBT database; every other use walks the source plain delta
        // database.
        string dataBasePath = qcdaScan ? ProcessDescriptor.CbtDatabase : ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain;

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Scanning all active areas: " + qcdaScan );
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Delta DB to use: " + dataBasePath );

        using( var deltaDatabase = new DeltaDb( dataBasePath ) )
        {
          deltaDatabase.Open( true );

          // Rewinds the source so that the caret, reset to 0 in Initialize, matches the real
          // position.
          Stream.Seek( 0, SeekOrigin.Begin );

          bool foundChangedBlocks = false;

          // Runs are built in the order LoopDelta yields the entries, and each offset is added to
          // the extents database before the run logic.
          foreach( var entry in deltaDatabase.LoopDelta() )
          {
            foundChangedBlocks = true;

            if( activeExtents != null )
            {
              activeExtents.AddBlock( entry.OrigOffset );
            }

            // If the new block starts where the old one ended, and the old one is small enough, then amalgamate them. Otherwise ReadSequentialBytes() and start afresh
            if( ( entry.OrigOffset != ( currentOffset + sequentialBytes ) ) || ( sequentialBytes >= Constant.FILE_BUFFER_LENGTH ) || ( entry.OrigOffset >= maximumSize ) )
            {
              // Example with B = BLOCK_FINE and entries at 0, B and 3B, each of length B. The
              // entry at 0 merges into the empty run, and the entry at B extends it to 2B. The
              // entry at 3B flushes 2B bytes from 0; a QCDA scan then pumps B zeros before
              // starting a new run at 3B.
              ReadSequentialBytes();

              // If readfull, pump zeros
              if( qcdaScan )
              {
                // The gap runs from the end of the previous run to the new entry, and at the first
                // entry it runs from 0. The full form of zeros is used only for full backups.
                if( entry.OrigOffset != ( currentOffset + sequentialBytes ) )
                {
                  PumpZerosToQueue( entry.OrigOffset - ( currentOffset + sequentialBytes ), !ProcessDescriptor.Options.FullBackup );
                }
              }

              currentOffset = entry.OrigOffset;
              // The new run is set before the end-of-stream check, so an entry beyond the end
              // clears the pending run before leaving the loop.
              sequentialBytes = entry.OrigLength;

              // Guard: if reading zeros causes a change past the end of file, stop the loop.
              if( entry.OrigOffset >= maximumSize )
              {
                // Clearing the run here means the final flush after the loop reads nothing.
                sequentialBytes = 0;
                FilterTrace( "DoWork", "Breaking loop because original offset of " + entry.OrigOffset + " is greater or equal to max size of " + maximumSize );
                break;
              }
            }
            else
            {
              // A contiguous entry lengthens the run. Once the run reaches FILE_BUFFER_LENGTH, the
              // next entry starts a new run even if it is contiguous.
              sequentialBytes += entry.OrigLength;
            }

            if( ProcessDescriptor.Control.Abort )
            {
              throw new OperationCanceledException( "ABORTED" );
            }

            if( AbandonReaderFilter )
            {
              break;
            }
          }

          FilterTrace( "DoWork", "Finished processing database" );

          // Guard: reading zeros could mean we overran the file
          if( foundChangedBlocks )
          {
            // Flushes the last run, then, for a QCDA scan, represents the rest of the stream as
            // zeros. For example, a last run ending at 6 × BLOCK_FINE on an 8 × BLOCK_FINE stream
            // pumps 2 × BLOCK_FINE zeros.
            FilterTrace( "DoWork", "Processing last set of " + sequentialBytes + " sequential bytes" );

            ReadSequentialBytes();

            if( qcdaScan && ( currentOffset + sequentialBytes < maximumSize ) )
            {
              FilterTrace( "DoWork", "Pumping last " + ( maximumSize - ( currentOffset + sequentialBytes ) ) + " zeros" );

              PumpZerosToQueue( maximumSize - ( currentOffset + sequentialBytes ), !ProcessDescriptor.Options.FullBackup );
            }
          }
          else
          {
            // No entries: a full backup sends the whole stream as zero counts, and any other run
            // enqueues nothing.
            if( ProcessDescriptor.Options.FullBackup )
            {
              FilterTrace( "DoWork", "No active areas on first backup - must be an empty vmdk - pumping in " + maximumSize + " zeros..." );
              PumpZerosToQueue( maximumSize );
              FilterTrace( "DoWork", "Done" );
            }
          }
        }

        BreakLoop = true;

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Total zeros pumped = " + zerosPumped );

        return 0;
      }
    }

    #endregion

    #region Nested type: LocalRdIncTransferReadDump

    /// <summary>
    /// Reads treated blocks back to back from a dump file, one per entry of the combined offsite
    /// delta database. Because it never seeks, the file must hold the blocks in exactly the order
    /// LoopDelta yields the entries.
    /// </summary>
    public class LocalRdIncTransferReadDump : ReaderFilter
    {
      // NOTE: I do not use the paging stream here. Since all these treated files are going to be processed
      // in series the benefits of caching are small and can be overshadowed by the overhead of going through
      // the sql database.
      // Therefore we open and require a file stream.

      DeltaDb deltaDatabase;
      AltFileStream stream;

      long realTotalBytesRead;
      long theoreticalTotalBytesRead;

      public LocalRdIncTransferReadDump( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor )
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialising filter" );

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Opening stream..." );
        stream = new AltFileStream( PipeDescriptor.FilesToOpen.Source, AltFileStream.OpenMode.OpenForReadExisting, ProcessDescriptor.LogProvider );

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Opening database..." );

        // The database stays open from Initialize until Cleanup because DoWork iterates it.
        deltaDatabase = new DeltaDb( ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombined, ProcessDescriptor.LogProvider );
        deltaDatabase.Open( true );

        realTotalBytesRead = 0;
        theoreticalTotalBytesRead = 0;

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised" );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered filter cleanup..." );

        stream?.Close();
        deltaDatabase?.Dispose();

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Cleanup complete." );
      }

      public override long GetProgress()
      {
        if( PipeDescriptor.ProgressTheoreticalBytes == false )
        {
          return realTotalBytesRead;
        }
        return theoreticalTotalBytesRead;
      }

      protected override int DoWork()
      {
        foreach( var entry in deltaDatabase.LoopDelta() )
        {
          // Read in bytes
          int read = stream.Read( WorkingBuffer = new byte[entry.TreatedLength], 0, entry.TreatedLength );

          // Each read must return exactly the entry's TreatedLength, or error 138 is raised.
          Enforce.Condition( read == entry.TreatedLength,
            "ALTERR_DATA_FILTER_138|^|" + PipeDescriptor.FilesToOpen.Source +
            "|^|Bytes read = " + read +
            ", expected length = " + entry.TreatedLength +
            ", original offset = " + entry.OrigOffset +
            ", treated offset = " + entry.TreatedOffset );

          // The first four bytes hold the payload length, and only prefix plus 12 is accepted
          // here. For example, a prefix of 500 requires a 512-byte block.
          int lengthInPrefix = BitConverter.ToInt32( WorkingBuffer, 0 );
          Enforce.Condition( ( lengthInPrefix + 12 ) == WorkingBuffer.Length, 
            "ALTERR_DATA_FILTER_138|^|" + PipeDescriptor.FilesToOpen.Source +
            "|^|Bytes read = " + WorkingBuffer.Length +
            ", expected length = " + ( lengthInPrefix + 12 ) + 
            ", original offset = " + entry.OrigOffset + 
            ", treated offset = " + entry.TreatedOffset );

          realTotalBytesRead += WorkingBuffer.Length;
          // The real count adds the stored size and the theoretical count adds the entry's
          // plaintext length.
          theoreticalTotalBytesRead += entry.OrigLength;

          OutQueue.Enqueue( WorkingBuffer );

          if( ProcessDescriptor.Control.Abort )
          {
            throw new OperationCanceledException( "ABORTED" );
          }

          if( AbandonReaderFilter )
          {
            break;
          }
        }

        BreakLoop = true;
        return 0;
      }
    }

    #endregion

    #region Nested type: LocalRdHarnessVerificationReadVersion

    /// <summary>
    /// Reads the treated blocks of one version from a delta file for verification, in the order the
    /// restore database lists them for the version timestamp. Without a version timestamp nothing
    /// is read and the loop ends at once.
    /// </summary>
    public class LocalRdHarnessVerificationReadVersion : ReaderFilter
    {
      RestoreDb restoreDatabase;
      AltFileStream stream;

      long totalBytesRead;

      public LocalRdHarnessVerificationReadVersion( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor )
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        string method = MethodBase.GetCurrentMethod().Name;

        FilterTrace( method, "Initialising filter, opening file stream..." );
        stream = new AltFileStream( PipeDescriptor.FilesToOpen.Source, AltFileStream.OpenMode.OpenForReadExisting, ProcessDescriptor.LogProvider );

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Opened." );

        // The server side uses the offsite restore database and the client side the source one.
        string databasePath = ProcessDescriptor.WcfOptions.ServerSide ? ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb : ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb;
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Databsase path set as: " + databasePath );

        restoreDatabase = new RestoreDb( databasePath, ProcessDescriptor.TimestampProvider, ProcessDescriptor.LogProvider );
        restoreDatabase.Open( true );

        if( ProcessDescriptor.Timestamps.VersionTimestamp.HasValue )
        {
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Checking Restore Database values..." );
          // The timestamp extension is trimmed by its first character, and the same trimmed form
          // is used for every restore database lookup.
          string versionTimestamp = ProcessDescriptor.TimestampProvider.GetDateTimeExtension( ProcessDescriptor.Timestamps.VersionTimestamp.Value ).Substring( 1 );

          // The restore entry of the next newer timestamp must record a treated delta size equal
          // to this file's length, or error 414 is raised before any read.
          DateTime nextDateTime = restoreDatabase.GetNextNewerTimeStamp( versionTimestamp );

          var nextRestoreFile = restoreDatabase.GetRestoreFile( ProcessDescriptor.TimestampProvider.GetDateTimeExtension( nextDateTime ).Substring( 1 ) );

          FilterTrace( MethodBase.GetCurrentMethod().Name, "Timestamp = " + versionTimestamp );
          FilterTrace( MethodBase.GetCurrentMethod().Name, "Next latest timestamp = " + nextDateTime );

          FilterTrace( MethodBase.GetCurrentMethod().Name, "Next restore file = " + nextRestoreFile );

          if( nextRestoreFile.SizeDeltaFileTreated != stream.Length )
          {
            FilterTrace( method, "SIZE OF DELTA FILE DOES NOT MATCH SIZE IN RESTORE DB: size in db = " + nextRestoreFile.SizeDeltaFileTreated + ", size of file = " + stream.Length );
            throw new Exception( "ALTERR_DATA_FILTER_414" );
          }
        }

        FilterTrace( method, "Initialised" );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered filter cleanup..." );

        stream?.Close();
        restoreDatabase?.Dispose();

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Cleanup complete." );
      }

      public override long GetProgress()
      {
        return totalBytesRead;
      }

      protected override int DoWork()
      {
        if( ProcessDescriptor.Timestamps.VersionTimestamp.HasValue )
        {
          foreach( var entry in restoreDatabase.VerificationGetOffsetsForTimestamp( ProcessDescriptor.TimestampProvider.GetDateTimeExtension( ProcessDescriptor.Timestamps.VersionTimestamp.Value ).Substring( 1 ) ) )
          {
            // Blocks are read back to back without seeking, each TreatedLength long, and a short
            // read raises error 415.
            int read = stream.Read( WorkingBuffer = new byte[entry.TreatedLength], 0, entry.TreatedLength );

            if( read != entry.TreatedLength )
            {
              throw new Exception( "ALTERR_DATA_FILTER_415|^|" + PipeDescriptor.FilesToOpen.Source );
            }

            totalBytesRead += read;

            OutQueue.Enqueue( WorkingBuffer );

            if( ProcessDescriptor.Control.Abort )
            {
              throw new OperationCanceledException( "ABORTED" );
            }

            if( AbandonReaderFilter )
            {
              break;
            }
          }
        }

        BreakLoop = true;
        return 0;
      }
    }

    #endregion

    #region Nested type: LocalRdHarnessVerificationReadFull

    /// <summary>
    /// Reads a full file for verification, either in plain chunks or as paging blocks. The mode is
    /// chosen by the restore treatment, and the end point is the primary plaintext size in both
    /// modes.
    /// </summary>
    public class LocalRdHarnessVerificationReadFull : ReaderFilter
    {
      /// <summary>
      /// Created only in treated mode.
      /// </summary>
      PagingStream pagingStream;
      /// <summary>
      /// Plaintext position reached; in treated mode it advances by BLOCK_FINE per block.
      /// </summary>
      long currentOffset;

      bool plainText;
      AltFileStream stream;

      public LocalRdHarnessVerificationReadFull( ProcessDescriptor processDescriptor, Pipes.PipeDescriptor pipeDescriptor ) 
        : base( processDescriptor, pipeDescriptor )
      {
      }

      public override void Initialize()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialising filter" );

        // The restore treatment decides the mode here, not the primary treatment used by the other
        // full reader.
        plainText = Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext( ProcessDescriptor.Treatments.RestoreTreatment );

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Plaintext set as: " + plainText );

        if( plainText )
        {
          stream = new AltFileStream( PipeDescriptor.FilesToOpen.Source, AltFileStream.OpenMode.OpenForReadExisting, ProcessDescriptor.LogProvider, PipeDescriptor.StreamOptions );
        }
        else
        {
          // Only open paging stream and not a file stream since we use the paging database.
          pagingStream = new PagingStream(
            new PagingStreamConfiguration( ProcessDescriptor.FileNames.Source.TempFolder.PagingDb, true, false, false ),
            new CacheConfiguration(),
            PipeDescriptor.FilesToOpen.Source,
            ProcessDescriptor.LogProvider );
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Initialised" );
      }

      internal override void Cleanup()
      {
        FilterTrace( MethodBase.GetCurrentMethod().Name, "Entered filter cleanup..." );
        
        if( plainText )
        {
          base.Cleanup();
        }
        else
        {
          pagingStream.Close();
        }

        FilterTrace( MethodBase.GetCurrentMethod().Name, "Cleanup complete." );
      }

      public override long GetProgress()
      {
        // Progress is the plaintext position, so it is comparable across both modes.
        return currentOffset;
      }

      protected override int DoWork()
      {
        if( plainText )
        {
          // The chunk is BLOCK_FINE while that much of the file remains, otherwise the remainder.
          // A file of 2.5 × BLOCK_FINE is read as two full chunks and a half chunk.
          int read = stream.Read( WorkingBuffer = new byte[( stream.Length - currentOffset >= Constant.BLOCK_FINE ) ? Constant.BLOCK_FINE : ( stream.Length - currentOffset )], 0, WorkingBuffer.Length );
          if( read != WorkingBuffer.Length )
          {
            throw new Exception( "ALTERR_DATA_FILTER_416|^|" + PipeDescriptor.FilesToOpen.Source + "|^|" + currentOffset + "|^|" + read );
          }

          currentOffset += read;
        }
        else
        {
          // Blocks are fetched by plaintext offset, and the position moves by BLOCK_FINE whatever
          // the stored block's length.
          WorkingBuffer = pagingStream.ReadBlock( currentOffset );
          currentOffset += Constant.BLOCK_FINE;
        }

        OutQueue.Enqueue( WorkingBuffer );

        // Both modes stop against the primary plaintext size. In treated mode the last step can
        // carry currentOffset past it, by at most the shortfall of the final block.
        if( currentOffset >= ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext )
        {
          FilterTrace( "DoWork", "Breaking loop: Reached end of file at: " + currentOffset );
          BreakLoop = true;
        }

        return WorkingBuffer.Length;
      }

    }

    #endregion
  }

  #endregion
}
