// Stand-in for the DSP evaluation board: runs EvalBoard on 127.0.0.1 until it is stopped.
using System;
using System.Net;
using System.Threading;

namespace Board
{
    static class Program
    {
        /// <summary>Board port long|short: listens on 127.0.0.1 at the port in that framing.</summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Board <port> long|short");
                return 2;
            }
            var board = new EvalBoard(IPAddress.Loopback, int.Parse(args[0]), (Framing)Enum.Parse(typeof(Framing), args[1], true), Console.Out);
            board.Start();
            Console.WriteLine("board listening on 127.0.0.1:" + board.Port + " (" + args[1] + " frames)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
