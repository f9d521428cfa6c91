/*
 * Lower-case strings naming the stage a job is in, from active through completed.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public static class JobStatus
    {
        public const string Active = "active";

        public const string Pending = "pending";

        public const string Completed = "completed";
    }
}
