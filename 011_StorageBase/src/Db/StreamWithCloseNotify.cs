using System;
using System.IO;

namespace StorageBase.Db
{
    /// <summary>
    /// Wraps a write stream and reports the number of bytes written once, when it is closed.
    /// </summary>
    public class StreamWithCloseNotify : Stream
    {
        private readonly Stream inner;
        private long written;
        private bool closed;

        public event Action<long> OnClosed;

        public StreamWithCloseNotify(Stream inner)
        {
            this.inner = inner;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            written += count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !closed)
            {
                closed = true;
                // The inner stream is closed first, so the data is stored before anyone is told.
                inner.Dispose();
                OnClosed?.Invoke(written);
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => written;
        public override long Position { get => written; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
