using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.CustomControls;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using WebSocketSharp;
using Analog.BaseLib.IC;
using Northwoods.Go;

namespace TCPIP
{
    [PCprotocolAttribute("TCPIP")]
    [CategoryAttribute("Channel"),
        DescriptionAttribute("TCPIP1953")]
    [Serializable]
    public class TCPIP1953 : BaseChannel, ISerializable
    {
        #region Constructor

        public TCPIP1953()
        {
        }
        #endregion Constructor

        private void t_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        #region Serialization / Deserialization - Copy & Paste
        // Implement this method to serialize data. The method is called 
        // on serialization.
        // if a field is added use the copen short constructor for all formats for simplicity

        #region public Methods
        #region Deserialization

        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)
        {
        }

        // Implement this method to serialize data. The method is called 
        // on serialization.
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Use the AddValue method to specify serialized values.
            info.AddValue("Banana", 1, typeof(int));

            // Call the parent classes serialize method after all 
            // properties/variables are serialized.
            base.GetObjectData(info, context);
        }
        public override void FinishDeserialization()
        {
        }
        #endregion Deserialization

        #endregion public Methods
        #endregion Serialization / Deserialization - Copy & Paste

        #region internal Methods

        #region protected Methods
        #region protected virtual Methods
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            // Returns no driver, so callers must handle null.
            return null;
        }

        public override void Dispose()
        {
        }

        public override bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
            // No channel-specific menu; the base handles the context click.
            return base.OnContextClick(evt, view);
        }
        #endregion protected virtual Methods

        #region protected partial virtual methods
        protected override BaseHWdriver DefineHWDriverDefault(String pcProtocol, Analog.BaseLib.Pin.BaseHWPin pin)
        {
            // Every protocol and pin gets the same 1953 board driver.
            return new ADAU1953EB_TCPIP();
        }
        #endregion protected partial virtual methods
        #endregion protected Methods

        #region private Methods
        private void ShowTCPIP(Object sender, EventArgs e)
        {
        }
        #endregion private Methods
        #endregion internal Methods

        #region override BaseChannel

        public override bool UpdateComs(int cs)
        {
            // Always reports success whatever cs is given.
            return true;
        }
        #region Serialization
        #region Deserializer
        #region Constructors
        /// <summary>
        /// Needed by ISerializable so saved designs can be loaded; base restores the shared channel
        /// state.
        /// </summary>
        public TCPIP1953(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        #endregion Constructors
        #endregion Deserializer
        #endregion Serialization

        #region Asap Connection (ASAP3)

        public void RegisterASAPConnection()
        {          
        }


        #endregion Asap Connection (ASAP3)

        #region private Methods

        private void comboBox1_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {
        }

        private void tcpform_FormClosing(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
        }

        private void ipaddresslabel_Validated(System.Object sender, System.EventArgs e)
        {
        }

        void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
        }

        //close GUI
        private void tcpform_closed(System.Object sender, System.EventArgs e)
        {
        }
        #endregion

        protected override int PCdevicesCount(string pcProtocol)
        {
            //TCPIP has no specific device
            return 0;
        }

        protected override String ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            // Only the default branch exists, so every part number maps to the default driver key;
            // ToUpper throws if partNum is null.
            switch (partNum.ToUpper())
            {
                default:
                    // Forces the default part number whatever the design names.
                    return HWdriverKey.DefaultPartNumber;
            }
        }
       

        #endregion   



        public override int AllowedIC
        {
            get
            {
                // Zero allowed ICs for this channel.
                return 0;
            }
        }

        /// <summary>
        /// This function is called on initialization and when updating the design
        /// In this function the the channel number cs is usually embedded into the associated device
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public override Control CreateCtrl(int i)
        {
            // Control index i is the channel number the control binds to.
            var ctrl = new ADAU1953EB_TCPIPControl(i, this);
            //make init button invisible
            ctrl.PowerControl.PowerConfiguration.ButtonInitCaption = false;
            ctrl.PowerControl.PowerConfiguration.ButtonInitVisible = false;

            return ctrl;
        }

        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            //TCPIP Driver differs therefore no need to verify part number etc. the only thing to check is that if there are more than one instances linked to the same hwdriver

            //create new entries
            if (key.Port == 0x12)    // MASTER_MODE clock slave. if no port configuration no hwdriver is extracted from design
            {
                // Indexer assignment replaces an earlier driver with the same key rather than
                // adding a duplicate.
                HWdrivers[key] = driver;
                this.IC[key] = ic;
            }
           
        }




        #region TCP communication
        #region private Methods
        /// <summary>
        /// close Communication
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tcpform_CloseConnection(Object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Open Communication
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tcpform_OpenConnection(Object sender, EventArgs e)
        {
        }

        public void CloseCommunication()
        {
        }

        public void OpenCommunication(IPAddress ipaddress)
        {
        }
        #endregion private Methods
        #endregion TCP communication

        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
            // The form event only forwards to the public registration so it can also be called
            // without the form.
            RegisterASAPConnection();
        }

        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
        }
    }
}
