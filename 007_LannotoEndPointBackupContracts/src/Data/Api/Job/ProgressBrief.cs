/*
 * Reports a job's progress as a percentage and message, plus a flag for marquee display.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.Job
{
	public class ProgressBrief
	{
		public string JobCode { get; set; }

		public bool ShowMarquee { get; set; }

		public int Percentage { get; set; }

		public string Message { get; set; }
	}
}
