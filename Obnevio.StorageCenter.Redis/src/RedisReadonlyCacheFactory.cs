/*
 * Creates read-only caches of the same RedisStorage type the other Redis factories build, over a
 * held connection and database index. Each Create call makes a new instance, optionally with a
 * caller's scoped local cache. ReplaceConnection checks the new connection before swapping both
 * fields, and it affects only caches created afterwards.
 */
using Obnevio.StorageCenter.Core;
using StackExchange.Redis;
using System;

namespace Obnevio.StorageCenter.Redis
{
	public class RedisReadonlyCacheFactory : IReadonlyCacheFactory
	{
		private IConnectionMultiplexer connectionMultiplexer;

		private int database;

		public StorageTech StorageTech => StorageTech.Redis;

		public RedisReadonlyCacheFactory(IConnectionMultiplexer IConnectionMultiplexer, int database = -1)
		{
			connectionMultiplexer = IConnectionMultiplexer;
			this.database = database;
		}

		public IReadonlyCache Create(IStorageContext context, IScopedCache localTempCache = null)
		{
			return new RedisStorage(connectionMultiplexer, context, database, localTempCache);
		}

		public void ReplaceConnection(INewConnection newConnection)
		{
			if (newConnection == null)
			{
				throw new ArgumentNullException("newConnection");
			}
			if (newConnection.StorageTech != StorageTech.Redis)
			{
				throw new ArgumentException("New connection is not redis connection");
			}
			RedisNewConnection redisNewConnection = newConnection as RedisNewConnection;
			if (redisNewConnection.connectionMultiplexer == null)
			{
				throw new ArgumentNullException("connectionMultiplexer");
			}
			// Connection and database are assigned as a pair, so both always come from the same
			// RedisNewConnection.
			connectionMultiplexer = redisNewConnection.connectionMultiplexer;
			database = redisNewConnection.database;
		}
	}
}
