// Stand-in for the hex-box control library: the byte providers that the hex box reads and edits
// through. Only the members that src/ and the control call.
using System;
using System.Collections.Generic;

namespace Be.Windows.Forms
{
    public interface IByteProvider
    {
        event EventHandler Changed;
        long Length { get; }
        byte ReadByte(long index);
        void WriteByte(long index, byte value);
        void InsertBytes(long index, byte[] bs);
        void DeleteBytes(long index, long length);
        bool HasChanges();
        void ApplyChanges();
        byte[] GetAllBytes();
    }

    /// <summary>
    /// Read-only bytes: every change throws NotSupportedException.
    /// </summary>
    public class StaticByteProvider : IByteProvider
    {
        private readonly byte[] _bytes;

        public StaticByteProvider(byte[] data)
        {
            _bytes = data;
        }

        public event EventHandler Changed { add { } remove { } }
        public long Length { get { return _bytes.Length; } }
        public byte ReadByte(long index) { return _bytes[index]; }
        public void WriteByte(long index, byte value) { throw new NotSupportedException(); }
        public void InsertBytes(long index, byte[] bs) { throw new NotSupportedException(); }
        public void DeleteBytes(long index, long length) { throw new NotSupportedException(); }
        public bool HasChanges() { return false; }
        public void ApplyChanges() { }
        public byte[] GetAllBytes() { return (byte[])_bytes.Clone(); }
    }

    /// <summary>
    /// Editable bytes: each change raises Changed, and HasChanges stays true until ApplyChanges.
    /// </summary>
    public class DynamicByteProvider : IByteProvider
    {
        private bool _hasChanges;

        public DynamicByteProvider(byte[] data)
        {
            Bytes = new List<byte>(data);
        }

        public List<byte> Bytes { get; private set; }
        public event EventHandler Changed;
        public long Length { get { return Bytes.Count; } }
        public byte ReadByte(long index) { return Bytes[(int)index]; }
        public void WriteByte(long index, byte value) { Bytes[(int)index] = value; OnChanged(); }
        public void InsertBytes(long index, byte[] bs) { Bytes.InsertRange((int)index, bs); OnChanged(); }
        public void DeleteBytes(long index, long length) { Bytes.RemoveRange((int)index, (int)length); OnChanged(); }
        public bool HasChanges() { return _hasChanges; }
        public void ApplyChanges() { _hasChanges = false; }
        public byte[] GetAllBytes() { return Bytes.ToArray(); }

        private void OnChanged()
        {
            _hasChanges = true;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
