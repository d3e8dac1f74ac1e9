// Stand-in for the Windows Bluetooth radio's support types (Windows.Storage.Streams and
// Windows.Foundation): buffers over a byte array and the typed event delegate.
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;
        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> bytes = [];

        public void WriteBytes(byte[] value) => bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }

        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) => this.bytes = bytes;

        /// <summary>
        /// Accepts only this stub's ByteBuffer and throws InvalidCastException for any other
        /// IBuffer, while the Windows DataReader reads any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
