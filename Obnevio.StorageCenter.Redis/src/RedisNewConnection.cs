/*
 * Carries the Redis connection and database index that the Redis factories copy in
 * ReplaceConnection, once they have checked that StorageTech reports Redis.
 */
using Obnevio.StorageCenter.Core;
using StackExchange.Redis;

namespace Obnevio.StorageCenter.Redis
{
	public class RedisNewConnection : INewConnection
	{
		public readonly IConnectionMultiplexer connectionMultiplexer;

		public readonly int database;

		public StorageTech StorageTech => StorageTech.Redis;

		public RedisNewConnection(IConnectionMultiplexer ConnectionMultiplexer, int database = -1)
		{
			connectionMultiplexer = ConnectionMultiplexer;
			this.database = database;
		}
	}
}
