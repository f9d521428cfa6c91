/*
 * Wraps one vSphere API connection. The constructor creates the session manager, reads the service
 * content to record the API version, server type and core managed objects, and then starts a
 * keep-alive timer. Each Invoke call runs under one shared lock, refuses to run once the session
 * is disposed or faulted, and pushes the next keep-alive ping back by a minute. The search helpers
 * page through the property collector over a temporary container view and destroy that view
 * afterwards. A failed ping marks the session faulted for good, and Dispose stops the timer and
 * releases the session manager.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
    public class VmwareSession : IDisposable
    {
        /// <summary>
        /// Supplies the VimService port used by every call, and the connection details exposed
        /// further down.
        /// </summary>
        private readonly Lannoto.Providers.Vmware.SessionManager s;
        /// <summary>
        /// Idle interval before a keep-alive ping: 60000 ms, or one minute after the last
        /// successful call.
        /// </summary>
        private const int pingMillis = 60000;
        /// <summary>
        /// One-shot keep-alive timer. Each ping or call re-arms it with Timeout.Infinite as the
        /// period, so callbacks never overlap.
        /// </summary>
        private readonly Timer t;
        /// <summary>
        /// Single lock guarding API calls, the timer callback, Dispose and the disposed and faulted
        /// flags.
        /// </summary>
        private readonly object L;

        /// <summary>
        /// Parsed from the server's apiVersion in the constructor; "6.7.3" gives 6 and 7.
        /// CheckVersion compares against these.
        /// </summary>
        public readonly int apiMajor, apiMinor;

        public readonly ServiceInstance ServiceInstance;

        /// <summary>
        /// A null action does nothing. Otherwise the action runs under the lock, so calls on one
        /// session never run concurrently with each other or with a ping.
        /// </summary>
        public void Invoke(Action<VimPortType> action)
        {
            if (action == null)
            {
                return;
            }

            lock (L)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("VmwareSession");
                }

                if (faulted)
                {
                    throw new Exception("faulted");
                }

                action(s.VimService);
                // Runs only if the action returned normally, and pushes the ping a full minute
                // past this call. If the action throws, the earlier schedule stays in place.
                t.Change(pingMillis, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Same rules as the void overload; a null function yields default(T) and makes no call.
        /// </summary>
        public T Invoke<T>(Func<VimPortType, T> action)
        {
            if (action == null)
            {
                return default(T);
            }

            lock (L)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("VmwareSession");
                }

                if (faulted)
                {
                    throw new Exception("faulted");
                }

                var ret = action(s.VimService);
                t.Change(pingMillis, Timeout.Infinite);
                return ret;
            }
        }

        /// <summary>
        /// Arguments follow the vSphere FindByUuid order: no datacenter, so every datacenter is
        /// searched; a VM search; and a BIOS UUID rather than an instance UUID. The `as` cast gives
        /// null when nothing is found or the result is not a VirtualMachine.
        /// </summary>
        public VirtualMachine GetVirtualMachineByUUID(string uuid)
        {
            return SearchIndex.FindByUuid(null, uuid, true, false) as VirtualMachine;
        }

        /// <summary>
        /// Iterator method, so the container view is created only on the first MoveNext and
        /// destroyed when enumeration ends or the enumerator is disposed. A caller that never
        /// enumerates creates no view.
        /// </summary>
        public IEnumerable<VirtualMachine> Vms()
        {
            var containerView = ViewManager.CreateContainerView(RootFolder, new[] { "VirtualMachine" }, true);
            try
            {
                // Skips the view object itself, follows its "view" property to each
                // VirtualMachine, and asks only for "name". Results come in pages of at most 100
                // objects.
                var props = PropertyCollector.RetrievePropertiesEx(new PropertyFilterSpec[]
                {
                    new PropertyFilterSpec
                    {
                        objectSet = new[]
                        {
                            new ObjectSpec
                            {
                                obj = containerView,
                                skip = true,
                                selectSet = new SelectionSpec[]
                                {
                                    new TraversalSpec
                                    {
                                        name = "traverseEntities",
                                        path = "view",
                                        skip = false,
                                        type = typeof(ContainerView).Name
                                    }
                                }
                            }
                        },
                        propSet = new[]
                        {
                            new PropertySpec
                            {
                                type = typeof(VirtualMachine).Name,
                                pathSet = new[] { "name" }
                            }
                        }
                    }
                }, new RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true });

                if (props != null)
                {
                    do
                    {
                        foreach (var oc in props.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var dp in oc.propSet)
                                {
                                    // Yields once for each returned property. Only "name" is
                                    // requested, so an object whose propSet is null is left out.
                                    yield return ManagedObject.Construct<VirtualMachine>(oc.obj, this);
                                }
                            }
                        }

                        // An empty token means the last page has arrived. Otherwise the token
                        // fetches the next page of up to 100 objects.
                        if (string.IsNullOrEmpty(props.token))
                        {
                            break;
                        }

                        props = PropertyCollector.ContinueRetrievePropertiesEx(props.token);

                    } while (props != null);
                }
            }
            finally
            {
                containerView.Destroy();
            }
        }

        /// <summary>
        /// Returns the first switch whose "uuid" property matches, compared ordinally and ignoring
        /// case, or null after all pages are read. Returning early skips the remaining pages, and
        /// the finally block still destroys the view.
        /// </summary>
        public DistributedVirtualSwitch SearchDistributedVirtualSwitchByUUID(string uuid)
        {
            var containerView = ViewManager.CreateContainerView(RootFolder, new[] { "DistributedVirtualSwitch" }, true);
            try
            {
                var props = PropertyCollector.RetrievePropertiesEx(new PropertyFilterSpec[]
                {
                    new PropertyFilterSpec
                    {
                        objectSet = new[]
                        {
                            new ObjectSpec
                            {
                                obj = containerView,
                                skip = true,
                                selectSet = new SelectionSpec[]
                                {
                                    new TraversalSpec
                                    {
                                        name = "traverseEntities",
                                        path = "view",
                                        skip = false,
                                        type = typeof(ContainerView).Name
                                    }
                                }
                            }
                        },
                        propSet = new[]
                        {
                            new PropertySpec
                            {
                                type = typeof(DistributedVirtualSwitch).Name,
                                pathSet = new[] { "uuid" }
                            }
                        }
                    }
                }, new RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true });

                if (props != null)
                {
                    do
                    {
                        foreach (var oc in props.objects)
                        {
                            if (oc.propSet != null)
                            {
                                foreach (var dp in oc.propSet)
                                {
                                    // A value that is not a string makes the cast give null, and
                                    // `?? false` treats it as no match.
                                    if ((dp.val as string)?.Equals(uuid, StringComparison.OrdinalIgnoreCase) ?? false)
                                    {
                                        return ManagedObject.Construct<DistributedVirtualSwitch>(oc.obj, this);
                                    }
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(props.token))
                        {
                            break;
                        }

                        props = PropertyCollector.ContinueRetrievePropertiesEx(props.token);

                    } while (props != null);
                }

                return null;
            }
            finally
            {
                containerView.Destroy();
            }
        }

        /// <summary>
        /// Collects every host whose "name" value is a string, reading up to 100 per page until the
        /// continuation token runs out. The result is a new array on each get.
        /// </summary>
        public HostSystem[] Hosts
        {
            get
            {
                var containerView = ViewManager.CreateContainerView(RootFolder, new[] { "HostSystem" }, true);
                try
                {
                    var hosts = new List<HostSystem>();
                    var props = PropertyCollector.RetrievePropertiesEx(new PropertyFilterSpec[]
                    {
                        new PropertyFilterSpec
                        {
                            objectSet = new[]
                            {
                                new ObjectSpec
                                {
                                    obj = containerView,
                                    skip = true,
                                    selectSet = new SelectionSpec[]
                                    {
                                        new TraversalSpec
                                        {
                                            name = "traverseEntities",
                                            path = "view",
                                            skip = false,
                                            type = typeof(ContainerView).Name
                                        }
                                    }
                                }
                            },
                            propSet = new[]
                            {
                                new PropertySpec
                                {
                                    type = typeof(HostSystem).Name,
                                    pathSet = new[] { "name" }
                                }
                            }
                        }
                    }, new RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true });

                    if (props != null)
                    {
                        do
                        {
                            foreach (var oc in props.objects)
                            {
                                if (oc.propSet != null)
                                {
                                    foreach (var dp in oc.propSet)
                                    {
                                        if (dp.val is string)
                                        {
                                            hosts.Add(ManagedObject.Construct<HostSystem>(oc.obj, this));
                                        }
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(props.token))
                            {
                                break;
                            }

                            props = PropertyCollector.ContinueRetrievePropertiesEx(props.token);

                        } while (props != null);
                    }

                    return hosts.ToArray();
                }
                catch
                {
                    // Any failure inside the try, such as a retrieval error or an unexpected page
                    // shape, becomes this coded Exception without the original as its inner
                    // exception. A failure in CreateContainerView happens before the try and
                    // propagates as is.
                    throw new Exception("ALTERR_VMWAREHOSTHELPER_001");
                }
                finally
                {
                    containerView.Destroy();
                }
            }
        }

        /// <summary>
        /// These stay null when construction throws NotSupportedException. Vms, Hosts and the
        /// switch search use ViewManager, RootFolder and PropertyCollector without null checks, so
        /// they need all three.
        /// </summary>
        public readonly ViewManager ViewManager;

        public readonly Folder RootFolder;
        public readonly PropertyCollector PropertyCollector;

        public readonly SearchIndex SearchIndex;
        public readonly VirtualDiskManager VirtualDiskManager;

        /// <summary>
        /// True when the service content reports apiType "VirtualCenter", as opposed to a
        /// standalone host.
        /// </summary>
        public bool IsVcenter { get; }

        /// <summary>
        /// True when the session's API version is at least "major.minor". With API 6.7, "6.5" and
        /// "6.7" pass but "7.0" fails. A string without a dot, or with a third part such as
        /// "6.7.1", fails to parse and returns false.
        /// </summary>
        public bool CheckVersion(string version)
        {
            var idx = version.IndexOf('.');
            if (idx < 0
                || !int.TryParse(version.Substring(0, idx), out int major)
                || !int.TryParse(version.Substring(idx + 1), out int minor)
                || apiMajor < major
                || (apiMajor == major && apiMinor < minor))
            {
                return false;
            }

            return true;
        }

        public string VddkAddress => s.VddkHost;
        public string Username => s.Username;
        public string Password => s.Password;
        public int VimPort => s.VimPort;

        /// <summary>
        /// Read and written only under L. Nothing resets faulted, so after a failed ping every
        /// Invoke throws until a new session is created.
        /// </summary>
        private bool disposed = false, faulted = false;

        /// <summary>
        /// Idempotent. Taking the lock makes it wait for an in-flight call or ping to finish. The
        /// null-conditionals cover a constructor that failed before the timer or session manager
        /// was assigned.
        /// </summary>
        public void Dispose()
        {
            lock (L)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                t?.Dispose();
                s?.Dispose();
            }
        }

        public VmwareSession(string vSphereAddress, string ssoAddress, string username, string password, List<int> ports,
            string ssoCertificatePath = "", string ssoCertificatePrivateKeyPassword = "", bool ssoUseDefaultCertificate = true)
        {

            try
            {

                // Created first because the catch block below calls Dispose, which locks on it.
                L = new object();
                s = new Lannoto.Providers.Vmware.SessionManager(vSphereAddress, ssoAddress, username, password, ports, ssoCertificatePath, ssoCertificatePrivateKeyPassword, ssoUseDefaultCertificate, BlankLogProvider.Instance);

                ServiceInstance = ManagedObject.Construct<ServiceInstance>(s.ServiceInstanceMor, this);

                var content = s.VimService.RetrieveServiceContent(ServiceInstance);

                var i = content.about.apiVersion.IndexOf('.');

                IsVcenter = content.about.apiType == "VirtualCenter";

                if (i < 0
                    || !int.TryParse(content.about.apiVersion.Substring(0, i), out apiMajor))
                {
                    throw new Exception("could not parse api version");
                }

                var tmp = content.about.apiVersion.Substring(i + 1);
                i = tmp.IndexOf('.');
                if (i >= 0)
                {
                    tmp = tmp.Substring(0, i);
                }

                if (!int.TryParse(tmp, out apiMinor))
                {
                    throw new Exception("could not parse api version");
                }

                // Each core object is built separately, so a NotSupportedException from one leaves
                // only that field null and construction continues.
                try
                {
                    ViewManager = ManagedObject.Construct<ViewManager>(content.viewManager, this);
                }
                catch (NotSupportedException)
                {
                    ViewManager = null;
                }

                try
                {
                    RootFolder = ManagedObject.Construct<Folder>(content.rootFolder, this);
                }
                catch (NotSupportedException)
                {
                    RootFolder = null;
                }

                try
                {
                    PropertyCollector = ManagedObject.Construct<PropertyCollector>(content.propertyCollector, this);
                }
                catch (NotSupportedException)
                {
                    PropertyCollector = null;
                }

                try
                {
                    SearchIndex = ManagedObject.Construct<SearchIndex>(content.searchIndex, this);
                }
                catch (NotSupportedException)
                {
                    SearchIndex = null;
                }

                try
                {
                    VirtualDiskManager = ManagedObject.Construct<VirtualDiskManager>(content.virtualDiskManager, this);
                }
                catch (NotSupportedException)
                {
                    VirtualDiskManager = null;
                }

                // The timer is due at 0, so its first callback can start at once. The callback
                // takes L, so holding L here makes it wait until t is assigned, and only then can
                // it call t.Change.
                lock (L)
                {
                    t = new Timer(_ =>
                    {
                        lock (L)
                        {
                            try
                            {
                                if (faulted || disposed)
                                {
                                    return;
                                }

                                // Any exception from this ping sets faulted and leaves the timer
                                // unarmed, so pinging stops.
                                ServiceInstance.CurrentTime();
                                t.Change(pingMillis, Timeout.Infinite);
                            }
                            catch
                            {
                                faulted = true;
                            }
                        }
                    }, null, 0, Timeout.Infinite);
                }
            }
            catch
            {
                // Releases the timer and session manager built so far before rethrowing the
                // original exception.
                Dispose();
                throw;
            }
        }
    }
}
