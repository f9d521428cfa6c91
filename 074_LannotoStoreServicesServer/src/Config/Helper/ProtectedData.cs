using System;
using System.Runtime.InteropServices;
using Lannoto.Common.Cryptography.Machine;
using Lannoto.Store.Services.Server.Traces;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Cryptography.Helpers;

namespace Lannoto.Store.Services.Server.Config.Helper
{
    /// <summary>
    /// Uses MachineInformation for encryption &amp; decryption of encrypted data.
    /// </summary>
    internal class ProtectedData
    {
        #region Private Local Vars
        /// <summary>
        /// The same fixed salt is passed on every platform. Changing it would stop previously
        /// stored ciphertext from decrypting.
        /// </summary>
        private readonly byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Machine Cryptography will be using windows based machinename for encryption and decryption. 
        /// We are having a another procedure for linux based systems because we are using linux machine_id for encryption. 
        /// </summary>
        private MachineCryptographyProvider machineCryptographyProvider;

        /// <summary>
        /// Creates cafe store service trace source class to trace messages.
        /// </summary>
        private readonly ITraceSource Tracer = ServiceTracing.Tracer;

        #endregion

        #region Constructor
        /// <summary>
        /// On Windows and Linux the key is bound to the host machine, so data encrypted on one
        /// machine will not decrypt on another. On any other OS the provider stays null, and
        /// Encrypt and Decrypt then fail and are traced.
        /// </summary>
        internal ProtectedData()
        {
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                this.machineCryptographyProvider = new MachineCryptographyProvider(this.salt);
            }
            else if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                // On Linux the machine id read here is passed to the provider to build the key. On
                // Windows the provider is given only the salt.
                var machineId = MachineIdHelper.RetrieveLinuxMachineId();
                this.machineCryptographyProvider = new MachineCryptographyProvider(this.salt, machineId);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Encrypts the string that has been passed in and returns an encrypted string.
        /// </summary>
        /// <param name="clearText">The plain text string to encrypt.</param>
        /// <returns>A protected blob of data based on the passed in string.</returns>
        internal string Encrypt(string clearText)
        {

            try
            {
                // The second argument is passed as null on every call.
                return this.machineCryptographyProvider.Encrypt(clearText, null);
            }
            catch (Exception ex)
            {
                // The failure is traced before it is rethrown so the caller still sees it.
                // Rethrowing with throw ex resets the stack trace to this method.
                Tracer.Error(String.Format("Failed to encrypt password {0}", ex), this, "Encrypt");
                throw ex;
            }
        }

        /// <summary>
        ///  Decrypts the string that has been passed in and returns a decrypted string.
        /// </summary>
        /// <param name="cipherText">The protected blob of data to be decrypted.</param>
        /// <returns>A plain text readable string based on protected blob of data.</returns>
        internal string Decrypt(string cipherText)
        {
            try
            {
                // This mirrors Encrypt, so decryption works only on the same machine and with the
                // same salt that encrypted the data.
                return this.machineCryptographyProvider.Decrypt(cipherText, null);
            }
            catch (Exception ex)
            {
                // A decryption failure is traced and then rethrown. It is not swallowed, so
                // callers never receive a partial result.
                Tracer.Error(String.Format("Failed to Decrypt password {0}", ex), this, "Decrypt");
                throw ex;

            }
        }
        #endregion
    }
}
