using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.CustomControls;
using System.Net.Sockets;
using System.Timers;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using WebSocketSharp;
using Analog.BaseLib.IC;
using System.Collections.Specialized;

namespace TCPIP
{
    public partial class ADAU1953EB_TCPIP
    {
        #region Save / Load
        static BitVector32.Section lsb;
        static BitVector32.Section msb;
        static BitVector32.Section all;

        static ADAU1953EB_TCPIP()
        {
            // Low byte of a 32 bit vector, bits 0 to 7.
            lsb = BitVector32.CreateSection(255);
            // Next byte, bits 8 to 15, placed directly after lsb.
            msb = BitVector32.CreateSection(255, lsb);
            // Fifteen bits from bit 0, so it covers lsb, msb and bits 16 to 22 are not reached;
            // e.g. 0x1234 reads lsb 0x34, msb 0x12.
            all = BitVector32.CreateSection(32767);
        }
        #endregion Save / Load

       
        #region JSON for ASAP3
 

        #endregion JSON for ASAP3

        #region private Methods

      
        #endregion private Methods

        #region public Methods
       

        #endregion public Methods
    }
}
