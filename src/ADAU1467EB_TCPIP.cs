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
    [PartProtocol("I2C")]
    [PartNumber("ADAU1467"), PCprotocol("TCPIP")]
    public partial class ADAU1467EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        #region Member variables

        private event AsyncReadHandler _asyncReadCallback;
        #endregion

        #region Constructor
        public ADAU1467EB_TCPIP() { }

        static ADAU1467EB_TCPIP()
        {
            // Create the sections in this order: each call after the first places its section
            // directly above the section passed as the second argument, so a section must exist
            // before the next one refers to it. Byte0Section covers bits 0-7.
            Byte0Section = BitVector32.CreateSection(255);
            // A mask of 255 takes 8 bits, so each of these three sections sits 8 bits above the
            // section it is given.
            Byte1Section = BitVector32.CreateSection(255, byte0);
            Byte2Section = BitVector32.CreateSection(255, byte1);
            Byte3Section = BitVector32.CreateSection(255, byte2);
            // LowByteSection starts again at bit 0 for 16-bit values. For 0x1234 it reads 0x34,
            // and HighByteSection reads 0x12.
            LowByteSection = BitVector32.CreateSection(255);
            HighByteSection = BitVector32.CreateSection(255, LowByteSection);
            // The largest value, 32767, needs 15 bits, so this section covers bits 0-14 and leaves
            // out bit 15. A stored 0xFFFF reads back as 0x7FFF.
            AllBitsSection = BitVector32.CreateSection(32767);
        }
        #endregion
        #region Properties

        public Socket SocWorker { get; set; }
        public JWebSocket JSocWorker { get; set; }
        #endregion
        #region Overridden methods for communication
        public override void ProtocolInit(RegisterGroup reg)
        {
            
        }

        public override bool DoCommunicationInit()
        {
            return true;
        }

        public override bool Write(Analog.BaseLib.IC.Package pack)
        {
            return true;
        }

        public override bool Write(Analog.BaseLib.IC.Package[] packs)
        {
            return true;
        }

        protected virtual bool WriteSafeLoad(int pageNum, int numWordinPage, int zeroPading, byte[] addresses, params Package[] packs)
        {
            return true;
        }

        private bool WriteSpecialSafeload(int pageNum, int numWordinPage, int zeroPading, byte[] addresses, params Package[] packs)
        {
            return true;
        }

        public override Analog.BaseLib.IC.PackageReturn Read(Analog.BaseLib.IC.Package pack)
        {
            return null;
        }

        public override Analog.BaseLib.IC.PackageReturn Read(Analog.BaseLib.IC.Package[] packs)
        {
            return null;
        }

        public override Analog.BaseLib.IC.PackageReturn ReadWrite(Analog.BaseLib.IC.Package[] packs)
        {
            return null;
        }

        public uint BufferSize { get; set; }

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

        private void SendCallback(System.IAsyncResult ar)
        {
        }

        private void ReceiveCallBack(System.IAsyncResult ar)
        {
        }

        private void WriteWait(byte microseconds)
        {
            // Blocks the calling thread for the given count. Because the parameter is a byte, the
            // wait is at most 255. A value of 0 only gives up the rest of the current time slice.
            Thread.Sleep(microseconds);

        }
        #endregion
        public void Close()
        {
        }
        /// <summary>
        /// Generic function to create sub-arrays of contenuous elements from an array of bytes
        /// </summary>
        /// <param name="input">Array of bytes from which we want to create a sub-array</param>
        /// <param name="startindex">Index of the first element of the sub-array</param>
        /// <param name="stopindex">Index of the last element of the sub-array</param>
        /// <returns>a byte array of contenuous elements from input[]</returns>
        private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {
            return null;
        }

        /// <summary>
        /// This function is used to initialize the call-back method for asynchronous read
        /// </summary>
        /// <param name="handler">AsyncReadHandler type delegate</param>
        public void RegisterAsyncReadCallback(AsyncReadHandler handler)
        {
        }

        /// <summary>
        /// This function reformats the package queue when one of the queued packages has been written/read successfully
        /// </summary>
        /// <param name="index">Index of the package to remove</param>
        private void RemoveFromPackQueue(int index)
        {
        }

        /// <summary>
        /// This function reformats packs by sorting the elements base on the Address property from the Package class element;
        /// </summary>
        /// <param name="packs">array of Package to reorder</param>
        /// <returns>reordered array of Package</returns>
        private Package[] ReOrderPacks(Package[] packs)
        {
            return null;
        }

        /// <summary>
        /// This function updates the Address field from the package class in case of safe load packages and updates its address
        /// </summary>
        /// <param name="pack">Package to update the address for</param>
        /// <returns>Verbose addresses of the safeload package</returns>
        private byte[] UpdateAddress(Package pack)
        {
            return null;
        }

        /// <summary>
        /// The signature matches System.Timers.ElapsedEventHandler. Attached to a timer without a
        /// SynchronizingObject, this runs on a thread-pool thread, so it can overlap calls from the
        /// UI thread.
        /// </summary>
        public void TimerElapsed(object sender, ElapsedEventArgs args)
        {
        }

    }
}
