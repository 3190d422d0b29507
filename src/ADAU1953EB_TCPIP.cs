/*
 * Hardware driver class that also implements ITCPIP; this part adds only a parameterless
 * constructor and a settable JSocWorker property, with no logic.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using Analog.FixInt;
using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;
using Northwoods.Go;

namespace TCPIP
{
    public partial class ADAU1953EB_TCPIP :BaseHWdriver, ITCPIP
    {
        #region constructors
        /// <summary>
        /// Does no work of its own beyond the implicit base constructor call.
        /// </summary>
        public ADAU1953EB_TCPIP()
        {
        }
        #endregion constructors

        #region public properties
        public JWebSocket JSocWorker { get; set; }
        #endregion public properties
    }
}
