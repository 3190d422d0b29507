using System.Windows.Forms;
using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;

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
    }
}
