// Stand-in for the Windows named pipes that Server.cs, Client.cs and PipeCommon.cs were written for.
// Linux has no message mode and refuses the server name "localhost", so on any system other than
// Windows the project compiles this file, and these internal types are found in ToolkitSupport.IPC
// before those of System.IO.Pipes. Each hands on to the framework's pipe of the same kind in byte
// mode and adds only message mode (a length in front of each write, read one message at a time
// or, in byte read mode, as a stream of bytes) and a broken pipe once the other end has closed.
using System;
using System.IO;
using System.IO.Pipes;

namespace ToolkitSupport.IPC
{
    /// <summary>
    /// 管道流：按消息写，按 ReadMode 读，对端关闭后断开
    /// </summary>
    internal class PipeStream : Stream
    {
        private readonly System.IO.Pipes.PipeStream _inner;
        private readonly object _writeLock = new object();
        private int _remaining;//当前消息还未读出的字节数
        private bool _broken;
        private readonly byte[] _raw = new byte[4096];//已从管道读到、还未取走的字节
        private int _rawStart;
        private int _rawEnd;

        protected PipeStream(System.IO.Pipes.PipeStream inner)
        {
            _inner = inner;
        }

        public bool IsConnected => !_broken && _inner.IsConnected;

        /// <summary>
        /// 读模式：Message 每次至多读一条消息；Byte 不分消息，已到的后续消息接着读出
        /// </summary>
        public PipeTransmissionMode ReadMode { get; set; }

        public override bool CanRead => _inner.CanRead;

        public override bool CanSeek => false;

        public override bool CanWrite => _inner.CanWrite;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// 读一条消息（字节模式下连同已到的后续消息）；缓冲区放不下的部分由后面的读取返回，对端关闭后返回 0
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var total = 0;
            do
            {
                if (_remaining == 0)
                {
                    var header = new byte[4];
                    if (!ReadFully(header, 0, header.Length))
                    {
                        return 0;
                    }
                    _remaining = BitConverter.ToInt32(header, 0);
                }
                var num = Math.Min(count - total, _remaining);
                if (!ReadFully(buffer, offset + total, num))
                {
                    return 0;
                }
                _remaining -= num;
                total += num;
            }
            while (ReadMode == PipeTransmissionMode.Byte && total < count && _rawStart < _rawEnd);
            return total;
        }

        private bool ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                if (_rawStart == _rawEnd)
                {
                    int read;
                    try
                    {
                        read = _inner.Read(_raw, 0, _raw.Length);
                    }
                    catch (IOException)
                    {
                        read = 0;
                    }
                    if (read == 0)
                    {
                        _broken = true;
                        return false;
                    }
                    _rawStart = 0;
                    _rawEnd = read;
                }
                var num = Math.Min(count, _rawEnd - _rawStart);
                Array.Copy(_raw, _rawStart, buffer, offset, num);
                _rawStart += num;
                offset += num;
                count -= num;
            }
            return true;
        }

        /// <summary>
        /// 一次写入作为一条消息发出
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] message = new byte[4 + count];
            BitConverter.GetBytes(count).CopyTo(message, 0);
            Array.Copy(buffer, offset, message, 4, count);
            lock (_writeLock)
            {
                _inner.Write(message, 0, message.Length);
            }
        }

        public override void Flush()
        {
            _inner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 命名管道服务端
    /// </summary>
    internal class NamedPipeServerStream : PipeStream
    {
        private readonly System.IO.Pipes.NamedPipeServerStream _server;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options)
            : this(new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, PipeTransmissionMode.Byte, options))
        {
            ReadMode = transmissionMode;
        }

        private NamedPipeServerStream(System.IO.Pipes.NamedPipeServerStream server) : base(server)
        {
            _server = server;
        }

        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            return _server.BeginWaitForConnection(callback, state);
        }

        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            _server.EndWaitForConnection(asyncResult);
        }

        public void Disconnect()
        {
            _server.Disconnect();
        }
    }

    /// <summary>
    /// 命名管道客户端，"localhost" 即本机 "."
    /// </summary>
    internal class NamedPipeClientStream : PipeStream
    {
        private readonly System.IO.Pipes.NamedPipeClientStream _client;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
            : this(new System.IO.Pipes.NamedPipeClientStream(serverName == "localhost" ? "." : serverName, pipeName, direction, options))
        {
        }

        private NamedPipeClientStream(System.IO.Pipes.NamedPipeClientStream client) : base(client)
        {
            _client = client;
        }

        public void Connect()
        {
            _client.Connect();
        }
    }
}
