/*
 * Tests LprSender.LprSender against LprPeer, a one-connection LPD receiver on loopback that
 * records the command lines, control file and data file it is sent. Each test makes the peer
 * first, so its listener is open before the sender connects, and awaits Served to know the peer
 * has read everything. Failures come from a peer refusing a command, a stream shorter than its
 * announced length, or a port nobody listens on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Tests
{
    public class LprSenderTests
    {
        /// <summary>An LPD peer on 127.0.0.1 that records what it is sent and answers each command with a zero byte,
        /// or with a non-zero byte for the command whose index is failAt.</summary>
        internal class LprPeer
        {
            /// <summary>
            /// Port 0 lets the system pick a free port; Port reads the one actually bound.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Commands = new List<string>();
            public string ControlFile;
            public byte[] Data;
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
            public Task Served;

            public LprPeer(int failAt = -1)
            {
                listener.Start();
                Served = Task.Run(() => Serve(failAt));
            }

            private void Serve(int failAt)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    // Step 0 is the queue command, and steps 1 and 2 are the control-file and
                    // data-file subcommands, which alone are followed by content.
                    for (var i = 0; i < 3; i++)
                    {
                        var command = ReadLine(stream);
                        Commands.Add(command);
                        stream.WriteByte(i == failAt ? (byte)1 : (byte)0);
                        if (i == failAt) return;
                        if (i == 0) continue;
                        // The count is the first word after the command byte, plus one for the
                        // zero that ends each file: a command announcing 14 bytes makes the peer
                        // read 15.
                        var content = ReadExactly(stream, int.Parse(command.Substring(1).Split(' ')[0]) + 1);
                        stream.WriteByte(0);
                        // ControlFile drops that trailing zero, while Data keeps it.
                        if (i == 1) ControlFile = Encoding.UTF8.GetString(content, 0, content.Length - 1);
                        else Data = content;
                    }
                }
                listener.Stop();
            }

            private static string ReadLine(Stream stream)
            {
                var line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) != '\n' && b >= 0) line.Append((char)b);
                return line.ToString();
            }

            private static byte[] ReadExactly(Stream stream, int count)
            {
                var buffer = new byte[count];
                for (var read = 0; read < count;)
                {
                    // Read may return fewer bytes than asked, so it repeats until count bytes have
                    // arrived or the stream ends.
                    var n = stream.Read(buffer, read, count - read);
                    if (n == 0) throw new EndOfStreamException();
                    read += n;
                }
                return buffer;
            }
        }

        private static Task Send(int port, byte[] job) =>
            new LprSender.LprSender("127.0.0.1", port, networkOperationTimeoutInMilliseconds: 5000)
                .Send("alice", "queue1", "report.ps", "Report", new MemoryStream(job), job.Length);

        [Fact]
        public async Task Send_DeliversQueueControlFileAndData()
        {
            var job = Encoding.ASCII.GetBytes("%!PS\nshowpage\n");
            var peer = new LprPeer();

            await Send(peer.Port, job);
            await peer.Served;

            var host = Dns.GetHostName();
            Assert.Equal("\x02queue1", peer.Commands[0]);
            // The announced size is the UTF-8 byte length of the control file actually received,
            // and the file name uses job number 000 and the local host name.
            Assert.Equal($"\x02{Encoding.UTF8.GetByteCount(peer.ControlFile)} cfA000{host}", peer.Commands[1]);
            Assert.Equal($"\x03{job.Length} dfA000{host}", peer.Commands[2]);
            // One LPD control line each: host, user, print the data file formatted, unlink it,
            // source name and title.
            Assert.Equal($"H{host}\nPalice\nfdfA000{host}\nUdfA000{host}\nNreport.ps\nTReport\n", peer.ControlFile);
            Assert.Equal(job, peer.Data.Take(job.Length).ToArray());
            // The byte after the job is the zero ending the data file.
            Assert.Equal(0, peer.Data[job.Length]);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public async Task Send_FailsWhenThePeerRefusesACommand(int failAt)
        {
            var peer = new LprPeer(failAt);
            await Assert.ThrowsAsync<IOException>(() => Send(peer.Port, new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public async Task Send_FailsWhenTheJobEndsBeforeItsAnnouncedLength()
        {
            var peer = new LprPeer();
            var sending = new LprSender.LprSender("127.0.0.1", peer.Port, networkOperationTimeoutInMilliseconds: 5000)
                .Send("alice", "queue1", "report.ps", "Report", new MemoryStream(new byte[] { 1, 2, 3 }), 10);
            // Before gets ten seconds and must report true, so the send has to end on its own
            // although the peer still waits for 11 bytes.
            Assert.True(await sending.Before(TimeSpan.FromSeconds(10)));
            await Assert.ThrowsAsync<IOException>(() => sending);
        }

        [Fact]
        public async Task Send_FailsWhenNobodyListens()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            await Assert.ThrowsAsync<SocketException>(() => Send(port, new byte[] { 1 }));
        }
    }
}
