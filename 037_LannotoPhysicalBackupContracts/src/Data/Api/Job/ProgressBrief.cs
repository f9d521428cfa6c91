/*
 * Progress of a job: its code, a percentage, a message, and whether to show a marquee.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Job
{
    public class ProgressBrief
    {
        public string JobCode { get; set; }

        public bool ShowMarquee { get; set; }

        public int Percentage { get; set; }

        public string Message { get; set; }
    }
}
