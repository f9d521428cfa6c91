/*
 * Job progress display state: a code, a message, a percentage and a marquee flag.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class Progress
    {
        public string JobCode { get; set; }

        public bool ShowMarquee { get; set; }

        public string Message { get; set; }

        public int Percentage { get; set; }
    }
}
