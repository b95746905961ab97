/*
 * Runs a loopback round trip: a TcpListener takes the place of a remote peer, and a LengthClient
 * connects to it. The peer sends two packets built by Fill, splitting the second one, and the test
 * waits while pumping the client's receive until both are queued. The client then replies, and the
 * peer reads that reply back by its length header. Any timeout or socket error ends the run with
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using ElmeTro.Network;
using ElmeTro.Utility;

namespace NetworkExample
{
    /// <summary>
    /// A loopback peer and a LengthClient trade packets built with BinWriter.
    /// </summary>
    internal static class Program
    {
        private const int TimeoutMs = 5000;

        private static int Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, so the real port is read back here.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            LengthClient client = new LengthClient();
            try
            {
                client.Open(IPAddress.Loopback, port);
                if (!WaitFor(() => listener.Pending(), null))
                    return Fail("no connection");
                using (Socket peer = listener.AcceptSocket())
                {
                    // Makes a stalled Receive in ReadExactly throw instead of blocking forever.
                    peer.ReceiveTimeout = TimeoutMs;
                    if (!WaitFor(() => !client.Closed && !client.Connecting, null))
                        return Fail("client did not connect");
                    Console.WriteLine("Client connected to 127.0.0.1:" + port);

                    peer.Send(Build(1, "hello", new Vector3(1.5f, 2.5f, 3.5f)));
                    byte[] second = Build(2, "split packet", new Vector3(-1f, 0f, 42f));
                    // Byte 7 falls inside the number field after the 4-byte header, so the client
                    // has to join the two pieces into one packet.
                    peer.Send(second, 0, 7, SocketFlags.None);
                    Thread.Sleep(100);
                    peer.Send(second, 7, second.Length - 7, SocketFlags.None);

                    // FlushReceive runs on every poll, so the client takes in data while the loop
                    // waits.
                    if (!WaitFor(() => client.Packets.Count >= 2, client.FlushReceive))
                        return Fail("client got " + client.Packets.Count + " of 2 packets");
                    while (client.Packets.Count > 0)
                        Console.WriteLine("Client got " + Describe(client.Packets.Dequeue()));

                    using (BinWriter reply = new BinWriter())
                    {
                        Fill(reply, 3, "thanks", new Vector3(0f, 1f, 0f));
                        client.Send(reply);
                    }
                    byte[] answer = ReadPacket(peer);
                    Console.WriteLine("Peer got " + Describe(answer));
                }
                return 0;
            }
            catch (SocketException e)
            {
                return Fail(e.Message);
            }
            finally
            {
                // Runs on the early Fail returns too, closing both ends.
                client.Disconnect();
                listener.Stop();
            }
        }

        private static void Fill(BinWriter writer, int number, string text, Vector3 vector)
        {
            // A placeholder for the size, overwritten once the full length is known.
            writer.Write(0);
            writer.Write(number);
            writer.WriteString(text);
            writer.WriteVector(vector);
            // Puts the total length, header included, at offset 0, where ReadPacket and
            // LengthClient.PacketSize expect it.
            writer.Set(0, writer.Length);
        }

        private static byte[] Build(int number, string text, Vector3 vector)
        {
            using (BinWriter writer = new BinWriter())
            {
                Fill(writer, number, text, vector);
                byte[] packet = new byte[writer.Length];
                // Copies exactly Length bytes before the using block disposes the writer.
                Buffer.BlockCopy(writer.Data, 0, packet, 0, writer.Length);
                return packet;
            }
        }

        /// <summary>
        /// Decodes a packet laid out by Fill: size, number, length-prefixed string, three floats.
        /// </summary>
        private static string Describe(byte[] packet)
        {
            int size = BitConverter.ToInt32(packet, 0);
            int number = BitConverter.ToInt32(packet, 4);
            int textLength = BitConverter.ToInt32(packet, 8);
            // Only textLength - 1 bytes are decoded as text, but the floats start after all
            // textLength bytes. For example, a textLength of 6 puts them at bytes 18, 22 and 26.
            string text = Encoding.UTF8.GetString(packet, 12, textLength - 1);
            int at = 12 + textLength;
            return string.Format("packet {0} ({1} bytes): \"{2}\" ({3}, {4}, {5})", number, size, text,
                BitConverter.ToSingle(packet, at), BitConverter.ToSingle(packet, at + 4), BitConverter.ToSingle(packet, at + 8));
        }

        private static byte[] ReadPacket(Socket socket)
        {
            byte[] header = ReadExactly(socket, new byte[4], 0, 4);
            // The header length counts the header itself, so the remaining bytes to read are the
            // length minus 4.
            byte[] packet = new byte[BitConverter.ToInt32(header, 0)];
            Buffer.BlockCopy(header, 0, packet, 0, 4);
            return ReadExactly(socket, packet, 4, packet.Length - 4);
        }

        private static byte[] ReadExactly(Socket socket, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = socket.Receive(buffer, offset, count, SocketFlags.None);
                // A result of 0 means the peer closed the connection. The exception thrown here is
                // caught in Main.
                if (read <= 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                offset += read;
                count -= read;
            }
            return buffer;
        }

        private static bool WaitFor(Func<bool> condition, Action step)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                // The step runs before each check, so the condition sees what that step delivered.
                if (step != null)
                    step();
                if (condition())
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        private static int Fail(string reason)
        {
            Console.Error.WriteLine("Failed: " + reason);
            return 1;
        }
    }
}
