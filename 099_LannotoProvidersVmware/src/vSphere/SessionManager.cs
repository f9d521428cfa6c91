/*
 * Wraps the vSphere session manager. It logs in and out through session.Invoke and reads session
 * and locale properties. None of the properties are cached. Only defaultLocale treats a missing
 * value as an error, and the others pass null back to the caller. The UserSession returned by
 * Login comes from the server call and is not stored here.
 */
using Vim25Api;
using System;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class SessionManager : ManagedObject
  {
    public SessionManager(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "SessionManager")
      {
        throw new InvalidCastException("SessionManager");
      }
    }

    /// <summary>
    /// The user name, password and locale are passed to the server call unchanged. Any failure
    /// comes back from session.Invoke.
    /// </summary>
    public UserSession Login(String userName, String password, String locale)
    {
      return session.Invoke(x => x.Login(mor, userName, password, locale));
    }

    public UserSession currentSession
    {
      get
      {
        // Returns null without throwing when the server reports no current session.
        return GetProperty<UserSession>("currentSession");
      }
    }

    public String defaultLocale
    {
      get
      {
        // This is the one property here that throws on a missing value.
        String defaultLocale = GetProperty<String>("defaultLocale");
        if (defaultLocale == null)
        {
          throw new Exception("could not retrieve default locale");
        }
        return defaultLocale;
      }
    }

    public String message
    {
      get { return GetProperty<String>("message"); }
    }

    public String[] messageLocaleList
    {
      get { return GetProperty<String[]>("messageLocaleList"); }
    }

    public UserSession[] sessionList
    {
      get { return GetProperty<UserSession[]>("sessionList"); }
    }

    public String[] supportedLocaleList
    {
      get { return GetProperty<String[]>("supportedLocaleList"); }
    }

    /// <summary>
    /// Calls the server method and returns nothing. The wrapper object stays usable as a reference
    /// afterwards.
    /// </summary>
    public void Logout()
    {
      session.Invoke(x =>
      {
        x.Logout(mor);
      });
    }
  }
}
