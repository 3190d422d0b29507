using System.Windows.Forms;
using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;
using System.Net.Sockets;

namespace TCPIP
{
    /// <summary>
    /// Lets the channel set the buffer size on its driver without knowing the concrete driver type.
    /// </summary>
    public interface ITCPIP
    {
        /// <summary>
        /// Size in bytes, shared by drivers that expose a buffer to the channel.
        /// </summary>
        uint BufferSize { get; set; }

        /// <summary>
        /// Socket the channel hands to each of its drivers, shared by all drivers of that channel.
        /// </summary>
        Socket SocWorker { get; set; }
    }
}
