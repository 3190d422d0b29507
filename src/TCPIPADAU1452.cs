/*
 * Links the design to evaluation hardware over a TCP stream socket. One socket, m_socWorker, is
 * shared by the channel and every driver in driverTable. OpenCommunication and UpdateComs each
 * close any old socket, make a new one, hand it to every driver through ITCPIP.SocWorker, and only
 * then connect to TCPIPAddress and port; CloseCommunication closes it. Address, port, buffer size
 * and combo index are written by GetObjectData and read back by the deserialization constructor
 * into the serialized* fields, which reach the drivers and the live address only when
 * FinishDeserialization runs. A context menu opens a settings form whose events update these
 * fields and open, close or register the link.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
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
    [ToolboxBitmap(typeof(TCPIPADAU1452), "Icons.tcpip.ico")]

    public class TCPIPADAU1452 : BaseChannel, ISerializable
    {
        /// <summary>
        /// PCdevicesCount reports one device only for this protocol name, and
        /// BackWardDeserialization maps the older name onto it.
        /// </summary>
        private const string TCPIPProtocol = "ADAU1452_EVAL_TCPIP";
        /// <summary>
        /// Replaced rather than reused on every open, so drivers must be handed each new instance.
        /// </summary>
        private Socket m_socWorker;
        /// <summary>
        /// Stays null in a new channel until the form, UpdateComs, OpenCommunication or
        /// FinishDeserialization sets it; if the timer fires first, OpenCommunication gets null,
        /// building the endpoint throws, and its catch swallows the error.
        /// </summary>
        private IPAddress TCPIPAddress;
        private int port = 8086;
        /// <summary>
        /// Held from the deserialization constructor until FinishDeserialization copies them into
        /// the drivers and live fields.
        /// </summary>
        private uint serializedBufferSize = 1500;
        private int serializedport;
        private string serializedipaddress = "";
        /// <summary>
        /// Restored into the settings form's combo box each time the form is built.
        /// </summary>
        private int selectedcomboindex = 8;
        /// <summary>
        /// Only the default constructor creates it; the Elapsed handler sets it to null after
        /// firing, so later code must check for null.
        /// </summary>
        private System.Timers.Timer connectTimer;
        private TCPIPFormB tcpform;
        /// <summary>
        /// Starts false and only the timer handler sets it, so a deserialized channel, which has no
        /// timer, keeps connection failures silent.
        /// </summary>
        private bool ShowSigmaMessagebox;

        /// <summary>
        /// The default ctor used when created from menu
        /// </summary>
        public TCPIPADAU1452()
        {
            // One-shot connect to the address known by then, 5 s after creation
            connectTimer = new System.Timers.Timer(5000);
            // With AutoReset off, Elapsed is raised once.
            connectTimer.AutoReset = false;
            connectTimer.Elapsed += new System.Timers.ElapsedEventHandler(connectTimer_Elapsed);
            connectTimer.Start();
        }

        private void connectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this connect runs off
            // the UI thread.
            OpenCommunication(TCPIPAddress);
            // Failures of this first attempt stay silent, later ones show a message box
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
        /// The ISerializable deserialization ctor
        /// </summary>
        /// <param name="info">the SerializationInfo</param>
        /// <param name="context">the StreamingContext</param>
        public TCPIPADAU1452(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Values GetObjectData could not write are missing and keep their defaults
            foreach (SerializationEntry entry in info)
            {
                // Matching entries by name skips absent or unknown ones, where a direct
                // info.GetValue for a missing name would throw.
                switch (entry.Name)
                {
                    // The cast must match the type GetObjectData wrote, which is the driver's uint
                    // BufferSize.
                    case "BufferSize": serializedBufferSize = (uint)entry.Value; break;
                    case "port": serializedport = (int)entry.Value; break;
                    case "TCPIPAddress": serializedipaddress = Convert.ToString(entry.Value); break;
                    // The key matches, letter for letter, the one GetObjectData writes.
                    case "selectedconmboindex": selectedcomboindex = (int)entry.Value; break;
                }
            }
            BackWardDeserialization(info, Revision);
        }

        /// <summary>
        /// Backward compatible de-serialization
        /// </summary>
        /// <param name="info">the SerializationInfo</param>
        /// <param name="rev">the revision number</param>
        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)          
        {
            // Older files saved the plain "TCPIP" protocol name
            if (IsBackwardSerializationSupported() && info.GetString("m_CommonPCprotocol") == "TCPIP")
            {
                // Rewrites the protocol read by the base so PCdevicesCount recognises the older
                // file.
                commonPCprotocol = TCPIPProtocol;
            }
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
            // The add order matters: BufferSize comes first, so if driver 0 is missing, none of
            // the four values is saved.
            try
            {
                // Stops at the first failure, e.g. no driver 0; the values after it are not written
                info.AddValue("BufferSize", ((ADAU1452EB_TCPIP)GetHWDriver(0)).BufferSize);
                info.AddValue("port", port);
                // Stored as an IPAddress object; the deserialization constructor turns it back
                // into text for FinishDeserialization to parse.
                info.AddValue("TCPIPAddress", TCPIPAddress);
                info.AddValue("selectedconmboindex", selectedcomboindex);
            }
            catch { }
        }
        #endregion

        #region Methods
        /// <summary>
        /// After Deserialization this function should be called - allows for deserialized arrays, indexers, etc. to be initialized
        /// </summary>
        public override void FinishDeserialization()
        { 
            try
            {
                // The typed foreach casts each driver, so a driver of another type throws and the
                // catch skips the rest of the restore.
                foreach (ADAU1452EB_TCPIP driver in driverTable.Values)
                {
                    driver.BufferSize = serializedBufferSize;
                    driver.port = serializedport;
                }
                // An address that does not parse leaves address and port as they were
                TCPIPAddress = IPAddress.Parse(serializedipaddress);
                port = serializedport;
            }
            catch { }
        }

        /// <summary>
        /// Drivers hold a reference to the shared socket, so it is closed before the base class
        /// cleans up the driver.
        /// </summary>
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            CloseCommunication();
            return base.CleanHWDriver(ic);
        }

        /// <summary>
        /// Closes the link before the channel goes.
        /// </summary>
        public override void Dispose()
        {
            // The null check covers timers already released by their handler and deserialized
            // channels, which never had one.
            connectTimer?.Dispose();
            CloseCommunication();
            base.Dispose();
        }

        /// <summary>
        /// Triggered by a context click on a channel
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public override bool OnContextClick(GoInputEventArgs evt, GoView view)            
        {
            // Both items open on the view at the clicked point; CaptureData comes from the base
            // class.
            GoContextMenu menu = new GoContextMenu(view);
            menu.MenuItems.Add(new MenuItem("Capture Data", new EventHandler(CaptureData)));
            menu.MenuItems.Add(new MenuItem("TCP-IP Settings", new EventHandler(ShowTCPIP)));
            menu.Show(view, evt.ViewPoint);
            return true;
        }

        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            BaseHWdriver driver = base.DefineHWDriverDefault(pcProtocol, pin);
            // Counts every pin, so the last match wins if the same pin appears twice.
            int i = 0;
            // The pin's index in pinarr is the driver's placement
            foreach (BaseHWPin p in pinarr)
            {
                if (p == pin)
                {
                    ((ADAU1452EB_TCPIP)driver).driverplacement = i;
                }
                i++;
            }
            return driver;
        }

        private void ShowTCPIP(object sender, EventArgs e)
        {
            // The form needs driver 0 for its buffer size, so nothing opens while the table is
            // empty.
            if (driverTable.Count > 0)
            {
                // Built once and reused until tcpform_closed forgets it
                if (tcpform == null)
                {
                    tcpform = new TCPIPFormB(TCPIPAddress, ((ADAU1452EB_TCPIP)GetHWDriver(0)).BufferSize);
                    // Set before this class subscribes, so restoring the stored index does not run
                    // comboBox1_SelectedIndexChanged.
                    tcpform.comboBox1.SelectedIndex = selectedcomboindex;
                    tcpform.comboBox1.SelectedIndexChanged += new EventHandler(comboBox1_SelectedIndexChanged);
                    tcpform.CloseConnection += new EventHandler(tcpform_CloseConnection);
                    tcpform.OpenConnection += new EventHandler(tcpform_OpenConnection);
                    tcpform.RegisterASAPConnection += new EventHandler(tcpform_RegisterASAPConnection);
                    tcpform.Closed += new EventHandler(tcpform_closed);
                    tcpform.FormClosing += new FormClosingEventHandler(tcpform_FormClosing);
                    tcpform.BufferSizeChanged += new EventHandler(tcpform_BufferSizeChanged);
                    tcpform.ipaddresslabel.Validated += new EventHandler(ipaddresslabel_Validated);
                    // Also set before its ValueChanged subscription, so restoring the port does
                    // not pass through PortCtrl_ValueChanged.
                    tcpform.PortCtrl.Value = port;
                    tcpform.PortCtrl.ValueChanged += new EventHandler(PortCtrl_ValueChanged);
                }

                // Next to the channel's control on the canvas
                tcpform.WindowState = FormWindowState.Minimized;
                Point pos = new Point();
                // PointToScreen(Location) minus Location gives the screen origin of panelCtrl's
                // client area; adding the size puts the form at its bottom-right corner, e.g.
                // origin (400,300) and size 70x25 give (470,325).
                pos.X = panelCtrl.Width + (panelCtrl.PointToScreen(panelCtrl.Location).X - panelCtrl.Location.X);
                pos.Y = panelCtrl.Height + (panelCtrl.PointToScreen(panelCtrl.Location).Y - panelCtrl.Location.Y);
                tcpform.Location = pos;
                tcpform.WindowState = FormWindowState.Normal;
                tcpform.Show();
            }
        }

        /// <summary>
        /// Connects to this machine's own IPv4 address on the port, hands the link to every driver and
        /// registers, when no connected link exists
        /// </summary>
        /// <param name="cs"></param>
        /// <returns></returns>
        public override bool UpdateComs(int cs)
        {
            // A connected socket returns true at once, with no reconnect and no registration.
            if (m_socWorker == null || !m_socWorker.Connected)
            {
                try
                {
                    IPHostEntry host = Dns.Resolve(Dns.GetHostName());
                    if (host.AddressList.Length == 0)
                    {
                        throw new Exception("Couldn't get an ip address for this computer.");
                    }
                    // Overwrites any address typed in the form with the first IPv4 address of this
                    // machine; with no IPv4 entry, the previous address stays.
                    TCPIPAddress = host.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? TCPIPAddress;
                    CloseCommunication();
                    // The socket is given to the drivers before Connect, so they hold it even when
                    // the connect fails.
                    m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    foreach (ITCPIP driver in driverTable.Values)
                    {
                        driver.SocWorker = m_socWorker;
                    }
                    m_socWorker.Connect(new IPEndPoint(TCPIPAddress, port));
                    // Registration handles its own socket errors, so a failed send still lets this
                    // method return true.
                    RegisterASAPConnection();
                }
                catch (SocketException sockEx)
                {
                    // Only SocketException is caught here; the Exception thrown above for an empty
                    // address list is not one, so it leaves this method.
                    if (ShowSigmaMessagebox)
                    {
                        MessageBox.Show("There is a problem with your TCPIP connection. Please check your ethernet cable and IP address. " + sockEx.Message);
                    }
                    return false;
                }
            }
            return true;
        }

        public void RegisterASAPConnection()
        {
            try
            {
                // Connected reflects the last operation, so a peer that has since dropped may
                // still pass this check until Send fails.
                if (m_socWorker != null && m_socWorker.Connected)
                {
                    // The fixed registration message
                    byte[] buffer = new byte[] { 0x1b, 0x00, 0x40, 0x06, 0x00, 0x01, 0x01, 0x01, 0x00, 0x00, 0x01 };
                    m_socWorker.Send(buffer);
                }
                else
                {
                    // This warning is not tied to ShowSigmaMessagebox, so it always appears when
                    // no connected socket exists.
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
            // Only the index is kept here; the buffer size itself changes in
            // tcpform_BufferSizeChanged.
            selectedcomboindex = tcpform.comboBox1.SelectedIndex;
        }

        private void tcpform_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (driverTable.Count > 0)
            {
                // Closing commits the form's port and address even if Validated or ValueChanged
                // never fired.
                port = (int)tcpform.PortCtrl.Value;
                // Text that is no address leaves the address as it was
                try
                {
                    TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException)
                {
                }
            }
        }

        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform != null)
            {
                try
                {
                    // Runs when the address box loses focus after validating, so a typed address
                    // takes effect without opening a connection.
                    TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException)
                {
                }
            }
        }


        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform != null)
            {
                // The NumericUpDown value is decimal; the cast keeps only its integer part.
                port = (int)tcpform.PortCtrl.Value;
            }
        }

        private void tcpform_closed(object sender, EventArgs e)
        {
            // Dropping the reference makes the next ShowTCPIP build a new form with fresh
            // handlers.
            tcpform = null;
        }

        protected override int PCdevicesCount(string pcProtocol)
        {
            if (pcProtocol == TCPIPProtocol)
            {
                return 1;
            }
            return 0;
        }

        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            return "";
        }

        public override int AllowedIC
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// Creates the individual interfaces for the individual ICs
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public override Control CreateCtrl(int i)
        {
            // An index of -1 keeps the base class's channel control; every other index gets a
            // hidden label.
            if (i == -1)
            {
                return base.CreateCtrl(i);
            }
            return new Label()
            {
                Font = new Font("Microsoft Sans Serif", 8),
                Size = new Size(70, 25),
                Location = new Point(1, 0),
                Text = "TCPIP",
                Visible = false
            };
        }

        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            base.SetHWDriverAndIC(key, driver, ic);
            try
            {
                if (driver != null)
                {
                    // ProtocolInit errors are swallowed, so the driver and IC assignment made by
                    // the base still stands.
                    driver.ProtocolInit(ic.Registers);
                }
            }
            catch { }
        }

        public void CloseCommunication()        
        {                      
            if (m_socWorker != null)
            {
                // The field is not cleared; a closed socket reports Connected as false, so
                // UpdateComs will build a new one.
                m_socWorker.Close();
            }
        }

            /// <summary>
        /// Opens the link to ipaddress at the port and hands it to every driver.
        /// </summary>
        /// <param name="ipaddress"></param>
        public void OpenCommunication(IPAddress ipaddress)        
        {
            // Set before the try, so a failed connect still changes the address used by later
            // connects and saved by GetObjectData.
            TCPIPAddress = ipaddress;
            try
            {
                if (m_socWorker != null)
                {
                    // Closing first means drivers holding the old socket lose it before the loop
                    // below gives them the new one.
                    m_socWorker.Close();
                }
                m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                foreach (ITCPIP driver in driverTable.Values)
                {
                    driver.SocWorker = m_socWorker;
                }
                // Catching Exception here also covers a null address, not only socket errors.
                m_socWorker.Connect(new IPEndPoint(TCPIPAddress, port));
            }
            catch (Exception sockEx)
            {
                if (ShowSigmaMessagebox)
                {
                    MessageBox.Show("There is a problem with your TCPIP connection. Please check your ethernet cable and IP address. " + sockEx.Message);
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

        /// <summary>
        /// Call to open a connection to the port at the currently-specified IP address
        /// </summary>
        /// <param name="sender">ignored</param>
        /// <param name="e">ignored</param>
        private void tcpform_OpenConnection(object sender, EventArgs e)           
        {
            if (driverTable.Count > 0)
            {
                try
                {
                    // Text that does not parse returns before any socket work, leaving the form's
                    // status text as it was.
                    OpenCommunication(IPAddress.Parse(tcpform.ipaddresslabel.Text));
                }
                catch (FormatException)
                {
                    return;
                }
                // After a failed connect, m_socWorker is the new unconnected socket, so the form
                // shows the link as closed.
                tcpform.UpdateText(m_socWorker.Connected);
            }
        }

        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                // Sends the registration bytes over whatever socket is current, or shows the
                // link-connect prompt.
                RegisterASAPConnection();
            }
        }

        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
            // Only driver 0 gets the new size, the same one GetObjectData saves;
            // FinishDeserialization later applies that size to every driver.
            if (driverTable.Count > 0)
            {
                ((ADAU1452EB_TCPIP)GetHWDriver(0)).BufferSize = uint.Parse(tcpform.comboBox1.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// Tells the capture window whether the transfer went through; the warning shows only on
        /// the first failure.
        /// </summary>
        public override void ShowCommunicationError(bool bSuccess)            
        {
            if (iCaptureWnd != null)
            {
                if (bSuccess)
                {
                    iCaptureWnd.OutputOK();
                }
                else
                {
                    // Exchange writes 0 and returns the old value, so only the call that finds 1
                    // shows the warning: flag 1 shows once, then 0 keeps later failures quiet
                    // until something sets it back to 1.
                    bool firstError = (1 == System.Threading.Interlocked.Exchange(ref _bShowCommsError, 0));
                    // The capture window hears of every failure, while the warning box appears
                    // only for the first.
                    iCaptureWnd.OutputError(string.Empty);
                    if (firstError)
                    {
                        Analog.Logging.SigmaMessageBox.ShowWarn("ASAP Channel Failed: Please verify the IPaddress and port number!", "Warn",
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly, false);
                    }
                }
            }
        }
            #endregion
    }
}
