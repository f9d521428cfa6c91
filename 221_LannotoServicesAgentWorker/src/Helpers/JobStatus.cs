/*
 * Job states held as lower-case string constants: active, pending and completed.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public static class JobStatus
    {
        public const string Active = "active";

        public const string Pending = "pending";

        public const string Completed = "completed";
    }
}
