/*
 * Manages the installation identifier stored as a GUID string under a fixed key in the global
 * config table. Two overloads create that identifier on first use, one for IConfig and one for
 * IConfigProvider, and otherwise return the stored value. GetAosInstallationId and the uow
 * extension read it back and parse it as a Guid, without creating it. TestConnection runs a
 * connection test through a given Inception.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Store.Operation.Genesis;
using JetBrains.Annotations;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using IConfig = Lannoto.Contracts.Interfaces.Config.IConfig;
using IConfigUow = Lannoto.Contracts.Interfaces.Config.IConfigUow;

namespace Lannoto.Providers.SblStore
{
    public static class SblCommonHelper
    {
        /// <summary>
        /// Key of the global config entry that holds the installation id.
        /// </summary>
        public const string SblInstallationStoreIdKey = "SblInstallationStoreId";

        /// <summary>
        /// The IConfig variant reads through the IGlobalsRead cast; otherwise it follows the same
        /// logic as the IConfigProvider overload below.
        /// </summary>
        public static string SetInstallationIdIfNotExists([NotNull] IConfig config)
        {
            using (var uow = config.GetConfigUow(false))
            {
                var sblInstallationStoreId = ((IGlobalsRead)uow.Globals).Get(SblInstallationStoreIdKey)?.Value;
                // A missing entry or an empty value both count as absent. In that case a new GUID
                // string is generated, stored under the key and saved. Once stored, later calls
                // return that same string unchanged.
                if (string.IsNullOrEmpty(sblInstallationStoreId))
                {
                    Tracer.Info($"Creating {nameof(SblInstallationStoreIdKey)} in global table", typeof(SblCommonHelper), nameof(SetInstallationIdIfNotExists));
                    sblInstallationStoreId = Guid.NewGuid().ToString();
                    var installationId = new Contracts.Data.Config.Global() { Key = SblInstallationStoreIdKey, Value = sblInstallationStoreId };
                    uow.Globals.Set(installationId);
                    // SaveChanges commits the new global inside the unit of work before it is
                    // disposed.
                    uow.SaveChanges();
                }
                Tracer.Info($"Installation Id: {sblInstallationStoreId}", typeof(SblCommonHelper), nameof(SetInstallationIdIfNotExists));
                return sblInstallationStoreId;
            }
        }

        public static string SetInstallationIdIfNotExists([NotNull] IConfigProvider config)
        {
            using (var uow = config.GetConfigUow(false))
            {
                // The null-conditional returns null when Get returns no entry, which the check
                // below treats as absent.
                var sblInstallationStoreId = uow.Globals.Get(SblInstallationStoreIdKey)?.Value;
                if (string.IsNullOrEmpty(sblInstallationStoreId))
                {
                    Tracer.Info($"Creating {nameof(SblInstallationStoreIdKey)} in global table", typeof(SblCommonHelper), nameof(SetInstallationIdIfNotExists));
                    sblInstallationStoreId = Guid.NewGuid().ToString();
                    var installationId = new Contracts.Data.Config.Global() { Key = SblInstallationStoreIdKey, Value = sblInstallationStoreId };
                    uow.Globals.Set(installationId);
                    uow.SaveChanges();
                }
                Tracer.Info($"Installation Id: {sblInstallationStoreId}", typeof(SblCommonHelper), nameof(SetInstallationIdIfNotExists));
                return sblInstallationStoreId;
            }
        }

        /// <summary>
        /// Reads the stored id without creating it. Errors from opening the unit of work or reading
        /// the entry are logged as a warning and not rethrown.
        /// </summary>
        public static Guid GetAosInstallationId(IConfigProvider config)
        {
            string id = null;

            try
            {
                using (var uow = config.GetConfigUow(true))
                {
                    id = uow.Globals.Get(SblInstallationStoreIdKey).Value;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn($"{nameof(SblInstallationStoreIdKey)} doesn't exists in global table.", ex, typeof(SblCommonHelper), nameof(GetAosInstallationId));
            }

            // Guid.Parse accepts the string produced by Guid.NewGuid().ToString() when the id was
            // created. It throws if id is null or not in a GUID format.
            return Guid.Parse(id);
        }

        /// <summary>
        /// The test-connection component comes from the given inception and is disposed after the
        /// call. The test is sent with the current Vmb service version.
        /// </summary>
        public static void TestConnection(BackupLocation backupLocation, Inception inception)
        {
            using (var testConnectionWrapper = inception.CreateTestConnection())
            {
                testConnectionWrapper.Component.TestConnection(ServiceVersions.Current.Vmb);
            }
        }

        /// <summary>
        /// Extension for an open unit of work. It reads the stored entry directly and parses it,
        /// and does not create it.
        /// </summary>
        public static Guid GetSblInstallationStoreId(this IConfigUow uow)
        {
            return Guid.Parse(((IGlobalsRead)uow.Globals).Get(SblInstallationStoreIdKey).Value);
        }
    }
}
