/*
 * A generic table-processing error, plus an extension that condenses a failed table operation and
 * its result into one message line.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using Microsoft.Azure.Cosmos.Table;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class TableOperationException : LannotoError
    {
        public TableOperationException() : base("AzureErrorWhileProcessing", typeof(Resources))
        {
        }
    }

    public static class TableOperationExtension
    {
        public static string ToSimpleString(this TableOperation oper, TableResult result)
        {
            // For example, this gives "Insert operation failed with code 409 for entity p1 : r1".
            // The operation must carry an Entity, because its keys are read directly.
            return string.Format("{0} operation failed with code {1} for entity {2} : {3}", oper.OperationType, result.HttpStatusCode, oper.Entity.PartitionKey, oper.Entity.RowKey);
        }
    }
}
