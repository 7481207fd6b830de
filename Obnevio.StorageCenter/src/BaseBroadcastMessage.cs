/*
 * Abstract base giving each broadcast message a Guid and a Title.
 */
using System;

namespace Obnevio.StorageCenter
{
    public abstract class BaseBroadcastMessage
    {
        public Guid Guid { get; set; }
        public string Title { get; set; }
    }
}
