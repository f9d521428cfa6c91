// Stand-in for the vSphere API binding (Vim25Service): the wrapped request and response messages
// of the operations that take or return arrays.
namespace Vim25Api
{
    /// <summary>
    /// The generated vSphere binding marks its request and response wrappers as WCF message
    /// contracts whose fields are body members in the urn:vim25 namespace. These stub classes carry
    /// no such attributes, so WCF would send each request object as one parameter named request
    /// rather than as the operation's own element.
    /// </summary>
    public class RetrievePropertiesRequest
    {
        public ManagedObjectReference _this;
        public PropertyFilterSpec[] specSet;

        public RetrievePropertiesRequest() { }

        public RetrievePropertiesRequest(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            this._this = _this;
            this.specSet = specSet;
        }
    }

    public class RetrievePropertiesResponse
    {
        public ObjectContent[] returnval;
    }

    public class RetrievePropertiesExRequest
    {
        public ManagedObjectReference _this;
        public PropertyFilterSpec[] specSet;
        public RetrieveOptions options;

        public RetrievePropertiesExRequest() { }

        public RetrievePropertiesExRequest(ManagedObjectReference _this, PropertyFilterSpec[] specSet, RetrieveOptions options)
        {
            this._this = _this;
            this.specSet = specSet;
            this.options = options;
        }
    }

    public class RetrievePropertiesExResponse
    {
        public RetrieveResult returnval;
    }

    public class CreateContainerViewRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference container;
        public string[] type;
        public bool recursive;

        public CreateContainerViewRequest() { }

        public CreateContainerViewRequest(ManagedObjectReference _this, ManagedObjectReference container, string[] type, bool recursive)
        {
            this._this = _this;
            this.container = container;
            this.type = type;
            this.recursive = recursive;
        }
    }

    public class CreateContainerViewResponse
    {
        public ManagedObjectReference returnval;
    }

    public class AddInternetScsiStaticTargetsRequest
    {
        public ManagedObjectReference _this;
        public string iScsiHbaDevice;
        public HostInternetScsiHbaStaticTarget[] targets;

        public AddInternetScsiStaticTargetsRequest() { }

        public AddInternetScsiStaticTargetsRequest(ManagedObjectReference _this, string iScsiHbaDevice, HostInternetScsiHbaStaticTarget[] targets)
        {
            this._this = _this;
            this.iScsiHbaDevice = iScsiHbaDevice;
            this.targets = targets;
        }
    }

    public class RemoveInternetScsiStaticTargetsRequest
    {
        public ManagedObjectReference _this;
        public string iScsiHbaDevice;
        public HostInternetScsiHbaStaticTarget[] targets;

        public RemoveInternetScsiStaticTargetsRequest() { }

        public RemoveInternetScsiStaticTargetsRequest(ManagedObjectReference _this, string iScsiHbaDevice, HostInternetScsiHbaStaticTarget[] targets)
        {
            this._this = _this;
            this.iScsiHbaDevice = iScsiHbaDevice;
            this.targets = targets;
        }
    }

    public class QueryBoundVnicsRequest
    {
        public ManagedObjectReference _this;
        public string iScsiHbaName;

        public QueryBoundVnicsRequest() { }

        public QueryBoundVnicsRequest(ManagedObjectReference _this, string iScsiHbaName)
        {
            this._this = _this;
            this.iScsiHbaName = iScsiHbaName;
        }
    }

    public class QueryBoundVnicsResponse
    {
        public IscsiPortInfo[] returnval;
    }

    public class ListProcessesInGuestRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference vm;
        public GuestAuthentication auth;
        public long[] pids;

        public ListProcessesInGuestRequest() { }

        public ListProcessesInGuestRequest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, long[] pids)
        {
            this._this = _this;
            this.vm = vm;
            this.auth = auth;
            this.pids = pids;
        }
    }

    public class ListProcessesInGuestResponse
    {
        public GuestProcessInfo[] returnval;
    }

    public class ReadEnvironmentVariableInGuestRequest
    {
        public ManagedObjectReference _this;
        public ManagedObjectReference vm;
        public GuestAuthentication auth;
        public string[] names;

        public ReadEnvironmentVariableInGuestRequest() { }

        public ReadEnvironmentVariableInGuestRequest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string[] names)
        {
            this._this = _this;
            this.vm = vm;
            this.auth = auth;
            this.names = names;
        }
    }

    public class ReadEnvironmentVariableInGuestResponse
    {
        public string[] returnval;
    }
}
