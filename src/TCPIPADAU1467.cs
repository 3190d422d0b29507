using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using CustomControls;
using Northwoods.Go;
using Analog.BaseLib.Channel;
using System.Net.NetworkInformation;
using System.Net;
using Analog.BaseLib.IC;
using System.Net.Sockets;
using Analog.BaseLib.IC.Util;
using Analog.BaseLib;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Analog.BaseLib.Pin;
using System.Timers;

namespace TCPIP
{
    /// <summary>
    /// ISerializable together with [Serializable] means the formatter does not copy fields itself.
    /// It calls GetObjectData to save and the (SerializationInfo, StreamingContext) constructor to
    /// load, so both must handle the same entries.
    /// </summary>
    [Serializable]
    [Description("TCPIPADAU146x"), Category("Channel"), PCprotocol("TCPIP")]

    public class TCPIPADAU1467 : BaseChannel, ISerializable
    {
        #region Constructor
        /// <summary>
        /// Used when a new node is created. Instances read back from a saved project go through the
        /// serialization constructor instead, so set-up placed only here does not run for them.
        /// </summary>
        public TCPIPADAU1467() { }

        /// <summary>
        /// The signature matches System.Timers.ElapsedEventHandler. Without a SynchronizingObject
        /// on the timer, this runs on a thread-pool thread, so any access to forms or controls from
        /// here must be marshalled with Invoke.
        /// </summary>
        private void t_Elapsed(object sender, ElapsedEventArgs e)
        {
        }
        #endregion

        #region Serialization routine
        /// <summary>
        /// This constructor is required by ISerializable deserialization. If it is removed, loading
        /// a saved project fails with a SerializationException instead of building the node.
        /// </summary>
        public TCPIPADAU1467(SerializationInfo info, StreamingContext context) { }

        /// <summary>
        /// Performs backward compatible deserialization.
        /// </summary>
        /// <param name="info">Serialized object</param>
        /// <param name="rev">Revision</param>
        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)
        {
        }

