using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using ElmeTro.Network;
using ElmeTro.Utility;

namespace NetworkExample
{
    /// <summary>
    /// A client whose packets start with a 4-byte header holding the packet's total length.
    /// </summary>
    internal sealed class LengthClient : ClientBase
    {
        private readonly Queue<byte[]> m_packets = new Queue<byte[]>();

        public LengthClient()
            : base(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), 4)
        {
        }

        public Queue<byte[]> Packets
        {
            get { return m_packets; }
        }

        public void Open(IPAddress address, int port)
        {
            Closed = true;
            Connect(address, port);
        }

        /// <summary>
        /// Sends the writer's bytes; the base class hands the buffer back to the pool once sent.
        /// </summary>
        public void Send(BinWriter writer)
        {
            int length = writer.Length;
            SendData(new List<ArraySegment<byte>> { new ArraySegment<byte>(writer.Delegate(), 0, length) });
        }

        protected override int PacketSize(byte[] header)
        {
            return BitConverter.ToInt32(header, 0);
        }

        protected override void EnqueueIncomingPacket(byte[] data, int size)
        {
            byte[] packet = new byte[size];
            Buffer.BlockCopy(data, 0, packet, 0, size);
            BufferPool.Instance.ReleaseBuffer(data);
            m_packets.Enqueue(packet);
        }
    }
}
