/*
 * Error type for this store that hands each message key, the Resources type, format parameters and
 * an optional inner exception to the LannotoError base.
 */
using System;
using Lannoto.Common.Error;
using Lannoto.Store.AosV7.Resource.Properties;

namespace Lannoto.Store.AosV7.Contracts
{
    public class AosV7Exception : LannotoError
    {
        public AosV7Exception(string key, Exception innerException,
            params string[] parameters)
            : base(key, typeof(Resources), innerException, parameters)
        {
        }

        public AosV7Exception(string key, params string[] parameters)
            : base(key, typeof(Resources), parameters)
        {
        }
    }
}
