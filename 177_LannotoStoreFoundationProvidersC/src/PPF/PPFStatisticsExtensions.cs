/*
 * Downcasts IPPFStatistics to a concrete type; each cast throws InvalidCastException when the
 * instance is of a different type.
 */
namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	public static class PPFStatisticsExtensions
	{
		public static FolderPPFStatistics ToFolderPPFStatistics(this IPPFStatistics ppfStatistics)
		{
			return (FolderPPFStatistics)ppfStatistics;
		}

		public static CloudPPFStatistics ToCloudPPFStatistics(this IPPFStatistics ppfStatistics)
		{
			return (CloudPPFStatistics)ppfStatistics;
		}
	}
}
