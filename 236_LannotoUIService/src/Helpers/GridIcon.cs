/*
 * CSS class pairs for job grid icons, each joining an icon class with a background colour class;
 * JobUnknown and JobInfo share one value.
 */
namespace Lannoto.UI.Service.Helpers
{
	public static class GridIcon
	{
		public const string JobSuccess = "fa-check bg-success";
		public const string JobError = "fa-warning bg-danger";
		public const string JobWarning = "fa-warning bg-warning";
		public const string JobUnknown = "fa-warning bg-primary";
		public const string JobInfo = "fa-warning bg-primary";
	}
}
