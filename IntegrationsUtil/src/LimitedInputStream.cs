/*
 * Read-only wrapper that lets at most maxBytes be read from an inner stream and then reports end
 * of stream; seeking, writing, length, setting position and flushing all throw.
 */
using System;
using System.IO;

namespace IntegrationsUtil
{
    public class LimitedInputStream : Stream
    {
        private Stream innerStream;
        /// <summary>
        /// Bytes still allowed; it only decreases, and once it is zero or below, Read returns 0
        /// without touching the inner stream.
        /// </summary>
        private int bytesLeft;

        public LimitedInputStream(Stream innerStream, int maxBytes)
        {
            this.innerStream = innerStream;
            bytesLeft = maxBytes;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotImplementedException();

        public override long Position
        {
            get => innerStream.Position;
            set => throw new NotImplementedException();
        }
        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (bytesLeft <= 0)
                return 0;

            // Example: with maxBytes 10 and an inner stream that fills each request, reads of 8
            // and 8 ask it for 8 and then 2, and a third read returns 0.
            int readLimit = Math.Min(bytesLeft, count);
            int bytesCopied = innerStream.Read(buffer, offset, readLimit);

            if (bytesCopied > 0)
                bytesLeft -= bytesCopied;

            return bytesCopied;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposing this wrapper also disposes the inner stream, so the caller hands over
        /// ownership of it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                innerStream.Dispose();
            base.Dispose(disposing);
        }
    }
}
