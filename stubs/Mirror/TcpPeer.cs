// Stand-in for Mirror's transport: one loopback TCP connection carrying length-prefixed frames, read without blocking.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Mirror
{
    internal sealed class TcpPeer
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private byte[] _buffer = new byte[4096];
        private int _count;

        public bool Closed { get; private set; }

        public TcpPeer(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        /// <summary>Writes one frame: payload length (4 bytes, little-endian), then the payload.</summary>
        public void Send(byte[] payload)
        {
            if (Closed) return;
            var frame = new byte[4 + payload.Length];
            BitConverter.TryWriteBytes(frame, payload.Length);
            payload.CopyTo(frame, 4);
            try
            {
                _stream.Write(frame, 0, frame.Length);
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                Close();
            }
        }

        /// <summary>The frames complete so far; marks the peer closed when the other end has gone.</summary>
        public List<byte[]> Receive()
        {
            var frames = new List<byte[]>();
            if (Closed) return frames;
            try
            {
                while (_client.Available > 0)
                {
                    if (_count == _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);
                    _count += _stream.Read(_buffer, _count, Math.Min(_client.Available, _buffer.Length - _count));
                }
                // Readable with nothing to read: the other end closed the connection.
                if (_client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0) Close();
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                Close();
            }
            int start = 0;
            while (_count - start >= 4)
            {
                int length = BitConverter.ToInt32(_buffer, start);
                if (_count - start - 4 < length) break;
                frames.Add(_buffer.AsSpan(start + 4, length).ToArray());
                start += 4 + length;
            }
            Array.Copy(_buffer, start, _buffer, 0, _count - start);
            _count -= start;
            return frames;
        }

        public void Close()
        {
            Closed = true;
            _client.Close();
        }
    }
}
