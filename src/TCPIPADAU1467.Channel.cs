using System;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net;
using SigmaDeviceMapWidget;
using Northwoods.Go;
using Analog.BaseLib.Channel;
using Analog.BaseLib.Pin;
using Analog.BaseLib.IC;
using Analog.BaseLib.Registers;
using System.Timers;
using System.Runtime.Serialization;

namespace TCPIP
{
	/// <summary>
	/// Summary description for TCPIPADAU1467.
	/// </summary>
	[Serializable, ToolboxBitmap(typeof(TCPIPADAU1467), "Icons.tcpip.ico"), PCprotocol("TCPIP")]
    [Description("TCPIPADAU146x")]
    [Category("Channel")]
    public partial class TCPIPADAU1467 : BaseChannel, ISerializable
    {

        System.Timers.Timer connectTimer;
        bool ShowSigmaMessagebox=false;
        uint serializedBufferSize = 1500;
        int serializedport;
        string serializedipaddress;
        int selectedcomboindex = 8;
        TCPIPFormB tcpform;
        IPAddress TCPIPAddress;
        int port = 8086;
        Socket m_socWorker;
        const string TCPIP_REV0F = "ADAU1467_EVAL_TCPIP_REV0F";
        const string TCPIP_REV4X = "ADAU1467_EVAL_TCPIP_REV4C";
        const string TCPIP_REV4X_RevC = "ADAU1467_EVAL_TCPIP_REV4X_RevC";
      


        /// <summary>
        /// Used when a new node is created. Instances read back from a saved project go through the
        /// serialization constructor instead, so set-up placed only here does not run for them.
        /// </summary>
        public TCPIPADAU1467()
        {
            serializedipaddress = "";
            // This is the default position in comboBox1, which holds the buffer sizes. It is
            // restored from a saved design if one was stored.
            selectedcomboindex=8;
            port = 8086;
            
             connectTimer = new System.Timers.Timer(5000); // 5000 ms interval
            connectTimer.AutoReset = false;
            // Hook up the Elapsed event for the timer. 
            connectTimer.Elapsed += new ElapsedEventHandler(connectTimer_Elapsed);
            connectTimer.Start();
        }

      
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this first connect
        /// attempt runs off the UI thread. The timer is disposed here, so the handler runs only
        /// once.
        /// </summary>
        private void connectTimer_Elapsed(System.Object sender, ElapsedEventArgs e)
        {
            
            // Open the communication after 5 seconds to open dialog box for connection establishment
           OpenCommunication(this.TCPIPAddress);
            // This is set only after the first automatic attempt. A failure in that attempt is
            // silent, and later failures in OpenCommunication and UpdateComs show a message box.
            ShowSigmaMessagebox = true;
            if (connectTimer != null)
            {
                connectTimer.Stop();
                connectTimer.Close();
                connectTimer.Dispose();
                connectTimer = null;
            }
        }





        /// <summary>
        /// Only files older than rev 56 are remapped. A stored "TCPIP" becomes TCPIP_REV0F.
        /// Otherwise TrimEnd strips every trailing '0' and '1' before comparing with TCPIP_REV4X.
        /// </summary>
        protected virtual void BackWardDeserialization(System.Runtime.Serialization.SerializationInfo info, int rev)
        {

            //backward compatibility
            if (rev < 56)
            {
                string strPCProtocol =
                    (string)info.GetValue("m_CommonPCprotocol", typeof(string));

                if (strPCProtocol == "TCPIP")
                {
                    this.commonPCprotocol = TCPIP_REV0F;
                }

                // if PCprotocol is older. Retain old PCprotocol, so that
                // The highest check below will correct it to reflect selected design
                if (strPCProtocol.TrimEnd(new char[] { '0', '1' }) == TCPIP_REV4X)
                {
                    // Old Rev 4 file
                    if (strPCProtocol.EndsWith("C"))
                    {
                        //reassign rev 4X instead of 40C
                        this.commonPCprotocol = TCPIP_REV4X_RevC;
                        // Returning here skips the error report below; both paths end with
                        // TCPIP_REV4X_RevC.
                        return;
                    }

                    // New file formats
                    Analog.BaseLib.ShowError.DebugRelease("Unrecognised channel PC protocol " + strPCProtocol + ". Old channel, BaseChannel.BackwardDeserialization code needs extension.", true, this.Name);
                    this.commonPCprotocol = TCPIP_REV4X_RevC;
                }
            }
        }



