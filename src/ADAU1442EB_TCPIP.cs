/*
 * Declares part of a hardware driver class, tagged with ADAU1442, I2C and TCPIP attributes, which
 * exposes one settable JWebSocket property.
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
    [PartNumber("ADAU1442"), PartProtocol("I2C"), PCprotocol("TCPIP")]
    public partial class ADAU1442EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        /// <summary>
        /// Plain get and set with no checks, so any caller may replace it.
        /// </summary>
        public JWebSocket JSocWorker { get; set; }
    }
}
