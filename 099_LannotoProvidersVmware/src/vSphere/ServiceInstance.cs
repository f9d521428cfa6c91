/*
 * Wraps the vSphere service instance root object and accepts only the "ServiceInstance" type. Its
 * properties read live server values on every access and throw when a value is missing.
 * CurrentTime and RetrieveServiceContent call server methods directly through session.Invoke.
 */
using Vim25Api;
using System;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class ServiceInstance : ManagedObject
  {
    public ServiceInstance(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "ServiceInstance")
      {
        throw new InvalidCastException("ServiceInstance");
      }
    }

    /// <summary>
    /// Not cached. Each read makes a property request.
    /// </summary>
    public Capability capability
    {
      get
      {
        Capability capability = GetProperty<Capability>("capability");
        if (capability == null)
        {
          throw new Exception("could not retrieve capability");
        }
        return capability;
      }
    }

    public ServiceContent content
    {
      get
      {
        ServiceContent content = GetProperty<ServiceContent>("content");
        if (content == null)
        {
          throw new Exception("could not retrieve service content");
        }
        return content;
      }
    }

    public DateTime serverClock
    {
      get
      {
        DateTime serverClock = GetProperty<DateTime>("serverClock");
        // DateTime is a value type and cannot be null, so default(DateTime) stands for "no value
        // returned".
        if (serverClock == default(DateTime))
        {
          throw new Exception("could not retrieve serverClock");
        }
        return serverClock;
      }
    }

    /// <summary>
    /// Calls the server method directly, unlike serverClock, which reads a property.
    /// </summary>
    public DateTime CurrentTime()
    {
      return session.Invoke(s => s.CurrentTime(mor));
    }

    public ServiceContent RetrieveServiceContent()
    {
      return session.Invoke(s => s.RetrieveServiceContent(mor));
    }
  }
}