        /// <summary>
        /// Performs serialization.
        /// </summary>
        /// <param name="info">Serialized object</param>
        /// <param name="context">Streaming context</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The base data is written first. If the cast or GetHWDriver(0) then throws, the
			// values added before the failure stay in the stream and the rest are skipped
			// silently.
			base.GetObjectData(info, context);
            try
            {
				info.AddValue("BufferSize", ((ADAU1467EB_TCPIP)GetHWDriver(0)).BufferSize);
				info.AddValue("port", port);
                // This stores the IPAddress object itself, which is null if no address was ever
                // set.
                info.AddValue("TCPIPAddress", TCPIPAddress);
                info.AddValue("selectedconmboindex", selectedcomboindex);



            }
            catch{}
          
        }

        /// <summary>
        ///  This function is for channel level deserialization.
        /// </summary>
        public override void FinishDeserialization()
        {
            try
            {
                // Every driver must be an ADAU1467EB_TCPIP. A cast failure aborts the loop and is
                // swallowed, leaving later drivers unchanged.
                foreach (ADAU1467EB_TCPIP adu in driverTable.Values)
                {
                    adu.BufferSize = serializedBufferSize ;
                    adu.port = serializedport;
                }
             
              
                // If the stored text does not parse, the exception skips the next line. The
                // drivers already hold serializedport, but the channel keeps its previous port.
                TCPIPAddress = IPAddress.Parse(serializedipaddress);
                port = serializedport;

            }
            catch { }
        }



       


