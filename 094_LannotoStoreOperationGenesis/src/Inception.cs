/*
 * Builds a Castle Windsor container for client agent work and hands out components resolved from
 * it. The constructor rejects big-endian CPUs and keeps an optional profile path provider and
 * extra installer assembly names. The install overrides attach optional tracing, install a fixed
 * set of loader assemblies plus extras and optional Azure and S3 providers, and then register the
 * supplied profile path provider as the default. Most Create and Start methods return wrappers,
 * often after putting descriptors into a resolved IBasket or a scope's basket. Components returned
 * as raw instances go back through the matching Release method.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Factories;
using static Lannoto.Store.Contracts.EntityIdentifier;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.PPF.Optimization;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Ground.Providers.OptionSupport;
using Lannoto.Store.Kernel;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Contracts.IOC;
using Lannoto.Common.Tracing;

using Castle.Core;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Operation.Genesis
{
	/// <summary>
	///
	/// The start here class for client agent work. Instatiate an instance of this class.
	///
	/// </summary>
	public class Inception : InceptionBase
	{
		/// <summary>
		/// Defaults to both cloud locations with tracing off. BeforeInstallComponents and
		/// InstallComponents read it, so a change only takes effect if it is made before those
		/// hooks run.
		/// </summary>
		public InceptionOptionalFeatures OptionalFeatures = InceptionOptionalFeatures.S3Location | InceptionOptionalFeatures.AzureLocation;
		private readonly IProfilePathProvider _profilePathProvider;
		/// <summary>
		/// Simple assembly names that the caller supplies; they are installed after the fixed
		/// loader assemblies and before the optional cloud provider assemblies.
		/// </summary>
		private readonly string[] AdditionalInstallerAssemblies;

		public Inception(IProfilePathProvider profilePathProvider, params string[] additionalInstallerAssemblies)
		{
			// Throws from the constructor, so no Inception can be created on a big-endian
			// processor.
			if (!BitConverter.IsLittleEndian)
			{
				throw new StoreServiceFaultException("UnsupportedProcessorArchitecture", "CPU architecture must be little endian");
			}
			_profilePathProvider = profilePathProvider;

			// An explicit null for the params array becomes an empty array, so the loop in
			// InstallComponents never sees null.
			AdditionalInstallerAssemblies = additionalInstallerAssemblies ?? Array.Empty<string>();
		}

		protected override void BeforeInstallComponents()
		{
			// The handlers stay attached to the kernel for the container's lifetime. Each
			// registration, creation and destruction writes one verbose line with the component
			// key or name and the runtime type.
			if (OptionalFeatures.HasFlag(InceptionOptionalFeatures.ComponentTracing))
			{
				IKernel kernel = Container.Kernel;
				kernel.ComponentRegistered += (key, handler) =>
				{
					Tracer.Verbose($"<ComponentRegistered> {key} | {handler.GetType()}", this);
				};
				kernel.ComponentCreated += (model, instance) =>
				{
					Tracer.Verbose($"<ComponentCreated> {model.ComponentName} | {instance.GetType()}", this);
				};
				kernel.ComponentDestroyed += (model, instance) =>
				{
					Tracer.Verbose($"<ComponentDestroyed> {model.ComponentName} | {instance.GetType()}", this);
				};
			}

			// The tracing handlers are attached before the base hook runs, so any registration
			// that hook makes is reported as well.
			base.BeforeInstallComponents();
		}

		protected override void InstallComponents()
		{
			Lannoto.Store.Services.Contracts.IOC.Loader.Load();

			Lannoto.Store.Services.Client.IOC.Loader.Load();

			// These types serve only to name their assemblies: each one contributes the simple
			// name of the assembly that defines it, in this order. Adding a loader here installs
			// its whole assembly.
			var installerTypesToLoad = new Type[]
			{
				typeof(Lannoto.Store.Kernel.IOC.Loader),
				typeof(Lannoto.Store.Foundation.Providers.Common.IOC.Loader),
				// The folder providers (Lannoto.Store.Foundation.Providers) are installed by the
				// ground providers' FoundationProvidersInstaller; naming them here too would
				// register every folder component twice.
				typeof(Lannoto.Store.Foundation.PPF.IOC.Loader),
				typeof(Lannoto.Store.Ground.Providers.IOC.Loader),
				typeof(Lannoto.Store.Services.Client.IOC.Loader),
				typeof(Lannoto.Store.Tubes.IOC.Loader),
				typeof(Lannoto.Store.AosV7.IOC.Loader),
				typeof(Lannoto.Store.Operation.Providers.IOC.Loader)
			};

			// The final install order is the fixed loaders, then the caller's extras, then Azure,
			// then S3. Duplicate names are not removed.
			List<string> assembliesToInstall = new List<string>();
			foreach (Type type in installerTypesToLoad)
			{
				assembliesToInstall.Add(type.Assembly.GetName().Name);
			}

			foreach (string additionalAssembly in AdditionalInstallerAssemblies)
			{
				assembliesToInstall.Add(additionalAssembly);
			}

			// Added before InstallFromAssemblies runs, because Castle's typed factory
			// registrations in the installers depend on this facility being present.
			Container.AddFacilityOnce<TypedFactoryFacility>();

			// The cloud provider assemblies are named only by string. With the default flags both
			// are added; with OptionalFeatures set to None, neither is installed.
			if (OptionalFeatures.HasFlag(InceptionOptionalFeatures.AzureLocation))
			{
				assembliesToInstall.Add("Lannoto.Store.Foundation.Providers.Azure");
			}

			if (OptionalFeatures.HasFlag(InceptionOptionalFeatures.S3Location))
			{
				assembliesToInstall.Add("Lannoto.Store.Foundation.Providers.S3");
			}

			Container.InstallFromAssemblies(assembliesToInstall);
		}

		protected override void AfterInstallComponents()
		{
			// The base hook runs before the profile path provider is registered.
			base.AfterInstallComponents();

			// Because of IsDefault, the caller's instance is the one resolved for
			// IProfilePathProvider, even when an installer has already registered another.
			InjectProfilePathProvider();
		}

		private void InjectProfilePathProvider()
		{
			// With a null provider nothing is registered, and resolution falls back to whatever
			// the installers registered.
			if (_profilePathProvider != null)
			{
				// The name is the type's full name plus a suffix, so it does not clash with a
				// component registered under the plain type name. Castle rejects duplicate
				// component names.
				Container.Register(
					Component.For<IProfilePathProvider>()
						.Instance(_profilePathProvider)
						.LifestyleSingleton()
						.Named(_profilePathProvider.GetType().FullName + "(inception-injected-instance)")
						.IsDefault());
			}
		}

		public void EnableSuperParanoid()
		{
			// The wrapper resolves the provider and disposes it as soon as the call returns. Only
			// the EnableSuperParanoid call on it matters here.
			using (var options = new ComponentWrapper<SuperParanoidProvider>(ComponentContainer))
			{
				options.Component.EnableSuperParanoid();
			}
		}

		public T LoadOptions<T>() where T : IOptions
		{
			// The loader wrapper is disposed before the caller uses the result, but the loaded
			// options object is still returned.
			using (var options = new ComponentWrapper<IOptionsLoader>(ComponentContainer))
			{
				return options.Component.LoadOptions<T>();
			}
		}

		public IComponentWrapper<T> GetOptions<T>(bool scoped = true) where T : class, IOptions
		{
			// In scoped mode the wrapper resolves T itself.
			if (scoped)
			{
				return new ComponentWrapper<T>(ComponentContainer);
			}
			else
			{
				// typeof(T) is formatted as the full type name, so for T = Foo.BarOptions this
				// resolves "Foo.BarOptions-transient". A component must be registered under that
				// exact name, or Castle throws. The resolved instance is then wrapped as it is.
				T component = Container.Resolve<T>($"{typeof(T)}-transient");
				return new ComponentWrapper<T>(ComponentContainer, component);
			}
		}

		public IComponentWrapper<IRealmSelectionProvider> CreateRealmSelectionProvider(RealmSelectionDescriptor realmSelectionDescriptor)
		{
			// The basket is resolved and the descriptor is set before the wrapper is built. The
			// finally block releases the basket even when wrapper creation throws.
			IBasket basket = null;

			try
			{
				basket = ResolveComponent<IBasket>();
				basket.SetItem(realmSelectionDescriptor);
				return new ComponentWrapper<IRealmSelectionProvider>(ComponentContainer);
			}
			finally
			{
				ReleaseComponent(basket);
			}
		}

		/// <summary>
		/// Begins an entity operation (e.g. Backup, Restore), returning the actual session instance.
		/// </summary>
		public IComponentWrapper<ISession> StartEntitySession(EntitySessionOperationDescriptor sessionDescriptor, CancellationToken cancellationToken)
		{
			// Entity and maintenance sessions use an OperationSessionContext, while the other
			// session kinds use a plain SessionContext.
			var sessionContext = new OperationSessionContext(sessionDescriptor, cancellationToken);
			// The callback fills the new scope's basket with the location and context.
			// SetItem<SessionContext> stores the context under the base type, so lookups for
			// SessionContext find it.
			return new Kernel.IOC.ScopeComponentWrapper<ISession>(Container,
				(basket) =>
				{
					basket.SetItem(sessionDescriptor.Location);
					basket.SetItem<SessionContext>(sessionContext);
				});
		}

		public IComponentWrapper<ISession> StartMaintenanceSession(MaintenanceSessionOperationDescriptor operationDescriptor, CancellationToken cancellationToken)
		{
			// Only Maintenance descriptors are accepted. Any other type throws before a context or
			// scope is created.
			if (operationDescriptor.SessionType != SessionType.Maintenance)
			{
				throw new ArgumentException($"Expected descriptor with session type: {SessionType.Maintenance}, but received: {operationDescriptor.SessionType}", nameof(operationDescriptor));
			}
			var sessionContext = new OperationSessionContext(operationDescriptor, cancellationToken);
			return new Kernel.IOC.ScopeComponentWrapper<ISession>(Container,
				(basket) =>
				{
					basket.SetItem(operationDescriptor.Location);
					basket.SetItem<SessionContext>(sessionContext);
				});
		}

		public IComponentWrapper<ISession> StartRealmManagementSession(RealmSessionOperationDescriptor sessionDescriptor, CancellationToken cancellationToken)
		{
			// The accepted session types are decided by IsRealmManagementSession. Rejected types
			// throw before any scope exists.
			if (!sessionDescriptor.SessionType.IsRealmManagementSession())
			{
				throw new ArgumentException($"Expected descriptor with a realm management session type, but received: {sessionDescriptor.SessionType}", nameof(sessionDescriptor));
			}
			var sessionContext = new SessionContext(sessionDescriptor, cancellationToken);
			return new Kernel.IOC.ScopeComponentWrapper<ISession>(Container,
				(basket) =>
				{
					basket.SetItem(sessionDescriptor.Location);
					basket.SetItem(sessionContext);
				});
		}

		/// <summary>
		/// Begins a backup location management operation (e.g. GC, Reset)
		/// </summary>
		public IComponentWrapper<ISession> StartBackupLocationManagementSession(LocationOperationDescriptor sessionDescriptor, CancellationToken cancellationToken)
		{
			// Only BackupLocationManagement descriptors are accepted.
			if (sessionDescriptor.SessionType != SessionType.BackupLocationManagement)
			{
				throw new ArgumentException($"Expected descriptor with session type: {SessionType.BackupLocationManagement}, but received: {sessionDescriptor.SessionType}", nameof(sessionDescriptor));
			}
			var sessionContext = new SessionContext(sessionDescriptor, cancellationToken);
			return new Kernel.IOC.ScopeComponentWrapper<ISession>(Container,
				(basket) =>
				{
					basket.SetItem(sessionDescriptor.Location);
					basket.SetItem(sessionContext);
				});
		}

		/// <summary>
		/// Begins a realm management operation (e.g. Archive, Copy, Delete, Export, GC, Prune, Rename, Reset, Restore, Upload)
		/// </summary>
		public IComponentWrapper<ISession> StartRealmManagementSession(SessionType sessionType, BackupLocation backupLocation, string realmFolder, EntityTypes entityType, EncryptionKey encryptionKey, bool allowSignatureVerificationBypass, CancellationToken cancellationToken,
						Guid jobId, string serviceAuthToken, DateTime operationStartTimeUtc)
		{
			// The realm folder is normalized first, so parsing and parent lookup both work on the
			// same normalized path. If no realm ID can be parsed, an ArgumentException is thrown.
			var normalizedRealmFolder = PathHelpers.NormalizePath(realmFolder);
			Guid realmId;
			if (!BackupLocationPathParser.TryParseRealmId(normalizedRealmFolder, out realmId))
			{
				throw new ArgumentException($"Could not parse realm ID from path: {normalizedRealmFolder}", "treatedPath");
			}

			// The directory name taken from the realm folder's parent becomes the descriptor's
			// subfolder argument.
			string subdirName = PathHelpers.GetDirectoryName(PathHelpers.GetParentDir(normalizedRealmFolder));
			RealmSessionOperationDescriptor sessionDescriptor = new RealmSessionOperationDescriptor(jobId, serviceAuthToken, operationStartTimeUtc, sessionType, backupLocation, realmId, entityType, subdirName, encryptionKey, allowSignatureVerificationBypass, false);
			// The given sessionType still has to pass the realm management check in the descriptor
			// overload, or that overload throws.
			return StartRealmManagementSession(sessionDescriptor, cancellationToken);
		}

		/// <summary>
		/// Begins a realm operation (e.g. Backup, Restore)
		/// </summary>
		public IComponentWrapper<ISession> StartEntitySession(EntityIdentifier entity, BackupLocation backupLocation, string realmFolder, SessionType sessionType, EncryptionKey encryptionKey, CancellationToken cancellationToken,
			Guid jobId, string serviceAuthToken, DateTime operationStartTimeUtc)
		{
			// Path handling matches the realm management overload: normalize, parse the realm ID,
			// then take the subfolder from the parent directory.
			var normalizedRealmFolder = PathHelpers.NormalizePath(realmFolder);
			Guid realmId;
			if (!BackupLocationPathParser.TryParseRealmId(normalizedRealmFolder, out realmId))
			{
				throw new ArgumentException($"Could not parse realm ID from path: {normalizedRealmFolder}", "treatedPath");
			}

			string subdirName = PathHelpers.GetDirectoryName(PathHelpers.GetParentDir(normalizedRealmFolder));
			var sessionDescriptor = new EntitySessionOperationDescriptor(jobId, serviceAuthToken, operationStartTimeUtc, backupLocation, realmId, entity, subdirName, sessionType, encryptionKey, false, false);
			// The descriptor overload applies no session type check, so sessionType is passed on
			// as it is.
			return StartEntitySession(sessionDescriptor, cancellationToken);
		}

		public IComponentWrapper<ITestConnection> CreateTestConnection()
		{
			return new ComponentWrapper<ITestConnection>(ComponentContainer);
		}

		public IComponentWrapper<IBackupLocationInfo> CreateBackupLocationInfo()
		{
			return new ComponentWrapper<IBackupLocationInfo>(ComponentContainer);
		}

		public IComponentWrapper<IStoreBackupSession> CreateStoreBackupSession(BackupOperationDescriptor backupDescriptor)
		{
			IBasket basket = null;

			try
			{
				basket = ResolveComponent<IBasket>();
				// The descriptor and its BackupHistoryProvider go into the basket as separate
				// items.
				basket.SetItem(backupDescriptor);
				basket.SetItem(backupDescriptor.BackupHistoryProvider);
				return new ComponentWrapper<IStoreBackupSession>(ComponentContainer);
			}
			finally
			{
				if (basket != null)
					ReleaseComponent(basket);
			}
		}

		/// <summary>
		/// Uses the same basket pattern as CreateRealmSelectionProvider, carrying the entity
		/// session descriptor.
		/// </summary>
		public IComponentWrapper<ILocalFolderCache> CreateLocalFolderCache(EntitySessionOperationDescriptor entitySessionOperationDescriptor)
		{
			IBasket basket = null;

			try
			{
				basket = ResolveComponent<IBasket>();
				basket.SetItem(entitySessionOperationDescriptor);
				return new ComponentWrapper<ILocalFolderCache>(ComponentContainer);
			}
			finally
			{
				ReleaseComponent(basket);
			}
		}

		public IComponentWrapper<IStoreRestoreSession> CreateStoreRestoreSession(RestoreOperationDescriptor restoreDescriptor)
		{
			IBasket basket = null;

			try
			{
				basket = ResolveComponent<IBasket>();
				// Only the restore descriptor goes into the basket; the basket is released once
				// the wrapper exists.
				basket.SetItem(restoreDescriptor);
				return new ComponentWrapper<IStoreRestoreSession>(ComponentContainer);
			}
			finally
			{
				if (basket != null)
				{
					ReleaseComponent(basket);
				}
			}
		}

		public IComponentWrapper<IStartFromScratch> CreateStartFromScratch(LocationOperationDescriptor sessionDescriptor, ResetCorruptionDetail resetDetail, CancellationToken cancellationToken)
		{
			// The descriptor is upgraded according to the reset reason before the session type
			// check. Unsupported reasons therefore throw NotSupportedException from the upgrade
			// step, and delete-realm or delete-entity resets are checked as RealmManagement
			// sessions.
			var sessionContext = new SessionContext(UpgradeToRealmSessionDescriptorIfNecessary(sessionDescriptor, resetDetail), cancellationToken);
			if (!sessionContext.SessionDescriptor.SessionType.IsStartFromScratchSession())
			{
				throw new NotSupportedException($"Session type {sessionDescriptor.SessionType} not supported");
			}

			// Besides the location and context, the basket holds the reset detail and the
			// StartFromScratch lock group override.
			return new Kernel.IOC.ScopeComponentWrapper<IStartFromScratch>(Container,
				(basket) =>
				{
					basket.SetItem(sessionDescriptor.Location);
					basket.SetItem(sessionContext);
					basket.SetItem(resetDetail);
					basket.SetItem<LockGroupOverride>(LockGroupOverride.StartFromScratch);
				});
		}

		public IComponentWrapper<IStartFromScratchStatusProvider> CreateStartFromScratchStatusProvider(LocationOperationDescriptor sessionDescriptor, CancellationToken cancellationToken)
		{
			// The descriptor is not upgraded here, so its own session type must already pass the
			// start-from-scratch check.
			var sessionContext = new SessionContext(sessionDescriptor, cancellationToken);
			if (!sessionContext.SessionDescriptor.SessionType.IsStartFromScratchSession())
			{
				throw new NotSupportedException($"Session type {sessionDescriptor.SessionType} not supported");
			}

			return new Kernel.IOC.ScopeComponentWrapper<IStartFromScratchStatusProvider>(Container,
				(basket) =>
				{
					// Uses TrySetItem instead of SetItem, and no reset detail is stored.
					basket.TrySetItem(sessionDescriptor.Location);
					basket.TrySetItem(sessionContext);
					basket.TrySetItem<LockGroupOverride>(LockGroupOverride.StartFromScratch);
				});
		}

		/// <summary>
		/// Upgrades the session descriptor to include extra information about the actual operation that underlies Start From Scratch and need to be persisted
		/// to allow for activity query to properly identify the underlying session
		/// </summary>
		/// <param name="sessionDescriptor">The bootstrap session descriptor that only contains limited reason for the StartFromScratch.</param>
		/// <param name="resetDetail">The actual reason for the reset.</param>
		/// <returns>The expanded session descriptor.</returns>
		private static LocationOperationDescriptor UpgradeToRealmSessionDescriptorIfNecessary(LocationOperationDescriptor sessionDescriptor, ResetCorruptionDetail resetDetail)
		{
			// DeleteRoot keeps the original descriptor. DeleteRealm and DeleteEntity build a
			// RealmManagement descriptor that takes the realm ID and entity type from the reset
			// detail and copies every other field. Any other reason throws.
			switch (resetDetail.Reason)
			{
			case ResetBackupReason.DeleteRoot:
				return sessionDescriptor;

			case ResetBackupReason.DeleteRealm:
			case ResetBackupReason.DeleteEntity:
				return new RealmSessionOperationDescriptor(sessionDescriptor.JobId, sessionDescriptor.ServiceAuthToken, sessionDescriptor.OperationStartTimeUtc, SessionType.RealmManagement, sessionDescriptor.Location, resetDetail.RealmId, resetDetail.EntityType, sessionDescriptor.RootFolderName, sessionDescriptor.EncryptionKey, sessionDescriptor.AllowSignatureVerificationBypass, sessionDescriptor.DisconnectedOperation, sessionDescriptor.StoreServiceIpOverride);

			default:
				throw new NotSupportedException($"Reset reason {resetDetail.Reason} not supported");
			}
		}

		public IComponentWrapper<IStoreQueryOperation> CreateStoreQueryOperation()
		{
			// Without a descriptor, the wrapper resolves the default IStoreQueryOperation.
			return new ComponentWrapper<IStoreQueryOperation>(ComponentContainer);
		}

		public IComponentWrapper<IStoreQueryOperation> CreateStoreQueryOperation(RealmSessionOperationDescriptor sessionDescriptor, CancellationToken cancellationToken)
		{
			var sessionContext = new SessionContext(sessionDescriptor, cancellationToken);
			// The context is passed as a typed argument to the component named
			// "SessionlessStoreQueryOperation".
			var arguments = new Castle.MicroKernel.Arguments();
			arguments.AddTyped(sessionContext);

			var sessionStoreQueryOperation = ComponentContainer.ResolveComponent<IStoreQueryOperation>("SessionlessStoreQueryOperation", arguments);
			try
			{
				return new ComponentWrapper<IStoreQueryOperation>(ComponentContainer, sessionStoreQueryOperation);
			}
			catch
			{
				ComponentContainer.ReleaseComponent(sessionStoreQueryOperation);
				throw;
			}
		}

		/// <summary>
		/// The origin location provider (origin files, realm listing and deletion) for a backup
		/// location, chosen by its storage medium. It must be created within a session on that
		/// location and handed back through Release.
		/// </summary>
		public IOriginLocationProvider CreateOriginLocationProvider(BackupLocation backupLocation)
		{
			// The factory field is passed by reference to the base helper. Release uses the same
			// field, so each provider should come from a prior call here.
			return ResolveComponentRef(ref originLocationProviderFactory).GetOriginLocationProvider(backupLocation);
		}

		public void Release(IOriginLocationProvider originLocationProvider)
		{
			ReleaseComponentUsingFactory(originLocationProvider, originLocationProviderFactory);
		}

		private IOriginLocationProviderFactory originLocationProviderFactory;

		public IComponentWrapper<IRealmEnumeratorProvider> CreateRealmEnumerationProvider()
		{
			return new ComponentWrapper<IRealmEnumeratorProvider>(ComponentContainer);
		}

		public IComponentWrapper<IStoreRetentionCleanupManager> CreateRetentionCleanup()
		{
			return new ComponentWrapper<IStoreRetentionCleanupManager>(ComponentContainer);
		}

		public IComponentWrapper<IStoreStaleEntityInlineRetention> CreateStoreStaleEntityInlineRetention()
		{
			return new ComponentWrapper<IStoreStaleEntityInlineRetention>(ComponentContainer);
		}

		public IComponentWrapper<IDeleteEntityOperation> CreateDeleteEntity()
		{
			return new ComponentWrapper<IDeleteEntityOperation>(ComponentContainer);
		}

		public IComponentWrapper<IRealmPPFOptimizer> CreateRealmPPFOptimizer()
		{
			IBasket basket = null;

			try
			{
				basket = ResolveComponent<IBasket>();
				// The optimizer parameters are fixed, and this method offers no way to choose
				// them.
				basket.SetItem(new PPFOptimizerParameters(0d, 0));
				return new ComponentWrapper<IRealmPPFOptimizer>(ComponentContainer);
			}
			finally
			{
				ReleaseComponent(basket);
			}
		}

		public IComponentWrapper<IAbortableSessionContext> GetAbortableSessionContext()
		{
			return new ComponentWrapper<IAbortableSessionContext>(ComponentContainer);
		}

		/// <summary>
		/// The dedup service and operation service are returned as raw instances, and each must be
		/// passed back to the matching internal Release.
		/// </summary>
		internal IDeduplicationService CreateDedupService()
		{
			return ResolveComponent<IDeduplicationService>();
		}

		internal void Release(IDeduplicationService dedupService)
		{
			ReleaseComponent(dedupService);
		}

		internal Lannoto.Store.Services.Contracts.IOperationService CreateOperationService()
		{
			return ResolveComponent<Lannoto.Store.Services.Contracts.IOperationService>();
		}

		internal void Release(Lannoto.Store.Services.Contracts.IOperationService operationService)
		{
			ReleaseComponent(operationService);
		}

		public IComponentWrapper<Lannoto.Store.Operation.Contracts.Restore.ISecondaryRestoreOperation> CreateSecondaryRestoreOperation(Lannoto.Store.Operation.Contracts.Restore.SecondaryRestoreOpDescriptor descriptor, Lannoto.Store.AosV7.Contracts.IAosConnection aosConnection)
		{
			// Castle's typed arguments are keyed by type, so the descriptor and connection are
			// supplied during resolution by their types.
			var arguments = new Castle.MicroKernel.Arguments();
			arguments.AddTyped(descriptor);
			arguments.AddTyped(aosConnection);
			return new ComponentWrapper<Lannoto.Store.Operation.Contracts.Restore.ISecondaryRestoreOperation>(ComponentContainer, arguments);
		}

		public IComponentWrapper<Lannoto.Store.Operation.Contracts.Backup.ISecondaryBackupOperation> CreateSecondaryBackupOperation(Lannoto.Store.Operation.Contracts.Backup.SecondaryBackupOpDescriptor descriptor, Lannoto.Store.AosV7.Contracts.IAosConnection aosConnection)
		{
			var arguments = new Castle.MicroKernel.Arguments();
			arguments.AddTyped(descriptor);
			arguments.AddTyped(aosConnection);
			return new ComponentWrapper<Lannoto.Store.Operation.Contracts.Backup.ISecondaryBackupOperation>(ComponentContainer, arguments);
		}

		/////
		///// UNIT TEST ASSITANCE WARNING
		///// These members are to facilitate UNIT TESTING ONLY!
		///// THEY WILL BE CONSIDERED UGLY HACKS THAT MUST NOT BE USED IN PRODUCTION CODE!
		/////

		/// <summary>
		/// UNIT TEST ASSITANCE WARNING
		/// This property is to facilitate UNIT TESTING ONLY!
		/// </summary>
		internal IComponentContainer UnitTest_Container
		{
			// The adapter is created on first access and then reused for every later call.
			get
			{
				// this is an ugly hack, but necessary for the unit tests to have sufficient extensibility
				// in the interest of avoiding another category-wide change of the API, I used this approach
				if (_unitTest_Container == null)
				{
					_unitTest_Container = new WindsorComponentContainer(Container);
				}

				return _unitTest_Container;
			}
		}

		/// <summary>
		/// UNIT TEST ASSITANCE WARNING
		/// This property is to facilitate UNIT TESTING ONLY!
		/// </summary>
		internal object UnitTest_DirectContainer => Container;

		private IComponentContainer _unitTest_Container;

		/// <summary>
		/// UNIT TEST ASSITANCE WARNING
		/// This method is to facilitate UNIT TESTING ONLY!
		/// </summary>
		public IComponentWrapper<T> UnitTest_CreateComponent<T>() where T : class
		{
			// Resolves through the unit test adapter instead of ComponentContainer.
			return new ComponentWrapper<T>(UnitTest_Container);
		}

		/// <summary>
		/// Create a component synchronously, this should only be used for testing purposes.
		/// </summary>
		/// <typeparam name="T">the type of the component</typeparam>
		/// <returns>The instance.</returns>
		public T CreateUglyInstance<T>()
		{
			// Returns a raw resolved instance, which must go back through ReleaseUglyInstance.
			return this.ResolveComponent<T>();
		}

		/// <summary>
		/// Releases the individual instance, this should only be used for testing purposes.
		/// </summary>
		/// <typeparam name="T">The instance.</typeparam>
		/// <param name="instance">The instance.</param>
		public void ReleaseUglyInstance<T>(T instance)
		{
			this.ReleaseComponent(instance);
		}
	}
}
