/*
 * Connection marker whose only content is reporting Memory storage.
 */
namespace Obnevio.StorageCenter.Memory
{
    public class MemoryNewConnection : INewConnection
    {
        public StorageTech StorageTech { get { return StorageTech.Memory; } }
    }
}
