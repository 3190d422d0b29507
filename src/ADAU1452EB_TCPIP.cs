/*
 * Declares part of a hardware driver class, tagged with ADAU1452, I2C and TCPIP attributes, which
 * exposes two settable JWebSocket properties.
 */
using System;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Analog.FixInt;
using Analog.FixInt.Algo;
using Analog.BaseLib.Log;
using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;

namespace TCPIP
{
    [PCprotocol("TCPIP")]
    [PartNumber("ADAU1452"), PartProtocol("I2C")]
    public partial class ADAU1452EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        /// <summary>
        /// Separate auto-property from j_SocWorker below, so assigning one leaves the other
        /// unchanged.
        /// </summary>
        public JWebSocket JSocWorker { get; set; }
        public JWebSocket j_SocWorker { get; set; }
    }
}
