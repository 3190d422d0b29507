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
    /// <summary>
    /// The attributes tie this driver to the ADAU1452 part over I2C and to the TCPIP PC protocol,
    /// so drivers can be matched by part and protocol.
    /// </summary>
    [PCprotocol("TCPIP")]
    [PartNumber("ADAU1452"), PartProtocol("I2C")]
    public class ADAU1452EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        /// <summary>
        /// Private event, assigned only through RegisterAsyncReadCallback, so at most one handler
        /// is held at a time.
        /// </summary>
        private event AsyncReadHandler _asyncReadCallback;
        public Socket SocWorker { get; set; }
        public JWebSocket JSocWorker { get; set; }
        /// <summary>
        /// This second JWebSocket property is separate from JSocWorker; setting one does not set
        /// the other.
        /// </summary>
        public JWebSocket j_SocWorker { get; set; }

        public ADAU1452EB_TCPIP()
            : base()
        {


        }

        public override void ProtocolInit(RegisterGroup reg)
        {
        }

        public override bool DoCommunicationInit()
        {
            return true;
        }


        /// <summary>
        /// Always reports success, so a true result says nothing about whether any bytes reached
        /// the board.
        /// </summary>
        public override bool Write(Package pack)
        {

            return true;
        }

        public override bool Write(Package[] packs)
        {
            return true;
        }


        protected virtual bool WriteSafeLoad(int pageNum, int numWordinPage, int zeroPading, byte[] addresses,
                                                 params Package[] packs)
        {
            return true;
        }

        /// <summary>
        /// Returns null, so callers must handle a null PackageReturn.
        /// </summary>
        public override PackageReturn Read(Package pack)
        {

            return null;
        }

        public override PackageReturn Read(Package[] packs)
        {
            return null;
        }

        public override PackageReturn ReadWrite(Package[] packs)
        {
            return null;

        }

        /// <summary>
        /// No bounds are enforced here; zero or any uint value is accepted as given.
        /// </summary>
        public uint BufferSize
        {
            get;
            set;

        }

        private void WriteData(ushort addr, byte[] data, int size, bool safeload)
        {

        }

        private void ReadData(ushort addr, int size)
        {

        }


        private bool SafeLoad(Package pack)
        {

            return true;

        }

        public override void Halt(bool OnOff)
        {

        }

        protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
        {


            return null;
        }

        private bool Flush()
        {
            return true;
        }

        private void SendCallback(IAsyncResult ar)
        {

        }

        private void ReceiveCallBack(IAsyncResult ar)
        {

        }

        private void WriteWait(byte microseconds)
        {

        }

        public void Close()
        {

        }

        private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {

            return null;
        }

        #region IAsyncRead Members

        public void RegisterAsyncReadCallback(AsyncReadHandler handler)
        {
            // Plain assignment replaces any earlier handler instead of adding to it, and passing
            // null removes the current one.
            _asyncReadCallback = handler;
        }

        public void TimerElapsed(object sender, ElapsedEventArgs args)
        {

        }
        private void RemoveFromPackQueue(int index)
        {
           
        }
        #endregion

        #region Private Declarations

        /// <summary>
        /// A mask of 255 makes each section eight bits wide, covering bits 0 to 7 of the 32-bit
        /// vector.
        /// </summary>
        private static BitVector32.Section b0 = BitVector32.CreateSection(255);
        /// <summary>
        /// A section created with a previous section starts at the first bit above that one.
        /// </summary>
        private static BitVector32.Section b1 = BitVector32.CreateSection(255, byte0);
        private static BitVector32.Section b2 = BitVector32.CreateSection(255, byte1);
        private static BitVector32.Section b3 = BitVector32.CreateSection(255, byte2);

        /// <summary>
        /// lsb covers bits 0 to 7 and msb the eight bits above it, splitting a 16-bit value into
        /// two bytes.
        /// </summary>
        private static BitVector32.Section lsb = BitVector32.CreateSection(255);
        private static BitVector32.Section msb = BitVector32.CreateSection(255, lsb);
        /// <summary>
        /// A mask of 32767 covers fifteen bits, 0 to 14, so bit 15 is outside this section.
        /// </summary>
        private static BitVector32.Section all = BitVector32.CreateSection(32767);
        #endregion
    }
}
