using System;
using System.Windows.Forms;
using Northwoods.Go;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib;
using Analog.FixInt;
using System.Security.Permissions;
using Analog.BaseLib.Register;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using Analog.BaseLib.Pin;
using System.Timers;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Analog.ADIDataLib.Util;
using System.Collections.Specialized;
using WebSocketSharp;

namespace TCPIP
{
    public partial class ADAU1467EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        #region Constructor
        static ADAU1467EB_TCPIP()
        {
            // Create the sections in this order: each call after the first places its section
            // directly above the section passed as the second argument, so a section must exist
            // before the next one refers to it. b0 covers bits 0-7.
            b0 = BitVector32.CreateSection(255);
            // A mask of 255 takes 8 bits, so each of these three sections sits 8 bits above the
            // section it is given.
            b1 = BitVector32.CreateSection(255, byte0);
            b2 = BitVector32.CreateSection(255, byte1);
            b3 = BitVector32.CreateSection(255, byte2);
            // lsb starts again at bit 0 for 16-bit values. For 0x1234 it reads 0x34,
            // and msb reads 0x12.
            lsb = BitVector32.CreateSection(255);
            msb = BitVector32.CreateSection(255, lsb);
            // The largest value, 32767, needs 15 bits, so this section covers bits 0-14 and leaves
            // out bit 15. A stored 0xFFFF reads back as 0x7FFF.
            all = BitVector32.CreateSection(32767);
        }
        #endregion
        #region Properties

        public JWebSocket JSocWorker { get; set; }
        #endregion
    }
}
