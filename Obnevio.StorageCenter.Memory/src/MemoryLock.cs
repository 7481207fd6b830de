/*
 * Lock entry: owner token plus expiry; null expiry never lapses.
 */
using System;

namespace Obnevio.StorageCenter.Memory
{
    public class MemoryLock
    {
        public string LockValue { get; set; }
        public DateTime? ExpireTime { get; set; }
    }
}
