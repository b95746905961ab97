using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using ElmeTro.Network;
using ElmeTro.Utility;
using NetworkExample;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// Tests of the engine's network code: BinWriter's packing, and ClientBase's framing of a
    /// loopback byte stream into packets whose 4-byte header holds their total length.
    /// </summary>
    public class NetworkTests
    {
        private const int TimeoutMs = 5000;

        /// <summary>
        /// Enums with byte and long underlying types: WriteObject is expected to write them at that
        /// width, one byte for Seven and eight for Big.
        /// </summary>
        private enum ByteKind : byte
        {
            Seven = 7
        }

        private enum LongKind : long
        {
            Big = 1L << 40
        }

        [Fact]
        public void BinWriter_PacksEachKindOfValue()
        {
            using (BinWriter writer = new BinWriter())
            {
                writer.Write(0);
                writer.Write((short)-2);
                writer.Write(2.5);
                writer.Write((byte)9);
                writer.Write(true);
                writer.Write(false);
                writer.Write("h\u00e9");
                writer.Write("");
                writer.WriteString("h\u00e9!");
                writer.WriteString("");
                writer.WriteVector(new Vector2(1f, -2f));
                writer.WriteVector(new Vector3(3f, 4f, 5f));
                writer.WriteObject(ByteKind.Seven);
                writer.WriteObject(LongKind.Big);
                int length = writer.Length;
                // An unsupported type throws exactly Exception and must leave Length unchanged, so
                // nothing partial stays written.
                Assert.Throws<Exception>(() => writer.WriteObject(DateTime.Now));
                Assert.Equal(length, writer.Length);
                // Set overwrites the placeholder 0 in place. Of the 64 bytes written, index length
                // - 9 = 55 is the enum byte 7 and 56 the long's first byte; SetObject writes a
                // byte array raw, with no length, and a string as UTF-8 plus a zero, here 3 bytes.
                writer.Set(0, 0x01020304);
                writer.SetObject(length - 9, new byte[] { 8 });
                writer.SetObject(length - 8, "\u00e9");

                List<byte> expected = new List<byte>();
                // BitConverter gives the machine's byte order, the order the writer is expected to
                // match.
                expected.AddRange(BitConverter.GetBytes(0x01020304));
                expected.AddRange(BitConverter.GetBytes((short)-2));
                expected.AddRange(BitConverter.GetBytes(2.5));
                expected.AddRange(new byte[] { 9, 1, 0 });
                // Write(string) gives UTF-8 bytes ending in a zero with no length, so "hé" is h,
                // C3, A9, 0 and "" a lone 0; WriteString prefixes an Int32 length that counts the
                // zero, 5 for "hé!", while "" gives only a length of 0.
                expected.AddRange(new byte[] { (byte)'h', 0xC3, 0xA9, 0, 0 });
                expected.AddRange(BitConverter.GetBytes(5));
                expected.AddRange(new byte[] { (byte)'h', 0xC3, 0xA9, (byte)'!', 0 });
                expected.AddRange(BitConverter.GetBytes(0));
                foreach (float value in new[] { 1f, -2f, 3f, 4f, 5f })
                    expected.AddRange(BitConverter.GetBytes(value));
                expected.Add(7);
                expected.AddRange(BitConverter.GetBytes(1L << 40));
                // SetObject wrote a byte array over the 7, then a string over the long's first bytes.
                expected.RemoveRange(length - 9, 4);
                expected.InsertRange(length - 9, new byte[] { 8, 0xC3, 0xA9, 0 });
                Assert.Equal(expected.ToArray(), Written(writer));
            }
        }

        [Fact]
        public void BinWriter_GrowsPastPoolSizeKeepingEarlierBytes()
        {
            using (BinWriter writer = new BinWriter())
            {
                // Fills all but the last 8 bytes of a default-sized buffer, so the 100-byte block
                // must cross that size and make the writer grow.
                int count = BufferPool.DefaultSize / 4 - 2;
                for (int i = 0; i < count; i++)
                    writer.Write(i);
                byte[] block = new byte[100];
                for (int i = 0; i < block.Length; i++)
                    block[i] = (byte)(i + 1);
                writer.Write(block);

                Assert.Equal(count * 4 + block.Length, writer.Length);
                // Data may be longer than Length; each Int32 and block byte must read back at its
                // offset after the growth.
                Assert.True(writer.Data.Length >= writer.Length);
                for (int i = 0; i < count; i++)
                    Assert.Equal(i, BitConverter.ToInt32(writer.Data, i * 4));
                for (int i = 0; i < block.Length; i++)
                    Assert.Equal(block[i], writer.Data[count * 4 + i]);
            }
        }

        [Fact]
        public void Client_TurnsByteStreamIntoPackets()
        {
            using (Loopback loop = new Loopback())
            {
                // Framed sizes are 7, 4 and 12 bytes, the empty packet being header only; all 23
                // go out in one Send, so one read has to be split into three packets.
                byte[] first = Packet(1, 2, 3);
                byte[] empty = Packet();
                byte[] second = Packet(4, 5, 6, 7, 8, 9, 10, 11);
                List<byte> burst = new List<byte>(first);
                burst.AddRange(empty);
                burst.AddRange(second);
                loop.Peer.Send(burst.ToArray());
                Assert.True(loop.WaitForPackets(3), "got " + loop.Client.Packets.Count + " of 3 packets");
                Assert.Equal(first, loop.Client.Packets.Dequeue());
                Assert.Equal(empty, loop.Client.Packets.Dequeue());
                Assert.Equal(second, loop.Client.Packets.Dequeue());

                // Cut inside the header, then inside the body; nothing may come out before the end.
                byte[] split = Packet(20, 21, 22, 23, 24, 25, 26, 27, 28);
                // The 13-byte packet goes out as 2, 5 and 6 bytes: the first cut ends inside the
                // header, the second 3 bytes into the body, and after each of those 150 ms must
                // pass with no packet.
                int[] cuts = { 0, 2, 7, split.Length };
                for (int i = 0; i + 1 < cuts.Length; i++)
                {
                    loop.Peer.Send(split, cuts[i], cuts[i + 1] - cuts[i], SocketFlags.None);
                    if (i + 2 < cuts.Length)
                        Assert.False(loop.WaitForPackets(1, 150));
                }
                Assert.True(loop.WaitForPackets(1), "split packet never arrived");
                Assert.Equal(split, loop.Client.Packets.Dequeue());

                // A header whose size the client cannot tell (-1) is dropped and the stream goes on.
                loop.Peer.Send(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                // Four 0xFF bytes read as Int32 -1 in either byte order; the packet after them
                // must arrive whole with the connection still open.
                loop.Peer.Send(first);
                Assert.True(loop.WaitForPackets(1), "packet after the -1 header never arrived");
                Assert.Equal(first, loop.Client.Packets.Dequeue());
                Assert.False(loop.Client.Closed);
            }
        }

        [Fact]
        public void Client_ConnectsAgainAfterAConnectThatFailedAtOnce()
        {
            // Port 0 lets the system pick a free port, read back through LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            LengthClient client = new LengthClient();
            try
            {
                // The client's socket is IPv4, so an IPv6 address fails inside Connect itself.
                client.Open(IPAddress.IPv6Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                // The failed attempt must not leave the client marked as connecting.
                Assert.False(client.Connecting);
                client.Open(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                Assert.True(WaitFor(() => !client.Closed && !client.Connecting, null, TimeoutMs), "client did not connect");
            }
            finally
            {
                // Runs even when an assertion fails, so neither the client nor the listener
                // outlives the test.
                client.Disconnect();
                listener.Stop();
            }
        }

        [Fact]
        public void Client_DisconnectsOnSizeBelowHeader()
        {
            using (Loopback loop = new Loopback())
            {
                // Header value 2 is smaller than the 4-byte header itself, so no packet can be
                // framed; the client must close and queue nothing.
                loop.Peer.Send(new byte[] { 2, 0, 0, 0, 1, 2, 3, 4 });
                Assert.True(WaitFor(() => loop.Client.Closed, loop.Client.FlushReceive, TimeoutMs));
                Assert.Empty(loop.Client.Packets);
            }
        }

        /// <summary>
        /// Write(0) reserves the header, the payload is written raw and Set stores the final Length
        /// there: Packet(1, 2, 3) is 7 bytes, header value 7.
        /// </summary>
        private static byte[] Packet(params byte[] payload)
        {
            using (BinWriter writer = new BinWriter())
            {
                writer.Write(0);
                writer.Write(payload);
                writer.Set(0, writer.Length);
                return Written(writer);
            }
        }

        private static byte[] Written(BinWriter writer)
        {
            // Copies only the first Length bytes, since Data can be larger than what was written.
            byte[] data = new byte[writer.Length];
            Buffer.BlockCopy(writer.Data, 0, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Polls every 10 ms, running step before each check; true once the condition holds, false
        /// when timeoutMs runs out, and false without any check if timeoutMs is 0 or less.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, Action step, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (step != null)
                    step();
                if (condition())
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// A LengthClient connected to a peer socket accepted on 127.0.0.1.
        /// </summary>
        private sealed class Loopback : IDisposable
        {
            private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly LengthClient m_client = new LengthClient();
            private Socket m_peer;

            /// <summary>
            /// The listener starts before Open so the connect has somewhere to land, and the peer
            /// is accepted before the client is checked as connected. If a step throws, Dispose
            /// runs here, because a throwing constructor leaves the using block nothing to dispose.
            /// </summary>
            public Loopback()
            {
                m_listener.Start();
                try
                {
                    m_client.Open(IPAddress.Loopback, ((IPEndPoint)m_listener.LocalEndpoint).Port);
                    Assert.True(WaitFor(() => m_listener.Pending(), null, TimeoutMs), "no connection");
                    m_peer = m_listener.AcceptSocket();
                    Assert.True(WaitFor(() => !m_client.Closed && !m_client.Connecting, null, TimeoutMs), "client did not connect");
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public LengthClient Client
            {
                get { return m_client; }
            }

            public Socket Peer
            {
                get { return m_peer; }
            }

            /// <summary>
            /// Counts packets still queued too, so callers Dequeue each packet they check before
            /// waiting for the next.
            /// </summary>
            public bool WaitForPackets(int count, int timeoutMs = TimeoutMs)
            {
                return WaitFor(() => m_client.Packets.Count >= count, m_client.FlushReceive, timeoutMs);
            }

            public void Dispose()
            {
                m_client.Disconnect();
                // Null when setup failed before the accept.
                if (m_peer != null)
                    m_peer.Close();
                m_listener.Stop();
            }
        }
    }
}
