using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using BlockDedup = Lannoto.Store.Contracts.Blocks.BlockDedup;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Resource.Properties;

namespace Lannoto.Store.Services.Contracts
{
    public class DedupServiceException : LannotoError
    {
        /// <summary>
        /// The key is looked up in the Resources type of this assembly.
        /// </summary>
        public DedupServiceException(String key, Exception innerException, params String[] parameters)
            : base(key, typeof(Resources), innerException, parameters)
        {
        }

        public DedupServiceException(String key, params String[] parameters)
            : base(key, typeof(Resources), parameters)
        {
        }
    }

    public class TimeAnomalyException : Exception
    {
        /// <summary>
        /// Only the (message, discrepancy) constructor sets this field. The other constructors
        /// leave it as TimeSpan.Zero.
        /// </summary>
        public TimeSpan Discrepancy;

        public TimeAnomalyException()
        {
        }

        public TimeAnomalyException(string message)
            : base(message)
        {
        }

        public TimeAnomalyException(string message, TimeSpan discrepency)
            : base(message)
        {
            Discrepancy = discrepency;
        }

        public TimeAnomalyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Handles validating the AuthToken sent with session based messages
    /// </summary>
    public interface IAuthenticator
    {
        void Authenticate(ServiceAuthDetails authDetails);
    }

    public interface IAuthTokenManager
    {
        void AddToken(ServiceAuthDetails authDetails);
        void RemoveToken(ServiceAuthDetails authDetails);
    }

    public static class IAuthTokenManagerExtensions
    {
        /// <summary>
        /// Convenience overload that wraps the job id and token in a ServiceAuthDetails.
        /// </summary>
        public static void AddToken(this IAuthTokenManager authTokenManager, Guid jobId, string authToken)
        {
            authTokenManager.AddToken(new ServiceAuthDetails(jobId, authToken));
        }

        public static void RemoveToken(this IAuthTokenManager authTokenManager, Guid jobId, string authToken)
        {
            authTokenManager.RemoveToken(new ServiceAuthDetails(jobId, authToken));
        }
    }

    public static class MapOperationStatusToGround
    {
        /// <summary>
        /// Maps ground-layer outcomes to operation status traits. Note that BackupTargetBusy
        /// becomes a locking error.
        /// </summary>
        public static OperationStatusTraits GetOperationStatus(GroundLayerOperationStatus status)
        {
            switch (status)
            {
                case GroundLayerOperationStatus.OperationError:
                    return OperationStatusTraits.OperationError;
                case GroundLayerOperationStatus.Success:
                    return OperationStatusTraits.Success;
                case GroundLayerOperationStatus.Cancelled:
                    return OperationStatusTraits.Canceled;
                case GroundLayerOperationStatus.BackupTargetBusy:
                    return OperationStatusTraits.LockingError;
                case GroundLayerOperationStatus.ScheduledOperationTimeOver:
                    return OperationStatusTraits.BackupWindowReached;
                // Any status without a mapping throws, so a new GroundLayerOperationStatus value
                // needs its own case here.
                default:
                    throw new NotSupportedException($"Ground Layer Operation status {status} not supported");
            }
        }
    }

    [DataContract]
    public class ServiceAuthDetails : IRenderableAsProperties
    {
        [DataMember]
        public Guid JobId;
        [DataMember]
        public string AuthToken;

        public ServiceAuthDetails(Guid jobId, string authToken)
        {
            JobId = jobId;
            AuthToken = authToken;
        }

        /// <summary>
        /// Only JobId is written to the log properties, so AuthToken stays out of rendered output.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["JobId"] = JobId;
        }
    }

    /// <summary>
    /// A session is required, so StartTerm, ResumeTerm and StopTerm all belong to the same channel
    /// session.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ITermControl
    {
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        TermKey StartTerm(ServiceAuthDetails authDetails, TermParams startTermParams);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void ResumeTerm(ServiceAuthDetails authDetails, ulong token);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void StopTerm(TermParams stopTermParams);
    }

    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ILockingServiceCoreWcf
    {
        /// <summary>
        /// Over the wire this returns a LockStatus, whereas the ILockingService client interface
        /// returns a ulong lock token.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        LockStatus AcquireLock(ulong lockToken, string key, LockMode lockMode, TimeSpan timeout);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        bool ReleaseLock(ulong lockToken);
    }

