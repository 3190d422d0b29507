/*
 * Connects the evaluation board channel to a TCP endpoint and lets every hardware driver in the
 * channel's driver table send on that one socket. A socket is made and connected in
 * OpenCommunication, in UpdateComs or five seconds after a fresh construction, and each new socket
 * is handed to every driver before connecting. A settings form edits the address, port and buffer
 * size, which go into the channel's fields or straight into the drivers. Buffer size, port,
 * address and the form's combo index are saved by GetObjectData, read back by the serialization
 * constructor and applied to the drivers only when FinishDeserialization runs.
 */
using System;
using System.ComponentModel;
using Analog.BaseLib;
using Analog.BaseLib.Channel;
using System.Drawing;
using Analog.BaseLib.Pin;
using System.IO;
using Analog.BaseLib.Bin;
using Analog.BaseLib.IC;
using System.Windows.Forms;
using Northwoods.Go;
using System.Net.Sockets;
using System.Net;
using Analog.Debug;

namespace TCPIP
{
    [Serializable]
    [PCprotocol("TCPIP")]
    [Category("Channel"),
    Description("TCPIP1701"),
    ToolboxBitmap(typeof(TCPIP1701), "Icons.tcpip.ico")]
    public class TCPIP1701 : BaseChannel, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// One-shot timer made only by the default constructor, so a deserialized channel has none
        /// and does not connect on its own.
        /// </summary>
        System.Timers.Timer connectTimer;
        public TCPIP1701()
        {
            serializedipaddress = "";
            selectedcomboindex = 8;
            port = 8086;
            // Fires once, 5000 ms after construction, to try the first connection.
            connectTimer = new System.Timers.Timer(5000);
            connectTimer.AutoReset = false;
            connectTimer.Elapsed += new System.Timers.ElapsedEventHandler(connectTimer_Elapsed);
            connectTimer.Start();
        }

        public TCPIP1701(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Values GetObjectData could not write are missing and keep their defaults
            foreach (System.Runtime.Serialization.SerializationEntry entry in info)
            {
                // Each saved value is cast to the exact type GetObjectData wrote; values are only
                // held here and reach the drivers in FinishDeserialization.
                switch (entry.Name)
                {
                    case BUFFS: serializedBufferSize = (uint)entry.Value; break;
                    case TCPIPPORT: serializedport = (int)entry.Value; break;
                    case TCPIPID: serializedipaddress = Convert.ToString(entry.Value); break;
                    case TCPIPBUFSIZEINDEX: selectedcomboindex = (int)entry.Value; break;
                }
            }
            // Runs after the known keys are read, so commonPCprotocol can still be rewritten from
            // older saved data.
            BackWardDeserialization(info, Revision);
        }

