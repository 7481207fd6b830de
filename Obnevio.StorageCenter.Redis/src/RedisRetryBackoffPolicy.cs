/*
 * Builds a Polly policy that retries a RedisException up to maxAttempt times, waiting powBase to
 * the power of the attempt number in milliseconds, so powBase 2 waits 2, 4, then 8 ms. A retry
 * logs a warning only when the Polly context holds a logger under StorageCenter.PollyLoggerKey.
 */
using Obnevio.StorageCenter.Core;
using Polly;
using StackExchange.Redis;
using System;

namespace Obnevio.StorageCenter.Redis
{
	public class RedisRetryBackoffPolicy
	{
		public static Policy Create(int maxAttempt, int powBase)
		{
			return Policy.Handle<RedisException>().WaitAndRetry(maxAttempt, (int attempt) => TimeSpan.FromMilliseconds(Math.Pow(powBase, attempt)), delegate (Exception exp, TimeSpan waitTime, int count, Polly.Context ctx)
			{
				if (ctx.TryGetValue(StorageCenter.PollyLoggerKey, out var value) && value is ILoggerContext loggerContext)
				{
					loggerContext.Warn(exp, $"Redis lost connection, retrying for {count} time");
				}
			});
		}
	}
}
