/*
 * Reads properties of a single vSphere managed object through the session's property collector and
 * returns them as a reference, an array of references, a raw value, a typed value or a list of
 * name/value pairs. Every method builds the same one-object query: a PropertySpec naming the type
 * and paths, an ObjectSpec pointing straight at the given reference with no traversal, and a
 * PropertyFilterSpec wrapping both. The query is sent with one RetrieveProperties call and no
 * paging. The methods differ only in which returned value they pick and how they cast it. On
 * failure they rethrow a generic exception whose message is an error code followed by
 * '|^|'-separated arguments, without logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using Lannoto.Contracts.Interfaces.Logging;


namespace Lannoto.Providers.Vmware.Helpers
{
   public static class DataAccessHelper
   {
      #region Private Members

      /// <summary>
      /// Cached type whose short name labels the trace entries written by Log.
      /// </summary>
      private static readonly Type Type = typeof (DataAccessHelper);

      #endregion

      #region Helpers

      /// <summary>
      /// Returns the first value of the requested property, cast to a managed object reference,
      /// from the first returned object whose property set is non-empty. Returns null when nothing
      /// comes back. A value of any other type makes the cast fail, and that failure is rethrown
      /// with code 001 together with the property and type names.
      /// </summary>
      public static Vim25Api.ManagedObjectReference GetPropertyMor(SessionManager session, Vim25Api.ManagedObjectReference mor, 
         string type, string prop, ILogProvider logProvider = null)
      {
         try
         {
            Log(logProvider,  $"Retrieving property MOR {prop} of type {type}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            // all = false limits the result to the paths listed in pathSet, here the single prop.
            var propSpec = new Vim25Api.PropertySpec
            {
               all = false,
               pathSet = new[] { prop },
               type = type
            };

            var propSpecArray = new[] { propSpec };

            var objectSpec = new Vim25Api.ObjectSpec
            {
               obj = mor
            };
            var objectSpecArray = new[] { objectSpec };

            var propertyFilterSpec = new Vim25Api.PropertyFilterSpec
            {
               propSet = propSpecArray,
               objectSet = objectSpecArray
            };

            var propertyFilterSpecArray = new[] { propertyFilterSpec };

            // RetrieveProperties returns a single response with no continuation token, which is
            // enough for one object and one property.
            var objContents = session.VimService.RetrieveProperties(
                new Vim25Api.RetrievePropertiesRequest(session.ServiceContent.propertyCollector, propertyFilterSpecArray)).returnval;

            if (objContents != null)
            {
               for (var i = 0; i < objContents.Length; i++)
               {
                  var propArray = objContents[i].propSet;
                  if (propArray != null && propArray.Length > 0)
                  {
                     // Only propArray[0] is read; with one requested path it holds that path's
                     // value.
                     var mor_ = (Vim25Api.ManagedObjectReference)propArray[0].val;
                     Log(logProvider, $"Property value found. Returning", System.Reflection.MethodBase.GetCurrentMethod().Name);
                     return mor_;
                  }
               }

            }
            Log(logProvider, $"Property not found. Returning null", System.Reflection.MethodBase.GetCurrentMethod().Name);

            return null;
         }
         catch (Exception ex)
         {
            throw new System.Exception(string.Concat($"ALTERR_VMWAREDATAACCESSHELPER_001|^|", prop, "|^|", type), ex);
         }
      }

      /// <summary>
      /// Builds the same query as GetPropertyMor but casts the value to an array of references, for
      /// properties that hold several references. Returns null when no object returns the property;
      /// a value that is not a reference array fails the cast and is rethrown with code 002.
      /// </summary>
      public static Vim25Api.ManagedObjectReference[] GetPropertyMors(SessionManager session, Vim25Api.ManagedObjectReference mor,
        string type, string prop, ILogProvider logProvider = null)
      {
         try
         {
            Log(logProvider, $"Retrieving property MORs {prop} of type {type}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            var propSpec = new Vim25Api.PropertySpec
            {
               all = false,
               pathSet = new[] { prop },
               type = type
            };

            var propSpecArray = new[] { propSpec };

            var objectSpec = new Vim25Api.ObjectSpec
            {
               obj = mor
            };
            var objectSpecArray = new[] { objectSpec };

            var propertyFilterSpec = new Vim25Api.PropertyFilterSpec
            {
               propSet = propSpecArray,
               objectSet = objectSpecArray
            };

            var propertyFilterSpecArray = new[] { propertyFilterSpec };

            var objContents = session.VimService.RetrieveProperties(
                new Vim25Api.RetrievePropertiesRequest(session.ServiceContent.propertyCollector, propertyFilterSpecArray)).returnval;

            if (objContents != null)
            {
               for (var i = 0; i < objContents.Length; i++)
               {
                  var propArray = objContents[i].propSet;
                  if (propArray != null && propArray.Length > 0)
                  {
                     var mors = (Vim25Api.ManagedObjectReference[])propArray[0].val;
                     Log(logProvider, $"Property MOR found. Returning", System.Reflection.MethodBase.GetCurrentMethod().Name);
                     return mors;
                  }
               }

            }
            Log(logProvider, $"Property MOR not found. Returning null", System.Reflection.MethodBase.GetCurrentMethod().Name);

            return null;
         }
         catch (Exception ex)
         {
            throw new System.Exception(string.Concat($"ALTERR_VMWAREDATAACCESSHELPER_002|^|", prop, "|^|", type), ex);
         }
      }

      /// <summary>
      /// Returns the raw property value without any cast. Every returned object and property is
      /// scanned and temp is overwritten each time, so the result is the last value seen, or null
      /// when none came back. With one object and one path, that is simply the property's value.
      /// </summary>
      public static object GetProperty(SessionManager session, Vim25Api.ManagedObjectReference mor,
        string type, string prop, ILogProvider logProvider = null)
      {
         try
         {
            Log(logProvider, $"Retrieving property {prop} of type {type}", System.Reflection.MethodBase.GetCurrentMethod().Name);

            Object temp = null;
            var propSpec = new Vim25Api.PropertySpec();
            propSpec.all = false;
            propSpec.pathSet = new String[] { prop };
            propSpec.type = type;

            var propSpecArray = new Vim25Api.PropertySpec[] { propSpec };

            var objectSpec = new Vim25Api.ObjectSpec();
            objectSpec.obj = mor;
            var objectSpecArray = new Vim25Api.ObjectSpec[] { objectSpec };

            var propertyFilterSpec = new Vim25Api.PropertyFilterSpec();
            propertyFilterSpec.propSet = propSpecArray;
            propertyFilterSpec.objectSet = objectSpecArray;

            var propertyFilterSpecArray = new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec };

            var objContents = session.VimService.RetrieveProperties(
                new Vim25Api.RetrievePropertiesRequest(session.ServiceContent.propertyCollector, propertyFilterSpecArray)).returnval;

            if (objContents != null)
            {
               for (var i = 0; i < objContents.Length; i++)
               {
                  var propArray = objContents[i].propSet;
                  if (propArray != null)
                  {
                     for (var j = 0; j < propArray.Length; j++)
                     {
                        // Overwriting instead of returning means a later value replaces an earlier
                        // one.
                        temp = propArray[j].val;
                        Log(logProvider, $"Property found.", System.Reflection.MethodBase.GetCurrentMethod().Name);

                     }
                  }
               }
            }
            Log(logProvider, $"Returning Property", System.Reflection.MethodBase.GetCurrentMethod().Name);

            return temp;
         }
         catch (Exception ex)
         {
            throw new System.Exception(string.Concat($"ALTERR_VMWAREDATAACCESSHELPER_003|^|", prop, "|^|", type),  ex);
         }
      }

      /// <summary>
      /// Extension form that takes the property type from mor.type and casts the value to T. The
      /// null-conditional chain yields null when the response, the first object with properties, or
      /// its first property is missing. A null cast to a reference or nullable T gives null, but
      /// for a non-nullable value type T the cast throws and is rethrown wrapped. Failures reuse
      /// code 003 of the non-generic GetProperty.
      /// </summary>
      public static T GetProperty<T>(this SessionManager session, Vim25Api.ManagedObjectReference mor, string prop, ILogProvider logProvider = null)
      {
         try
         {
            Log(logProvider, $"Retrieving property {prop} of type {mor.type}", System.Reflection.MethodBase.GetCurrentMethod().Name);

            return (T)(session.VimService.RetrieveProperties(new Vim25Api.RetrievePropertiesRequest(session.ServiceContent.propertyCollector,
                new[]
                {
                 new Vim25Api.PropertyFilterSpec()
                 {
                  propSet = new[]
                  {
                   new PropertySpec()
                   {
                    all = false,
                    pathSet = new string[] { prop },
                    type = mor.type
                   }
                  },
                  objectSet = new[]
                  {
                   new Vim25Api.ObjectSpec(){obj = mor}
                  }
                 }
                }
                )).returnval?.FirstOrDefault(x => x.propSet != null && x.propSet.Length > 0)?.propSet?.FirstOrDefault()?.val);
         }
         catch (Exception ex)
         {
            throw new System.Exception(string.Concat($"ALTERR_VMWAREDATAACCESSHELPER_003|^|", prop, "|^|", mor.type), ex);
         }
      }

      /// <summary>
      /// Fetches several paths of one object in a single call and returns every returned property
      /// as a DataProperty holding its name and value, in the order the server sends them. For
      /// example, props { "name", "summary" } yields up to two entries. The list is empty, never
      /// null, when nothing is returned. The error message carries only the type, not the property
      /// names.
      /// </summary>
      public static List<DataProperty> GetProperties(SessionManager session, Vim25Api.ManagedObjectReference mor,
         string type, string[] props, ILogProvider logProvider = null)
      {
         try
         {
            Log(logProvider, $"Retrieving multiple properties of type {type}", System.Reflection.MethodBase.GetCurrentMethod().Name);

            var pList = new List<DataProperty>();

            var propSpec = new Vim25Api.PropertySpec
            {
               all = false,
               pathSet = props,
               type = type
            };

            var propSpecArray = new[] { propSpec };

            var objectSpec = new Vim25Api.ObjectSpec
            {
               obj = mor
            };
            var objectSpecArray = new[] { objectSpec };

            var propertyFilterSpec = new Vim25Api.PropertyFilterSpec
            {
               propSet = propSpecArray,
               objectSet = objectSpecArray
            };

            var propertyFilterSpecArray = new[] { propertyFilterSpec };

            var objContents = session.VimService.RetrieveProperties(
                new Vim25Api.RetrievePropertiesRequest(session.ServiceContent.propertyCollector, propertyFilterSpecArray)).returnval;

            if (objContents != null)
            {
               for (var i = 0; i < objContents.Length; i++)
               {
                  var propArray = objContents[i].propSet;
                  if (propArray != null)
                  {
                     for (var j = 0; j < propArray.Length; j++)
                     {
                        // One trace entry is written per property, so a long props array produces
                        // as many log lines.
                        Log(logProvider, $"Adding property to the list", System.Reflection.MethodBase.GetCurrentMethod().Name);

                        pList.Add(new DataProperty()
                        {
                           Name = propArray[j].name,
                           Value = propArray[j].val
                        });
                     }
                  }
               }
            }
            Log(logProvider, $"Returning all the found properties", System.Reflection.MethodBase.GetCurrentMethod().Name);

            return pList;
         }
         catch (Exception ex)
         {
            throw new System.Exception($"ALTERR_VMWAREDATAACCESSHELPER_004|^|" + type, ex);
         }
      }

      #endregion

      #region Logger
      /// <summary>
      /// Returns at once without a provider; otherwise traces under a label made of the short type
      /// name and the method name, and in an interactive process echoes only the text to the
      /// console.
      /// </summary>
      private static void Log(ILogProvider logProvider, string text, string methodName, Exception ex = null)
      {
         if (logProvider == null)
            return;
         
         if (ex == null)
         {
            logProvider.Trace(logProvider.GetTypeMethodLabel(Type.Name, methodName), text);
         }
         else
         {
            logProvider.Trace(logProvider.GetTypeMethodLabel(Type.Name, methodName), text, ex);

         }
         if (Environment.UserInteractive)
            Console.WriteLine(text);
      }
      #endregion
   }
}
