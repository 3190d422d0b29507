using System;
using System.Net.Sockets;

using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;

using Analog.FixInt;

namespace TCPIP
{
    /// <summary>
    /// The attributes bind this driver to the ADAU1472 part and the TCPIP PC protocol for every
    /// part protocol.
    /// </summary>
    [PartProtocol("All")]
    [PartNumber("ADAU1472")]
    [PCprotocol("TCPIP")]
    public class ADAU1472EB_TCPIP : BaseHWdriver, ITCPIP
    {
        #region Private 
        private event AsyncReadHandler _asyncReadCallback;

        #endregion

        #region public

        public ADAU1472EB_TCPIP()
        {
           
        }

        public Socket SocWorker
        {
            // Always returns null, and the setter ignores its value, so callers never get a socket
            // back.
            get { return null; }
            set { }
        }

        public JWebSocket JSocWorker
        {
            // Always returns null, and the setter ignores its value.
            get { return null; }
            set { }
        }

        #endregion

        #region Override BaseIC0 Function

        public override void ProtocolInit(RegisterGroup reg)
        {
        }

        public override bool DoCommunicationInit()
        {

            // Reports success without doing any work, so initialisation never fails.
            return true;
        }

        public override bool Write(Package pack)
        {
            // Reports success for any package, including null.
            return true;
        }

        public override bool Write(Package[] packs)
        {
            // Reports success for any array, including an empty or null one.
            return true;
            
        }

        public override PackageReturn Read(Package pack)
        {

            // Always returns null, so callers must handle a null result.
            return null;

        }

        private PackageReturn MessageToPackage(String msg)
        {
            return null;
        }

        private void WaitForMessage(int period = 400)
        {
        }

        private static void DelayAndPump(int ms)
        {
           
        }

        public override PackageReturn Read(Package[] packs)
        {
            // Always returns null for any set of packages.
            return null;
        }

        public override PackageReturn ReadWrite(Package[] packs)
        {
            // Always returns null, with no data written or read.
            return null;
        }

        public uint BufferSize
        {
           
            // Always reports zero, and assignments are discarded.
            get { return 0; }
            set { }
        }

        private void WriteData(uint addr, byte[] data, int size,bool safeload)
        {
            

        }

        private void ReadData(uint addr, int size)
        {

            
        }

        public override void Halt(bool OnOff)
        {
            
        }

        private bool Flush()
        {
            
            // Always reports success.
            return true;
        }

        private void JSocWorker_OnMessage(object sender, EventArgs e)
        {

        }

        public void TimerElapsed(object sender, System.Timers.ElapsedEventArgs args)
        {
            
        }
        #endregion Override Function


        private void RemoveFromPackQueue(int index)
        {
           
        } //RemoveFromPackQueue

    } // ADAU1472EB_TCPIP
} // namespace TCPIP