        /// <summary>
        /// Resets the state of the hardware driver to its original state
        /// </summary>
        /// <returns></returns>
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            // The socket is closed before the base releases the driver that may still hold it.
            this.CloseCommunication();
            return base.CleanHWDriver (ic);
        }
        

		/// <summary>
		/// This function is called right before the EVAL Master Project is about to close. If the driver
		/// has allocated any resources, free them in this method.
		/// </summary>
		public override void Dispose()
		{
            connectTimer?.Dispose();
            this.CloseCommunication();
			base.Dispose();
		}

        /// <summary>
        /// Context menu
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public override bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
   
            new GoContextMenu(view)
            {
                MenuItems = {
                                new MenuItem("Capture Data", new EventHandler(this.CaptureData)),
                                new MenuItem ("Data Transfer Settings", new EventHandler (ShowTCPIP))
                }
              
            }.Show(view, evt.ViewPoint);
            return true;
        }

        /// <summary>
        /// Defines HWDriver based on pin selections
        /// </summary>
        /// <param name="pin"></param>
        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            BaseHWdriver driver = base.DefineHWDriverDefault(pcProtocol, pin);

            int i = 0;
            // driverplacement is the pin's index in pinarr. If the pin is not in pinarr,
            // driverplacement is left unset.
            foreach (BaseHWPin p in pinarr)
            {
                if (p == pin)
                {
                    ((ADAU1467EB_TCPIP)driver).driverplacement = i;
                }
                i++;
            }

            return driver;
        }
        /// <summary>
        /// This function is called to display the popup window form when the ctrl button is clicked
        /// </summary>
        /// <param name="sender">object that from which this function was called</param>
        /// <param name="e">Arguments to the function</param>
        private void ShowTCPIP(object sender, EventArgs e)
        {

            if (!Analog.Settings.UserSettings.EnableTCPIPUIAccess)
            {
                return;
            }

            if (driverTable.Count > 0)
            {
                // The form is built and wired only once and is reused until tcpform_closed clears
                // it. Handlers are therefore never attached twice.
                if (tcpform == null)
                {
                    tcpform = new TCPIPFormB(this.TCPIPAddress, ((ADAU1467EB_TCPIP)GetHWDriver(0)).BufferSize);
                    // The index and port are assigned before their change handlers are attached,
                    // so these initial values do not fire the handlers.
                    tcpform.comboBox1.SelectedIndex = selectedcomboindex;
                    tcpform.comboBox1.SelectedIndexChanged += new EventHandler(comboBox1_SelectedIndexChanged);
                    tcpform.CloseConnection += new EventHandler(tcpform_CloseConnection);
                    tcpform.OpenConnection += new EventHandler(tcpform_OpenConnection);
                    tcpform.RegisterASAPConnection += new EventHandler(tcpform_RegisterASAPConnection);
                    tcpform.Closed += new EventHandler(tcpform_closed);
                    tcpform.FormClosing += new FormClosingEventHandler(tcpform_FormClosing);
                    tcpform.BufferSizeChanged += new EventHandler(tcpform_BufferSizeChanged);
                    tcpform.ipaddresslabel.Validated += new EventHandler(ipaddresslabel_Validated);
                    tcpform.PortCtrl.Value = port;
                    tcpform.PortCtrl.ValueChanged += new EventHandler(PortCtrl_ValueChanged);
                }

                tcpform.WindowState = FormWindowState.Minimized;
                Point pos = new Point();
                // PointToScreen(Location) minus Location is the screen position of panelCtrl's
                // client origin. With the origin at screen X 300 and Width 70, the form opens at X
                // 370.
                pos.X = panelCtrl.Width + (panelCtrl.PointToScreen(panelCtrl.Location).X - panelCtrl.Location.X);
                pos.Y = panelCtrl.Height + (panelCtrl.PointToScreen(panelCtrl.Location).Y - panelCtrl.Location.Y);
                tcpform.Location = pos;
                tcpform.WindowState = FormWindowState.Normal;
                tcpform.Show();
            }
        }



        public override bool UpdateComs(int cs)
        {
            // A socket that exists is kept while it is connected; one that was closed or failed to
            // connect is replaced by a new one.
            if (this.m_socWorker == null || !this.m_socWorker.Connected)
            {
                try
                {
                  /// Retrieve the host information for the local computer.
                IPHostEntry addrToHost = Dns.Resolve(Dns.GetHostName());
                // check to see if there are more then one network address attached 
                // to the local machine
                if (addrToHost.AddressList.Length != 0)
                {
                 // loop through the addresses attached   
                    foreach (IPAddress addr in addrToHost.AddressList)
                    {
                        //Only support to the IPv4 address
                        if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                        TCPIPAddress = addr;
                        // Only the first IPv4 address in the list is used. It
                        // overwrites any address chosen in the form.
                        break;
                    }
                }
                else
                {
                    // This is not a SocketException, so the catch below does not handle it and it
                    // reaches the caller.
                    throw new Exception("no local address");
                }


                    CloseCommunication();
                    this.m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    // The drivers send on the same socket as the channel.
                    foreach (ITCPIP driver in driverTable.Values)
                        driver.SocWorker = m_socWorker;

                    //change representation to an address & port that can be used by Connect
                    IPEndPoint Ip_EPoint = new IPEndPoint(this.TCPIPAddress, port);
                    m_socWorker.Connect(Ip_EPoint);
                    RegisterASAPConnection();// Register the ASAP connection

                }
                catch (SocketException sockEx)
                {
                    if (ShowSigmaMessagebox)
                    {
                        MessageBox.Show("Please verify the IP address and port number and Link Disconnect and connect " + sockEx.Message);
                    }

                    return false;
                }
               
            }

            return true;
        }

        /// <summary>
        ///  This sends the byte array for registering the connection with DSP.
        /// </summary>
        public void RegisterASAPConnection()
        {

            if (!Analog.Settings.UserSettings.EnableTCPIPUIAccess)
            {
                return;
            }
            try
            {
                if (m_socWorker != null && m_socWorker.Connected)
                {
                    // The registration frame is a fixed 11 bytes and is sent only on a connected
                    // socket.
                    byte[] pArray  = new byte[11];
                //**********************This pArray is for registering a TCPIP Channel**************
                pArray[0] = 0x1b; pArray[1] = 0x00; pArray[2] = 0x40;
                pArray[3] = 0x06; pArray[4] = 0x00; pArray[5] = 0x01;
                pArray[6] = 0x01; pArray[7] = 0x01; pArray[8] = 0x00;
                pArray[9] = 0x00; pArray[10] = 0x01;
                m_socWorker.Send(pArray);
                }
                else
                {
                    Analog.Logging.SigmaMessageBox.Show("Please do Link connect to register the connection");
                }
            }
            catch (SocketException sockEx)
            {
                MessageBox.Show(sockEx.Message);
            }
        }              
          

        

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            selectedcomboindex = tcpform.comboBox1.SelectedIndex;
        }

        /// <summary>
        /// The port and address are copied back on close as well as on each change, so edits made
        /// without a Validated or ValueChanged event are still kept.
        /// </summary>
        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (driverTable.Count > 0)
            {
                port = (int)tcpform.PortCtrl.Value;
                try
                {
                    this.TCPIPAddress = System.Net.IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException) { }
            }
        }

        /// <summary>
        /// Ths function is called when _IPaddress changes
        /// </summary>
        /// <param name="sender">object using this methid</param>
        /// <param name="e">Event args</param>
        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform!=null)
            {
                // Text that is no address leaves the address as it was.
                try
                {
                    this.TCPIPAddress = System.Net.IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException) { }
            }
        }

        /// <summary>
        /// This function is used when _port changes
        /// </summary>
        /// <param name="sender">The object using this function</param>
        /// <param name="e">Event args</param>
        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform != null)
            {
                port = (int)tcpform.PortCtrl.Value;
            }
        }
        private void tcpform_closed(object sender, EventArgs e)
        {
            tcpform = null;
        }


        /// <summary>
        /// Returns the number of PCdevices (e.g. o COM ports) for a specific selection
        /// All controls should always return 0 for unknown pcProtocol
        /// </summary>
        /// <returns></returns>
        protected override int PCdevicesCount(string pcProtocol)
        {
            // Only TCPIP_REV4X_RevC exposes a PC device. Every other protocol reports 0, as the
            // base contract requires.
            if (pcProtocol == TCPIP_REV4X_RevC)
            {
                return 1;
            }

            return 0;
        }
        /// <summary>
        /// Tell the base class to override a selected PCdevice (e.g. COM port)
        /// based on a certain system condition
        /// </summary>
        /// <param name="pcProtocol"></param>
        /// <returns>PCdevice to use. Return "" if no change required</returns>
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            // These four part numbers all use the ADAU1402 driver. An empty string leaves the
            // selection unchanged.
            if ((partNum == "ADAU1701") || (partNum == "ADAU1403") || (partNum == "ADAU1401")
                || (partNum == "ADAU1402"))
            {
                return "ADAU1402";
            }

            return "";
        }

        #region IHWDriverCollectionMember Members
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
            get { return (int)IC_FLAG.PANELv2; }
        }
        #endregion
        public override Control CreateCtrl(int i)
        {
            // Index -1 is handled by the base. Every other index gets a hidden placeholder label.
            if (i == -1)
                return base.CreateCtrl(i);
            else
            {
                return new Label()
                {
                    Font = new Font("Microsoft Sans Serif", 8),
                    Size = new Size(70, 25),
                    Location = new Point(1, 0),
                    Text = "TCPIP",
                    Visible = false
                };
            }
        }
        #region IHWDriverCollectionMember Members

        /// <summary>
        /// Link the hardware driver to an IC
        /// </summary>
        /// <param name="ic"></param>
        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            // The base links the driver first so that ProtocolInit sees the linked state.
            // Failures, including a null ic, are swallowed.
            base.SetHWDriverAndIC(key, driver, ic);

            try
            {
                //Link channel requirements to model
                if (driver != null)
                    driver.ProtocolInit(ic.Registers);
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// This function is called to close the communication allocated initially
        /// </summary>
        public void CloseCommunication()
        {
            if (this.m_socWorker != null)
                this.m_socWorker.Close();
        }

        /// <summary>
        /// This function is called to initialize the communication based on  IPaddress and transport.
        /// </summary>
        /// <param name="ipaddress">IPAddress from UI</param>
        public void OpenCommunication(IPAddress ipaddress)
        {

            if (!Analog.Settings.UserSettings.EnableTCPIPUIAccess)
            {
                return;
            }
            
            this.TCPIPAddress = ipaddress;            

            try
            {
                // The old socket, connected or not, is closed before it is replaced.
                if (m_socWorker != null)
                {
                    m_socWorker.Close();
                }
                this.m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
               
                // Each driver is given the new socket before Connect, so all drivers share the
                // same instance even if Connect fails.
                IDictionaryEnumerator myEnumerator = this.driverTable.GetEnumerator();
                for (int i = 0; i < driverTable.Count; i++)
                {
                    myEnumerator.MoveNext();
                    ((ITCPIP)myEnumerator.Value).SocWorker = m_socWorker;
                }

                IPEndPoint Ip_EPoint = new IPEndPoint(this.TCPIPAddress, port);
                m_socWorker.Connect(Ip_EPoint);

                
            }
            catch (Exception sockEx)
            {
                if (ShowSigmaMessagebox)
                {
                    MessageBox.Show("Please verify the IP address and port number and Link Disconnect and connect " + sockEx.Message);
                }
            }
        }

        private void tcpform_CloseConnection(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                CloseCommunication();
                tcpform.UpdateText(false);
            }
        }

        private void tcpform_OpenConnection(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                try
                {
                    OpenCommunication(System.Net.IPAddress.Parse(tcpform.ipaddresslabel.Text));
                }
                catch (FormatException)
                {
                    return;
                }
                tcpform.UpdateText(m_socWorker.Connected);
            }
        }

        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                RegisterASAPConnection();
            }
        }

        /// <summary>
        /// The combo items must be numeric text, because the selected item is parsed as the buffer
        /// size.
        /// </summary>
        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                ((ADAU1467EB_TCPIP)GetHWDriver(0)).BufferSize = uint.Parse(tcpform.comboBox1.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// This function will take in a boolean to display the proper message box
        ///  based on the wrapped communication success or failure.
        /// </summary>
        /// <param name="bSuccess">true if success, false otherwise</param>
        public override void ShowCommunicationError(bool bSuccess)
        {
            if (iCaptureWnd != null)
            {
                if (bSuccess)
                    iCaptureWnd.OutputOK();
                else
                {
                    // Exchange resets the flag to 0 and returns the old value. Only the first
                    // caller that sees 1 shows the warning, and later failures stay silent until
                    // the flag is set back to 1.
                    bool bfirsttimeerr = (1 == System.Threading.Interlocked.Exchange(ref _bShowCommsError, 0));
                    string msg = string.Empty;
                    iCaptureWnd.OutputError(msg);

                    if (bfirsttimeerr)
                    {
                        msg = "ASAP Channel Failed: Please verify the IPaddress and port number!";

                        Analog.Logging.SigmaMessageBox.ShowWarn(msg,"Warn",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
          MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly, false);
                    }
                }
            }
        }
    }

}
