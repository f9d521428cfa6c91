using System.Data;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Common.Database.Contract.Interface
{
    /// <summary>
    /// A database engine: contexts and open connections for a database file, query builders for
    /// its commands and conversion of the values it returns.
    /// </summary>
    public interface IDatabase
    {
        IDatabaseContext GetContext(ConnectionStringDetails connectionStringDetails, bool readOnly = true);

        /// <summary>
        /// An open connection, owned by the caller.
        /// </summary>
        IDbConnection CreateConnection(ConnectionStringDetails connectionStringDetails);

        /// <summary>
        /// A builder that writes its statement and parameters into the given command.
        /// </summary>
        IQueryBuilder GetCommandBuilder(IDbCommand command);

        T ParseDataRowMember<T>(DataRow row, string column, bool customEnum = false);
    }
}
