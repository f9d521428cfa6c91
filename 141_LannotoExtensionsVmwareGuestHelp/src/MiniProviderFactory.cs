/*
 * Lazily creates one shared RequestHandler. Later calls return that instance and ignore their
 * logger and folder arguments.
 */
namespace Lannoto.Extensions.VmwareGuestHelper
{
    internal static class MiniProviderFactory
    {
        private static RequestHandler? requestHandler;

        public static RequestHandler RequestHandler(GuestLogProvider logger, string folderPath)
        {
            return requestHandler ?? (requestHandler = new RequestHandler(logger, folderPath));
        }
    }
}
