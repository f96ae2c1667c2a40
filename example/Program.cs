// Example: one short program that uses both libraries as the chat program would.
// Usage: pelrerex.chat.example PORT TEXT SECONDS
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using pelrerex.chat.core.command;
using pelrerex.chat.core.data;
using pelrerex.chat.core.net;
using pelrerex.chat.sound;
using pelrerex.chat.sound.codec;

namespace pelrerex.chat.example
{
    /// <summary>A command whose payload is a ReplyResult.</summary>
    class ReplyCommand : Command
    {
        /// <summary>
        /// Replaced by Main before sending; both serializers pass straight through to ReplyResult,
        /// so the bytes on the wire are exactly what ReplyResult writes, under the fixed
        /// CHANNEL_MESSAGE id.
        /// </summary>
        public ReplyResult Reply = new ReplyResult();
        public ReplyCommand() : base(CommandID.CHANNEL_MESSAGE) { }
        public override void CommandFromNetwork(BinaryReader reader) { Reply.CommandFromNetwork(reader); }
        public override void CommandToNetwork(BinaryWriter writer) { Reply.CommandToNetwork(writer); }
    }

    /// <summary>A connection that queues every command it receives.</summary>
    class Connection : NetClient
    {
        public readonly BlockingQueue<ReplyCommand> Received = new BlockingQueue<ReplyCommand>();
        /// <summary>
        /// The client-side connection gets its handler now, but it receives nothing until Open is
        /// called on it.
        /// </summary>
        public Connection() { OnReceiveHandler = Receive; }
        /// <summary>
        /// A socket from the listener is already connected, so the receiver is started at once.
        /// Otherwise a command the client sent early would sit unread.
        /// </summary>
        public Connection(Socket socket) : base(socket) { OnReceiveHandler = Receive; StartReceiver(); }

        /// <summary>
        /// The id is ignored and every incoming command is read as a ReplyCommand, so anything sent
        /// to this connection must carry a ReplyResult payload. The method returns true for every
        /// command.
        /// </summary>
        bool Receive(Command.CommandID id)
        {
            ReplyCommand command = new ReplyCommand();
            GetCommand(command);
            Received.Enqueue(command);
            return true;
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                // With fewer than three arguments, args.Length (0 to 2) indexes the first missing
                // name. For example, two arguments give index 2, which is "SECONDS".
                Console.WriteLine("usage: pelrerex.chat.example PORT TEXT SECONDS (missing " + new[] { "PORT", "TEXT", "SECONDS" }[args.Length] + ")");
                return 1;
            }
            // int.Parse throws on a PORT or SECONDS that is not a whole number, so bad input ends
            // the program with an exception rather than the usage line.
            int port = int.Parse(args[0]), seconds = int.Parse(args[2]);

            // 1. A command over TCP from a client to the listener's side.
            BlockingQueue<Connection> accepted = new BlockingQueue<Connection>();
            NetListener listener = new NetListener(IPAddress.Loopback, port);
            // The queue hands each accepted connection from the listener's callback over to Main,
            // which blocks on it below.
            listener.OnAcceptClientHandler += socket => accepted.Enqueue(new Connection(socket));
            Connection client = new Connection();
            client.Open("127.0.0.1", port);
            // Waits at most 100 × 50 ms = 5 s for the connection, then sends whether or not it
            // connected.
            for (int i = 0; i < 100 && !client.IsConnected; i++) Thread.Sleep(50);
            ReplyCommand sent = new ReplyCommand();
            sent.Reply = new ReplyResult(ReplyResult.RESULT.SUCCESS, args[1]);
            client.Send(sent);
            // Blocks until the listener has accepted a socket. The next Dequeue blocks until that
            // server's receiver has queued the command.
            Connection server = accepted.Dequeue();
            ReplyCommand received = server.Received.Dequeue();
            Console.WriteLine("received {0}: {1} \"{2}\"", received.ID, received.Reply.Result, received.Reply.Message);
            client.Dispose();
            server.Dispose();
            listener.Dispose();

            // 2. Record, encode and decode each chunk with Speex, then play the decoded audio.
            int recorded = 0, encoded = 0, played = 0;
            MemoryStream decoded = new MemoryStream();
            // The encoder and decoder are built with identical arguments, so the decoder reads
            // exactly the frames the encoder makes.
            using (Speex encoder = new Speex(8000, 1, 8, false))
            using (Speex decoder = new Speex(8000, 1, 8, false))
            using (Recorder recorder = new Recorder())
            {
                encoder.InitializeEncoder();
                decoder.InitializeDecoder();
                recorder.IsVoiceActivationEnabled = false;
                recorder.OnDataAvailable += (sender, e) =>
                {
                    byte[] audio = recorder.GetAudio();
                    // A chunk for which GetAudio returns null is skipped and counted nowhere.
                    if (audio == null) return;
                    byte[] speex = encoder.Encode(audio, audio.Length);
                    byte[] pcm = decoder.Decode(speex, speex.Length);
                    // These counters and the stream are updated inside the recorder's callback and
                    // read only after Stop and the end of the using block.
                    recorded += audio.Length;
                    encoded += speex.Length;
                    decoded.Write(pcm, 0, pcm.Length);
                };
                recorder.Start(false);
                Thread.Sleep(seconds * 1000);
                recorder.Stop();
            }

            using (Form owner = new Form())
            using (Player player = new Player())
            {
                player.Initialize(owner);
                byte[] audio = decoded.ToArray();
                // The bound is rounded down to a whole number of ByteAlignSize blocks, so a
                // trailing partial block is never written. For example, 1001 bytes with an
                // alignment of 4 stop at 1000. Because Write may take fewer bytes than offered,
                // each pass copies the whole unplayed tail and advances by the count it returns.
                while (played < audio.Length - audio.Length % player.ByteAlignSize)
                {
                    byte[] rest = new byte[audio.Length - played];
                    Array.Copy(audio, played, rest, 0, rest.Length);
                    played += player.Write(rest);
                    // Playback starts only after the first write has put data in the player.
                    if (!player.IsPlaying) player.Start();
                    Thread.Sleep(Player.MillisecondsBetweenNotifications);
                }
                while (player.IsPlaying) Thread.Sleep(Player.MillisecondsBetweenNotifications);
            }
            // "played" counts bytes accepted by Write, which can be fewer than the decoded total
            // by up to ByteAlignSize − 1.
            Console.WriteLine("recorded {0} bytes, encoded {1} bytes, played {2} bytes", recorded, encoded, played);
            return 0;
        }
    }
}
