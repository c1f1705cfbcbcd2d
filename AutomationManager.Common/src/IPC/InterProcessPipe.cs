using System;
using System.IO.Pipes;
using System.Text;

namespace AutomationManager.Common.IPC
{
    /// <summary>
    /// Client end of a named pipe created by a parent process. A message is its UTF-8 byte count
    /// (4 bytes, little-endian) followed by the bytes; the parent confirms reading it with one byte.
    /// </summary>
    public static class InterProcessPipe
    {
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Throws TimeoutException when no parent listens on the pipe within ConnectTimeout.
        /// </summary>
        public static InterProcessPipeClient Connect(string name)
        {
            var stream = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            try
            {
                stream.Connect((int)ConnectTimeout.TotalMilliseconds);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            return new InterProcessPipeClient(stream);
        }
    }

    public class InterProcessPipeClient : IDisposable
    {
        private readonly PipeStream _stream;

        internal InterProcessPipeClient(PipeStream stream)
        {
            _stream = stream;
        }

        public void SendMessage(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            _stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        /// <summary>
        /// True when the parent confirmed the message within the timeout.
        /// </summary>
        public bool WaitForMessageRead(TimeSpan timeout)
        {
            var ack = new byte[1];
            var read = _stream.ReadAsync(ack, 0, 1);
            return read.Wait(timeout) && read.Result == 1;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
