/*
 * Database error built from a message key and string arguments, optionally wrapping an inner
 * exception, with the ThinDB Resources type passed to the base error.
 */
using Lannoto.Common.ThinDB.Resource.Properties;
using Lannoto.Common.Error;
using System;

namespace Lannoto.Common.ThinDB
{
   public class DatabaseException : LannotoError
   {
      public DatabaseException(string key, params string[] arguments) : base(key, typeof(Resources), arguments)
      {
      }

      public DatabaseException(string key, Exception innerException, params string[] arguments) : base(key, typeof(Resources), innerException, arguments)
      {
      }
   }
}