    /// <summary>
    /// The Name and Namespace form the contract identity on the wire, so changing them breaks
    /// existing clients.
    /// </summary>
    [ServiceContract(Name = "SBL3.OperationService", Namespace = "http://vellarel.com/pdc/products/sbl/wcf",
        SessionMode = SessionMode.Required)]
    public interface IOperationServiceWcf : ITermControl, IHeartBeat
    {
        /// <summary>
        /// Returns false when the restriction could not be applied instead of throwing.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        bool TryToRestrictPPF(int ppfId);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void UnrestrictPPF();

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        int GetRestrictedPPFId();
    }

    /// <summary>
    /// Defines all server<->client contracts for the dedup service
    /// </summary>
    [ServiceContract(Name = "SBL3.DedupService", Namespace = "http://vellarel.com/pdc/products/sbl/wcf",
        SessionMode = SessionMode.Required)]
    public interface IDedupServiceWcf : ITermControl, IHeartBeat
    {
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        BlockDedup LookupBlock(byte[] plaintextChecksum);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void TrackBlock(TrackBlockInfo block, bool rebuilding);

        /// <summary>
        /// The rebuilding flag applies to every block in the batch.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        bool StartUntracking();

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        bool StopUntracking();

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks);

        /// <summary>
        /// canPerformRebuild tells the service whether this caller is able to run the rebuild
        /// itself.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        RebuildState CheckRealmRebuildStatus(bool canPerformRebuild);

        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void RebuildCompleted(bool success);
    }

    public class ServiceConstants
    {
        public const string DefaultCertificateName = "vellarel-vmb9-sbl3services";
    }

    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IHeartBeat
    {
        [OperationContract]
        [FaultContract(typeof(StoreServiceFault))]
        void HeartBeat();
    }

    [Serializable]
    [DataContract]
    public enum RebuildState
    {
        /// <summary>
        /// No Rebuild or flag. Dedup Store information up to date.
        /// </summary>
        [EnumMember]
        NotRequired = 0,
        /// <summary>
        /// A rebuild was requested, but it will clear the store, 
        /// a write operation is active, and access to the entire store is now restricted.
        /// </summary>
        [EnumMember]
        Required = 1,
        /// <summary>
        /// Dedup Store is being rebuilt. Jobs must wait until rebuild is complete to acquire write lock.
        /// </summary>
        [EnumMember]
        ReBuilding = 2,
        /// <summary>
        /// Dedup Store is being rebuilt. Start untracking all data blocks.
        /// </summary>
        [EnumMember]
        Untracking = 3,
        [EnumMember] WaitingNeeded,
        [EnumMember] Overrride,
    }

    /// <summary>
    /// Client-side counterpart of IOperationServiceWcf, with the term operations split into
    /// separate session calls.
    /// </summary>
    public interface IOperationService : IHeartBeat
    {
        void StartTargetBackupSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, Guid realmId);

        void StartEntityRetentionSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier,
            Guid realmId);

        /// <param name="operationId">ID of operation this session is executing.</param>
        void StartMaintenanceSession(ServiceAuthDetails authDetails, Guid operationId, Guid realmId);

        /// <param name="finalState">final state of operation on which OperationService.Release is executing</param>
        void StopSession(OperationStatusTraits finalState);

        bool TryToRestrictPPF(int ppfId);
        void UnrestrictPPF();

        int GetRestrictedPPFId();
    }

    /// <summary>
    /// Client interface to dedup service
    /// </summary>
    public interface IDeduplicationService
    {
        /// <summary>
        /// Begins a client/service session using the connection-oriented channel. 
        /// Call before any methods call attempting to operate on the oeprational data store.
        /// </summary>
        /// <param name="authDetails">Authentication details for this session.</param>
        /// <param name="operationId">ID of operation this session is executing. </param>
        /// <exception cref="System.Security.Authentication.AuthenticationException">Not authenticated</exception>
        void StartSession(ServiceAuthDetails authDetails, Guid operationId);

        /// <summary>
        /// Explicitly ends dedup session. 
        /// Call at the end of your client execution. Network failures can also use this method.   
        /// </summary>
        void StopSession();

        /// <summary>
        /// Allows clients to lookup if data identical to parameter already exists in store.
        /// </summary>
        BlockDedup LookupBlock(byte[] plaintextChecksum);

        /// <summary>
        /// Informs the dedup service service of encrypted data written to the backup target
        /// </summary>
        /// <param name="rebuilding">Rebuilding blocks are not yieldable to normal lookups</param>
        void TrackBlock(TrackBlockInfo block, bool rebuilding = false);

        /// <summary>
        /// Track multiple blocks
        /// </summary>
        /// <param name="rebuilding">Rebuilding blocks are not yieldable to normal lookups</param>
        void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false);

        /// <summary>
        /// To kick off removal of blocks from store. 
        /// </summary>
        bool StartUntracking();

        /// <summary>
        /// Counterpart of StartUntracking.
        /// </summary>
        bool StopUntracking();

        /// <summary>
        /// To remove untracked blocks from the store that are inside a ppf and free space intervals
        /// </summary>
        void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals);

        /// <summary>
        /// To remove untracked blocks from the store that match the supplied blocks
        /// </summary>
        void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks);

        /// <summary>
        /// Defaults to true, so a caller that passes nothing declares that it can perform the
        /// rebuild.
        /// </summary>
        RebuildState CheckRealmRebuildStatus(bool canPerformRebuild = true);

        void RebuildCompleted(bool success);
    }

    /// <summary>
    /// Session-based client view of ILockingServiceCoreWcf, where the term token is kept by the
    /// implementation instead of being passed on each call.
    /// </summary>
    public interface ILockingService : IHeartBeat
    {
        /// <param name="lockGroupId">Key Id of Lock Group used to pair the service and client</param>
        void StartTerm(ServiceAuthDetails authDetails, string lockGroupId);

        /// <summary>
        /// Ends the term started by StartTerm.
        /// </summary>
        void StopTerm();

        /// <summary>
        /// Acquires a lock in the lock group referred to by term token, using specified key and mode
        /// </summary>
        /// <param name="key">the key that will be used for locking, unique per lock group</param>
        /// <param name="lockMode">Read or write operation</param>
        /// <param name="timeout">Indicates how long the lock will be maintained before releasing it</param>
        /// <returns>lock token that can be used by the clients to automatically release locks</returns>
        ulong AcquireLock(string key, LockMode lockMode, TimeSpan timeout);

        /// <summary>
        /// Releases a lock identified by lockToken
        /// </summary>
        /// <param name="lockToken">the token hold by client which identified a previously obtained lock</param>
        /// <returns>true if the lock could successfuly be released, false otherwiase (the lock might not be valid)</returns>
        bool ReleaseLock(ulong lockToken);
    }

    [DataContract]
    public class StoreServiceFault : IRenderableAsProperties
    {
        /// <summary>
        /// Resource key used by LoadFaultReason to find the localized message text.
        /// </summary>
        [DataMember] public string FaultCodeKey;

        [DataMember] public IEnumerable<string> MessageParameters;

        [DataMember] public string InternalDetailMessage;

        /// <summary>
        /// Guid.Empty when the fault was built without a correlation id.
        /// </summary>
        [DataMember] public Guid FaultCorrelationId;

        public StoreServiceFault(string faultCodeKey, Guid faultCorrelationId, string internalDetailMessage,
            params string[] messageParameters)
        {
            FaultCodeKey = faultCodeKey;
            FaultCorrelationId = faultCorrelationId;
            InternalDetailMessage = internalDetailMessage;
            MessageParameters = messageParameters;
        }

        /// <summary>
        /// Faults built this way carry Guid.Empty as their correlation id.
        /// </summary>
        public StoreServiceFault(string faultCodeKey, string internalDetailMessage, params string[] messageParameters)
            : this(faultCodeKey, Guid.Empty, internalDetailMessage, messageParameters)
        {
        }

        public override string ToString()
        {
            // A blank or whitespace-only detail message falls back to the bare fault code key. For
            // example, "Busy" plus "disk full" gives "Busy: disk full".
            return string.IsNullOrWhiteSpace(InternalDetailMessage)
                ? FaultCodeKey
                : FaultCodeKey + ": " + InternalDetailMessage;
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props["FaultCodeKey"] = FaultCodeKey;
            props["InternalDetailMessage"] = InternalDetailMessage;
            props["FaultCorrelationId"] = FaultCorrelationId;

            // Leaves the MessageParameters entry out entirely when it is null or empty, rather
            // than writing an empty list.
            if (MessageParameters != null && MessageParameters.Any())
            {
                props["MessageParameters"] = MessageParameters;
            }
        }
    }

    // Loading and error messages are culture dependent, there is no other way to feed this back with
    // fault exceptions in serializable way
    public partial class StoreServiceFaultException : FaultException<StoreServiceFault>
    {
        #region Constructors

        /// <summary>
        /// Builds the detail from its arguments. The correlation id is always Guid.Empty on this
        /// path.
        /// </summary>
        public StoreServiceFaultException(String faultCodeKey, String internalDetailMessage,
            params string[] messageParameters)
            : this(new StoreServiceFault(faultCodeKey, internalDetailMessage, messageParameters))
        {
        }

        #endregion

        /// <summary>
        /// Builds the reason text from the localized resource string for the key, using the current
        /// Resources.Culture.
        /// </summary>
        public static FaultReason LoadFaultReason(String faultCodeKey, params string[] messageParameters)
        {
            var message = Resources.ResourceManager.GetString(faultCodeKey, Resources.Culture);

            // An unknown key throws instead of yielding an empty reason.
            if (message == null)
            {
                throw new ArgumentException("Fault code key not found: " + faultCodeKey, "faultCodeKey");
            }

            // string.Format runs only when parameters are given. A resource text with braces but
            // no parameters is returned as is, while one with more placeholders than parameters
            // makes Format throw.
            if (messageParameters != null && messageParameters.Length > 0)
            {
                message = string.Format(message, messageParameters);
            }

            return new FaultReason(message);
        }
    }

    [DataContract]
    public enum LockMode
    {
        [EnumMember]
        Read,

        [EnumMember]
        Write
    }

    [DataContract]
    public enum LockStatus
    {
        [EnumMember]
        Acquired,

        [EnumMember]
        NotAcquired,

        [EnumMember]
        InProgress
    }


    /// <summary>
    /// Key to identify a term exchanged with client
    /// </summary>
    [DataContract]
    public class TermKey
    {
        /// <summary>
        /// Shared by every TermKey in the process. Interlocked.Increment makes the first Id handed
        /// out 1, so an Id of 0 only ever comes from the parameterless constructor.
        /// </summary>
        private static long NextId;
        /// <summary>
        /// 0 means "not set yet". The Token setter only accepts a value while this is still 0.
        /// </summary>
        private ulong _token;
        private long _id;

        /// <summary>
        /// Lets the data contract serializer build the object and then fill Token and Id through
        /// their write-once setters.
        /// </summary>
        public TermKey()
        {
        }

        /// <summary>
        /// Every key built here gets a new process-wide Id, even when two keys share the same
        /// token.
        /// </summary>
        public TermKey(ulong token)
        {
            Token = token;
            Id = Interlocked.Increment(ref NextId);
        }

        [DataMember]
        public ulong Token
        {
            get { return _token; }
            // Write-once. The first assignment sticks, and any later one throws. Assigning 0
            // leaves the field open, so the next assignment still succeeds.
            set
            {
                if (_token == 0)
                {
                    _token = value;
                }
                else
                    throw new InvalidOperationException("Cannot change token");
            }
        }

        [DataMember]
        public long Id
        {
            get { return _id; }
            // Same write-once rule as Token, with 0 as the unset marker.
            set
            {
                if (_id == 0)
                {
                    _id = value;
                }
                else
                {
                    throw new InvalidOperationException("Cannot change ID");
                }
            }
        }

        /// <summary>
        /// Logs show only the local Id, never the token.
        /// </summary>
        public override string ToString()
        {
            return Id.ToString();
        }

        /// <summary>
        /// A null key converts to 0, which matches the unset token value, so callers can pass a
        /// possibly null key wherever a ulong token is expected.
        /// </summary>
        public static implicit operator UInt64(TermKey key)
        {
            return key?.Token ?? 0;
        }
    }

    /// <summary>
    /// Every derived parameter type that can travel as a TermParams must be listed as a KnownType,
    /// or the data contract serializer rejects it.
    /// </summary>
    [DataContract]
    [KnownType(typeof(TermOperationParams))]
    [KnownType(typeof(TermOperationStatusParams))]
    [KnownType(typeof(TermLockGroupParams))]
    [KnownType(typeof(TermOperationIdParams))]
    public class TermParams : IRenderableAsProperties
    {
        /// <summary>
        /// Base parameters render nothing. Each subclass calls base first and then adds its own
        /// keys through the indexer, so a repeated key is overwritten instead of throwing.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
        }
    }

    [DataContract]
    [KnownType(typeof(TermRealmOperationParams))]
    public class TermOperationParams : TermParams
    {
        [DataMember] public OperationTypeTraits OpType;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["OpType"] = OpType;
        }
    }

    [DataContract]
    [KnownType(typeof(TermEntityOperationParams))]
    [KnownType(typeof(TermMaintenanceOperationParams))]
    public class TermRealmOperationParams : TermOperationParams
    {
        [DataMember] public Guid RealmId;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["RealmId"] = RealmId;
        }
    }

    [DataContract]
    public class TermOperationStatusParams : TermParams
    {
        [DataMember] public OperationStatusTraits OperationStatus;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["OperationStatus"] = OperationStatus;
        }
    }

    [DataContract]
    public class TermEntityOperationParams : TermRealmOperationParams
    {
        [DataMember] public EntityIdentifier Entity;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["Entity"] = Entity;
        }
    }

    [DataContract]
    public class TermMaintenanceOperationParams : TermRealmOperationParams
    {
        [DataMember] public Guid OperationId;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["OperationId"] = OperationId;
        }
    }

    /// <summary>
    /// This KnownType entry makes TermRealmOperationParams resolvable when the declared type is
    /// TermLockGroupParams, even though it does not derive from it.
    /// </summary>
    [DataContract]
    [KnownType(typeof(TermRealmOperationParams))]
    public class TermLockGroupParams : TermParams
    {
        [DataMember] public string LockGroupId;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["LockGroupId"] = LockGroupId;
        }
    }

    [DataContract]
    public class TermOperationIdParams : TermParams
    {
        [DataMember] public Guid OperationId;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["OperationId"] = OperationId;
        }
    }

    [DataContract]
    public class TrackBlockInfo : BlockDedup, IEquatable<TrackBlockInfo>
    {
        [DataMember] public Byte[] PlaintextChecksum;

        public TrackBlockInfo()
        {
        }

        public TrackBlockInfo(byte[] plaintextChecksum)
        {
            PlaintextChecksum = plaintextChecksum;
        }

        public TrackBlockInfo(byte[] plaintextChecksum, int ppfId, BlockAddress blockAddress, bool sanityChecked)
            : base(ppfId, blockAddress, sanityChecked)
        {
            PlaintextChecksum = plaintextChecksum;
        }

        /// <summary>
        /// Any object that is not a TrackBlockInfo, including null, compares as unequal. The cast
        /// to object makes the null test skip any == operator overloads.
        /// </summary>
        public override bool Equals(object other)
        {
            var otherInfo = other as TrackBlockInfo;
            if ((object)otherInfo == null)
            {
                return false;
            }

            return Equals(otherInfo);
        }

        /// <summary>
        /// Two blocks are equal only when the base BlockDedup fields and the checksum bytes both
        /// match. The checksums are compared by content, not by array reference.
        /// </summary>
        public bool Equals(TrackBlockInfo other)
        {
            return base.Equals(other) &&
                   ByteArray.EqualityComparer.Equals(PlaintextChecksum, other.PlaintextChecksum);
        }

        /// <summary>
        /// Folds the base hash and the checksum content hash, so it stays consistent with Equals.
        /// Without a checked context the multiplications wrap silently on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 404755081;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + ByteArray.EqualityComparer.GetHashCode(PlaintextChecksum);

            return hashCode;
        }

        public override string ToString()
        {
            return base.ToString() + " PTCS:" + ByteArray.ToHexString(PlaintextChecksum);
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Uses Add, not the indexer, so this throws if a base RenderTo has already written a
            // "PlaintextChecksum" entry.
            props.Add("PlaintextChecksum", PlaintextChecksum);
        }
    }

    /// <summary>
    /// Values 0 to 2 share names and numbers with RebuildState, but 3 means ReBuildError here and
    /// Untracking there. Casting between the two enums therefore silently changes the meaning of 3
    /// and leaves 4 without a match.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum Deprecated_RebuildState_V0
    {
        /// <summary>
        /// No Rebuild or flag. Dedup Store information up to date.
        /// </summary>
        [EnumMember]
        NotRequired = 0,

        /// <summary>
        /// A rebuild was requested, but it will clear the store, a write operation is active,
        /// or the rebuild level was at least highlevelinfo, and access to the entire store has been restricted.
        /// </summary>
        [EnumMember]
        Required = 1,

        /// <summary>
        /// Dedup Store is being rebuilt. Jobs must wait until rebuild is complete to acquire write lock.
        /// </summary>
        [EnumMember]
        ReBuilding = 2,

        /// <summary>
        /// Store has unrecoverable errors in it, metadata may have mismatched data block IDs or missing blocks.
        /// On backup, we will declare the store Irrecoverable. On restore, we cannot use the metadata.
        /// </summary>
        [EnumMember]
        ReBuildError = 3,

        /// <summary>
        /// An exclusive operation is active and the flag will be checked at it's completion. 
        /// If the rebuild was still needed, it will done at that time.
        /// </summary>
        [EnumMember]
        RequiredCannotRebuild = 4
    }
}

