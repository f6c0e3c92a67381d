/*
 * Tests the add-in's connection to its server and its Logger by playing the far end on raw sockets
 * from listeners on the loopback address. The helpers build frames with a 6-byte header (packet),
 * read exact byte counts (receive), and run the client's blocking Connect on a separate task while
 * accepting its socket (connect). Ack frames are 10 bytes: a marker, a return code and the
 * acknowledged id.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using vmcMoteAddin;
using vmcMoteAddin.Code;

namespace Tests
{
    /// <summary>
    /// A TcpListener on 127.0.0.1 plays the add-in's server or its logging server. The tests share
    /// the Logger's static link, so they stay in one class and run one after another.
    /// </summary>
    public class AddinTests
    {
        static TcpListener listen()
        {
            // Port 0 lets the operating system pick a free port, so the tests never collide on a
            // fixed one.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        static int portOf(TcpListener listener)
        {
            // LocalEndpoint holds the chosen port only after Start, which listen has already
            // called.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // Bytes 0-1 the message type (or the ack marker 999), bytes 2-5 the id (or the ack's return code), then the rest.
        static byte[] packet(ushort type, uint second, byte[] rest)
        {
            // For example, packet(1, 7, "hello") gives 11 bytes: 1 in bytes 0-1, 7 in bytes 2-5
            // and "hello" in bytes 6-10. The numbers are in the machine's byte order, which is how
            // InOutCenter reads them back with BitConverter.
            byte[] data = new byte[6 + rest.Length];
            BitConverter.GetBytes(type).CopyTo(data, 0);
            BitConverter.GetBytes(second).CopyTo(data, 2);
            rest.CopyTo(data, 6);
            return data;
        }

        static byte[] receive(Socket socket, int length)
        {
            byte[] data = new byte[length];
            int received = 0;
            // Without a timeout, a reply that never comes would hang the test; with it, Receive
            // throws after 10 s.
            socket.ReceiveTimeout = 10000;
            while (received < length)
            {
                // A TCP Receive may return fewer bytes than asked, so the loop keeps reading until
                // length bytes are in. A return of 0 means the peer closed, which fails the test.
                int n = socket.Receive(data, received, length - received, SocketFlags.None);
                Assert.True(n > 0, "connection closed early");
                received += n;
            }
            return data;
        }

        // Runs Connect on its own thread, as Launch runs it on the host's, and accepts the add-in.
        static Socket connect(ServerCommunication client, TcpListener server, out Task<bool> session)
        {
            // Connect blocks for the whole session, so it runs on a long-running task, and its
            // bool result is handed back through session.
            session = Task.Factory.StartNew(() => client.Connect("127.0.0.1", portOf(server)), TaskCreationOptions.LongRunning);
            Socket addin = server.AcceptSocket();
            // is_connected may be set after the accept completes, so this polls up to 500 × 10 ms
            // = 5 s. The loop gives up without failing.
            for (int i = 0; i < 500 && !client.is_connected; i++)
            {
                Thread.Sleep(10);
            }
            return addin;
        }

        [Fact]
        public void sessionAcknowledgesMessagesUntilServerCloses()
        {
            TcpListener server = listen();
            ServerCommunication client = new ServerCommunication(new vmcAddin(), new InOutCenter());
            Task<bool> session;
            Socket addin = connect(client, server, out session);

            addin.Send(packet(1, 7, Encoding.UTF8.GetBytes("hello")));
            // Expected ack for type 1, id 7: marker 999, return code 1, id 7.
            byte[] ack = receive(addin, 10);
            Assert.Equal(999, BitConverter.ToUInt16(ack, 0));
            Assert.Equal(1, BitConverter.ToInt32(ack, 2));
            Assert.Equal(7u, BitConverter.ToUInt32(ack, 6));

            // Closing the server side should end the session: Connect must return true within 30 s
            // and leave is_connected false.
            addin.Close();
            server.Stop();
            Assert.True(session.Wait(30000), "Connect did not return after the server closed");
            Assert.True(session.Result);
            Assert.False(client.is_connected);
        }

        [Fact]
        public void sendDataWaitsForTheAckOfItsMessage()
        {
            ServerCommunication client = new ServerCommunication(new vmcAddin(), new InOutCenter());
            byte[] data = packet(1, 5, Encoding.UTF8.GetBytes("hello"));
            // With no connection yet, sendData is expected to return -1.
            Assert.Equal(-1, client.sendData(data, data.Length, 5));

            TcpListener server = listen();
            Task<bool> session;
            Socket addin = connect(client, server, out session);

            // The server acks the id it received.
            Task acker = Task.Factory.StartNew(() => addin.Send(packet(999, 1, BitConverter.GetBytes(BitConverter.ToUInt32(receive(addin, data.Length), 2)))), TaskCreationOptions.LongRunning);
            // sendData blocks until an ack arrives, so the acker must already be running on
            // another task. The acker takes id 5 from bytes 2-5 of the 11 bytes it reads.
            Assert.Equal(Globals.ACKNOWLEDGED, client.sendData(data, data.Length, 5));
            // Waiting here ensures the acker has consumed its packet before the next exchange
            // reuses the socket.
            acker.Wait();

            // A return code of 1000000 or more tells that processing failed.
            acker = Task.Factory.StartNew(() => { receive(addin, data.Length); addin.Send(packet(999, 1000000, BitConverter.GetBytes(5u))); }, TaskCreationOptions.LongRunning);
            Assert.Equal(Globals.ACKNOWLEDGED_BUT_NO_PROCESSING_SUCCESS, client.sendData(data, data.Length, 5));
            acker.Wait();

            // An ack for another id does not count.
            acker = Task.Factory.StartNew(() => { receive(addin, data.Length); addin.Send(packet(999, 1, BitConverter.GetBytes(6u))); }, TaskCreationOptions.LongRunning);
            Assert.Equal(Globals.NOT_ACKNOWLEDGED, client.sendData(data, data.Length, 5, 300));
            acker.Wait();

            addin.Close();
            server.Stop();
            // The result is not checked; the wait only lets Connect return before the test ends.
            session.Wait(30000);
        }

        [Fact]
        public void connectWithNothingListeningReturnsFalse()
        {
            TcpListener free = listen();
            int port = portOf(free);
            // Stopping the listener leaves a port that was just free but now has nothing
            // listening, so the connection is refused.
            free.Stop();
            ServerCommunication client = new ServerCommunication(new vmcAddin(), new InOutCenter());

            Assert.False(client.Connect("127.0.0.1", port));
            Assert.False(client.is_connected);
        }

        [Fact]
        public void loggerSendsLevelsZeroAndOneToTheLoggingServer()
        {
            TcpListener loggingServer = listen();
            Logger logger = new Logger(portOf(loggingServer));
            // The Logger's connection waits in the listener's backlog until it is accepted here.
            Socket link = loggingServer.AcceptSocket();

            logger.logLine(0, 0, "first");
            // The test expects level 2 to be dropped; only levels 0 and 1 reach the link.
            logger.logLine(2, 0, "dropped");
            logger.logLine(1, 0, "second");

            // Each line arrives as ASCII followed by "\n", giving 13 bytes in all.
            Assert.Equal("first\nsecond\n", Encoding.ASCII.GetString(receive(link, "first\nsecond\n".Length)));
            link.Close();
            loggingServer.Stop();
        }
    }
}
