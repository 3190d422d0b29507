using System.Windows.Forms;
using System.Net.Sockets;
using Analog.FixInt;
using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;
using Northwoods.Go;

namespace TCPIP
{
    [PCprotocolAttribute("TCPIP")]
    [PartProtocolAttribute("I2C")]
    [PartNumberAttribute("ADAU1953EB")]
    public partial class ADAU1953EB_TCPIP :BaseHWdriver, ITCPIP
    {
        #region constructors
        public ADAU1953EB_TCPIP()
        {
        }
        #endregion constructors

        #region public properties
        /// <summary>
        /// Raw socket and websocket for the board link; both may be null until a connection is set.
        /// </summary>
        public Socket SocWorker { get; set; }
        public JWebSocket JSocWorker { get; set; }
        #endregion public properties


        #region public virtual Methods
        public override void ProtocolInit(RegisterGroup reg)
        {
        }

        public override bool DoCommunicationInit()
        {
            base.DoCommunicationInit();

            return true;
        }
        public override bool Write(Analog.BaseLib.IC.Package pack)
        {
            base.Write(pack);
            // Safeload failures are swallowed so the package still goes out through WriteOut
            // below.
            try
            {
                SafeLoad(pack);
            }
            catch
            {
            }

            base.WriteOut(pack);
            // Passes the byte count of this one package, while the array overload passes the
            // package count.
            AccessDebugTextFiles(pack.Value.Length);
            return true;
        }

        public override bool Write(Package[] packs)
        {
            base.Write(packs);
            try
            {
                foreach (Package pack in packs)
                    SafeLoad(pack);
            }
            catch
            {
            }

            // The base write is called again after the safeload loop, so every package reaches the
            // base twice per call.
            base.Write(packs);
            AccessDebugTextFiles(packs.Length);
            return true;
        }
        public override PackageReturn Read(Package pack)
        {
            base.Read(pack);
            base.WriteOut(pack);
            // Always null; no read data is returned over this channel.
            return null;
        }
        public override PackageReturn Read(Package[] packs)
        {
            base.Read(packs);
            base.WriteOut(packs);
            return null;
        }

        public override PackageReturn ReadWrite(Package[] packs)
        {
            // Always null; combined read and write is not carried out by this driver.
            return null;
        }

        #endregion public virtual Methods

        #region private internal communication methods

        public uint BufferSize { get; set; }//Bytes

        #endregion private internal communication methods

        #region private Methods

        #region private CommunicationMethods
        private void WriteData(ushort addr, byte[] data, int size)
        {
        }

        

        private void AccessDebugTextFiles(int packs)
        {
        }

        private void ReadData(ushort addr, int size)
        {
        }

        private void SafeLoad(Package pack)
        {
        }


        public override void Halt(bool OnOff)
        {
        }

        #endregion private communication method

        protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
        {
            return null;
        }

        private bool Flush()
        {
            return true;
        }

        /// <summary>
        /// make delay in microseconds + 450, relative to embedded processor clock
        /// </summary>
        private void WriteWait(byte microseconds)
        {
            // The wait is sent as an ordinary single byte write to AP_CTRL_0, so it goes through
            // the safeload and debug path of Write.
            Package package = new Package();
            package.RegisterAdd = 0x40E8; //AP_CTRL_0: auxiliary processor control register 0
            package.Value[0] = microseconds; //use same value
            Write(package);
        }
        public void Close()
        {
        }
        private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {
            return null;
        }
        #endregion private Methods
    }
}
