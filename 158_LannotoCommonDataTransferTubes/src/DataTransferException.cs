/*
 * Data-transfer errors identified by a key into this assembly's Resources, with optional arguments
 * such as a file name and an optional inner exception. Callers such as ChannelExpress match on
 * ErrorInfo.Key to tell failures apart.
 */
using Lannoto.Common.DataTransfer.Tubes.Resource.Properties;
using Lannoto.Common.Error;
using System;

namespace Lannoto.Common.DataTransfer.Tubes
{
    public class DataTransferException : LannotoError
    {
        public DataTransferException(string key, params string[] arguments)
            : base(key, typeof(Resources), arguments)
        {
        }

        public DataTransferException(string key, Exception innerException, params string[] arguments)
            : base(key, typeof(Resources), innerException, arguments)
        {
        }
    }
}