namespace Lannoto.Store.Services.Contracts.OptionSupport
{
    public interface IServiceOperativeOptions : IOptions
    {
        /// <summary>
        /// Folder used by the dedup service. It is exposed as a read-only option.
        /// </summary>
        string DedupServiceFolder { get; }
    }
}

namespace Lannoto.Store.Services.Contracts.IOC
{
    public static class Loader
    {
        private static bool runOnce;
        /// <summary>
        /// Guards against registering the assembly's renderers twice.
        /// </summary>
        public static void Load()
        {
            if (runOnce)
            {
              return;  
            }

            // The flag is set before registration, so if registration throws, later calls still
            // return early and do not retry.
            runOnce = true;

            // The factory lease is disposed as soon as the renderers are added.
            using (var factoryLease = Common.Tracing.Factories.FactoryManager.Instance.RendererContainerFactory.Create())
            {
               factoryLease.Instance.AddRenderersForAssembly(typeof(Loader).Assembly);
            }   
        }
    }
}

namespace Lannoto.Store.Services.Contracts.Renderers
{
    public class FaultExceptionRenderer : Common.Tracing.Formatters.ExceptionRenderer,
        Lannoto.Common.Tracing.Formatters.IRenderer<FaultException>
    {
        #region Overrides of AbstractRenderer<Exception>

        /// <summary>
        /// Adds 100 over the plain exception renderer so that FaultException values pick this
        /// renderer.
        /// </summary>
        public override uint Precedence => base.Precedence + 100;

        /// <summary>
        /// Calls base first so the standard exception fields exist before these are added. Every
        /// field here uses Add, so a repeated name throws rather than overwriting.
        /// </summary>
        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            base.PopulateExtraFields(ex, exceptionFields);

            // Note we do exception renderer first since it uses field names Error and Description,
            // so any same named props we add will conflict with those

            var typed = (FaultException) ex;

            exceptionFields.Add("Action", typed.Action);
            exceptionFields.Add("Code", typed.Code);
            exceptionFields.Add("FaultMessage", typed.Message);
            exceptionFields.Add("Reason", typed.Reason);
        }

        public void Render(FaultException ex, IndentedTextWriter writer)
        {
            base.Render(ex, writer);
        }

        #endregion
    }

    public sealed class StoreServiceFaultExceptionRenderer : FaultExceptionRenderer, 
        Lannoto.Common.Tracing.Formatters.IRenderer<FaultException<StoreServiceFault>>
    {
        #region Overrides of AbstractRenderer<Exception>

        /// <summary>
        /// Another 100 on top, so a FaultException&lt;StoreServiceFault&gt; picks this renderer
        /// over the general fault renderer.
        /// </summary>
        public override uint Precedence => base.Precedence + 100;

        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            base.PopulateExtraFields(ex, exceptionFields);

            // Note we do fault detail after the exception renderer since it uses field names Error and Description,
            // so any same named props we add will conflict with those

            var typed = (FaultException<StoreServiceFault>) ex;

            // Includes the StoreServiceFault detail, which renders through its own RenderTo.
            exceptionFields.Add("FaultDetail", typed.Detail);
        }

        public void Render(FaultException<StoreServiceFault> ex, IndentedTextWriter writer)
        {
            base.Render(ex, writer);
        }

        #endregion
    }
}
