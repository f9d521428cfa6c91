using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lannoto.EndPointBackup.Providers.Authentication
{
    /// <summary>
    /// Where Windows logon is not available (Mono on Linux), the console's sign-in checks the
    /// machine's own accounts through PAM (service "lannoto", which falls back to the "other"
    /// policy), and lets in the administrators: root and members of the sudo, wheel or admin groups.
    /// Also compiled into the physical backup's authentication (051).
    /// </summary>
    internal static class PamLogon
    {
        private const int PamSuccess = 0;
        private const int PamPromptEchoOff = 1;
        private const int PamPromptEchoOn = 2;

        private delegate int Conversation(int count, IntPtr messages, out IntPtr responses, IntPtr data);

        [StructLayout(LayoutKind.Sequential)]
        private struct PamConv
        {
            public Conversation Conv;
            public IntPtr Data;
        }

        [DllImport("libpam.so.0")]
        private static extern int pam_start(string service, string user, ref PamConv conversation, out IntPtr handle);

        [DllImport("libpam.so.0")]
        private static extern int pam_authenticate(IntPtr handle, int flags);

        [DllImport("libpam.so.0")]
        private static extern int pam_acct_mgmt(IntPtr handle, int flags);

        [DllImport("libpam.so.0")]
        private static extern int pam_end(IntPtr handle, int status);

        public static bool IsAdministrator(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || !IsInAdministrators(username))
            {
                return false;
            }
            // Each prompt for a secret is answered with the password; PAM frees the answers.
            Conversation answer = (int count, IntPtr messages, out IntPtr responses, IntPtr data) =>
            {
                responses = Marshal.AllocHGlobal(count * 2 * IntPtr.Size);
                for (int i = 0; i < count; i++)
                {
                    int style = Marshal.ReadInt32(Marshal.ReadIntPtr(messages, i * IntPtr.Size));
                    bool prompt = style == PamPromptEchoOff || style == PamPromptEchoOn;
                    Marshal.WriteIntPtr(responses, i * 2 * IntPtr.Size, prompt ? Marshal.StringToHGlobalAnsi(password) : IntPtr.Zero);
                    Marshal.WriteIntPtr(responses, (i * 2 + 1) * IntPtr.Size, IntPtr.Zero);
                }
                return PamSuccess;
            };
            var conversation = new PamConv { Conv = answer };
            IntPtr handle;
            try
            {
                if (pam_start("lannoto", username, ref conversation, out handle) != PamSuccess)
                {
                    return false;
                }
            }
            catch (DllNotFoundException)
            {
                // No PAM on this machine: nobody is let in.
                return false;
            }
            int status = pam_authenticate(handle, 0);
            if (status == PamSuccess)
            {
                status = pam_acct_mgmt(handle, 0);
            }
            pam_end(handle, status);
            GC.KeepAlive(answer);
            return status == PamSuccess;
        }

        private static bool IsInAdministrators(string username) => username == "root" || File.ReadAllLines("/etc/group")
            .Select(line => line.Split(':'))
            .Any(group => group.Length > 3 && new[] { "sudo", "wheel", "admin" }.Contains(group[0]) && group[3].Split(',').Contains(username));
    }
}
