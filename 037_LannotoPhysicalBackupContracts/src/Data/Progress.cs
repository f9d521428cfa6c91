/*
 * Progress state for a job: a job code, a message, a percentage and whether to show a marquee.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class Progress
    {
        public string JobCode { get; set; }

        public bool ShowMarquee { get; set; }

        public string Message { get; set; }

        public int Percentage { get; set; }
    }
}
