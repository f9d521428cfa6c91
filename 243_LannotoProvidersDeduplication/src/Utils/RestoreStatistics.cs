/*
 * Collects per-file restore counters and renders them as an aligned text report. The report shows
 * counts and byte totals for treated, decrypted and plain blocks, and the file size. When blocks
 * were decompressed, it also shows the blank bytes and a compression ratio.
 */
namespace Lannoto.Providers.Deduplication.Utils
{
	#region Using Directives


	using Lannoto.Base.Utilities;
	using Lannoto.Base.Utilities.String;
	using Lannoto.Common.Core;
	using StringUtilities = Lannoto.Common.Core.StringUtilities;

	using System.CodeDom.Compiler;
	using System.Runtime.CompilerServices;
	using System.Security;
	
	using Lannoto.Common.Tracing.Formatters;

	using Lannoto.Common.Error;

	using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;


	#endregion Using Directives

	public class RestoreStatistics : IRenderable
	{
		#region Constructors(Public and Protected)
		public RestoreStatistics()
		{
		}
		#endregion Constructors(Public and Protected)

		#region Public Properties(Static and Instance)
		public readonly SimpleConcurrentStatistic TreatedBlocks = new SimpleConcurrentStatistic();
		public readonly SimpleConcurrentStatistic DecryptedBlocks = new SimpleConcurrentStatistic();
		public readonly SimpleConcurrentStatistic PlainBlocks = new SimpleConcurrentStatistic();
		public ITargetDescriptor TargetDescriptor;
		/// <summary>
		/// A value of -1 marks an unknown size, and RenderTo then prints only the file path.
		/// </summary>
		public long FileSize = -1;
		/// <summary>
		/// Derived on each read: a 1,000-byte file with 600 bytes of plain blocks has 400 blank
		/// bytes.
		/// </summary>
		public long BlankBytes => FileSize - PlainBlocks.Sum;
		public bool BlocksWereDecompressed = false;
		#endregion Public Properties(Static and Instance)

		#region IRenderable
		public void RenderTo(IndentedTextWriter writer)
		{
			// TargetDescriptor must be set before rendering, or this line throws
			// NullReferenceException.
			writer.WriteLine("\tFile:              " + TargetDescriptor.SourcePath);
			if (FileSize >= 0)
			{
				writer.WriteLine("\tFile Size:                      {0,17}", StringUtilities.FormatBytesAsHumanReadable(FileSize));
				writer.WriteLine("\tTreated blocks:    {0,12:N0} {1,17}", TreatedBlocks.N, StringUtilities.FormatBytesAsHumanReadable(TreatedBlocks.Sum));

				writer.WriteLine("\tDecrypted blocks:  {0,12:N0} {1,17}", DecryptedBlocks.N, StringUtilities.FormatBytesAsHumanReadable(DecryptedBlocks.Sum));

				// Gives the plain share of the file; P0 multiplies by 100, so 600 of 1,000 bytes
				// prints as 60 percent. A size of zero passes the check above and yields NaN or
				// infinity from the double division.
				writer.WriteLine("\tPlain blocks:      {0,12:N0} {1,17} {2,5:P0}", PlainBlocks.N, StringUtilities.FormatBytesAsHumanReadable(PlainBlocks.Sum), (double)(PlainBlocks.Sum) / FileSize);

				if (BlocksWereDecompressed)
				{
					writer.WriteLine("\tBlank:                          {0,17} {1,5:P0}", StringUtilities.FormatBytesAsHumanReadable(BlankBytes), (double)BlankBytes / FileSize);

					if (PlainBlocks.Sum > 0)
					{
						// Divides treated bytes by plain bytes, so 300 over 600 shows 50 percent.
						// The check above avoids dividing by zero plain bytes.
						writer.WriteLine("\tCompression ratio:                                {0,5:P0}", (double)TreatedBlocks.Sum / PlainBlocks.Sum);
					}
				}
			}
		}
		#endregion IRenderable
	}
}
