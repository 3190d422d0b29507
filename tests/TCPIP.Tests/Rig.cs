using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Board;

namespace TCPIP.Tests
{
    /// <summary>A channel and its driver linked as the example links them, and a board on loopback.</summary>
    public sealed class Rig : IDisposable
    {
        public readonly BaseChannel Channel;
        public readonly BaseIC IC;
        public readonly BaseHWdriver Driver;
        public readonly EvalBoard Board;
        readonly int opened;

        public Rig(string part, bool open = true)
        {
            Channel = Program.MakeChannel(part);
            Set(Channel, "connectTimer", null, stop: true);
            IC = Program.MakeIC(part);
            Driver = Channel.Link(new BaseHWPin(IC));
            Board = new EvalBoard(IPAddress.Loopback, 0, part == "ADAU1701" || part == "ADAU1953" ? Framing.Short : Framing.Long, TextWriter.Null);
            Board.Start();
            Set(Channel, "port", Board.Port);
            if (open)
                ((dynamic)Channel).OpenCommunication(IPAddress.Loopback);
            // The 1953 registers on the link to its own host before it opens the one asked for.
            if (open && part == "ADAU1953")
                Board.WaitForFrames(1);
            opened = Board.Frames.Length;
        }

        /// <summary>The frames the board decoded since the link was opened.</summary>
        public Board.Frame[] Frames => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(Board.Frames, opened));

        public bool WaitForFrames(int count) => Board.WaitForFrames(opened + count);

        /// <summary>Sets a private field; stop: stops the timer the field holds instead.</summary>
        public static void Set(object target, string field, object value, bool stop = false)
        {
            FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (stop)
                ((System.Timers.Timer)info.GetValue(target))?.Stop();
            else
                info.SetValue(target, value);
        }

        public Package Pack(uint address, byte[] values, int mode = EnMode.Single, bool fix = false)
        {
            Package pack = fix ? new Analog.FixInt.FixInt32Package() : new Package();
            pack.chip = IC;
            pack.parameterName = "Parameter";
            pack.address = address;
            pack.values = values;
            pack.mode = mode;
            return pack;
        }

        /// <summary>Reads through the async callback where the driver has one; gives what the callback got.</summary>
        public AsyncReadArgs AsyncRead(Func<BaseHWdriver, PackageReturn> read, int milliseconds = 3000)
        {
            AsyncReadArgs got = null;
            var done = new ManualResetEvent(false);
            ((IAsyncRead)Driver).RegisterAsyncReadCallback((s, e) => { got = e; done.Set(); });
            read(Driver);
            done.WaitOne(milliseconds);
            return got;
        }

        public void Dispose()
        {
            ((dynamic)Channel).CloseCommunication();
            Board.Dispose();
        }
    }
}
