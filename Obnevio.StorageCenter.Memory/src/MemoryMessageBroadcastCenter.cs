/*
 * Delivers broadcast messages inside the process by looking up a handler in the public
 * MessageProcessors dictionary under the message's Title and invoking it synchronously on the
 * caller's thread. There is one handler per title. Both send methods report true whether or not a
 * handler was found, and an exception thrown by a handler reaches the caller. The async variant
 * does the same work and returns an already completed task.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Memory
{
    public class MemoryMessageBroadCastCenter : IMessageBroadcastCenter
    {
        public MemoryMessageBroadCastCenter(IStorageContext context)
        {
            this.MessageProcessors =
                new ConcurrentDictionary<string, Action<BaseBroadcastMessage>>();
        }

        public ConcurrentDictionary<string, Action<BaseBroadcastMessage>> MessageProcessors { get; private set; }

        public bool SendMessage(BaseBroadcastMessage message)
        {
            if (this.MessageProcessors.TryGetValue(message.Title, out Action<BaseBroadcastMessage> action) && action != null)
            {
                action.Invoke(message);
            }

            return true;
        }

        public Task<bool> SendMessageAsync(BaseBroadcastMessage message)
        {
            if (this.MessageProcessors.TryGetValue(message.Title, out Action<BaseBroadcastMessage> action) && action != null)
            {
                action.Invoke(message);
            }

            return Task.FromResult(true);
        }
    }
}
