using System;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.Serialization;
using Analog.BaseLib.Backplane;
using Analog.BaseLib.Channel;
using Analog.BaseLib.CommunicationHandlers;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Northwoods.Go;
using Analog.BaseLib.Util;

using System.Net.Sockets;
using System.Net;
using WebSocketSharp;
using Newtonsoft.Json.Linq;

namespace TCPIP
{
    /// <summary>
    /// TCPIP Channel class
    /// </summary>
    [Serializable]
    [PCprotocol("TCPIP")]
    [Category("Channel")]
    [Description("TCPIPADAU145x")]

    public class TCPIPADAU1452 : BaseChannel, ISerializable
    {
        /// <summary>
        /// The default ctor used when created from menu
        /// </summary>
        public TCPIPADAU1452()
        {
        }

        /// <summary>
        /// The signature matches System.Timers.Timer.Elapsed, which fires on a thread-pool thread,
        /// so any form work added here must be marshalled to the UI thread.
        /// </summary>
        private void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// The ISerializable deserialization ctor
        /// </summary>
        /// <param name="info">the SerializationInfo</param>
        /// <param name="context">the StreamingContext</param>
        public TCPIPADAU1452(SerializationInfo info, StreamingContext context)
        {
        }

        /// <summary>
        /// Backward compatible de-serialization
        /// </summary>
        /// <param name="info">the SerializationInfo</param>
        /// <param name="rev">the revision number</param>
        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)          
        {
          }

        #region ISerializable Members
                /// <summary>
        /// ISerializable method to get the object data to serialize
        /// </summary>
        /// <param name="info">the SerializationInfo</param>
        /// <param name="context">the StreamingContext</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            //object must call its base objectdata in order to get all serializable info
            base.GetObjectData(info, context);
        }
        #endregion

        #region Methods
        /// <summary>
        /// After Deserialization this function should be called - allows for deserialized arrays, indexers, etc. to be initialized
        /// </summary>
        public override void FinishDeserialization()
        { 
        }

        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            // Returns null for every IC, so callers get no cleaned driver from this channel.
            return null;
        }

        /// <summary>
        /// There is nothing to release, since this class declares no fields of its own.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Triggered by a context click on a channel
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public override bool OnContextClick(GoInputEventArgs evt, GoView view)            
        {
            // Returns true for every click, whatever evt and view hold.
            return true;
        }

        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            // No default driver is defined for any protocol or pin.
            return null;
        }

        private void ShowTCPIP(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Updates the interface controls and displays on the form
        /// </summary>
        /// <param name="cs"></param>
        /// <returns></returns>
        public override bool UpdateComs(int cs)
        {
            // Reports success for any cs without touching a control.
            return true;
        }

        public void RegisterASAPConnection()
        {
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void tcpform_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
        }

        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
        }


        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {

        }

        private void tcpform_closed(object sender, EventArgs e)
        {
          }

        protected override int PCdevicesCount(string pcProtocol)
        {
            // Zero devices are reported for every protocol.
            return 0;
        }

        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            // No driver name is forced for any cs, protocol or part number.
            return null;
        }

        public override int AllowedIC
        {
            get
            {
                // A fixed 0 for every instance of this channel.
                return 0;
            }
        }

        /// <summary>
        /// Creates the individual interfaces for the individual ICs
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public override Control CreateCtrl(int i)
        {
            // No per-IC control is built for any index i.
            return null;
        }

        /// <summary>
        /// Key, driver and ic are dropped and nothing is stored.
        /// </summary>
        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
        }

        public void CloseCommunication()        
        {                      
        }

            /// <summary>
        /// Opens the comm port. If ip address to scan is provided, it does not invoke the 
        /// connection dialog box. Else it will display the connection dialog box and wait until
        /// a connection is made.
        /// </summary>
        /// <param name="ipaddress"></param>
        public void OpenCommunication(IPAddress ipaddress)        
        {
        }

        private void tcpform_CloseConnection(object sender, EventArgs e)               
        {            
        }

        /// <summary>
        /// Call to open a connection to the port at the currently-specified IP address
        /// </summary>
        /// <param name="sender">ignored</param>
        /// <param name="e">ignored</param>
        private void tcpform_OpenConnection(object sender, EventArgs e)           
        {
        }

        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
        }

        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The outcome is the same whether bSuccess is true or false, and no message is shown.
        /// </summary>
        public override void ShowCommunicationError(bool bSuccess)            
        {
        }
            #endregion
    }
}
