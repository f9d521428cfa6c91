using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using vim25 = Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  /// <summary>
  /// Owns one web-service connection, serializes every call through lock L and keeps the session
  /// alive with a one-shot timer re-armed after each call.
  /// </summary>
  public class VmwareSession : IDisposable
  {
    private readonly Vmware.SessionManager _sessionManager;

    public Vmware.SessionManager SessionManager
    {
      get { return _sessionManager; }
    }

    /// <summary>
    /// Idle time before the keep-alive ping; every successful call pushes the next ping back by
    /// this much.
    /// </summary>
    private const int pingMillis = 60000;
    public readonly int apiMajor, apiMinor;
    public readonly ServiceInstance ServiceInstance;
    public readonly ViewManager ViewManager;
    public readonly Folder RootFolder;
    public readonly PropertyCollector PropertyCollector;
    public readonly SearchIndex SearchIndex;
    public readonly VirtualDiskManager VirtualDiskManager;
    public bool IsVcenter { get; }

    private readonly Timer t;
    private bool disposed, faulted;
    private readonly object L;

    /// <summary>
    /// Performs action on the underlying web-service in thread-safe manner.
    /// </summary>
    /// <param name="action">thread-safe dummy gettter/setter if null</param>
    /// <returns></returns>
    public void Invoke(Action<vim25.VimPortType> action)
    {
      // A null action returns without taking the lock or checking disposed or faulted.
      if (action == null)
        return;
      lock (L)
      {
        if (disposed)
          throw new ObjectDisposedException("VmwareSession");

        // Once a keep-alive ping has failed the session stays unusable; nothing clears this flag.
        if (faulted)
          throw new Exception("faulted");

        action(_sessionManager.VimService);
        // Re-arming only after the action succeeds means a throwing call leaves the earlier ping
        // schedule in place.
        t.Change(pingMillis, Timeout.Infinite);
      }
    }
    /// <summary>
    /// Performs function on the underlying web-service in thread-safe manner.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="action">thread-safe dummy gettter if null</param>
    /// <returns></returns>
    public T Invoke<T>(Func<vim25.VimPortType, T> action)
    {
      if (action == null)
        return default(T);
      lock (L)
      {
        if (disposed)
          throw new ObjectDisposedException("VmwareSession");

        if (faulted)
          throw new Exception("faulted");

        T r = action(_sessionManager.VimService);
        t.Change(pingMillis, Timeout.Infinite);
        return r;
      }
    }

    ///<summary>locate virtual machine by its UUID. if no such virtual machine can be found in this session, return null</summary>
    public VirtualMachine GetVirtualMachineByUUID(string uuid)
    {
      // Returns null both when nothing matches and when the match is not a virtual machine.
      return SearchIndex.FindByUuid(null, uuid, true, false) as VirtualMachine;
    }

    ///<summary>Vms stored on this esxi instance</summary>
    public IEnumerable<VirtualMachine> Vms()
    {
      // The enumerator is lazy, so the view is created on first MoveNext and destroyed only when
      // enumeration ends or the enumerator is disposed; callers that stop early must dispose it.
      var containerView = ViewManager.CreateContainerView(RootFolder, new[] { "VirtualMachine" }, true);
      try
      {
        var propRetrieve = PropertyCollector.RetrievePropertiesEx(
          new[] { new vim25.PropertyFilterSpec {
            ///Traversing all ContainerView objects of type VirtualMachine to collect given properties.
            objectSet = new[] { new vim25.ObjectSpec {
              // skip=true leaves the view itself out of the results while the traversal reaches
              // the objects it lists.
              obj= containerView,
              skip=true,
              selectSet = new vim25.SelectionSpec[] { new vim25.TraversalSpec {
                name="traverseEntities",
                path="view",
                skip=false,
                type = "ContainerView",
              }},
            }},
            propSet = new[] { new vim25.PropertySpec {
              type="VirtualMachine",
              pathSet = new[]{"name"},
            } },
          } },
          new vim25.RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true });
        if (propRetrieve != null)
        {
          do
          {
            foreach (var objectContent in propRetrieve.objects)
            {
              if (objectContent.propSet != null)
                foreach (var prop in objectContent.propSet)
                {
                  // One object is yielded per returned property, so with only "name" requested
                  // each machine appears once.
                  yield return ManagedObject.Construct<VirtualMachine>(objectContent.obj, this);
                }
            }
            // The last page carries no token; asking to continue without one would fail.
            if (string.IsNullOrEmpty(propRetrieve.token))
              break;
            propRetrieve = PropertyCollector.ContinueRetrievePropertiesEx(propRetrieve.token);
          } while (propRetrieve != null);
        }
      }
      finally
      {
        containerView.Destroy();
      }
    }

    /// <summary>
    /// Search distributed virtual switch base on UUID property
    /// Search did within a container view - cleaned after done
    /// </summary>
    /// <param name="uuid"></param>
    /// <returns></returns>
    public DistributedVirtualSwitch SearchDistributedVirtualSwitchByUUID(string uuid)
    {
      var containerView = ViewManager.CreateContainerView(RootFolder, new[] { "DistributedVirtualSwitch" }, true);
      try
      {
        var propRetrieve = PropertyCollector.RetrievePropertiesEx(
          new[] { new vim25.PropertyFilterSpec {
            ///Traversing all ContainerView objects of type DistributedVirtualSwitch to collect given properties.
            objectSet = new[] { new vim25.ObjectSpec {
              obj= containerView,
              skip=true,
              selectSet = new vim25.SelectionSpec[] { new vim25.TraversalSpec {
                name="traverseEntities",
                path="view",
                skip=false,
                type = "ContainerView",
              }},
            }},
            propSet = new[] { new vim25.PropertySpec {
              type="DistributedVirtualSwitch",
              pathSet = new[]{"uuid"},
            } },
          } },
          new vim25.RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true });
        if (propRetrieve != null)
        {
          do
          {
            foreach (var objectContent in propRetrieve.objects)
            {
              if (objectContent.propSet != null)
                foreach (var prop in objectContent.propSet)
                {
                  //the value received is a retrieved uuid as part of the computing object. the selection can be returned
                  if ((prop.val as string) is string str)
                    if (str.Equals(uuid, StringComparison.OrdinalIgnoreCase))
                      return ManagedObject.Construct<DistributedVirtualSwitch>(objectContent.obj, this);
                }
            }
            if (string.IsNullOrEmpty(propRetrieve.token))
              break;
            propRetrieve = PropertyCollector.ContinueRetrievePropertiesEx(propRetrieve.token);
          } while (propRetrieve != null);
        }
        // Reached when no switch has the UUID, including when the server returns no results.
        return null;
      }
      finally
      {
        containerView.Destroy();
      }
    }

    public HostSystem[] Hosts
    {
      get
      {
        var containerView = ViewManager.CreateContainerView(RootFolder, new[] { "HostSystem" }, true);
        try
        {
          List<HostSystem> retn = new List<HostSystem>();

          var propRetrieve = PropertyCollector.RetrievePropertiesEx(
            new[] { new vim25.PropertyFilterSpec {
              ///Traversing all ContainerView objects of type HostSystem to collect name.
              objectSet = new[] { new vim25.ObjectSpec {
                obj= containerView,
                skip=true,
                selectSet = new vim25.SelectionSpec[] { new vim25.TraversalSpec {
                  name="traverseEntities",
                  path="view",
                  skip=false,
                  type = "ContainerView",
                }},
              }},
              propSet = new[] { new vim25.PropertySpec {
                type="HostSystem",
                pathSet = new[]{"name"},
              } },
            } },
            new vim25.RetrieveOptions { maxObjects = 100, maxObjectsSpecified = true });
          if (propRetrieve != null)
          {
            do
            {
              foreach (var objectContent in propRetrieve.objects)
              {
                if (objectContent.propSet != null)
                  foreach (var prop in objectContent.propSet)
                  {
                    ///For the object returned check only names 
                    if ((prop.val as string) is string)
                    {
                      retn.Add(ManagedObject.Construct<HostSystem>(objectContent.obj, this));
                    }
                  }
              }
              if (string.IsNullOrEmpty(propRetrieve.token))
                break;
              propRetrieve = PropertyCollector.ContinueRetrievePropertiesEx(propRetrieve.token);
            } while (propRetrieve != null);
          }
          return retn.ToArray();
        }
        catch {
          throw new Exception("ALTERR_VMWAREHOSTHELPER_001");
        }
        finally
        {
          containerView.Destroy();
        }
      }
    }

    /// <summary>
    /// Checks if this session has at least the given API version.
    /// </summary>
    /// <param name="version">usually something like 4.1, 5.0 or 5.5</param>
    /// <returns>true if the session version is equals or superior of the desired version, false otherwise</returns>
    public bool CheckVersion(string version)
    {
      // The text must hold a dot with integers on both sides; "6" or "6.x" returns false rather
      // than throwing. Example: session 6.7 passes "6.5" and "5.9" but not "7.0".
      int dot = version.IndexOf('.');
      return dot >= 0 && int.TryParse(version.Substring(0, dot), out int major) && int.TryParse(version.Substring(dot + 1), out int minor) && (apiMajor > major || apiMajor == major && apiMinor >= minor);
    }

    /// <summary>
    /// Create a new <see cref="VmwareSession"/> object to an ESXi host or an instance of vCenter.
    /// </summary>
    /// <param name="vSphereAddress">Host name or IP address of the server (without scheme or port)</param>
    /// <param name="ssoAddress">SSO Address value to be used in SessionManager.ssoServerAddress</param>
    /// <param name="username">Username to login</param>
    /// <param name="password">Password to login</param>
    /// <param name="ports">List of TCP/IP ports which might be used for the session</param>
    /// <param name="ssoCertificatePath">If not using default certificate, this is the path to the Vsphere SSO cert to use</param>
    ///  <param name="ssoUseDefaultCertificate">Default to use default certificate, set to false to use ssoCertificatePath cert</param>
    public VmwareSession(string vSphereAddress, string ssoAddress, string username, string password, List<int> ports, string ssoCertificatePath = "", string ssoCertificatePrivateKeyPassword = "", bool ssoUseDefaultCertificate = true)
    {
      try
      {
        L = new object();
        _sessionManager = new Vmware.SessionManager(vSphereAddress, ssoAddress, username, password, ports, ssoCertificatePath, ssoCertificatePrivateKeyPassword, ssoUseDefaultCertificate, null);
        ServiceInstance = ManagedObject.Construct<ServiceInstance>(_sessionManager.ServiceInstanceMor, this);

        var content = _sessionManager.VimService.RetrieveServiceContent(ServiceInstance);
        {
          //parse api major and minor
          int dot = content.about.apiVersion.IndexOf('.');
          IsVcenter = content.about.apiType == "VirtualCenter";
          // apiVersion such as "6.7.3" gives major 6 and minor 7; any third part is dropped.
          if (dot < 0 || !int.TryParse(content.about.apiVersion.Substring(0, dot), out apiMajor))
            throw new Exception("could not parse api version");
          string str = content.about.apiVersion.Substring(dot + 1);
          dot = str.IndexOf('.');
          if (dot >= 0)
            str = str.Substring(0, dot);
          if (!int.TryParse(str, out apiMinor))
            throw new Exception("could not parse api version");
        }
        //these are optional if the token given has not rights to these directories we will not be able to access those features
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
        // The timer is created under the lock so its first callback, due at once, waits until t is
        // assigned before calling t.Change.
        lock (L)
        {
          t = new Timer((_) =>
          {
            lock (L)
            {
              try
              {
                // A callback already queued when Dispose runs sees disposed and does nothing.
                if (faulted || disposed)
                  return;
                ServiceInstance.CurrentTime();
                t.Change(pingMillis, Timeout.Infinite);
                return;
              }
              catch
              {
                // A failed ping marks the session faulted and does not re-arm the timer, so later
                // Invoke calls throw.
                faulted = true;
                return;
              }
            }
          }, null, 0, Timeout.Infinite);
        }
      }
      catch
      {
        // Releases the timer and session manager of a half-built session before the original
        // exception is rethrown.
        Dispose();
        throw;
      }
    }

    public void Dispose()
    {
      // If construction failed before L was assigned, this lock throws and replaces the original
      // exception.
      lock (L)
      {
        // Safe to call more than once; only the first call releases resources.
        if (disposed)
          return;
        disposed = true;

        t?.Dispose();
        _sessionManager?.Dispose();
      }
    }
  }
}
