/*
 * Error type for the AosV7 store. Both constructors pass a resource key, the AosV7 Resources type
 * and string parameters to LannotoError. One of them also passes an inner exception.
 */
using System;
using Lannoto.Common.Error;
using Lannoto.Store.AosV7.Resource.Properties;

namespace Lannoto.Store.AosV7.Contracts
{
	using Resources = Lannoto.Store.AosV7.Resource.Properties.Resources;

	public class AosV7Exception : LannotoError
	{
		#region Constructors

		public AosV7Exception(string key, Exception innerException, params string[] parameters)
			: base(key, typeof(Resources), innerException, parameters)
		{
		}

		public AosV7Exception(string key, params string[] parameters)
			: base(key, typeof(Resources), parameters)
		{
		}

		#endregion Constructors
	}
}