        /// <summary>
        /// Performs serialization.
        /// </summary>
        /// <param name="info">Serialized object</param>
        /// <param name="context">Streaming context</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {

        }
        #endregion

        #region BaseChannel Methods

        /// <summary>
        /// After deserialization, this function initializes properties that cannot be serialized.
        /// </summary>
        /// <remarks>
        /// This function should initialize properties that cannot be serialized. This function
        /// is called after deserialization.
        /// </remarks>
        public override void FinishDeserialization()
        {
        }
        
        /// <summary>
        /// Resets the state of the hardware driver to its original state
        /// </summary>
        /// <returns></returns>
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            return null;
        }

        /// <summary>
        /// This function is called right before the EVAL Master Project is about to close. If the driver
        /// has allocated any resources, free them in this method.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Creates a context menu for the ControlNet node
        /// </summary>
        /// <param name="evt">The input event</param>
        /// <param name="view">The view</param>
        /// <returns>Always true</returns>
        public override bool OnContextClick(Northwoods.Go.GoInputEventArgs evt, GoView view)
        {
            System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu();
            return true;
        }

        /// <summary>
        /// Defines the correct Hardware Driver based on pcProtocol
        /// </summary>
        /// <param name="pcProtocol"></param>
        /// <param name="pin">Not used in this implementation.</param>
        /// <returns></returns>
        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {

            return null;
        }

        /// <summary>
        /// This function is called to display the popup window form when the ctrl button is clicked
        /// </summary>
        /// <param name="sender">object that from which this function was called</param>
        /// <param name="e">Arguments to the function</param>
        private void ShowTCPIP(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// This function is called to update the communication button on the connectivity canvas
        /// </summary>
        /// <param name="cs">Switches settings</param>
        /// <returns>Always true</returns>
        public override bool UpdateComs(int cs)
        {
            return true;
        }

        /// <summary>
        /// This function is called when the IP creates an ASAP connection
        /// </summary>
        public void RegisterASAPConnection()
        {

        }

        /// <summary>
        /// This function upadates _SelectedTransport field when selcted item in the combobox combo is changed
        /// </summary>
        /// <param name="sender">Object using this function </param>
        /// <param name="e">Event args</param>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Setting e.Cancel to true here keeps the dialog open. The Closed handler runs only after
        /// this returns without cancelling.
        /// </summary>
        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Ths function is called when _IPaddress changes
        /// </summary>
        /// <param name="sender">object using this methid</param>
        /// <param name="e">Event args</param>
        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This function is used when _port changes
        /// </summary>
        /// <param name="sender">The object using this function</param>
        /// <param name="e">Event args</param>
        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This function restore the default values of _SelectedTransport, _iPaddress and _port
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tcpform_closed(object sender, EventArgs e)
        {
        }

        #endregion
        #region IPSelectionInterface Methods

        /// <summary>
        /// Returns device Count for selected IC
        /// </summary>
        /// <param name="pcProtocol"></param>
        /// <returns></returns>
        protected override int PCdevicesCount(string pcProtocol)
        {
            return 0;
        }

        /// <summary>
        /// Forces the deserialized instance that was saved for an older revision of 
        /// the class to the correct type
        /// </summary>
        /// <param name="cs">The index of the ICInterface entry</param>
        /// <param name="pcProtocol"></param>
        /// <param name="partNum"></param>
        /// <returns>The new hardware driver name that was forced</returns>
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            return null;
        }

        /// <summary>
        /// Value of AllowedIC should be ICType.None if the driver allows the channel to connect to all ICs.
        /// When the AllowedIC is not ICType.None it can be derivative of enum class ICType.
        /// </summary>
        /// <remarks>
        ///    The following example shows how ICType can be used.
        ///    <code>
        ///     public override int AllowedIC {
        ///      get {
        ///         return (int)Analog.BaseLib.IC.ICType.ADAU1761;
        ///     }
        ///    }
        ///    </code>
        /// </remarks>
        public override int AllowedIC
        {
            // ICType.None lets this channel connect to any IC, even though the driver class is
            // tagged for the ADAU1467. Returning a specific ICType would limit connections to that
            // IC.
            get
            {
                return (int)ICType.None;
            }
        }

        /// <summary>
        /// This function is called to return the right form to the calling method. This function returns
        /// the form for connectivity canvas.
        /// </summary>
        /// <param name="i">Index of the form: not used</param>
        /// <returns>Form object to be displayed</returns>
        public override Control CreateCtrl(int i)
        {
            return null;
        }

        /// <summary>
        /// This overridden function is used to set the ADAU1467EB_TCPIP (Driver) object and ADAUCOMMON (IC) object in the _tcpipHWdriverICObjectsMap Dictionary.
        /// </summary>
        /// <param name="key">Hardware driver key</param>
        /// <param name="driver">Hardware driver</param>
        /// <param name="ic">Hardware IC object</param>
        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
        }



        #endregion
        #region Usage Status Methods

        /// <summary>
        /// This function is called to close the communication allocated initially
        /// </summary>
        public void CloseCommunication()
        {

        }

        /// <summary>
        /// This function is called to initialize the communication based on  IPaddress and transport.
        /// </summary>
        /// <param name="ipaddress">IPAddress from UI</param>
        public void OpenCommunication(IPAddress ipaddress)
        {

        }

        /// <summary>
        /// This function updates _useConnectionOpen member variable if status of OpenConnection is true.
        /// </summary>
        /// <param name="sender">The object that used this method</param>
        /// <param name="e">Event args</param>
        private void tcpform_CloseConnection(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This function is used to update the _useConnectionOpen, if the status of CloseConnection is true.
        /// </summary>
        /// <param name="sender">The object that used this method</param>
        /// <param name="e">Event args</param>
        private void tcpform_OpenConnection(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// This function is used to certain variables when ASAP connection is true.
        /// </summary>
        /// <param name="sender">The object that used this method</param>
        /// <param name="e">Event args</param>
        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This function updates BufferSize value when ADC buffer size changed.
        /// </summary>
        /// <param name="sender">The object that used this method</param>
        /// <param name="e">Event args</param>
        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This function will take in a boolean to display the proper message box
        ///  based on the wrapped communication success or failure.
        /// </summary>
        /// <param name="bSuccess">true if success, false otherwise</param>
        public override void ShowCommunicationError(bool bSuccess)
        {
        }

        #endregion
    }
}
