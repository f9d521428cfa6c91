/*
 * CSS label classes for job grid entries; JobUnknown and JobInfo map to the same class.
 */
namespace Lannoto.UI.Service.Helpers
{
	public static class GridLabel
	{
		public const string JobSuccess = "label-success";
		public const string JobError = "label-danger";
		public const string JobWarning = "label-warning";
		public const string JobUnknown = "label-primary";
		public const string JobInfo = "label-primary";
	}
}
