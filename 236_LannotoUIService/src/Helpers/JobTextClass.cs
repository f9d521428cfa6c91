/*
 * CSS text colour classes for job messages, one per outcome, including Unknown.
 */
namespace Lannoto.UI.Service.Helpers
{
	public static class JobTextClass
	{
		public const string Error = "text-danger";
		public const string Info = "text-primary";
		public const string Warning = "text-warning";
		public const string Success = "text-success";
		public const string Unknown = "text-dark-gray";
	}
}
