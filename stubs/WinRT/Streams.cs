// Stand-in for the Windows Runtime DataWriter and DataReader over a System.IO stream.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
    }

    // Buffers what is written until StoreAsync sends it. One lock covers the buffer and the send,
    // so writes from several threads go out whole and in order.
    public sealed class DataWriter : IDisposable
    {
        private Stream _stream;
        private readonly MemoryStream _buffer = new MemoryStream();

        public DataWriter(Stream outputStream)
        {
            _stream = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            lock (_buffer) _buffer.Write(value, 0, value.Length);
        }

        public void WriteByte(byte value)
        {
            lock (_buffer) _buffer.WriteByte(value);
        }

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteBytes(bytes);
            return (uint)bytes.Length;
        }

        // A closed stream throws at once; a failed send is handed back in the task.
        public Task<uint> StoreAsync()
        {
            lock (_buffer)
            {
                byte[] data = _buffer.ToArray();
                _buffer.SetLength(0);
                try
                {
                    _stream.Write(data, 0, data.Length);
                }
                catch (IOException e)
                {
                    return Task.FromException<uint>(e);
                }
                return Task.FromResult((uint)data.Length);
            }
        }

        public Stream DetachStream()
        {
            Stream stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }

    public sealed class DataReader : IDisposable
    {
        private Stream _stream;
        private byte[] _loaded = new byte[0];
        private int _position;

        public DataReader(Stream inputStream)
        {
            _stream = inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        // Loads at most count bytes: with Partial it completes once at least one byte is there,
        // otherwise once count bytes are there. 0 means the stream has ended. The read waits on a
        // thread of its own, as a Windows Runtime load does outside the .NET thread pool, so it
        // completes while the SDK's worker tasks hold pool threads waiting for it.
        public Task<uint> LoadAsync(uint count)
        {
            return Task.Factory.StartNew(() => Load(count), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private uint Load(uint count)
        {
            byte[] data = new byte[count];
            int total = 0;
            while (total < count)
            {
                int read = _stream.Read(data, total, (int)count - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
                if (InputStreamOptions == InputStreamOptions.Partial)
                {
                    break;
                }
            }
            byte[] rest = new byte[_loaded.Length - _position + total];
            Array.Copy(_loaded, _position, rest, 0, _loaded.Length - _position);
            Array.Copy(data, 0, rest, _loaded.Length - _position, total);
            _loaded = rest;
            _position = 0;
            return (uint)total;
        }

        public byte ReadByte()
        {
            if (_position >= _loaded.Length)
            {
                throw new InvalidOperationException("No loaded byte is left to read.");
            }
            return _loaded[_position++];
        }

        public void ReadBytes(byte[] value)
        {
            if (_loaded.Length - _position < value.Length)
            {
                throw new InvalidOperationException("Fewer bytes are loaded than asked for.");
            }
            Array.Copy(_loaded, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public Stream DetachStream()
        {
            Stream stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }
}
