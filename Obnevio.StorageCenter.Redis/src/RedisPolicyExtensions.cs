using Polly;
using System;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Redis
{
	/// <summary>
	/// Runs async Redis calls under the synchronous retry policy of the storage context. Each
	/// attempt waits for its call on a pool thread, so a fault of the call reaches the policy and
	/// is retried as it is for a synchronous call.
	/// </summary>
	internal static class RedisPolicyExtensions
	{
		internal static Task<TResult> ExecuteAsync<TResult>(this Policy policy, Func<Context, Task<TResult>> action, Context context)
		{
			return Task.Run(() => policy.Execute(ctx => action(ctx).GetAwaiter().GetResult(), context));
		}

		internal static Task ExecuteAsync(this Policy policy, Func<Context, Task> action, Context context)
		{
			return Task.Run(() => policy.Execute(ctx => action(ctx).GetAwaiter().GetResult(), context));
		}
	}
}
