using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Net;

using Analog.BaseLib;
using Analog.BaseLib.Pin;
using Analog.BaseLib.IC;
using Analog.BaseLib.Log;
using Analog.FixInt;

namespace TCPIP
{
    /// <summary>
    /// Serializable together with the ISerializable constructor, so the channel is written and
    /// rebuilt through GetObjectData and the info, context constructor.
    /// </summary>
    [Serializable]
    [PCprotocol("TCPIP"), Category("Channel"), Description("TCPIPADAU144x")]
    public class TCPIPADAU1442 : BaseChannel, ISerializable
    {
        #region [Constructor][Deserialization](4)

        public TCPIPADAU1442()
            : base()
        {
        }

        private void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Used after deserializing the XML.  This makes sure we are always up to speed
        /// </summary>        
        public TCPIPADAU1442(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

        /// <summary>
        /// The rev argument lets overrides read data stored under older layouts.
        /// </summary>
        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)
        {

        }

        #endregion

        #region [ISerializable Members]

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {

        }

        /// <summary>
        /// Runs after the serialization constructor, for setup that needs the whole object graph
        /// restored.
        /// </summary>
        public override void FinishDeserialization()
        {

        }

        #endregion

        #region Override from BaseChannel

        /// <summary>
        /// Returns null, so callers must handle a null driver.
        /// </summary>
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            return null;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Returning true reports the context click as handled.
        /// </summary>
        public override bool OnContextClick(Northwoods.Go.GoInputEventArgs evt, Northwoods.Go.GoView view)
        {
            return true;
        }

        /// <summary>
        /// Returns null for every protocol and pin, so callers must handle a null default driver.
        /// </summary>
        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            return null;
        }

        private void ShowTCPIP(object sender, EventArgs e)
        {
        }

        public override bool UpdateComs(int cs)
        {
            return true;
        }

        #region ASAPConnection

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
        #endregion

        #region used by Import form.

        /// <summary>
        /// Reports zero devices for any protocol given.
        /// </summary>
        protected override int PCdevicesCount(string pcProtocol)
        {

            return 0;
        }

        /// <summary>
        /// Returns null for every chip select, protocol and part number.
        /// </summary>
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {

            return null;
        }

        #endregion

        /// <summary>
        /// Always zero, whatever the channel state.
        /// </summary>
        public override int AllowedIC
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns null for every index, so callers must check before adding the control to a form.
        /// </summary>
        public override System.Windows.Forms.Control CreateCtrl(int i)
        {

            return null;
        }


        #region [New Design] Opening and closing communication

        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {

        }

        public void CloseCommunication()
        {

        }

        /// <summary>
        /// Takes the address as a parsed IPAddress, so any text must be parsed before this call.
        /// </summary>
        public void OpenCommunication(IPAddress ipaddress)
        {
        }

        private void tcpform_CloseConnection(object sender, EventArgs e)
        {

        }

        private void tcpform_OpenConnection(object sender, EventArgs e)
        {

        }

        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {

        }

        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {

        }

        #endregion

        #endregion

        /// <summary>
        /// The flag tells whether the last communication succeeded.
        /// </summary>
        public override void ShowCommunicationError(bool bSuccess)
        {

        }

    }
}
