/*
 * Declares sync and async broadcast-message sending that reports success as a bool, plus a
 * concurrent map of string-keyed message handlers.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    public interface IMessageBroadcastCenter
    {
        bool SendMessage(BaseBroadcastMessage message);

        Task<bool> SendMessageAsync(BaseBroadcastMessage message);

        ConcurrentDictionary<string, System.Action<BaseBroadcastMessage>> MessageProcessors { get; }
    }
}
