/*
 * Checks the chat networking layer over loopback TCP. Peer is a NetClient that records the id of
 * each received command and its ReplyResult payload. TextCommand carries a ReplyResult as a
 * CHANNEL_MESSAGE. The tests run a NetListener against a client, check the framing from
 * NetClient.Prepare and the log line for a refused connection, and feed truncated frames from raw
 * sockets. WaitFor polls a condition every 20 ms and fails the test on timeout; SoundTests uses it
 * too. Parallel runs are disabled for the assembly, so the tests never overlap on the shared
 * Logger or process environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using pelrerex.chat.core.command;
using pelrerex.chat.core.net;
using pelrerex.chat.core.util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelrerex.chat.tests
{
    /// <summary>A caller's command: a ReplyResult as its payload.</summary>
    public class TextCommand : Command
    {
        /// <summary>
        /// Text() swaps in a new ReplyResult, but CommandFromNetwork fills the existing one, so a
        /// receiver must read into a fresh TextCommand.
        /// </summary>
        public ReplyResult Reply = new ReplyResult();
        /// <summary>
        /// Serialization is handed entirely to Reply, so the payload on the wire is exactly
        /// ReplyResult's encoding. The Prepare test relies on this when it decodes from offset 4.
        /// </summary>
        public TextCommand() : base(CommandID.CHANNEL_MESSAGE) { }
        public override void CommandFromNetwork(BinaryReader reader) { Reply.CommandFromNetwork(reader); }
        public override void CommandToNetwork(BinaryWriter writer) { Reply.CommandToNetwork(writer); }
    }

    /// <summary>A caller's NetClient that reads every command it receives.</summary>
    public class Peer : NetClient
    {
        /// <summary>
        /// The receive thread appends here under a lock on the list. The tests read Count and items
        /// without the lock while polling.
        /// </summary>
        public readonly List<Tuple<Command.CommandID, ReplyResult>> Received = new List<Tuple<Command.CommandID, ReplyResult>>();
        /// <summary>
        /// Set from the connection-failed and connection-closed callbacks. Tests wait on them with
        /// a timeout rather than polling.
        /// </summary>
        public readonly ManualResetEvent Failed = new ManualResetEvent(false), Closed = new ManualResetEvent(false);

        /// <summary>
        /// The socket constructor starts receiving at once, so OnReceiveHandler must be assigned
        /// before StartReceiver or the first commands would have no handler. The parameterless form
        /// is for a client that calls Open later.
        /// </summary>
        public Peer() { OnReceiveHandler = Handle; }
        public Peer(Socket socket) : base(socket) { OnReceiveHandler = Handle; StartReceiver(); }

        /// <summary>
        /// Only a CHANNEL_MESSAGE payload is read. Any other id is recorded with an empty
        /// ReplyResult, and every id returns true. Keep-alives never show up here, because the
        /// first test expects exactly two entries after sending two of them.
        /// </summary>
        bool Handle(Command.CommandID id)
        {
            TextCommand command = new TextCommand();
            if (id == Command.CommandID.CHANNEL_MESSAGE)
                GetCommand(command);
            lock (Received) Received.Add(Tuple.Create(id, command.Reply));
            return true;
        }

        protected override void OnConnectionFailed(Exception ex) { Failed.Set(); }
        protected override void OnConnectionClosed() { Closed.Set(); }
    }

    public class NetTests
    {
        /// <summary>
        /// The condition is checked before any sleep, so a condition that is already true returns
        /// at once. With the default 10000 ms that allows about 500 checks. CallerLineNumber puts
        /// the caller's line into the failure message.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int milliseconds = 10000, [CallerLineNumber] int line = 0)
        {
            for (int waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < milliseconds, "timed out waiting at line " + line);
                Thread.Sleep(20);
            }
        }

        static TextCommand Text(ReplyResult.RESULT result, string message)
        {
            TextCommand command = new TextCommand();
            command.Reply = new ReplyResult(result, message);
            return command;
        }

        [Fact]
        public void CommandsTravelBetweenClientAndListenerAndKeepAlivesAreSwallowed()
        {
            List<Peer> accepted = new List<Peer>();
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndPoint.
            NetListener listener = new NetListener(IPAddress.Loopback, 0);
            // Each accepted socket becomes a Peer that starts receiving in its constructor. The
            // list is locked because this handler runs off the test thread.
            listener.OnAcceptClientHandler += socket => { lock (accepted) accepted.Add(new Peer(socket)); };
            int port = ((IPEndPoint)listener.LocalEndPoint).Port;
            Peer client = new Peer();
            try
            {
                client.Open("127.0.0.1", port);
                WaitFor(() => client.IsConnected);
                // Two messages are interleaved with two keep-alives: one from SendKeepAlive and
                // one sent as a raw framed stream. One message goes through Send and the
                // 5000-character one through SendAsync.
                client.Send(Text(ReplyResult.RESULT.SUCCESS, "hello"));
                client.SendKeepAlive();
                client.SendAsync(Text(ReplyResult.RESULT.CHANNEL_FULL, new string('x', 5000)));
                client.Send((MemoryStream)new KeepAlive());
                WaitFor(() => accepted.Count == 1 && accepted[0].Received.Count == 2);
                // Once the count reaches 2, this pause gives any stray frame time to arrive, so
                // the exact-count assertion below means something.
                Thread.Sleep(200);
                Peer server = accepted[0];
                Assert.Equal(2, server.Received.Count);
                Assert.Equal("hello", server.Received[0].Item2.Message);
                Assert.Equal(ReplyResult.RESULT.CHANNEL_FULL, server.Received[1].Item2.Result);
                Assert.Equal(5000, server.Received[1].Item2.Message.Length);

                // A reply the other way, then close and reopen on a new connection.
                server.Send(Text(ReplyResult.RESULT.ACCOUNT_BANNED, "back"));
                WaitFor(() => client.Received.Count == 1);
                Assert.Equal(ReplyResult.RESULT.ACCOUNT_BANNED, client.Received[0].Item2.Result);

                // Close clears IsConnected synchronously, as asserted next, before the same client
                // instance is reopened.
                client.Close();
                Assert.False(client.IsConnected);
                // Under Mono, reopening the instant a socket closes can still lose the new connection.
                Thread.Sleep(100);
                client.Open("127.0.0.1", port);
                WaitFor(() => client.IsConnected);
                client.Send(Text(ReplyResult.RESULT.SUCCESS, "again"));
                // The reopened connection is accepted as a new socket, so a second Peer in
                // accepted receives the message.
                WaitFor(() => accepted.Count == 2 && accepted[1].Received.Count == 1);
                Assert.Equal("again", accepted[1].Received[0].Item2.Message);
            }
            finally
            {
                client.Dispose();
                foreach (Peer peer in accepted) peer.Dispose();
                listener.Dispose();
            }
            // Disposing the listener frees its port.
            new NetListener(IPAddress.Loopback, port).Dispose();
        }

        [Fact]
        public void PrepareFramesHeaderAndPayloadAndRefusesOversizedPayloads()
        {
            // The frame is a 2-byte command id, then a 2-byte payload length (both read with
            // BitConverter), then the payload. Casting the command to MemoryStream gives the same
            // bytes as Prepare.
            TextCommand command = Text(ReplyResult.RESULT.PATCH_REDIRECT, "patch");
            byte[] framed = NetClient.Prepare(command).ToArray();
            Assert.Equal(framed, ((MemoryStream)command).ToArray());
            Assert.Equal((ushort)Command.CommandID.CHANNEL_MESSAGE, BitConverter.ToUInt16(framed, 0));
            Assert.Equal(framed.Length - 4, BitConverter.ToUInt16(framed, 2));

            ReplyResult read = new ReplyResult();
            read.CommandFromNetwork(new BinaryReader(new MemoryStream(framed, 4, framed.Length - 4)));
            Assert.Equal(ReplyResult.RESULT.PATCH_REDIRECT, read.Result);
            Assert.Equal("patch", read.Message);

            // A KeepAlive frame is 4 bytes: the id in the low byte, a zero high byte, and a zero
            // length.
            Assert.Equal(new byte[] { (byte)Command.CommandID.KEEP_ALIVE, 0, 0, 0 }, ((MemoryStream)new KeepAlive()).ToArray());
            // A 70000-character message cannot have its length stored in an unsigned 16-bit field,
            // so Prepare throws.
            Assert.Throws<Exception>(() => NetClient.Prepare(Text(ReplyResult.RESULT.SUCCESS, new string('x', 70000))));
        }

        [Fact]
        public void AFailedConnectionIsLogged()
        {
            // Binding to port 0 and then closing yields a port with no listener, so the connection
            // attempt is refused.
            Socket unused = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            unused.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)unused.LocalEndPoint).Port;
            unused.Close();

            Peer client = new Peer();
            client.Open("127.0.0.1", port);
            Assert.True(client.Failed.WaitOne(10000));
            // The log is flushed before the snapshot so the refused-connection entry is in the
            // text searched.
            Logger.LogFlush();
            Assert.Contains("RELEASE SOCKET EXCEPTION CODE ConnectionRefused", Logger.GetLogSnapshot());
            client.Dispose();
        }

        [Fact]
        public void AConnectionCutInsideAFrameClosesAndTheNextOneReadsFromItsStart()
        {
            // A raw listening socket acts as the sending side, so the test controls exactly how
            // many bytes of a frame arrive.
            Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            server.Listen(4);
            int port = ((IPEndPoint)server.LocalEndPoint).Port;
            byte[] frame = NetClient.Prepare(Text(ReplyResult.RESULT.SUCCESS, "whole")).ToArray();
            Socket accepted = null;
            Peer client = new Peer();
            try
            {
                // The header and part of the payload arrive, then the sender closes.
                Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sender.Connect(IPAddress.Loopback, port);
                accepted = server.Accept();
                // 7 bytes is the 4-byte header plus 3 payload bytes. Closing then ends the stream
                // in the middle of the payload.
                sender.Send(frame, 7, SocketFlags.None);
                sender.Close();
                Thread.Sleep(200);
                Peer reader = null;
                // The Peer is built on a background thread joined with a timeout, so a constructor
                // that never returns fails the test instead of hanging it.
                Thread receiving = new Thread(() => reader = new Peer(accepted)) { IsBackground = true };
                receiving.Start();
                Assert.True(receiving.Join(10000));
                Assert.True(reader.Closed.WaitOne(10000));

                // Half a header arrives, the connection drops, and the client reconnects.
                client.Open("127.0.0.1", port);
                // Only 2 bytes, half the header, are sent before this socket is disposed and the
                // connection drops.
                using (Socket first = server.Accept())
                    first.Send(frame, 2, SocketFlags.None);
                Assert.True(client.Closed.WaitOne(10000));
                Thread.Sleep(100);
                // The full frame on the new connection must parse from its first byte, so no
                // partial header from the dropped connection can be carried over.
                client.Open("127.0.0.1", port);
                using (Socket second = server.Accept())
                {
                    second.Send(frame);
                    WaitFor(() => client.Received.Count == 1);
                }
                Assert.Equal("whole", client.Received[0].Item2.Message);
            }
            finally
            {
                client.Dispose();
                if (accepted != null) accepted.Close();
                server.Close();
            }
        }
    }
}
