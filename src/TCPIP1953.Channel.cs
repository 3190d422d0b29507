using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Analog.BaseLib;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Analog.Logging;
using RALDAREN.Common;

namespace TCPIP
{
	[ToolboxBitmap(typeof(TCPIP1953), "Icons.tcpip.ico")]
	[Serializable()]
	[Category("Channel"), Description("TCPIP1953")]
    [PCprotocol("TCPIP")]
    public partial class TCPIP1953 : BaseChannel, ISerializable

	{

        private System.Timers.Timer connectTimer;
        bool ShowSigmaMessagebox;

        //reserialization of eVal1953
        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)
        {
            // Applies only to projects saved before revision 180.
            if (rev < 180)
            {
                //for ADSP-21369
                //backwards compatibility for old protocol ID type
                //we have to parse old devicename and set the driver type internally using the protocol name string.
                string DeviceName = (string)(info.GetValue(Tokens.DeviceName, typeof(System.String)));
                //backwards compatibility for old stitching around for ADSP-21369,it did not had post -fix to the device name.
                if (DeviceName == Tokens.OldDeviceName)
                {
                    commonPCprotocol = Tokens.PcProtocol;
                }
                // Names made of the old device name followed by '0' or '1' characters are matched
                // here; TrimEnd strips any run of those characters, not just one.
                if (DeviceName.TrimEnd('0', '1') == Tokens.OldDeviceName)
                {
                    // Every branch sets the same protocol; only a name ending in '1' also logs a
                    // warning.
                    if (DeviceName.EndsWith("0"))
                    {
                        commonPCprotocol = Tokens.PcProtocol;
                    }

                    else
                    {
                        ShowError.DebugRelease("eVal name has been modified to " + DeviceName + ".This is not a standard name and it is unknown to SigmaStudio. Setting this to standard", true, this.Name);
                        commonPCprotocol = Tokens.PcProtocol;
                    }
                }
            }
        }

        public TCPIP1953()

        {
            serializedipaddress = "";
            // Default index into the buffer-size combo box; it is saved and restored with the
            // project.
            selectedcomboindex = 8;
            port = 8086;

            // The first connection attempt is delayed by five seconds and made only once; the
            // timer disposes itself in its handler.
            connectTimer = new System.Timers.Timer(5000);
            connectTimer.AutoReset = false;
            connectTimer.Elapsed += new System.Timers.ElapsedEventHandler(connectTimer_Elapsed);
            connectTimer.Start();
		}

        void connectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {            

                // Runs on a thread-pool thread from System.Timers.Timer, not the UI thread.
                OpenCommunication(TCPIPAddress);

            // Error message boxes stay suppressed until after this first automatic attempt, so a
            // failed start-up connect is silent.
            ShowSigmaMessagebox = true;
            if (connectTimer != null)
            {
                connectTimer.Stop();
                connectTimer.Close();
                connectTimer.Dispose();
                connectTimer = null;
            }           
        }

        #region ISerialize routines

