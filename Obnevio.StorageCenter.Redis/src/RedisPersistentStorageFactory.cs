/*
 * Creates persistent storage as RedisStorage over a held connection and database index, and lets
 * that pair be replaced. The constructor keeps the connection as given. ReplaceConnection refuses
 * a null connection or a non-Redis one, then sets both fields together.
 */
using Obnevio.StorageCenter.Core;
using StackExchange.Redis;
using System;

namespace Obnevio.StorageCenter.Redis
{
	public class RedisPersistentStorageFactory : IPersistentStorageFactory
	{
		private IConnectionMultiplexer connectionMultiplexer;

		private int database;

		public StorageTech StorageTech => StorageTech.Redis;

		public RedisPersistentStorageFactory(IConnectionMultiplexer IConnectionMultiplexer, int database = -1)
		{
			connectionMultiplexer = IConnectionMultiplexer;
			this.database = database;
		}

		/// <summary>
		/// localTempCache goes straight to RedisStorage; leaving it null matches what the lock
		/// provider factory always passes.
		/// </summary>
		public IPersistentStorage Create(IStorageContext context, IScopedCache localTempCache = null)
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
			connectionMultiplexer = redisNewConnection.connectionMultiplexer;
			database = redisNewConnection.database;
		}
	}
}
