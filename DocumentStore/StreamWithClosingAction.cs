namespace DocumentStore
{
    using System;
    using System.IO;

    /// <summary>
    /// A stream over another stream that runs the given action on it once, when it is closed or
    /// disposed; the inner stream is still open while the action runs and is disposed after it.
    /// </summary>
    public class StreamWithClosingAction : Stream
    {
        private readonly Stream stream;
        private Action<Stream> closingAction;

        public StreamWithClosingAction(Stream stream, Action<Stream> closingAction)
        {
            this.stream = stream;
            this.closingAction = closingAction;
        }

        public override bool CanRead => stream.CanRead;
        public override bool CanSeek => stream.CanSeek;
        public override bool CanWrite => stream.CanWrite;
        public override long Length => stream.Length;

        public override long Position
        {
            get => stream.Position;
            set => stream.Position = value;
        }

        public override void Flush() => stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
        public override void SetLength(long value) => stream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            var action = closingAction;
            closingAction = null;
            try
            {
                if (disposing && action != null)
                    action(stream);
            }
            finally
            {
                if (disposing)
                    stream.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
