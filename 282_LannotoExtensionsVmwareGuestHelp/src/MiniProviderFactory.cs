/*
 * Hands out one shared RequestHandler per process, creating it lazily on first request.
 */
#nullable enable

namespace Lannoto.Extensions.VmwareGuestHelper
{
    internal static class MiniProviderFactory
    {
        private static RequestHandler? requestHandler;

        /// <summary>
        /// Arguments are used only on the first call; later calls return the cached instance
        /// regardless of the logger or folder they pass.
        /// </summary>
        public static RequestHandler RequestHandler(GuestLogProvider logger, string folderPath)
        {
            if (requestHandler == null)
                requestHandler = new RequestHandler(logger, folderPath);

            return requestHandler;
        }
    }
}
