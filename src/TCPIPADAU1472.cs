using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Northwoods.Go;
using System.Net;

using Analog.BaseLib.Channel;
using Analog.BaseLib;
using Analog.BaseLib.Pin;
using Analog.BaseLib.IC;

namespace TCPIP
{
    [Serializable]
    [Description("TCPIPADAU1472")]
    [Category("Channel")]
    [PCprotocol("TCPIP")]
    public class TCPIPADAU1472 : BaseChannel, ISerializable
    {
        private ADAU1472EB_TCPIP driver;

        public TCPIPADAU1472()
        {
        }

        void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        #region Default Constructor &  Serialize/Deserialize

        /// <summary>
        /// Serialization constructor.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public TCPIPADAU1472(SerializationInfo info, StreamingContext context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        public override void FinishDeserialization()
        {

        }
        #endregion

        /// <summary>
        /// Return a new instance of the HWdriver.
        /// </summary>
        /// <returns></returns>
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            // Returns null for any IC rather than a new driver instance.
            return null;
        }

        public override void Dispose()
        {
        }

        public override bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
            // Reports the context click as handled for every event and view.
            return true;
        }

        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            // Returns null for every protocol and pin, so no default driver is supplied by this
            // channel.
            return null;
        }


        private void ShowTCPIP(object sender, EventArgs e)
        {
       
        }

        public override bool UpdateComs(int cs)
        {
            // Reports success for every chip select value.
            return true;
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

   
        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
         
        }

        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
        }

        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
        
        }

        void tcpform_closed(object sender, EventArgs e)
        {
            // The driver field may still be null when the window closes, so the socket is cleared
            // only when a driver exists.
            if (driver != null)
            {
                // The setter discards its value, so this assignment leaves the driver unchanged.
                driver.SocWorker = null;
            }
        }


        protected override int PCdevicesCount(string pcProtocol)
        {
            // Reports zero PC devices for every protocol.
            return 0;
        }

        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            // Returns null for every chip select, protocol and part number.
            return null;
        }

        /// <summary>
        /// Starts from the mask of every IC type and clears the WT and MIX bits, so the channel
        /// accepts every type except those two.
        /// </summary>
        public override int AllowedIC => (int)E_SerialNumberMask.ALLOWED_IC_ALLTYPE & (~(int)E_SerialNumberMask.ALLOWED_IC_WT) & (~(int)E_SerialNumberMask.ALLOWED_IC_MIX);

        public override Control CreateCtrl(int i)
        {
            // Returns null for every index, so no control is created.
            return null;
        }

        protected override void SetHWDriverAndIC(HWdriverKey key,BaseHWdriver driver, BaseIC ic)
        {
        }

        public void CloseCommunication()
        {
        }



        #region Network
        /// <summary>
        /// 创建到上位机的TCPIP连接
        /// </summary>
        public void OpenCommunication(IPAddress ipaddress)
        {
        }

        private void tcpform_CloseConnection(Object sender, EventArgs e)
        {
        }

        private void tcpform_OpenConnection(Object sender, EventArgs e)
        {
        }

        private void tcpform_BufferSizeChanged(Object sender, EventArgs e)
        {
            // The value is read back from the driver and stored as the device's "Buffer Size"
            // property.
            iIclild.Device.SetProperty("Buffer Size", (uint)driver.BufferSize);
        }

        #endregion

        #region Show Communication Error 

        public override void ShowCommunicationError(bool bSuccess)
        {
        }

        #endregion eop - Show Communication Error  
    }
}
