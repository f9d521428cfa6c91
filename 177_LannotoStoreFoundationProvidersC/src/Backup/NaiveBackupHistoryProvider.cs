/*
 * Serves a fixed list of successful milestone times, given by the caller and taken as already
 * ascending, for every entity; a null list becomes empty.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;

namespace Lannoto.Store.Foundation.Providers.Common.Backup
{
	internal sealed class NaiveBackupHistoryProvider : IBackupHistoryProvider
	{
		private readonly IEnumerable<DateTime> _allSuccessfulMilestonesAsc;

		public NaiveBackupHistoryProvider(IEnumerable<DateTime> allSuccessfulMilestonesAsc = null)
		{
			_allSuccessfulMilestonesAsc = allSuccessfulMilestonesAsc ?? new DateTime[0];
		}

		/// <summary>
		/// The entity is ignored. Descending reverses the list. A limit of 0 or more keeps that
		/// many items after ordering, so 0 yields nothing and -1 yields all. Any other Order value
		/// throws.
		/// </summary>
		public IEnumerable<DateTime> GetAllSuccessfulMilestones(EntityIdentifier entity, Order order, int limit = -1)
		{
			var res = _allSuccessfulMilestonesAsc;

			switch (order)
			{
				case Order.Ascending:
					break;
				case Order.Descending:
					res = res.Reverse();
					break;
				default:
					throw new NotSupportedException("Order " + order + " not supported");
			}

			if (limit >= 0)
				res = res.Take(limit);

			return res;
		}
	}
}
