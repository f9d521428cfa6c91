/*
 * Lowercase string values used to tag a job's state.
 */
namespace Lannoto.UI.Service.Helpers
{
	public static class JobStatus
	{
		public const string Active = "active";
		public const string Pending = "pending";
		public const string Completed = "completed";
	}
}
