/*
 * Gives an ADAU1472 channel a websocket link to the board, which it hands to its ADAU1472EB_TCPIP
 * driver so the driver's commands and read replies travel over it. A five-second timer started by
 * the parameterless constructor makes one automatic connection attempt; later attempts come from
 * the settings form or from UpdateComs. OpenCommunication closes any earlier link, creates a new
 * JWebSocket, passes it to the driver and waits briefly for it to come alive, then reports the
 * result to the form. The form's handlers copy the port, address and buffer-size choice into
 * fields, which are saved by GetObjectData and read back by the serialization constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Northwoods.Go;
using System.Net;

using Analog.BaseLib.Channel;
using Analog.BaseLib;
using Analog.BaseLib.Pin;
using Analog.BaseLib.IC;
using Analog.Logging;

namespace TCPIP
{
    [Serializable]
    [ToolboxBitmap(typeof(TCPIPADAU1472), "Icons.tcpip.ico")]
    [Description("TCPIPADAU1472")]
    [Category("Channel")]
    [PCprotocol("TCPIP")]
    public class TCPIPADAU1472 : BaseChannel, ISerializable
    {
        private ADAU1472EB_TCPIP driver;
        /// <summary>
        /// Null until the first OpenCommunication; each later call disconnects the previous socket
        /// and replaces it.
        /// </summary>
        private JWebSocket jSocWorker;
        private TCPIPFormC tcpform;
        private System.Timers.Timer connectTimer;
        /// <summary>
        /// Starts false, so the automatic attempt shows no message box when it fails.
        /// </summary>
        private bool ShowSigmaMessagebox;
        /// <summary>
        /// Null on a new channel until a saved value is loaded or a connection is attempted; the
        /// automatic attempt uses whatever value it holds.
        /// </summary>
        private IPAddress TCPIPAddress;
        private int port = 8086;
        // Default position in comboBox1, which holds the buffer sizes.
        private int selectedcomboindex = 8;
        /// <summary>
        /// Nullable, so a saved file without a buffer size leaves the driver's own default in
        /// place.
        /// </summary>
        private uint? serializedBufferSize;

        public TCPIPADAU1472()
        {
            // With no SynchronizingObject set, Elapsed runs on a thread-pool thread, not the UI
            // thread.
            connectTimer = new System.Timers.Timer(5000);
            connectTimer.Elapsed += new System.Timers.ElapsedEventHandler(connectTimer_Elapsed);
            connectTimer.Start();
        }

        void connectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // When TCPIPAddress is still null, ToString throws inside OpenCommunication's try, so
            // that attempt ends unconnected and without a message box.
            OpenCommunication(TCPIPAddress);
            // Set only after the first automatic attempt, so a failure of that attempt stays
            // silent while later ones show a message box.
            ShowSigmaMessagebox = true;
            // Disposed and nulled after the first tick, so the automatic attempt happens only
            // once.
            if (connectTimer != null)
            {
                connectTimer.Stop();
                connectTimer.Close();
                connectTimer.Dispose();
                connectTimer = null;
            }
        }

        #region Default Constructor &  Serialize/Deserialize

        /// <summary>
        /// Serialization constructor.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public TCPIPADAU1472(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads back what GetObjectData wrote; a value missing from the file keeps its default.
            foreach (SerializationEntry entry in info)
            {
                switch (entry.Name)
                {
                    // Other names, such as those written by the base class, match no case and are
                    // skipped.
                    case "BufferSize": serializedBufferSize = (uint)entry.Value; break;
                    case "port": port = (int)entry.Value; break;
                    case "TCPIPAddress": TCPIPAddress = (IPAddress)entry.Value; break;
                    // This key must be spelled exactly as GetObjectData writes it, or the saved
                    // index is lost.
                    case "selectedconmboindex": selectedcomboindex = (int)entry.Value; break;
                }
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (driver != null)
            {
                // Written only when a driver exists; otherwise a reloaded channel keeps
                // serializedBufferSize null.
                info.AddValue("BufferSize", driver.BufferSize);
            }
            info.AddValue("port", port);
            info.AddValue("TCPIPAddress", TCPIPAddress);
            info.AddValue("selectedconmboindex", selectedcomboindex);
        }

        public override void FinishDeserialization()
        {
            // The constructor only stores the size; it reaches the driver here, and only if a
            // driver exists by then.
            if (driver != null && serializedBufferSize.HasValue)
            {
                driver.BufferSize = serializedBufferSize.Value;
            }
        }
        #endregion

        /// <summary>
        /// Closes the link, then removes the IC's driver.
        /// </summary>
        /// <returns></returns>
        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            // The socket is disconnected before the base class removes the driver that uses it.
            CloseCommunication();
            return base.CleanHWDriver(ic);
        }

        public override void Dispose()
        {
            // A disposed channel does not connect any more.
            connectTimer?.Dispose();
            CloseCommunication();
            base.Dispose();
        }

        public override bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
            GoContextMenu menu = new GoContextMenu(view);
            menu.MenuItems.Add(new MenuItem("Capture Data", new EventHandler(CaptureData)));
            menu.MenuItems.Add(new MenuItem("TCP-IP Settings", new EventHandler(ShowTCPIP)));
            menu.Show(view, evt.ViewPoint);
            return true;
        }

        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            // An explicit cast, so a base driver of any other type throws InvalidCastException
            // here.
            driver = (ADAU1472EB_TCPIP)base.DefineHWDriverDefault(pcProtocol, pin);
            return driver;
        }


        private void ShowTCPIP(object sender, EventArgs e)
        {
            // Nothing opens while no driver is assigned.
            if (driverTable.Count > 0)
            {
                // The form is built once and reused until tcpform_closed forgets it; the index and
                // port are set before their handlers are attached.
                if (tcpform == null)
                {
                    // The form receives the current address, buffer size and whether the socket is
                    // already alive.
                    tcpform = new TCPIPFormC(TCPIPAddress, driver.BufferSize, jSocWorker != null && jSocWorker.IsAlive);
                    tcpform.comboBox1.SelectedIndex = selectedcomboindex;
                    tcpform.comboBox1.SelectedIndexChanged += new EventHandler(comboBox1_SelectedIndexChanged);
                    tcpform.CloseConnection += new EventHandler(tcpform_CloseConnection);
                    tcpform.OpenConnection += new EventHandler(tcpform_OpenConnection);
                    tcpform.Closed += new EventHandler(tcpform_closed);
                    tcpform.FormClosing += new FormClosingEventHandler(tcpform_FormClosing);
                    tcpform.BufferSizeChanged += new EventHandler(tcpform_BufferSizeChanged);
                    tcpform.ipaddresslabel.Validated += new EventHandler(ipaddresslabel_Validated);
                    tcpform.PortCtrl.Value = port;
                    tcpform.PortCtrl.ValueChanged += new EventHandler(PortCtrl_ValueChanged);
                }

                // Minimize, move beside the channel's control, then restore.
                tcpform.WindowState = FormWindowState.Minimized;
                Point pos = new Point();
                // PointToScreen(Location) minus Location is the panel's client origin on screen:
                // origin at x 300 with width 70 places the form at x 370, just past the panel's
                // lower-right corner.
                pos.X = panelCtrl.Width + (panelCtrl.PointToScreen(panelCtrl.Location).X - panelCtrl.Location.X);
                pos.Y = panelCtrl.Height + (panelCtrl.PointToScreen(panelCtrl.Location).Y - panelCtrl.Location.Y);
                tcpform.Location = pos;
                tcpform.WindowState = FormWindowState.Normal;
                tcpform.Show();
            }
        }

        /// <summary>
        /// Connects only once, to this machine's first address: a link that exists is taken as it
        /// is.
        /// </summary>
        public override bool UpdateComs(int cs)
        {
            if (jSocWorker == null)
            {
                // Uses whichever address the host's DNS entry lists first; the result is IsAlive
                // as it stands after OpenCommunication's three-second wait.
                OpenCommunication(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0]);
                return jSocWorker.IsAlive;
            }
            return true;
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            selectedcomboindex = tcpform.comboBox1.SelectedIndex;
        }

   
        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
            port = (int)tcpform.PortCtrl.Value;
            // IPAddress.Parse throws FormatException on text that is not an address, and nothing
            // here catches it.
            TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
        }

        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
            TCPIPAddress = IPAddress.Parse(tcpform.ipaddresslabel.Text);
        }

        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
            port = (int)tcpform.PortCtrl.Value;
        }

        void tcpform_closed(object sender, EventArgs e)
        {
            // Forgetting the form makes the next ShowTCPIP build a new one with fresh handlers.
            tcpform = null;
            if (driver != null)
            {
                driver.SocWorker = null;
            }
        }


        /// <summary>
        /// One PC device, the board's websocket, for this channel's protocol.
        /// </summary>
        protected override int PCdevicesCount(string pcProtocol)
        {
            return pcProtocol == "TCPIP" ? 1 : 0;
        }

        /// <summary>
        /// Forces no driver: the part number picks it.
        /// </summary>
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            return "";
        }

        /// <summary>
        /// Every IC type bit except the WT and MIX bits.
        /// </summary>
        public override int AllowedIC => (int)E_SerialNumberMask.ALLOWED_IC_ALLTYPE & (~(int)E_SerialNumberMask.ALLOWED_IC_WT) & (~(int)E_SerialNumberMask.ALLOWED_IC_MIX);

        public override Control CreateCtrl(int i)
        {
            // Index -1 goes to the base control; any other index gets a hidden "TCPIP" label.
            if (i == -1)
            {
                return base.CreateCtrl(i);
            }
            return new Label
            {
                Font = new Font("Microsoft Sans Serif", 8),
                Size = new Size(70, 25),
                Location = new Point(1, 0),
                Text = "TCPIP",
                Visible = false
            };
        }

        protected override void SetHWDriverAndIC(HWdriverKey key,BaseHWdriver driver, BaseIC ic)
        {
            base.SetHWDriverAndIC(key, driver, ic);
            // A failing ProtocolInit is swallowed; the driver then keeps a null spiSpecMap, and
            // its Read returns null.
            try
            {
                if (driver != null)
                {
                    driver.ProtocolInit(ic.Registers);
                }
            }
            catch
            {
            }
        }

        public void CloseCommunication()
        {
            if (jSocWorker != null)
            {
                // The field keeps the disconnected socket rather than being cleared.
                jSocWorker.Disconnect();
            }
            if (tcpform != null)
            {
                tcpform.UpdateText(false);
            }
        }



        #region Network
        /// <summary>
        /// 创建到上位机的TCPIP连接
        /// </summary>
        public void OpenCommunication(IPAddress ipaddress)
        {
            // Saved before connecting, so a failed attempt still leaves its address to be
            // serialized.
            TCPIPAddress = ipaddress;
            CloseCommunication();
            jSocWorker = new JWebSocket();
            bool open = false;
            try
            {
                jSocWorker.Connect(TCPIPAddress.ToString(), port.ToString());
                if (driver != null)
                {
                    // The driver gets the socket before the wait, so its message handler is
                    // attached while the handshake is still running.
                    driver.JSocWorker = jSocWorker;
                }
                // The handshake ends on another thread; the wait lets the window messages through
                // and gives up after a few seconds.
                DateTime end = DateTime.Now.AddSeconds(3);
                while (!(open = jSocWorker.IsAlive) && DateTime.Now < end)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            catch
            {
            }
            // Silent for the automatic attempt; every later failure, from the form or UpdateComs,
            // shows this box.
            if (!open && ShowSigmaMessagebox)
            {
                MessageBox.Show("There is a problem with your TCPIP connection. Please check your ethernet cable, IP address and port.");
            }
            if (tcpform != null)
            {
                // The form's state text follows the result: open when the socket came alive within
                // the wait, closed otherwise.
                tcpform.UpdateText(open);
            }
        }

        private void tcpform_CloseConnection(Object sender, EventArgs e)
        {
            CloseCommunication();
        }

        private void tcpform_OpenConnection(Object sender, EventArgs e)
        {
            OpenCommunication(IPAddress.Parse(tcpform.ipaddresslabel.Text));
        }

        private void tcpform_BufferSizeChanged(Object sender, EventArgs e)
        {
            // The selected combo item is parsed as the new size, then stored as the device's
            // "Buffer Size" property.
            driver.BufferSize = uint.Parse(tcpform.comboBox1.SelectedItem.ToString());
            iIclild.Device.SetProperty("Buffer Size", driver.BufferSize);
        }

        #endregion

        #region Show Communication Error 

        /// <summary>
        /// Tells the capture window whether the last transfer went through; the warning shows only
        /// for the first failure.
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
                    // Exchange sets the flag to 0 and returns its old value, so only a call that
                    // finds 1 shows the warning; later failures find 0 until something sets the
                    // flag back.
                    bool bfirsttimeerr = (1 == Interlocked.Exchange(ref _bShowCommsError, 0));
                    // Every failure is still reported to the capture window, with empty text.
                    iCaptureWnd.OutputError(string.Empty);
                    if (bfirsttimeerr)
                    {
                        SigmaMessageBox.ShowWarn("ASAP Channel Failed: Please verify the IPaddress and port number!", "Warn",
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly, false);
                    }
                }
            }
        }

        #endregion eop - Show Communication Error  
    }
}
