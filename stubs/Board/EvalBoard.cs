// Stand-in for the DSP evaluation board: a device that takes the plug-in's TCP/IP frames,
// keeps the bytes written to each chip and register, answers reads from them and prints one
// line for each frame it decodes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Board
{
    /// <summary>Long: the 14-byte header family (1442, 1452, 1467); Short: the 10-byte one (1701, 1953).</summary>
    public enum Framing { Long, Short }

    /// <summary>One decoded frame.</summary>
    public class Frame
    {
        public string Command;
        public int Chip;
        public uint Address;
        public bool Safeload;
        public byte[] Bytes = new byte[0];

        public override string ToString()
        {
            return string.Format("{0} chip=0x{1:X2} address=0x{2:X4} safeload={3} bytes={4}",
                Command, Chip, Address, Safeload ? 1 : 0, string.Join(" ", Bytes.Select(b => b.ToString("X2"))));
        }
    }

    /// <summary>What a board holds: the bytes last written to each chip and register, and the frames it decoded.</summary>
    public abstract class BoardMemory
    {
        readonly Dictionary<Tuple<int, uint>, byte[]> memory = new Dictionary<Tuple<int, uint>, byte[]>();
        readonly List<Frame> frames = new List<Frame>();
        protected readonly TextWriter log;

        protected BoardMemory(TextWriter log)
        {
            this.log = log;
        }

        public Frame[] Frames
        {
            get { lock (frames) return frames.ToArray(); }
        }

        /// <summary>Waits until at least count frames were decoded.</summary>
        public bool WaitForFrames(int count, int milliseconds = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (Frames.Length < count && DateTime.Now < end)
                Thread.Sleep(10);
            return Frames.Length >= count;
        }

        public byte[] Memory(int chip, uint address)
        {
            lock (memory)
            {
                byte[] bytes;
                return memory.TryGetValue(Tuple.Create(chip, address), out bytes) ? bytes : null;
            }
        }

        /// <summary>Keeps the bytes of a write.</summary>
        protected void Store(Frame write)
        {
            lock (memory)
                memory[Tuple.Create(write.Chip, write.Address)] = write.Bytes;
        }

        /// <summary>Fills a read with the bytes held, cut or padded with zeros to the length asked.</summary>
        protected void Answer(Frame read, int length)
        {
            read.Bytes = new byte[length];
            byte[] held = Memory(read.Chip, read.Address) ?? new byte[0];
            Array.Copy(held, read.Bytes, Math.Min(held.Length, length));
        }

        /// <summary>Keeps and prints a decoded frame.</summary>
        protected void Record(Frame frame)
        {
            lock (frames)
                frames.Add(frame);
            log.WriteLine(frame);
        }
    }

    public class EvalBoard : BoardMemory, IDisposable
    {
        readonly Framing framing;
        readonly TcpListener listener;
        TcpClient client;

        public EvalBoard(IPAddress address, int port, Framing framing, TextWriter log)
            : base(log)
        {
            this.framing = framing;
            listener = new TcpListener(address, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>What the board does to its replies: a status to send instead of 0, or no reply at all.</summary>
        public byte ReplyStatus { get; set; }
        public bool Silent { get; set; }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    client = listener.AcceptTcpClient();
                    log.WriteLine("connection from " + client.Client.RemoteEndPoint);
                    try
                    {
                        Stream stream = client.GetStream();
                        while (ServeFrame(stream)) { }
                    }
                    catch (IOException) { }
                    client.Close();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Decodes one frame and answers it; false when the connection ended.</summary>
        bool ServeFrame(Stream stream)
        {
            int command = stream.ReadByte();
            if (command < 0)
                return false;
            var frame = new Frame();
            int wide = framing == Framing.Long ? 4 : 2;
            switch (command)
            {
                case 0x1B:
                    frame.Command = "register";
                    frame.Bytes = Read(stream, 10);
                    break;
                case 4:
                    frame.Command = "wait";
                    frame.Bytes = Read(stream, 1);
                    break;
                case 8:
                case 9:
                    byte[] head = Read(stream, 2 + wide + 1 + wide + 2);
                    frame.Command = "write";
                    frame.Safeload = head[0] == 1;
                    frame.Chip = head[2 + wide];
                    int count = (int)Number(head, 3 + wide, wide);
                    frame.Address = Number(head, 3 + 2 * wide, 2);
                    frame.Bytes = Read(stream, count);
                    Store(frame);
                    break;
                case 10:
                    byte[] request = Read(stream, wide + 1 + wide + 2 + (framing == Framing.Long ? 2 : 0));
                    frame.Command = "read";
                    frame.Chip = request[wide];
                    int length = (int)Number(request, wide + 1, wide);
                    frame.Address = Number(request, 1 + 2 * wide, 2);
                    Answer(frame, length);
                    if (!Silent)
                        Reply(stream, frame);
                    break;
                default:
                    throw new IOException("unknown command " + command);
            }
            Record(frame);
            return true;
        }

        /// <summary>The reply to a read, in the family's layout: header, status, then the data.</summary>
        void Reply(Stream stream, Frame read)
        {
            int header = framing == Framing.Long ? 14 : 4;
            byte[] reply = new byte[header + read.Bytes.Length];
            reply[0] = 0x0B;
            if (framing == Framing.Long)
            {
                reply[10] = (byte)(read.Address >> 8);
                reply[11] = (byte)read.Address;
                reply[12] = ReplyStatus;
            }
            else
                reply[3] = ReplyStatus;
            read.Bytes.CopyTo(reply, header);
            stream.Write(reply, 0, reply.Length);
        }

        static byte[] Read(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0; done < count; )
            {
                int n = stream.Read(bytes, done, count - done);
                if (n <= 0)
                    throw new IOException("connection closed inside a frame");
                done += n;
            }
            return bytes;
        }

        static uint Number(byte[] bytes, int start, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | bytes[start + i];
            return value;
        }

        public void Dispose()
        {
            listener.Stop();
            if (client != null)
                client.Close();
        }
    }
}
