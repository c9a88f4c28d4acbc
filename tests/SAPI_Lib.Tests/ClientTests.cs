/*
 * Tests SapiClient against a real loopback socket, with each test playing the server through an
 * accepted TcpClient. Bytes the client sends are read raw and compared as text. Text the server
 * writes is checked through the events that EventLog records. An EventLog is built before Connect
 * so that no event is missed. Next takes events in the order they were raised, waiting up to
 * Timeout for each one. A final Count of 0 shows that no extra event was raised. Every message on
 * the wire ends with "[EOJO]".
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SAPI_Lib.Message;
using SAPI_Lib.Network;
using Xunit;
using Encoder = SAPI_Lib.Message.Encoder;

namespace SAPI_Lib.Tests
{
    /// <summary>
    /// SapiClient against a TcpListener on 127.0.0.1 that plays the SAPI's part.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Milliseconds; used for event waits, accepts and the server side's ReadTimeout, so a
        /// broken client fails a test instead of hanging it.
        /// </summary>
        private const int Timeout = 5000;

        /// <summary>
        /// Records the client's events in the order they are raised; a Disconnected raised while
        /// IsConnected is still true is recorded under another name.
        /// </summary>
        private sealed class EventLog
        {
            /// <summary>
            /// The default BlockingCollection is first-in first-out. Handlers can add events from
            /// any thread while Next blocks in TryTake.
            /// </summary>
            private readonly BlockingCollection<(string Name, MessageEventArgs? Args)> Events = new();

            public EventLog(SapiClient client)
            {
                client.Connected += (s, e) => Events.Add(("Connected", null));
                // IsConnected is read at the moment the event is raised. A test that expects
                // "Disconnected" therefore fails if the client raises the event before it has left
                // the connected state.
                client.Disconnected += (s, e) => Events.Add((client.IsConnected ? "Disconnected while connected" : "Disconnected", null));
                client.Received += (s, e) => Events.Add(("Received", e));
                client.Sent += (s, e) => Events.Add(("Sent", e));
            }

            public int Count => Events.Count;

            /// <summary>
            /// Waits a few seconds for the next event and checks its name.
            /// </summary>
            public MessageEventArgs? Next(string name)
            {
                // TryTake gives false once Timeout passes with no event. A wrong event fails on
                // its name, which also checks the order of events.
                Assert.True(Events.TryTake(out var next, Timeout), $"no {name} event");
                Assert.Equal(name, next.Name);
                return next.Args;
            }
        }

        private static TcpListener Listen()
        {
            // Port 0 lets the system choose a free port, and Port reads the chosen port back after
            // Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        private static TcpClient Accept(TcpListener listener)
        {
            // Waiting with a timeout fails the test if the client never connects. The ReadTimeout
            // makes a server Read with no data throw after 5 seconds instead of blocking.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Timeout), "no connection");
            accept.Result.GetStream().ReadTimeout = Timeout;
            return accept.Result;
        }

        /// <summary>
        /// Reads exactly as many bytes as the expected text has, and compares them with it.
        /// </summary>
        private static void AssertReads(TcpClient server, string expected)
        {
            // The buffer is sized by the UTF-8 byte count, not the character count. Read may
            // return fewer bytes than asked for, so the loop continues until the buffer is full,
            // and a count of 0 means the client closed early. Bytes beyond the expected text stay
            // unread.
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(expected)];
            int read = 0;
            while (read < bytes.Length)
            {
                int count = server.GetStream().Read(bytes, read, bytes.Length - read);
                Assert.NotEqual(0, count);
                read += count;
            }
            Assert.Equal(expected, Encoding.UTF8.GetString(bytes));
        }

        private static void Write(TcpClient server, string text)
        {
            server.GetStream().Write(Encoding.UTF8.GetBytes(text));
            server.GetStream().Flush();
        }

        [Fact]
        public void ClientConnectsSendsReceivesAndDisconnects()
        {
            var listener = Listen();
            using var client = new SapiClient();
            var log = new EventLog(client);

            // The server side is accepted after Connect returns, and Connected is awaited only
            // after that.
            client.Connect(IPAddress.Loopback, Port(listener));
            using var server = Accept(listener);
            log.Next("Connected");
            Assert.True(client.IsConnected);

            client.SendCommand(CommandType.StatusRequest);
            Assert.Equal(CommandType.StatusRequest, log.Next("Sent")!.MsgType);
            client.SendCommand(new ProjectNameMsg("p"));
            // Compared with Equals against a new instance, so this passes only if the message
            // compares by value.
            Assert.Equal(new ProjectNameMsg("p"), log.Next("Sent")!.MsgObject);
            client.SendRaw("raw", true);
            // A bare Start is refused, and nothing of it reaches the wire: the bytes checked next
            // hold only three messages.
            Assert.Throws<CommandTypeException>(() => client.SendCommand(CommandType.Start));
            // The messages arrive in send order with nothing between them. SendRaw with true is
            // expected as the text followed by "[EOJO]".
            AssertReads(server, "{\"StatusRequest\":{}}[EOJO]" + Encoder.ToJSON(new ProjectNameMsg("p")) + "raw[EOJO]");

            // A Disconnect from a Received handler still raises Disconnected.
            client.Received += (s, e) => client.Disconnect();
            // The reply is split inside a key across two writes, and a single Received event is
            // expected for it. JsonString is expected without the end tag.
            Write(server, "{\"Status\":{\"Box");
            Write(server, "ID\":4}}[EOJO]");
            // No Sent event may come before this one, so SendRaw is expected to raise none.
            var received = log.Next("Received")!;
            Assert.Equal(CommandType.Status, received.MsgType);
            Assert.Equal(4, Assert.IsType<StatusMsg>(received.MsgObject).Status.BoxID);
            Assert.Equal("{\"Status\":{\"BoxID\":4}}", received.JsonString);

            // The handler has already called Disconnect, so this is a second call. The final Count
            // of 0 shows that only one Disconnected was raised.
            client.Disconnect();
            log.Next("Disconnected");
            Assert.False(client.IsConnected);
            Assert.Equal(0, log.Count);
            listener.Stop();
        }

        [Fact]
        public void ConnectSendsNothingAndARefusedConnectCanBeRetried()
        {
            // The port is taken from a listener that is then stopped, so a connect to it should be
            // refused. The failed Connect must raise Disconnected without Connected, and the same
            // client must be able to connect again.
            var closed = Listen();
            int refusedPort = Port(closed);
            closed.Stop();
            var listener = Listen();
            using var client = new SapiClient();
            var log = new EventLog(client);

            client.Connect(IPAddress.Loopback, refusedPort);
            log.Next("Disconnected");
            Assert.False(client.IsConnected);

            client.Connect(IPAddress.Loopback, Port(listener));
            using var server = Accept(listener);
            log.Next("Connected");
            client.SendCommand(CommandType.ModelRequest);
            // The first bytes the server reads are the ModelRequest, which shows that Connect
            // itself sends nothing.
            AssertReads(server, Encoder.EmptyObjectString(CommandType.ModelRequest));
            listener.Stop();
        }

        [Fact]
        public void ServerClosingAfterItsReplyDisconnectsOnce()
        {
            var listener = Listen();
            using var client = new SapiClient();
            var log = new EventLog(client);
            client.Connect(IPAddress.Loopback, Port(listener));
            // The using block closes the server's socket right after the reply is written. The
            // client must still deliver the reply as Received before it raises Disconnected.
            using (var server = Accept(listener))
            {
                log.Next("Connected");
                Write(server, "{\"ShutdownAck\":{}}[EOJO]");
            }

            var received = log.Next("Received")!;
            Assert.Equal(CommandType.ShutdownAck, received.MsgType);
            // An ack has no payload, so MsgObject is null.
            Assert.Null(received.MsgObject);
            log.Next("Disconnected");
            Assert.False(client.IsConnected);

            client.Connect(IPAddress.Loopback, Port(listener));
            using var again = Accept(listener);
            log.Next("Connected");
            // Exactly one Disconnected arrived for the server's close, and reconnecting raised
            // only Connected.
            Assert.Equal(0, log.Count);
            listener.Stop();
        }

        [Fact]
        public void DisposeClosesAConnectedClientAndNeverThrows()
        {
            // Disposing a client that never connected must not throw.
            new SapiClient().Dispose();

            var listener = Listen();
            var client = new SapiClient();
            var log = new EventLog(client);
            client.Connect(IPAddress.Loopback, Port(listener));
            using var server = Accept(listener);
            log.Next("Connected");

            client.Dispose();
            log.Next("Disconnected");
            // A Read that returns 0 means the client closed its socket. Because of ReadTimeout, a
            // socket left open would throw instead of hanging.
            Assert.Equal(0, server.GetStream().Read(new byte[16], 0, 16));
            listener.Stop();
        }

        [Fact]
        public void SendCommandRefusesAReplyMessage()
        {
            using var client = new SapiClient();
            // A reply message is refused even on a client that never connected.
            Assert.Throws<CommandTypeException>(() => client.SendCommand(new StatusMsg()));
        }
    }
}
