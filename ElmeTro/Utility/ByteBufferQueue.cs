using System;
using System.Collections.Generic;

namespace ElmeTro.Utility
{
    /// <summary>
    /// A first-in first-out queue of bytes. It is filled from the socket's thread and read from the
    /// caller's, so every member locks.
    /// </summary>
    public class ByteBufferQueue
    {
        private readonly Queue<ArraySegment<byte>> m_chunks = new Queue<ArraySegment<byte>>();
        private int m_length;
        /// <summary>
        /// Bytes already taken from the chunk at the head of the queue.
        /// </summary>
        private int m_headOffset;

        public bool Empty
        {
            get { lock (m_chunks) return m_length == 0; }
        }

        public int Length
        {
            get { lock (m_chunks) return m_length; }
        }

        public void EnqueueCopy(byte[] data, int length)
        {
            if (length <= 0)
                return;
            byte[] copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);
            lock (m_chunks)
            {
                m_chunks.Enqueue(new ArraySegment<byte>(copy));
                m_length += length;
            }
        }

        /// <summary>
        /// Moves length bytes into buffer at offset, taking a buffer of at least offset + length
        /// bytes from the pool when it is null. While fewer bytes are queued nothing is taken and
        /// false is returned.
        /// </summary>
        public bool Dequeue(ref byte[] buffer, int offset, int length)
        {
            lock (m_chunks)
            {
                if (m_length < length)
                    return false;

                if (buffer == null && length > 0)
                    buffer = BufferPool.Instance.AquireBuffer(offset + length);

                int copied = 0;
                while (copied < length)
                {
                    ArraySegment<byte> head = m_chunks.Peek();
                    int count = Math.Min(head.Count - m_headOffset, length - copied);
                    Buffer.BlockCopy(head.Array, head.Offset + m_headOffset, buffer, offset + copied, count);
                    copied += count;
                    m_headOffset += count;
                    if (m_headOffset == head.Count)
                    {
                        m_chunks.Dequeue();
                        m_headOffset = 0;
                    }
                }
                m_length -= length;
                return true;
            }
        }
    }
}
