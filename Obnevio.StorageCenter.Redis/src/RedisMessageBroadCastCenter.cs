/*
 * Sends and receives broadcast messages over one Redis pub/sub channel as JSON that records each
 * object's concrete type. The constructor subscribes right away. Each incoming message is
 * deserialized and passed to the handler stored in MessageProcessors under its Title; when there
 * is none, a warning is logged and the message is dropped. Both send methods log the receiver
 * count Redis reports and turn any exception into a false result.
 */
using Obnevio.StorageCenter.Core;
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Redis
{
	public class RedisMessageBroadCastCenter : IMessageBroadcastCenter
	{
		private readonly ISubscriber subscriber;
		private readonly string channel;
		private readonly IStorageContext context;
		/// <summary>
		/// A fresh value per instance, so log lines from several centers on the same channel can be
		/// told apart.
		/// </summary>
		private readonly Guid guid;
		// Messages carry their concrete type, so the receiver rebuilds the sender's subclass.
		private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };

		/// <summary>
		/// Handlers are keyed by message Title. A message that arrives before its handler is added
		/// is not kept or replayed.
		/// </summary>
		public ConcurrentDictionary<string, Action<BaseBroadcastMessage>> MessageProcessors { get; private set; }

		public RedisMessageBroadCastCenter(IConnectionMultiplexer IConnectionMultiplexer, string channel, IStorageContext context)
		{
			guid = Guid.NewGuid();
			MessageProcessors = new ConcurrentDictionary<string, Action<BaseBroadcastMessage>>();
			subscriber = IConnectionMultiplexer.GetSubscriber();
			context.Logger.Info($"Redis pub sub client initialized with ID {guid}.\r\n");
			this.channel = channel;
			this.context = context;
			// This instance is itself subscribed to the channel, so its own published messages
			// also come back through this callback.
			subscriber.Subscribe(channel, delegate (RedisChannel chn, RedisValue message)
			{
				BaseBroadcastMessage baseBroadcastMessage = JsonConvert.DeserializeObject<BaseBroadcastMessage>(message, jsonSettings);
				this.context.Logger.Info($"Redis pub sub client {guid} received message {baseBroadcastMessage.Guid} with title {baseBroadcastMessage.Title}.\r\n");
				if (MessageProcessors != null && MessageProcessors.TryGetValue(baseBroadcastMessage.Title, out Action<BaseBroadcastMessage> processor) && processor != null)
				{
					this.context.Logger.Info($"Redis pub sub client {guid} found proper action item to process message {baseBroadcastMessage.Guid}.\r\n");
					processor(baseBroadcastMessage);
				}
				else
				{
					this.context.Logger.Warn($"Redis pub sub client {guid} could not find proper action item to process message {baseBroadcastMessage.Guid}.\r\n");
				}
			}, CommandFlags.None);
		}

		/// <summary>
		/// Publish failures are logged rather than thrown, and the result is then false.
		/// </summary>
		public bool SendMessage(BaseBroadcastMessage message)
		{
			try
			{
				// The count is how many subscribers Redis delivered to. Zero, as when nothing
				// listens on the channel, still counts as success and returns true.
				long receiverCount = subscriber.Publish(channel, JsonConvert.SerializeObject(message, jsonSettings));
				context.Logger.Info($"Redis pub sub client {guid} sent message {message.Guid} with title {message.Title} with {receiverCount} received message.\r\n");
			}
			catch (Exception ex)
			{
				context.Logger.Error(ex, $"Redis pub sub client {guid} sent message {message.Guid} with title {message.Title} but failed.\r\n");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Async form of SendMessage with the same logging and the same false result on failure.
		/// </summary>
		public async Task<bool> SendMessageAsync(BaseBroadcastMessage message)
		{
			try
			{
				long receiverCount = await subscriber.PublishAsync(channel, JsonConvert.SerializeObject(message, jsonSettings));
				context.Logger.Info($"Redis pub sub client {guid} sent message {message.Guid} with title {message.Title} with {receiverCount} received message.\r\n");
			}
			catch (Exception ex)
			{
				context.Logger.Error(ex, $"Redis pub sub client {guid} sent message {message.Guid} with title {message.Title} but failed.\r\n");
				return false;
			}
			return true;
		}
	}
}
