/*
 * Marks a replacement connection with the storage tech it targets.
 */
namespace Obnevio.StorageCenter
{
    public interface INewConnection
    {
        StorageTech StorageTech { get; }
    }
}
