/*
 * Hands out lock providers built as RedisStorage from a held Redis connection and database index,
 * with no local cache, and lets that pair be swapped at runtime. Providers already created keep
 * the connection object they were given; only later Create calls see a replacement.
 */
using Obnevio.StorageCenter.Core;
using StackExchange.Redis;
using System;

namespace Obnevio.StorageCenter.Redis
{
	public class RedisDistributedLockProviderFactory : IDistributedLockProviderFactory
	{
		private IConnectionMultiplexer connectionMultiplexer;

		private int database;

		public StorageTech StorageTech => StorageTech.Redis;

		public RedisDistributedLockProviderFactory(IConnectionMultiplexer IConnectionMultiplexer, int database = -1)
		{
			if (IConnectionMultiplexer == null)
			{
				throw new ArgumentNullException("IConnectionMultiplexer");
			}
			connectionMultiplexer = IConnectionMultiplexer;
			this.database = database;
		}

		public IDistributedLockProvider Create(IStorageContext context)
		{
			return new RedisStorage(connectionMultiplexer, context, database, null);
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
			// Both fields change only after every check has passed, so a rejected call leaves the
			// old connection and database in place.
			connectionMultiplexer = redisNewConnection.connectionMultiplexer;
			database = redisNewConnection.database;
		}
	}
}
