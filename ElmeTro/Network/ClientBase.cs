/*
 * Wraps a socket with asynchronous connect, receive and send for a message protocol that has a
 * fixed-size header. The receive callback copies incoming bytes into a ByteBufferQueue, and
 * FlushReceive, called by the owner, starts the next receive and splits the queued bytes into
 * packets. A subclass supplies PacketSize to read a header and EnqueueIncomingPacket to take each
 * finished packet. Any failure sets Closed, which stops further receives and sends. Pooled send
 * buffers go back to BufferPool once a send completes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;


using ElmeTro.Utility;

namespace ElmeTro.Network
{
    public abstract class ClientBase
    {
        public static readonly int ReceiveBufferSize = 4096;

        private readonly int m_headerSize;
        private readonly Socket m_socket;
        private readonly byte[] m_receiveBuffer;
        private readonly ByteBufferQueue m_packetReceiveQueue;
        /// <summary>
        /// Keeps the header of a packet whose body has not fully arrived yet, so it survives across
        /// FlushReceive calls.
        /// </summary>
        private byte[] m_lastHeader;
        /// <summary>
        /// Set to 1 while a receive is outstanding. It is cleared by OnReceive and claimed
        /// atomically by FlushReceive to start the next one.
        /// </summary>
        private int m_receiving;
        private bool m_closed;
        /// <summary>
        /// The total size of the packet currently being assembled, or 0 when the next thing to read
        /// is a header.
        /// </summary>
        private int m_lastSize;
        private bool m_connecting;

        /// <summary>
        /// Returns the full packet size including the header. A value of -1 ends the current flush,
        /// and a value smaller than the header size disconnects.
        /// </summary>
        protected abstract int PacketSize(byte[] header);
        /// <summary>
        /// Receives a pooled buffer with the header at offset 0 and the body after it, with size
        /// giving the total packet length.
        /// </summary>
        protected abstract void EnqueueIncomingPacket(byte[] data, int size);

        protected ClientBase(Socket socket, int headerSize)
        {
            m_headerSize = headerSize;
            m_socket = socket;
            m_closed = false;

            m_receiveBuffer = BufferPool.Instance.AquireBuffer(ReceiveBufferSize);

            m_packetReceiveQueue = new ByteBufferQueue();
            m_lastHeader = new byte[headerSize];
        }

        public bool Closed
        {
            get { return m_closed; }
            protected set { m_closed = value; }
        }

        public bool Connecting
        {
            get { return m_connecting; }
        }

        public Socket Socket
        {
            get { return m_socket; }
        }

        public int HeaderSize
        {
            get { return m_headerSize; }
        }

        /// <summary>
        /// Returns the receive buffer to the pool when the object is collected, since nothing else
        /// releases it.
        /// </summary>
        ~ClientBase()
        {
            BufferPool.Instance.ReleaseBuffer(m_receiveBuffer);
        }

        /// <summary>
        /// Does nothing unless Closed is true, and the constructor sets it to false. So Connect
        /// only runs once Closed has been set, for example through the protected setter. A second
        /// call while a connect is pending is also ignored.
        /// </summary>
        protected void Connect(IPAddress address, int port)
        {
            if (!m_closed)
                return;

            if (m_connecting)
                return;
            try
            {
                m_connecting = true;
                Socket.BeginConnect(address, port, new AsyncCallback(OnConnect), Socket);
            }
            catch (Exception e)
            {
                m_closed = true;
                m_connecting = false;
                System.Console.WriteLine("Error connecting to network server ({0}:{1}), {2}", address.ToString(), port, e);
            }
        }

        /// <summary>
        /// On success, marks the client open and starts receiving, with m_receiving set to 1 to
        /// match the pending receive. m_connecting is cleared whether or not the connect succeeded.
        /// </summary>
        private void OnConnect(IAsyncResult ar)
        {
            try
            {
                Socket.EndConnect(ar);

                if (!Socket.Connected)
                    throw new ApplicationException("Async connect error");
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error connecting to network server {0}", e);
            }

            if (Socket.Connected)
            {
                m_closed = false;
                m_receiving = 1;
                RequestData();
            }

            m_connecting = false;
        }

        /// <summary>
        /// Sets Closed before calling Disconnect(true), which allows the socket to be reused, so
        /// callbacks that run meanwhile see the client as closed.
        /// </summary>
        public void Disconnect()
        {
            if (m_closed)
                return;

            m_closed = true;

            try
            {
                m_socket.Disconnect(true);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error disconnecting from network server {0}", e);
            }
        }

        protected void RequestData()
        {
            if (!Closed)
            {
                try
                {
                    // The whole receive buffer is offered, so one receive reads at most 4096
                    // bytes.
                    Socket.BeginReceive(m_receiveBuffer, 0, m_receiveBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), null);
                }
                catch (Exception e)
                {
                    m_closed = true;
                    Console.Error.Write("RequestData error:" + e);
                }
            }
        }

        /// <summary>
        /// A zero-length read or a socket error closes the client. Otherwise the bytes are copied
        /// into the queue and m_receiving is cleared so the next FlushReceive can start another
        /// receive.
        /// </summary>
        private void OnReceive(IAsyncResult asyncResult)
        {
            if (Closed)
                return;

            int length = 0;
            try
            {
                SocketError errCode;
                length = Socket.EndReceive(asyncResult, out errCode);

                if (errCode != SocketError.Success)
                    throw new SocketException((int)errCode);

                if (length <= 0)
                    throw new Exception("Disconnected while receiving");
            }
            catch (Exception e)
            {
                m_closed = true;
                Console.Error.Write("OnReceive error:" + e);
            }

            if (!Closed)
            {
                // Copying lets the single receive buffer be reused by the next BeginReceive.
                m_packetReceiveQueue.EnqueueCopy(m_receiveBuffer, length);
                m_receiving = 0;
            }
        }

        /// <summary>
        /// First starts a new receive if none is pending. Then it repeatedly reads a header and,
        /// once enough bytes are queued, the body, delivering each complete packet. It stops when
        /// the queued data runs out partway through a packet.
        /// </summary>
        public void FlushReceive()
        {
            if (Closed)
                return;

            // The compare-exchange makes sure only one caller starts a receive while none is
            // outstanding.
            if (Interlocked.CompareExchange(ref m_receiving, 1, 0) == 0)
                RequestData();

            if (Closed)
                return;

            if (m_packetReceiveQueue.Empty)
                return;

            while (true)
            {
                if (Closed)
                    return;

                if (m_lastSize == 0)
                {
                    if (!m_packetReceiveQueue.Dequeue(ref m_lastHeader, 0, m_headerSize))
                        break;
                    m_lastSize = PacketSize(m_lastHeader);
                    // The header has already been dequeued, so resetting to 0 means the next flush
                    // starts with a fresh header.
                    if (m_lastSize == -1)
                    {
                        m_lastSize = 0;
                        return;
                    }
                    if (m_lastSize < m_headerSize)
                    {
                        Console.Error.WriteLine("FlushReceive error: invalid packet size " + m_lastSize);
                        m_lastSize = 0;
                        Disconnect();
                        return;
                    }
                }

                // Example: with a 4-byte header and PacketSize returning 10, the body needs 6
                // queued bytes. If only 5 are queued, the loop exits and m_lastSize stays 10 for
                // the next call.
                if (m_packetReceiveQueue.Length < (m_lastSize - m_headerSize))
                    break;

                byte[] buff = null;
                // The body is placed starting at offset m_headerSize, which leaves room to copy
                // the saved header in front of it.
                if (!m_packetReceiveQueue.Dequeue(ref buff, m_headerSize, m_lastSize - m_headerSize))
                {
                    BufferPool.Instance.ReleaseBuffer(buff);
                    break;
                }

                if (buff == null)
                    buff = BufferPool.Instance.AquireBuffer(4);

                Buffer.BlockCopy(m_lastHeader, 0, buff, 0, m_headerSize);

                EnqueueIncomingPacket(buff, m_lastSize);
                m_lastSize = 0;
            }
        }

        /// <summary>
        /// Uses gather-send on a list of pooled segments. The list travels as the async state so
        /// OnSend can return it to the pool. IOPending counts as success because the send simply
        /// completes later.
        /// </summary>
        protected void SendData(IList<ArraySegment<byte>> buffers)
        {
            if (Closed || buffers.Count == 0)
                return;

            try
            {
                SocketError errCode;
                Socket.BeginSend(buffers, SocketFlags.None, out errCode, new AsyncCallback(OnSend), buffers);

                if (errCode != SocketError.Success && errCode != SocketError.IOPending)
                    throw new SocketException((int)errCode);
            }
            catch (Exception e)
            {
                m_closed = true;
                Console.Error.WriteLine("SendData error:" + e);
            }
        }

        /// <summary>
        /// Releases the segments after the send completes, both when the client is already closed
        /// and after a failed or successful EndSend.
        /// </summary>
        private void OnSend(IAsyncResult asyncResult)
        {
            if (Closed)
            {
                BufferPool.Instance.ReleaseBuffers((IList<ArraySegment<byte>>)asyncResult.AsyncState);
                return;
            }

            IList<ArraySegment<byte>> buffers = asyncResult.AsyncState as IList<ArraySegment<byte>>;

            try
            {
                SocketError errCode;
                int bytes = Socket.EndSend(asyncResult, out errCode);

                if (errCode != SocketError.Success)
                    throw new SocketException((int)errCode);

                if (bytes <= 0)
                    throw new Exception("Disconnected while sending");
            }
            catch (Exception e)
            {
                m_closed = true;
                Console.WriteLine("Distributed stream error:" + e);
            }

            if (buffers != null)
                BufferPool.Instance.ReleaseBuffers(buffers);
        }
    }
}
