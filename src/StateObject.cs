using System.Net.Sockets;
using System.Text;

namespace TCPIP
{
    /// <summary>
    /// Per-read state for an asynchronous socket receive; holds the socket, a fixed 1024-byte
    /// buffer and the accumulated text.
    /// </summary>
    public class StateObject
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 1024;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }
}
