// Stand-in for the ADAU1472 evaluation board: a websocket server at ws://127.0.0.1:port/ws that
// takes the plug-in's JSON commands, keeps the bytes written to each device and address, answers
// reads from them and prints one line for each command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Board
{
    public class WsBoard : BoardMemory, IDisposable
    {
        readonly WebSocketServer server;

        /// <summary>Port 0 takes a free port.</summary>
        public WsBoard(int port, TextWriter log)
            : base(log)
        {
            if (port == 0)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Session>("/ws", session => session.Board = this);
        }

        public int Port { get { return server.Port; } }

        /// <summary>What the board does to its replies: none at all, or this text instead.</summary>
        public bool Silent { get; set; }
        public string ReplyText { get; set; }

        public void Start()
        {
            server.Start();
        }

        /// <summary>Carries out one message; the reply to its reads, or null.</summary>
        string Serve(string text)
        {
            JObject message = JObject.Parse(text);
            string method = (string)message["method"];
            var read = new JArray();
            foreach (JToken line in message["params"] ?? new JArray())
            {
                var frame = new Frame { Command = method, Safeload = method == "safeload" };
                frame.Chip = int.Parse((string)line["device"]);
                frame.Address = Convert.ToUInt32((string)line["address"], 16);
                string value = (string)line["value"];
                if (method == "read")
                {
                    Answer(frame, int.Parse(value));
                    read.Add(new JObject { ["device"] = line["device"], ["address"] = line["address"],
                        ["value"] = string.Concat(frame.Bytes.Select(b => b.ToString("X2"))) });
                }
                else if (method == "write" || method == "safeload")
                {
                    frame.Bytes = Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(2 * i, 2), 16)).ToArray();
                    Store(frame);
                }
                else
                    continue;
                Record(frame);
            }
            if (read.Count == 0 || Silent)
                return null;
            return ReplyText ?? new JObject { ["method"] = "read", ["params"] = read }.ToString(Formatting.None);
        }

        class Session : WebSocketBehavior
        {
            public WsBoard Board;

            protected override void OnMessage(MessageEventArgs e)
            {
                string reply = Board.Serve(e.Data);
                if (reply != null)
                    Send(reply);
            }
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
