using Lannoto.Providers.Deduplication.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.Data {

	/// <summary>
	///   Return value for GetMappingDbOrSimilar functions.
	/// </summary>
	public class GetMappingDbOrSimilarReturn {
		/// <summary>
		///   The mapping db file path for the mapping db we were able to copy / create
		///   (following normal order of preference)
		/// </summary>
		public string ActualMergedMappingDbPath;
		/// <summary>
		///   A mapping DB record tracking an existing mapping db or similar
		/// </summary>
		public Record TrackedMappingDbOrSimilarRecord;
	}
}
