/*
 * Exposes the cached store service configuration by handing the cache's StoreService entry to
 * StoreServiceMapper on each call, so every call maps the current cache content and nothing is
 * kept between calls.
 */
using System;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.Dedup;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Cache.Repositories
{
	public class StoreServiceConfigRead : IStoreServiceConfigRead
	{
		private readonly IConfigCacheDatabase configCacheDatabase;

		public StoreServiceConfigRead(IConfigCacheDatabase configCacheDatabase)
		{
			if (configCacheDatabase == null) throw new ArgumentNullException(nameof(configCacheDatabase));
			this.configCacheDatabase = configCacheDatabase;
		}

		public SblStoreServiceDetails Get()
		{
			return StoreServiceMapper.ToStoreServiceDetails(configCacheDatabase.StoreService);
		}
	}
}
