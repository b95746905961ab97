/*
 * Builds a binary message in a buffer taken from BufferPool, appending values at a running
 * position and growing into a larger pooled buffer when a write would overflow. Fixed-size values
 * go through Marshal in native layout, strings as UTF-8 with a zero terminator, and
 * WriteObject/SetObject pick the write by the value's runtime type. Set methods patch bytes
 * already written without moving the position. The buffer goes back to the pool through Dispose,
 * unless Delegate has handed it to the caller first.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using ElmeTro.Utility;

namespace ElmeTro.Network
{
    public class BinWriter : IDisposable
    {
        /// <summary>
        /// The array can be swapped for a larger one by EnsureCapacity and is null after Dispose or
        /// Delegate.
        /// </summary>
        private byte[] m_data;
        /// <summary>
        /// The next write offset, which is also the number of bytes written so far.
        /// </summary>
        private int m_position;

        public BinWriter()
        {
            m_data = BufferPool.Instance.AquireBuffer();
        }

        public BinWriter(int length)
        {
            m_data = BufferPool.Instance.AquireBuffer(length);
        }

        public int Position
        {
            get { return m_position; }
        }

        /// <summary>
        /// Equal to Position and not to Data.Length, because the pooled array is usually larger
        /// than the written content.
        /// </summary>
        public int Length
        {
            get { return m_position; }
        }

        public byte[] Data
        {
            get { return m_data; }
        }

        public byte[] GetBuffer()
        {
            return m_data;
        }

        /// <summary>
        /// Example: with a 100-byte array, position 98 and a 4-byte write, length 102 exceeds 100,
        /// so a buffer of at least 102 + 12288 = 12390 bytes is requested. The extra space keeps
        /// later writes from growing the buffer again straight away.
        /// </summary>
        private void EnsureCapacity(int length)
        {
            if (length > m_data.Length)
            {
                byte[] oldData = m_data;
                m_data = BufferPool.Instance.AquireBuffer(length + 12288);
                LogConsole.WriteLine(LogLevel.Debug, "Expanding buffer {0} to {1}, position {2}", oldData.Length, m_data.Length, m_position);
                // Only the bytes up to m_position are copied, because anything past that is
                // unwritten pool content.
                Buffer.BlockCopy(oldData, 0, m_data, 0, m_position);
                BufferPool.Instance.ReleaseBuffer(oldData);
            }
        }

        /// <summary>
        /// Writes the value's marshalled size in native byte order at the position, so a float
        /// takes 4 bytes and a long takes 8. The numeric overloads used by the other methods
        /// resolve here.
        /// </summary>
        public void Write<T>(T value) where T : struct
        {
            int sizeOfType = Marshal.SizeOf(typeof(T));

            EnsureCapacity(m_position + sizeOfType);

            // The array is pinned so the GC cannot move it while StructureToPtr writes through a
            // raw address. It is released right after the write.
            GCHandle handle = GCHandle.Alloc(m_data, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, new IntPtr(handle.AddrOfPinnedObject().ToInt64() + m_position), true);

            handle.Free();

            m_position += sizeOfType;
        }

        /// <summary>
        /// Overwrites bytes at an absolute offset and leaves m_position unchanged. Nothing here
        /// grows the buffer, so position plus the value's size must already fit inside Data.
        /// </summary>
        public void Set<T>(int position, T value)
        {
            GCHandle handle = GCHandle.Alloc(m_data, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, new IntPtr(handle.AddrOfPinnedObject().ToInt64() + position), true);

            handle.Free();
        }

        /// <summary>
        /// Grows the buffer first if needed, then copies len bytes starting at offset in data and
        /// advances the position by len.
        /// </summary>
        public void Write(byte[] data, int offset, int len)
        {
            EnsureCapacity(m_position + len);

            if (len >= 32) // This is much faster for large writes
            {
                System.Buffer.BlockCopy(data, offset, m_data, m_position, len);
                m_position += len;
            }
            else
            {
                int end = offset + len;
                while (offset < end)
                    m_data[m_position++] = data[offset++];
            }
        }

        public void Write(bool value)
        {
            Write((byte)(value ? 1 : 0));
        }

        public void Set(int position, byte[] data, int len)
        {
            Buffer.BlockCopy(data, 0, m_data, position, len);
        }

        public void Write(byte[] data, int len)
        {
            Write(data, 0, len);
        }

        public void Write(byte[] data)
        {
            Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes the UTF-8 bytes and then a single zero byte, so an empty string becomes just the
        /// zero byte.
        /// </summary>
        public void Write(String value)
        {
            if (value.Length > 0)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                Write(bytes);
            }
            Write((byte)0);
        }

        public void WriteVector(Vector3 value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
        }

        public void WriteVector(Vector2 value)
        {
            Write(value.X);
            Write(value.Y);
        }

        /// <summary>
        /// Writes a 4-byte length that counts the terminator, then the bytes, then zero. For
        /// example, "ab" becomes the int 3 followed by 'a', 'b', 0, which is 7 bytes. An empty
        /// string writes only the int 0, with no terminator.
        /// </summary>
        public void WriteString(String value)
        {
            if (value.Length > 0)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                Write(bytes.Length + 1);
                Write(bytes);
                Write((byte)0);
            }
            else
                Write(0);
        }

        /// <summary>
        /// Chooses a typed write by testing the runtime type in order. An enum is converted to its
        /// underlying integer type and dispatched again. Any other type, including bool, throws. A
        /// null value reaches GetType and throws NullReferenceException.
        /// </summary>
        public void WriteObject(object value)
        {
            if (value is byte)
                Write((byte)value);
            else if (value is sbyte)
                Write((sbyte)value);
            else if (value is short)
                Write((short)value);
            else if (value is ushort)
                Write((ushort)value);
            else if (value is int)
                Write((int)value);
            else if (value is uint)
                Write((uint)value);
            else if (value is long)
                Write((long)value);
            else if (value is ulong)
                Write((ulong)value);
            else if (value is float)
                Write((float)value);
            else if (value is double)
                Write((double)value);
            else if (value is byte[])
                Write((byte[])value);
            else if (value is string)
                Write((string)value);
            else if (value.GetType().IsEnum)
                WriteObject(Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
            else
                throw new Exception("Writing object of unknown type " + value.GetType().Name);
        }

        /// <summary>
        /// Same dispatch as WriteObject, but writes at an absolute position without advancing it. A
        /// string is turned into UTF-8 bytes with a zero terminator added, and those bytes are set.
        /// </summary>
        public void SetObject(int position, object value)
        {
            if (value is byte)
                Set(position, (byte)value);
            else if (value is sbyte)
                Set(position, (sbyte)value);
            else if (value is short)
                Set(position, (short)value);
            else if (value is ushort)
                Set(position, (ushort)value);
            else if (value is int)
                Set(position, (int)value);
            else if (value is uint)
                Set(position, (uint)value);
            else if (value is long)
                Set(position, (long)value);
            else if (value is ulong)
                Set(position, (ulong)value);
            else if (value is float)
                Set(position, (float)value);
            else if (value is double)
                Set(position, (double)value);
            else if (value is byte[])
                Set(position, (byte[])value, ((byte[])value).Length);
            else if (value is string)
                SetObject(position, Encoding.UTF8.GetBytes((string)value + "\0"));
            else if (value.GetType().IsEnum)
                Set(position, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
            else
                throw new Exception("Writing object of unknown type " + value.GetType().Name);
        }

        /// <summary>
        /// Returns the buffer to the pool and clears the field, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_data != null)
            {
                BufferPool.Instance.ReleaseBuffer(m_data);
                m_data = null;
            }
        }

        /// <summary>
        /// Hands the buffer to the caller, who then owns it. Because the field becomes null,
        /// Dispose will not return it to the pool.
        /// </summary>
        public byte[] Delegate()
        {
            byte[] buff = m_data;
            m_data = null;
            return buff;
        }
    }
}
