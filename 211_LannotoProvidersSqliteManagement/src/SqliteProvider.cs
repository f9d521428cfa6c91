/*
 * Serves as the SQLite implementation of the database abstraction: it hands out locked connection
 * contexts and query builders, and turns raw column values into typed results. GetContext first
 * passes the data source to a helper's CreateDatabase, then builds a SqliteDatabaseContext that
 * shares this provider's tracer. The ParseDataRowMember overloads check the column and DBNull
 * before handing the raw value to the object overload. That overload picks a conversion by the
 * requested type and throws an error code for any type it does not handle.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.SqliteManagement.Helpers;
using Lannoto.Providers.SqliteManagement.QueryHelper;
using System.Globalization;

namespace Lannoto.Providers.SqliteManagement
{
    public class SqliteProvider : IDatabase
    {
        public ITraceSource Tracer { get; set; }

        public SqliteProvider(ITraceSource traceSource)
        {
            this.Tracer = traceSource;
        }

        public IDatabaseContext GetContext(ConnectionStringDetails connectionStringDetails, bool readOnly)
        {
            // CreateDatabase runs before the context is built, on every call.
            SqliteProviderHelpers.CreateDatabase(connectionStringDetails.DataSource);
            return new SqliteDatabaseContext(connectionStringDetails, this.Tracer, readOnly);
        }

        public IQueryBuilder GetQueryBuilder()
        {
            return new QueryBuilder();
        }
        /// <summary>
        /// Connect to the database configuration
        /// </summary>
        /// <param name="connectionStringDetails">Database connection details</param>
        private SQLiteConnection DbContext(ConnectionStringDetails connectionStringDetails, bool readonlyMode)
        {
            string connectionString = SqliteProviderHelpers.GetSqliteConnectionString(connectionStringDetails, readonlyMode);
            var oConn = new SQLiteConnection(connectionString) { ParseViaFramework = true };
            oConn.AddTypeMapping("Int", DbType.String, false);
            if (!string.IsNullOrEmpty(connectionStringDetails.Password))
            {
                oConn.SetPassword(connectionStringDetails.Password);
            }
            oConn.Open();
            return oConn;
        }

        public T ParseDataRowMember<T>(DataRow row, string column, bool customEnum = false)
        {
            // A column the row does not have is an error, naming the column after the code.
            if (!row.Table.Columns.Contains(column))
            {
                // The error text is the code, the "|^|" separator, then the column name, e.g.
                // "...002|^|Status".
                throw new Exception("ALTERR_SQLITEMANAGMENTPROVIDER_002|^|" + column);
            }

            if (row[column] is DBNull)
            {
                // DBNull yields default(T): null for reference and nullable types, 0 or false for
                // value types.
                return default(T);
            }

            return ParseDataRowMember<T>(row[column], customEnum);
        }

        /// <summary>
        /// Unlike the name-based overload, this one does not check that the column exists before
        /// reading it.
        /// </summary>
        public T ParseDataRowMember<T>(DataRow row, int columnIndex, bool customEnum = false)
        {
            if (row[columnIndex] is DBNull)
            {
                return default(T);
            }

            return ParseDataRowMember<T>(row[columnIndex], customEnum);
        }

        public T ParseDataRowMember<T>(object obj, bool customEnum = false)
        {
            if (obj == null)
            {
                return default(T);
            }

            if (customEnum)
            {
                // Numeric text goes through Enum.ToObject, e.g. "2" gives the member with value 2;
                // other text is parsed by member name, ignoring case.
                if (int.TryParse(obj.ToString(), out var numericqValue))
                {
                    return (T)Enum.ToObject(typeof(T), numericqValue);
                }
                else
                {
                    return (T)Enum.Parse(typeof(T), obj.ToString(), true);
                }
            }

            if (typeof(T) == typeof(bool?))
            {
                if (obj is DBNull)
                {
                    return default(T);
                }

                // Convert.ToBoolean treats a nonzero number as true and accepts the text "True" or
                // "False" in any case.
                return (T)(object)Convert.ToBoolean(obj);
            }

            if (typeof (T) == typeof(bool))
            {
                if (obj is DBNull)
                {
                    return default(T);
                }

                return (T)(object)Convert.ToBoolean(obj);
            }

            if (typeof(T) == typeof(int))
            {
                return (T)(object)Convert.ToInt32(obj);
            }

            if (typeof(T) == typeof(int?))
            {
                if (obj is DBNull)
                {
                    return default(T);
                }

                return (T)(object)Convert.ToInt32(obj);
            }

            if (typeof(T) == typeof(long))
            {
                return (T)(object)Convert.ToInt64(obj);
            }

            if (typeof(T) == typeof(DateTime))
            {
                // The format needs milliseconds and a zone marker; AdjustToUniversal converts an
                // offset time to UTC, e.g. 03:04:05.678+02:00 becomes 01:04:05.678 UTC.
                DateTime dateTimVal= System.DateTime.ParseExact(obj.ToString(), "yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

                if(dateTimVal.Kind == DateTimeKind.Unspecified)
                {
                    // A value whose parsed Kind is Unspecified is rejected rather than returned.
                    throw new ArgumentException("The Given date kind is Unspecified");
                }

                return (T)(object)dateTimVal;
            }

            if (typeof(T) == typeof(DateTime?))
            {
                // Empty text, which includes DBNull through its ToString, becomes null instead of
                // a parse error.
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    return  (T)(object)null;
                }
                DateTime dateTimVal= System.DateTime.ParseExact(obj.ToString(), "yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

                if(dateTimVal.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("The Given date kind is Unspecified");
                }

                return (T)(object)dateTimVal;
            }

            if (typeof(T) == typeof(string))
            {
                return (T)(object)obj.ToString();
            }

            if (typeof(T) == typeof(TimeSpan))
            {
                // TimeSpan.Parse accepts forms such as "01:30:00", meaning 1 hour 30 minutes.
                return (T)(object)System.TimeSpan.Parse(obj.ToString());
            }

            if (typeof(T) == typeof(TimeSpan?))
            {
                // Empty text becomes null, as in the DateTime? case.
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    return (T)(object)null;
                }
                return (T)(object)System.TimeSpan.Parse(obj.ToString());
            }

            if (typeof(T) == typeof(Guid))
            {
                try
                {
                    return (T)(object)new Guid(obj.ToString());
                }
                catch
                {
                    // Text that is not a valid Guid becomes Guid.Empty rather than an exception.
                    return (T)(object)default(Guid);
                }
            }

            // Reached for any T not matched above; the type name follows the "|^|" separator.
            throw new Exception("ALTERR_SQLITEMANAGMENTPROVIDER_003|^|" + typeof(T)?.ToString());
        }
    }
}