        //Serialization function.
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            try
            {
                // Only the buffer size of driver 0 is saved; on load, FinishDeserialization
                // applies it to every driver.
                info.AddValue(Tokens.TCPBuffer, ((ADAU1953EB_TCPIP)(GetHWDriver(0))).BufferSize);
                info.AddValue(Tokens.TCPPort, port);
                info.AddValue(Tokens.TCPAddress, TCPIPAddress);
                info.AddValue(Tokens.TCPSelectedIdx, selectedcomboindex);

            }
            catch { }
        }

        private uint serializedBufferSize = 1500;
        private int serializedport;
        private string serializedipaddress;
        
        /// <summary>
        /// This is called after the channel is cloned or deserialized. It finishes the job of assigning objects or doing additional processing which depends on all the objects begin completely initialised.
        /// Derived channels which implemenet additional objects should make sure to override this to complete the job of reinitialisation on deserialization
        /// </summary>
        public override void FinishDeserialization()
        {
            try
            {
                for (int i = 0; i < driverTable.Count; i++)
                    ((ADAU1953EB_TCPIP)(GetHWDriver(i))).BufferSize = serializedBufferSize;

                // Parse throws on the empty default address, and the catch then leaves port unset
                // as well, because port is assigned after this line.
                TCPIPAddress = System.Net.IPAddress.Parse(serializedipaddress);
                port = serializedport;

            }
            catch
            {
            }

        }
        #endregion
        //Overridded to say : the channel needs special method to clean up hwdriver when IC cleans up.
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            CloseCommunication();
            return base.CleanHWDriver(ic);
        }


        public override void Dispose() // When closing down: shut down TCPIP connection
        {
            connectTimer?.Dispose();
            CloseCommunication();
            base.Dispose();            
        }

        public override int AllowedIC
        {
            get
            {
                return 4;
            }        
            }

        //called by the base when the channel is right clicked
        public override bool OnContextClick(Northwoods.Go.GoInputEventArgs evt, Northwoods.Go.GoView view)
        {
            // Show context menu
            Northwoods.Go.GoContextMenu menu = new Northwoods.Go.GoContextMenu(view);
            menu.MenuItems.Add(new MenuItem("Capture Data", new EventHandler(CaptureData)));
            menu.MenuItems.Add(new MenuItem("TCP-IP Settings", new EventHandler(ShowTCPIP)));
            menu.Show(view, evt.ViewPoint);
            return true; // No further processing needed for this event
        }


        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            BaseHWdriver hwdriver = base.DefineHWDriverDefault(pcProtocol, pin);
            int j = 0;
            foreach (BaseHWPin pintest in pinarr)
            {
                if (pintest == pin)
                    ((ADAU1953EB_TCPIP)hwdriver).driverplacement = j;
                j++;

            }


            return hwdriver;
        }


		//Opens the TCPIP config menu
        TCPIPFormB tcpform = null;
        private void ShowTCPIP(object sender, EventArgs e)
        {
            if (SysCommonInfo.IsWriteMode && driverTable.Count>0)
            {
                if (tcpform == null)
                {
                    // The form is created only once; tcpform_closed clears it so the next request
                    // builds a new one.
                    tcpform = new TCPIPFormB(TCPIPAddress, ((ADAU1953EB_TCPIP)GetHWDriver(0)).BufferSize);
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

                // Minimizing and then restoring brings an already open window back on top at the
                // channel's position.
                tcpform.WindowState = FormWindowState.Minimized;
                tcpform.DesktopLocation = new Point((int)this.Location.X, (int)this.Location.Y);
                tcpform.Show();
                tcpform.BringToFront();
                tcpform.WindowState = FormWindowState.Normal;
            }
        }

        public override bool UpdateComs(int cs)
        {
            if (m_socWorker == null || !m_socWorker.Connected)
            {
                // Get local IP address             
                try
                {
                    //Retrieving the Ip address by name and address will not work
                    //Instead call the below method to get all possible address associated with local machine
                    //Here the loop is executed only once because IPaddress retrieved is not valid beyond the subnet
                    //with this particular USB dongle used

                    IPHostEntry IPHost = Dns.Resolve(Dns.GetHostName());

                    if (IPHost.AddressList.Length > 0)
                    {
                        foreach (IPAddress addr in IPHost.AddressList)
                        {
                            // Only the first IPv4 address of the local host is used; the loop breaks on
                            // its first pass, so later adapters are ignored.
                            if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                            TCPIPAddress = addr;
                            break;
                        }
                    }
                    else
                    {
                        throw new Exception("There is NO IP address found for the local machine...it is a must for making the socket communication");
                    }
                    // Create the socket...
                    CloseCommunication();
                    m_socWorker = new Socket(AddressFamily.InterNetwork,
                        SocketType.Stream, ProtocolType.IP);
                    // The drivers send on the same socket as the channel.
                    foreach (ITCPIP driver in driverTable.Values)
                        driver.SocWorker = m_socWorker;
                    IPEndPoint ipLocal = new IPEndPoint(TCPIPAddress, port);
                    // This connects to the local machine's own address on the configured port,
                    // replacing any address set earlier from the settings window.
                    m_socWorker.Connect(ipLocal);
                    RegisterASAPConnection();
                }
                catch (SocketException se)
                {
                    if (ShowSigmaMessagebox)
                    {
                        MessageBox.Show("Failed to connect to TCPIP Device\n" + se.Message);

                    }
                    // Only SocketException is caught here; the "no IP address" exception thrown
                    // above propagates to the caller.
                    return false;
                }
            }
            return true;
        }


        public void RegisterASAPConnection()
        {
            if (SysCommonInfo.IsWriteMode)
            {
                try
                {
                    if (m_socWorker != null && m_socWorker.Connected)
                    {
                        // This fixed 11-byte hello message is sent as is; it needs a socket that
                        // is already connected.
                        byte[] msg = new byte[11];
                        msg[0] = 0x1b;
                        msg[1] = 0x00;
                        msg[2] = 0x40;
                        msg[3] = 0x06;
                        msg[4] = 0x00;
                        msg[5] = 0x01;
                        msg[6] = 0x01;
                        msg[7] = 0x01;
                        msg[8] = 0x00;
                        msg[9] = 0x00;
                        msg[10] = 0x01;
                        //Send Hello msg
                        m_socWorker.Send(msg);
                    }
                    else
                        SigmaMessageBox.Show("Not connected");
                }
                catch (SocketException se)
                {
                    MessageBox.Show(se.Message);
                }
            }
            }

        #region Events for tcpipform member
        void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            selectedcomboindex = tcpform.comboBox1.SelectedIndex;
        }

        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (driverTable.Count > 0)
            {

                port = (int)tcpform.PortCtrl.Value;
                // Parse throws on text that is not an IP address; that exception is caught
                // here.
                try
                {
                    TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException)
                {
                }
            }
            }

        void ipaddresslabel_Validated(object sender, EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform!=null)
            {
                try
                {
                    TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException)
                {
                }
            }
        }

        void PortCtrl_ValueChanged(object sender, EventArgs e)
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
        #endregion
        private Socket m_socWorker;

        protected override int PCdevicesCount(string pcProtocol)
        {
            // Exactly one PC device is reported for this channel's own protocol.
            if (pcProtocol == ProtocolName)
                return 1;
           else
                return 0;

        }

        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {

            // cs == -1 or the legacy device name forces this channel's protocol; an empty string
            // means no forced driver.
            if (cs == -1 || partNum == Tokens.OldDeviceName)
                return ProtocolName;
            else
                return "";
        }

        /// <summary>
        /// This function is called on initialization and when updating the design
        /// In this function the the channel number cs is usually embedded into the associated device
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public override Control CreateCtrl(int i)
        {

 
            // -1 is handled by the base; every other index gets a hidden label.
            if (i == -1)
                return base.CreateCtrl(i);

            
            Label label1 = new Label();
            label1.Font = new System.Drawing.Font(Tokens.SigmaFontType, 8F);            
            label1.Size = new System.Drawing.Size(70, 25);
            label1.Location = new System.Drawing.Point(1, 0);

            label1.Text = Tokens.LabelName;
            label1.Visible = false;

            return label1;
        }

        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            base.SetHWDriverAndIC(key, driver, ic);
            try
            {
                //required for old pin protocol to work
                if (driver != null)
                    driver.ProtocolInit(ic.Registers);
            }
            catch { }

        }

        //triggered when the form is closed.
        /// <summary>
        /// close Communication
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void tcpform_CloseConnection(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                CloseCommunication();
                tcpform.UpdateText(false);
            }
        }

        /// <summary>
        /// Open Communication
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void tcpform_OpenConnection(object sender, EventArgs e)
        {

            if (driverTable.Count > 0)
            {
                try
                {
                    OpenCommunication(IPAddress.Parse(tcpform.ipaddresslabel.Text));
                }
                catch (FormatException)
                {
                    return;
                }
                tcpform.UpdateText(m_socWorker.Connected);
            }
            
        }

        public void CloseCommunication()
        {
            // Only closes the socket; the reference is kept, and UpdateComs then creates a new
            // one afterwards.
            if (m_socWorker!=null)
                m_socWorker.Close();
        }
        //Opens a communication port with the given port information
        public void OpenCommunication(IPAddress ipaddress)
        {

            // UpdateComs creates and connects a socket when no connected one exists; if it fails, nothing
            // below runs and the requested address is not stored.
            if (UpdateComs(0) && SysCommonInfo.IsWriteMode)
            {
                TCPIPAddress = ipaddress;
                try
                {
                    // UpdateComs has just ensured m_socWorker is non-null, so this dereference
                    // only runs after a successful connect; a connected socket is closed before
                    // being replaced.
                    if (m_socWorker.Connected)
                        m_socWorker.Close();
                    // A fresh socket is needed because a closed Socket cannot be reconnected;
                    // every driver must then be handed this new instance.
                    m_socWorker = new Socket(AddressFamily.InterNetwork,
                          SocketType.Stream, ProtocolType.IP);

                    // driverTable is walked with an explicit enumerator for exactly Count steps,
                    // so each driver gets the same socket reference as the channel.
                    System.Collections.IDictionaryEnumerator enumerator = driverTable.GetEnumerator();
                    for (int i = 0; i < driverTable.Count; i++)
                    {
                        enumerator.MoveNext();
                        ((ITCPIP)enumerator.Value).SocWorker = m_socWorker;

                    }
                    IPEndPoint ipLocal = new IPEndPoint(TCPIPAddress, port);
                    m_socWorker.Connect(ipLocal);

                }
                catch (Exception ex)
                {
                    if (ShowSigmaMessagebox)
                    {
                        MessageBox.Show("Failed to connect to TCPIP Device\n" + ex.Message);
                    }

                }
            }
        }
        //triggered when the user clicks the registerasapconnection button.
        void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                RegisterASAPConnection();
            }
        }

        //triggered when the buffer size value is changed.
        void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                foreach (ADAU1953EB_TCPIP driver in driverTable.Values)
                {
                    // Buffer size is read from the combo box item text and must parse as an
                    // unsigned integer.
                    driver.BufferSize = uint.Parse(tcpform.comboBox1.SelectedItem.ToString());

                }

            }

        }


        #region variable declaration and Initialization
                //IpAddress to be used in connection
        private System.Net.IPAddress TCPIPAddress;
        int port = 8086;
        private int selectedcomboindex = 8;
        //Protocol name this channel reports and forces
        const string ProtocolName = Tokens.PcProtocol;
        #endregion     

        /// <summary>
        /// Keys, names and texts this channel uses for saved data, protocol names and its label.
        /// </summary>
        private static class Tokens
        {
            public const string DeviceName = "m_CommonPCprotocol";
            public const string OldDeviceName = "ADAU1953_EVAL";
            public const string PcProtocol = "ADAU1953_EVAL_TCPIP";
            public const string TCPBuffer = "BufferSize";
            public const string TCPPort = "Port";
            public const string TCPAddress = "IPAddress";
            public const string TCPSelectedIdx = "SelectedIndex";
            public const string SigmaFontType = "Microsoft Sans Serif";
            public const string LabelName = "TCPIP";
        }
	}	
}
