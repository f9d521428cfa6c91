/*
 * Entry point to a database. It opens contexts from connection string details and hands out query
 * builders. It also converts DataRow values to typed results by column name, by column index or
 * from a raw object. The customEnum argument defaults to false.
 */
using System.Data;
using Lannoto.Contracts.Data.Database;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IDatabase
    {
        ITraceSource Tracer { get; }

        IDatabaseContext GetContext(ConnectionStringDetails connectionStringDetails, bool readOnly = false);
        IQueryBuilder GetQueryBuilder();
        T ParseDataRowMember<T>(DataRow row, string column, bool customEnum = false);
        T ParseDataRowMember<T>(DataRow row, int columnIndex, bool customEnum = false);
        T ParseDataRowMember<T>(object obj, bool customEnum = false);
    }
}