        void connectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The flag is still false during this first attempt, so a failure here shows no
            // message box; later attempts through OpenCommunication or UpdateComs do.
            OpenCommunication(TCPIPAddress);
            showsigmamessagebox = true;
            if (connectTimer != null)
            {
                connectTimer.Stop();
                connectTimer.Close();
                connectTimer.Dispose();
                connectTimer = null;
            }
        }

        /// <summary>
        /// Held from deserialization until FinishDeserialization copies it into every driver.
        /// </summary>
        uint serializedBufferSize = 1500;
        int serializedport;
        string serializedipaddress;
        /// <summary>
        /// Stays false until the startup timer has fired, which keeps the connect error boxes quiet
        /// until then.
        /// </summary>
        bool showsigmamessagebox = false;
        int selectedcomboindex = 8;

        // Key under which the host saves the PC protocol, and the protocol names it may hold.
        const string HWSTR = "m_CommonPCprotocol";
        const string TCPIPSTR = "TCPIP";
        const string TCPIPKEY = "ADAU1701_EVAL_TCPIP";
        const string USBSTR = "ADAU1701_EVAL_USB";
        const string USBKEY = "ADAU1701_EVAL_USB01";
        const string ExceptionOriginPath = "TCPIP1701.BackWardDeserialization: ";
        const string Invalidpcprotocol = " is not a known PC protocol for this channel";
        // Keys of the values saved by GetObjectData.
        const string BUFFS = "BufferSize";
        const string TCPIPPORT = "Port";
        const string TCPIPID = "IPAddress";
        const string TCPIPBUFSIZEINDEX = "BufferSizeIndex";
        // Menu and label texts.
        const string CaptureString = "Capture Data";
        const string TCPIPString = "TCP-IP Settings";
        const string noconnectedstr = "Not connected";

        /// <summary>
        /// Maps an older saved protocol name to the current key. For example "ADAU1701_EVAL_USB01"
        /// loses its trailing 0 and 1 to give "ADAU1701_EVAL_USB", matches, ends with "01" and
        /// becomes the USB key; "ADAU1701_EVAL_USB1" also trims to a match but does not end with
        /// "01", so an error is reported and the USB key is set anyway.
        /// </summary>
        protected virtual void BackWardDeserialization(System.Runtime.Serialization.SerializationInfo info, int rev)
        {
            if (IsBackwardSerializationSupported())
            {
                string hwbackwards = (string)info.GetValue(HWSTR, typeof(string));
                if (hwbackwards == TCPIPSTR)
                    commonPCprotocol = TCPIPKEY;
                if (hwbackwards.TrimEnd('0', '1') == USBSTR)
                {
                    if (hwbackwards.EndsWith("01"))
                        commonPCprotocol = USBKEY;
                    else
                    {
                        ShowError.DebugRelease(ExceptionOriginPath + hwbackwards+Invalidpcprotocol, true, Name);
                        commonPCprotocol = USBKEY;
                    }
                }
            }
        }


        /// <summary>
        /// Base data is written first. All four values share one try block, so a failure at any
        /// AddValue, such as a first driver that is missing or of another type, skips that value
        /// and those after it.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            try
            {
                info.AddValue(BUFFS, ((ADAU1701EB_TCPIP)GetHWDriver(0)).BufferSize);
                info.AddValue(TCPIPPORT, port);
                info.AddValue(TCPIPID, TCPIPAddress.ToString());
                info.AddValue(TCPIPBUFSIZEINDEX, selectedcomboindex);
            }
            catch { }
        }

        

        /// <summary>
        /// Every driver gets the saved buffer size first. The address parse comes before the port,
        /// so if the saved address text does not parse the port keeps its current value too.
        /// </summary>
        public override void FinishDeserialization()
        {
            try
            {
                for (int i = 0; i < driverTable.Count; i++)
                {
                    ((ADAU1701EB_TCPIP)GetHWDriver(i)).BufferSize = serializedBufferSize;
                }
                TCPIPAddress = IPAddress.Parse(serializedipaddress);
                port = serializedport;
            }
            catch { }
        }

        /// <summary>
        /// The shared socket is closed before the base class removes the driver.
        /// </summary>
        public override BaseHWdriver CleanHWDriver(Analog.BaseLib.IC.BaseIC ic)
        {
            CloseCommunication();
            return base.CleanHWDriver(ic);
        }

        public override void Dispose()
        {
            // Null for a deserialized channel, hence the null check.
            connectTimer?.Dispose();
            CloseCommunication();
            base.Dispose();
        }

        public override bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
            // Two entries: data capture and the TCP-IP settings form.
            GoContextMenu m_menu = new GoContextMenu(view);
            m_menu.MenuItems.Add(new System.Windows.Forms.MenuItem(CaptureString, new EventHandler(CaptureData)));
            m_menu.MenuItems.Add(new System.Windows.Forms.MenuItem(TCPIPString, new EventHandler(ShowTCPIP)));
            m_menu.Show(view, evt.ViewPoint);
            return true;
        }

        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            // After the base builds the driver, driverplacement is set to the pin's index in
            // pinarr; for a pin third in the array it is 2, and a pin not in the array leaves it
            // unset.
            BaseHWdriver result = base.DefineHWDriverDefault(pcProtocol, pin);
            int k = 0;
            foreach (BaseHWPin p in pinarr)
            {
                if (p == pin)
                {
                    ((ADAU1701EB_TCPIP)result).driverplacement = k;
                }
                k++;
            }
            return result;
        }

        /// <summary>
        /// One settings form at a time; tcpform_closed sets it back to null so the next request
        /// builds a new one.
        /// </summary>
        TCPIPFormB tcpform;

        /// <summary>
        /// Opens only when communication is allowed and at least one driver exists, since the form
        /// is seeded from the first driver's buffer size.
        /// </summary>
        private void ShowTCPIP(Object sender, System.EventArgs e)
        {
            if (ALLOWCOMMMUNICATION && driverTable.Count>0)
            {
                // Handlers are attached only when the form is created, so showing an existing form
                // again does not attach them twice.
                if (tcpform == null)
                {
                    tcpform = new TCPIPFormB(this.TCPIPAddress, ((ADAU1701EB_TCPIP)GetHWDriver(0)).BufferSize);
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

                // The form is placed at the channel's location, cast to whole pixels, and restored
                // to Normal after it is shown and brought to the front.
                tcpform.WindowState = FormWindowState.Minimized;
                tcpform.DesktopLocation = new Point((int)Location.X, (int)Location.Y);
                tcpform.Show();
                tcpform.BringToFront();
                tcpform.WindowState = FormWindowState.Normal;
            }
        }




        /// <summary>
        /// Works while no connected socket exists. It connects to the first IPv4 address of the local host on
        /// the configured port, then sends the connection request.
        /// </summary>
        public override bool UpdateComs(int cs)
        {
            // An already connected socket is kept and the method returns true without any network
            // work.
            if (m_socWorker == null || !m_socWorker.Connected)
            {
                try
                {
                    IPHostEntry localhostentry = Dns.Resolve(Dns.GetHostName());
                    if (localhostentry.AddressList.Length > 0)
                    {
                        // Only the first IPv4 address is used, e.g. of three local addresses the first
                        // one is taken.
                        foreach (IPAddress localaddress in localhostentry.AddressList)
                        {
                            if (localaddress.AddressFamily != AddressFamily.InterNetwork) continue;
                            // If the list holds no IPv4 address, TCPIPAddress keeps its earlier
                            // value.
                            TCPIPAddress = localaddress;
                            break;
                        }
                    }
                    else
                    {
                        // This is not a SocketException, so it is not caught below and reaches the
                        // caller.
                        throw new Exception("No IP Address present");
                    }

                    // The previous socket is closed before a new one replaces it in the field and
                    // in every driver.
                    CloseCommunication();
                    m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    // The drivers send on the same socket as the channel.
                    foreach (ITCPIP driver in driverTable.Values)
                        driver.SocWorker = m_socWorker;
                    IPAddress ip = TCPIPAddress;
                    IPEndPoint remoteEndPoint = new IPEndPoint(ip, port);
                    m_socWorker.Connect(remoteEndPoint);
                    //ASAP Connection Request
                    RegisterASAPConnection();
                }

                catch (SocketException ee)
                {
                    // A SocketException from name lookup, connecting or sending gives false; the
                    // message box appears only after the startup timer has fired.
                    if (showsigmamessagebox)
                    {
                        MessageBox.Show("Error connecting Driver/Channel. \n\n" + ee.Message);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends a fixed 11-byte message on the connected socket. Socket errors always raise a
        /// message box, whatever the startup flag says.
        /// </summary>
        public void RegisterASAPConnection()
        {
            if (ALLOWCOMMMUNICATION)
            {
                try
                {
                    if (m_socWorker != null && m_socWorker.Connected)
                    {
                        byte[] asap = { 0x1B, 0x00, 0x40, 0x06, 0x00, 0x01, 0x01, 0x01, 0x00, 0x00, 0x01 };
                        m_socWorker.Send(asap);
                    }
                    else
                    {
                        Analog.Logging.SigmaMessageBox.Show("Driver/Channel not connected.");
                    }
                }
                catch (SocketException ee)
                {

                    MessageBox.Show(ee.Message);
                }
            }

        }

        


        /// <summary>
        /// The index is kept so GetObjectData saves it and the next form opens with the same
        /// selection.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            selectedcomboindex = tcpform.comboBox1.SelectedIndex;
        }


        /// <summary>
        /// Address text that does not parse as an IP address leaves the address as it was.
        /// </summary>
        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Port and address are read back from the form as it closes, so edits reach the
            // channel even without the per-control events.
            if (driverTable.Count > 0)
            {
                port = (int)tcpform.PortCtrl.Value;
                try
                {
                    TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException) { }
            }
        }

        /// <summary>
        /// Applies the address as soon as the text box validates, using the same parse rule as on
        /// closing.
        /// </summary>
        private void ipaddresslabel_Validated(object sender, System.EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform != null)
            {
                try
                {
                    TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
                }
                catch (FormatException) { }
            }
        }

        /// <summary>
        /// Port changes take effect at once but are used only by the next connect.
        /// </summary>
        private void PortCtrl_ValueChanged(object sender, System.EventArgs e)
        {
            if (driverTable.Count > 0 && tcpform != null)
            {
                port = (int)tcpform.PortCtrl.Value;
            }
        }

        private void tcpform_closed(object sender, System.EventArgs e)
        {
            tcpform = null;
        }

        #region Status Control
        /// <summary>
        /// Only the TCP-IP protocol key reports one PC device; every other protocol reports none.
        /// </summary>
        protected override int PCdevicesCount(string pcProtocol)
        {
            if (pcProtocol == TCPIPKEY)
                return 1;
            else
                return 0;
        }


        /// <summary>
        /// A cs of -1 or part number "ADAU1761" forces the TCP-IP driver; any other case returns an
        /// empty string.
        /// </summary>
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            if (cs == -1 || partNum == "ADAU1761")
            {
                return ADAU1701EB_TCPIP.HWDRIVERSTR;
            }
            else { return ""; }
        }

        public override int AllowedIC
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// An index of -1 goes to the base class; any other index gets a hidden 70 by 25 "Not
        /// connected" label.
        /// </summary>
        public override System.Windows.Forms.Control CreateCtrl(int i)
        {
            if (i == -1) { return base.CreateCtrl(i); }

            Label notconnectedlabel = new Label();
            notconnectedlabel.Font = new Font("Segoe UI", 8.0f);
            notconnectedlabel.Size = new Size(70, 25);


            notconnectedlabel.Location = new Point(1, 0);
            notconnectedlabel.Text = noconnectedstr;
            notconnectedlabel.Visible = false;
            return notconnectedlabel;
        }

        #endregion
        /// <summary>
        /// After the base links driver and IC, the driver is initialised from the IC's registers;
        /// any exception there, a null IC included, is swallowed.
        /// </summary>
        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, Analog.BaseLib.IC.BaseIC ic)
        {
            base.SetHWDriverAndIC(key, driver, ic);
            try
            {
                if (driver != null)
                {
                    driver.ProtocolInit(ic.Registers);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes the shared socket and tells the form it is now disconnected.
        /// </summary>
        private void tcpform_CloseConnection(object sender, System.EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                CloseCommunication();
                tcpform.UpdateText(false);
            }
        }

        /// <summary>
        /// Text that does not parse as an address returns without changing the socket or the form;
        /// otherwise the form shows the socket's Connected state after the attempt.
        /// </summary>
        private void tcpform_OpenConnection(object sender, System.EventArgs e)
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

        /// <summary>
        /// The closed socket stays in the field and in the drivers until a new one replaces it.
        /// </summary>
        public void CloseCommunication()
        {
            if (m_socWorker != null)
                m_socWorker.Close();
        }

        


        Socket m_socWorker;
        IPAddress TCPIPAddress;
        int port = 8086;
        /// <summary>
        /// The address is stored before connecting, so it is kept even when the connection fails.
        /// </summary>
        public void OpenCommunication(IPAddress ipaddress)
        {
            if (!ALLOWCOMMMUNICATION)
            {
                return;
            }
            TCPIPAddress = ipaddress;
            try
            {
                if (m_socWorker != null)
                {
                    // The old socket is closed before replacement so only one connection is open
                    // at a time.
                    m_socWorker.Close();
                }
                m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                // The enumerator walks every entry of the driver table once; each value must be an
                // ITCPIP.
                System.Collections.IDictionaryEnumerator e = driverTable.GetEnumerator();
                for (int i = 0; i < driverTable.Count; i++)
                {
                    e.MoveNext();
                    ((ITCPIP)e.Value).SocWorker = m_socWorker;
                }
                IPAddress ip = TCPIPAddress;
                IPEndPoint remoteEndPoint = new IPEndPoint(ip, port);
                m_socWorker.Connect(remoteEndPoint);
            }
            catch (Exception ee)
            {
                // Any exception, not only a SocketException, is caught here; the error box appears
                // only after the startup timer has fired.
                if (showsigmamessagebox)
                {
                    MessageBox.Show("Error connecting Driver/Channel. \n\n" + ee.Message);
                }
            }
        }

        private void tcpform_RegisterASAPConnection(object sender, System.EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                RegisterASAPConnection();
            }

        }

        /// <summary>
        /// The selected item's text is parsed as an unsigned number and given to every driver; an
        /// item reading 1500 sets each buffer size to 1500.
        /// </summary>
        private void tcpform_BufferSizeChanged(object sender, System.EventArgs e)
        {
            if (driverTable.Count > 0)
            {
                foreach (ADAU1701EB_TCPIP subnode in driverTable.Values)
                {
                    subnode.BufferSize = uint.Parse(tcpform.comboBox1.SelectedItem.ToString());
                }
            }

        }


    }
}
