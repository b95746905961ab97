using System;
using System.Collections.Generic;

namespace ElmeTro.Utility
{
    /// <summary>
    /// A shared pool of byte arrays. Arrays of the default size are kept for reuse; larger ones are
    /// made on demand and left to the collector when released.
    /// </summary>
    public class BufferPool
    {
        public const int DefaultSize = 8192;

        private static readonly BufferPool s_instance = new BufferPool();

        private readonly Stack<byte[]> m_buffers = new Stack<byte[]>();

        public static BufferPool Instance
        {
            get { return s_instance; }
        }

        public byte[] AquireBuffer()
        {
            return AquireBuffer(DefaultSize);
        }

        /// <summary>
        /// Gives an array of at least length bytes.
        /// </summary>
        public byte[] AquireBuffer(int length)
        {
            if (length <= DefaultSize)
            {
                lock (m_buffers)
                {
                    if (m_buffers.Count > 0)
                        return m_buffers.Pop();
                }
                return new byte[DefaultSize];
            }
            return new byte[length];
        }

        public void ReleaseBuffer(byte[] buffer)
        {
            if (buffer == null || buffer.Length != DefaultSize)
                return;
            lock (m_buffers)
            {
                m_buffers.Push(buffer);
            }
        }

        public void ReleaseBuffers(IList<ArraySegment<byte>> buffers)
        {
            foreach (ArraySegment<byte> segment in buffers)
                ReleaseBuffer(segment.Array);
        }
    }
}
