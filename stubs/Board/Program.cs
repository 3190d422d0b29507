// Stand-in for the DSP evaluation board: runs EvalBoard (or WsBoard, the 1472's) on 127.0.0.1 until
// it is stopped.
using System;
using System.Net;
using System.Threading;

namespace Board
{
    static class Program
    {
        /// <summary>Board port long|short|ws: listens on 127.0.0.1 at the port in that framing.</summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Board <port> long|short|ws");
                return 2;
            }
            if (args[1] == "ws")
            {
                var wsBoard = new WsBoard(int.Parse(args[0]), Console.Out);
                wsBoard.Start();
                Console.WriteLine("board listening on ws://127.0.0.1:" + wsBoard.Port + "/ws (1472 JSON commands)");
                Thread.Sleep(Timeout.Infinite);
            }
            var board = new EvalBoard(IPAddress.Loopback, int.Parse(args[0]), (Framing)Enum.Parse(typeof(Framing), args[1], true), Console.Out);
            board.Start();
            Console.WriteLine("board listening on 127.0.0.1:" + board.Port + " (" + args[1] + " frames)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
