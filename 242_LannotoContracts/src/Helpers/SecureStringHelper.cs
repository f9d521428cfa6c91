/*
 * Converts between SecureString and plain string in both directions, as extension methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lannoto.Contracts.Helpers
{
    public static class SecureStringHelper
    {
        /// <summary>
        /// Copies the secure contents into an unmanaged Unicode buffer, then reads that buffer into
        /// a managed string. The managed copy stays in memory as an ordinary string.
        /// </summary>
        public static string ToUnsecureString(this SecureString securePassword)
        {
            var unsecureStringPtr = IntPtr.Zero;

            if (securePassword == null)
                throw new ArgumentNullException("securePassword");

            try
            {
                unsecureStringPtr = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unsecureStringPtr);
            }
            finally
            {
                // Runs even if reading fails, zeroing and freeing the unmanaged buffer so no plain
                // copy is left there.
                Marshal.ZeroFreeGlobalAllocUnicode(unsecureStringPtr);
            }
        }

        /// <summary>
        /// Appends each character in turn, so an empty string gives an empty SecureString.
        /// </summary>
        public static SecureString ToSecureString(this string password)
        {
            if (password == null)
                throw new ArgumentNullException("password");

            var securePassword = new SecureString();

            foreach (var ch in password)
                securePassword.AppendChar(ch);

            // Making it read-only stops callers from changing the returned instance.
            securePassword.MakeReadOnly();
            return securePassword;
        }
    }
}
