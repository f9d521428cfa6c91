/*
 * Trace listeners that write to the process console, standard output by default or standard error
 * on request. Close does nothing, so the shared console stream stays open, and the internal
 * subclass passes WriteLine through.
 */
namespace WelleRix.Sdk.Provider.Logging
{
    using System.Security.Permissions;

    [HostProtectionAttribute(SecurityAction.LinkDemand, Synchronization = true)]
    public class ConsoleTraceListener : System.Diagnostics.TextWriterTraceListener
    {
        public ConsoleTraceListener() : base(System.Console.Out) { }

        public ConsoleTraceListener(bool useErrorStream) : base(useErrorStream ? System.Console.Error : System.Console.Out) { }

        public override void Close()
        {
            // do nothing ... We don't own the Console. We should never close it. 
        }
    }

    internal class CustomConsoleTraceListener : ConsoleTraceListener
    {
        public CustomConsoleTraceListener(bool useErrorStream) : base(useErrorStream) { }

        public override void WriteLine(string message)
        {
            base.WriteLine(message);
        }

        /// <summary>
        /// Discards all text given to Write, so only whole lines from WriteLine reach the console.
        /// </summary>
        public override void Write(string message)
        {
        }
    }
}
