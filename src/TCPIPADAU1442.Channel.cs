/*
 * Connects an evaluation board to the program over TCP and keeps the one socket that this channel
 * and every driver in its driver table send on. A one-shot timer makes the first connect attempt
 * to the stored address and port five seconds after construction. UpdateComs reconnects whenever
 * the socket is missing or no longer connected, targeting the first IPv4 address of the local host
 * name. A settings form opened from the context menu edits the address, port and buffer size, and
 * its events open, close or register the connection. Serialization saves buffer size, port,
 * address and combo index, and FinishDeserialization copies the restored values back into the
 * drivers and fields.
 */
namespace TCPIP
{
    using Analog;
    using Analog.BaseLib;
    using Analog.BaseLib.Channel;
    using Analog.BaseLib.IC;
    using Analog.BaseLib.Pin;
    using Analog.Logging;
    using Northwoods.Go;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Windows.Forms;

    [ToolboxBitmap(typeof(TCPIPADAU1442), "Icons.tcpip.ico"), Description("TCPIPADAU144x"), Category("Channel"), PCprotocol("TCPIP"), Serializable]
    public partial class TCPIPADAU1442 : BaseChannel, ISerializable
    {
        /// <summary>
        /// Selected index of the form's combo box; it is restored when a new form is built and
        /// saved under CbIndex.
        /// </summary>
        private int selectedcomboindex = 8;
        /// <summary>
        /// Stays false until the first timed connect attempt has finished, so connect failures
        /// before then raise no message box.
        /// </summary>
        private bool ShowSigmaMessagebox;
        /// <summary>
        /// The socket this channel and all its drivers share; it is replaced each time a connection
        /// is opened.
        /// </summary>
        private Socket m_socWorker;
        /// <summary>
        /// Copied into every driver's BufferSize by FinishDeserialization.
        /// </summary>
        private uint serializedBufferSize = 1500;
        /// <summary>
        /// Parsed into TCPIPAddress by FinishDeserialization; if parsing fails, the port field
        /// there is not updated either.
        /// </summary>
        private string serializedipaddress = "";
        private int serializedport;
        /// <summary>
        /// One-shot timer for the first connect; set to null once it has fired.
        /// </summary>
        private System.Timers.Timer connectTimer;
        /// <summary>
        /// The open settings form, or null when none is open; tcpform_closed resets it.
        /// </summary>
        private TCPIPFormB tcpform;
        /// <summary>
        /// Target address for OpenCommunication and UpdateComs; it is null until something assigns
        /// it.
        /// </summary>
        private System.Net.IPAddress TCPIPAddress;
        private int port = 8086;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TCPIPADAU1442()
        {
            // The interval is in milliseconds, and with AutoReset false Elapsed is raised only
            // once, on a thread-pool thread because no SynchronizingObject is set.
            this.connectTimer = new System.Timers.Timer(5000.0);
            this.connectTimer.AutoReset = false;
            this.connectTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.connectTimer_Elapsed);
            this.connectTimer.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void connectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Uses whatever address is stored by then, such as one restored by
            // FinishDeserialization; a null address makes the endpoint constructor throw, and the
            // catch in OpenCommunication handles it silently.
            this.OpenCommunication(this.TCPIPAddress);
            this.ShowSigmaMessagebox = true;
            // connectTimer is nulled after disposal so this handler never stops or disposes the timer twice.
            if (this.connectTimer != null)
            {
                this.connectTimer.Stop();
                this.connectTimer.Close();
                this.connectTimer.Dispose();
                this.connectTimer = null;
            }
        }

        /// <summary>
        /// Maps older stored protocol names to current ones: an input ending in "SPIOLD0" becomes
        /// the TCPIP0 name and returns; one ending in "SPIOLD1" is logged and also becomes TCPIP0.
        /// Any other name leaves commonPCprotocol unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void BackWardDeserialization(SerializationInfo info, int rev)
        {
            string str = (string) info.GetValue("m_CommonPCprotocol", typeof(string));
            if (str == "ADU1442_U2_EVAL_TCPIP")
            {
                base.commonPCprotocol = "ADAU1442_EVAL_TCPIP";
            }
            // TrimEnd strips every trailing 0 and 1, so a suffix such as "01" also matches here.
            if (str.TrimEnd(new char[] { '0', '1' }) == "ADAU1442_EVAL_SPIOLD")
            {
                if (str.EndsWith("0"))
                {
                    base.commonPCprotocol = "ADAU1442_EVAL_TCPIP0";
                    return;
                }
                ShowError.DebugRelease(str + " was not expected for this device (might be O.K. if last opened vizi was created by an old SW release for 1452/1455)", true, base.Name);
                base.commonPCprotocol = "ADAU1442_EVAL_TCPIP0";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Analog.BaseLib.Channel.BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            // Closes the shared socket before the base class cleans up the driver that uses it.
            this.CloseCommunication();
            return base.CleanHWDriver(ic);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseCommunication()
        {
            // Close keeps the reference rather than nulling it, so the UpdateComs check on
            // Connected can still read the old socket.
            if (this.m_socWorker != null)
            {
                this.m_socWorker.Close();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Control CreateCtrl(int i)
        {
            // Index -1 gets the base control, and any other index gets a hidden fixed-size label.
            if (i == -1)
            {
                return base.CreateCtrl(i);
            }
            Label label = new Label {
                Font = new Font("KRUMSDoB", 8f),
                Size = new Size(70, 25),
                Location = new Point(1, 0),
                Text = "lll",
                Visible = false
            };
            return label;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            // Stores the pin's position in pinarr as driverplacement. For example, if the pin is
            // the third entry, the value is 2. The object casts force a reference comparison, and
            // a pin that is not found leaves driverplacement unset.
            BaseHWdriver driver = base.DefineHWDriverDefault(pcProtocol, pin);
            int num = 0;
            foreach (BaseHWPin pin2 in base.pinarr)
            {
                if ((object) pin2 == (object) pin)
                {
                    ((ADAU1442EB_TCPIP) driver).driverplacement = num;
                }
                num++;
            }
            return driver;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            // The null-conditional covers the timer already being nulled after firing; disposing
            // it first stops a first connect that has not fired yet.
            this.connectTimer?.Dispose();
            this.CloseCommunication();
            base.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FinishDeserialization()
        {
            // Every driver gets the same buffer size and port. Any failure, such as a driver of
            // another type or an unparsable address, is swallowed, and drivers updated before the
            // failure keep their new values.
            try
            {
                foreach (ADAU1442EB_TCPIP adau1442eb_tcpip in base.driverTable.Values)
                {
                    adau1442eb_tcpip.BufferSize = this.serializedBufferSize;
                    adau1442eb_tcpip.port = this.serializedport;
                }
                this.TCPIPAddress = System.Net.IPAddress.Parse(this.serializedipaddress);
                this.port = this.serializedport;
            }
            catch
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            // Returns a fixed protocol name for one part number and an empty string for every
            // other part number.
            if (partNum != "lllx")
            {
                return "";
            }
            return "ADAU1442_EVAL_TCPIP1";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Keys are added in order, so if reading driver 0 throws, none of the four keys is
            // written; a reader must cope with their absence.
            try
            {
                info.AddValue("bsize", ((ADAU1442EB_TCPIP) base.GetHWDriver(0)).BufferSize);
                info.AddValue("Port", this.port);
                info.AddValue("IPAddress", this.TCPIPAddress);
                info.AddValue("CbIndex", this.selectedcomboindex);
            }
            catch
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ipaddresslabel_Validated(object sender, EventArgs e)
        {
            // Both checks are needed because the form may be closed and drivers may not be created
            // yet; an unparsable text is left aside and the address kept.
            if ((base.driverTable.Count > 0) && (this.tcpform != null))
            {
                try
                {
                    this.TCPIPAddress = System.Net.IPAddress.Parse(this.tcpform.ipaddresslabel.Text);
                }
                catch (FormatException)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
            // The first item runs CaptureData and the second opens the settings form; returning
            // true marks the click as handled.
            GoContextMenu menu = new GoContextMenu(view);
            menu.MenuItems.Add(new MenuItem("NHdNlfNZU", new EventHandler(this.CaptureData)));
            menu.MenuItems.Add(new MenuItem("llll", new EventHandler(this.ShowTCPIP)));
            menu.Show(view, evt.ViewPoint);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override int PCdevicesCount(string pcProtocol)
        {
            // Reports one device for a single protocol name and none for any other.
            if (pcProtocol == "duepOOMGeMqGHJIu")
            {
                return 1;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterASAPConnection()
        {
            try
            {
                // The fixed 11-byte command is sent only on a connected socket. Only a
                // SocketException is caught here, so callers such as UpdateComs still proceed
                // after a failed send.
                if ((this.m_socWorker != null) && this.m_socWorker.Connected)
                {
                    byte[] buffer = new byte[] { 
                        0x1b, 0, 0x40, 6, 0, 1, 1, 1, 0, 0, 
                        1
                     };
                    this.m_socWorker.Send(buffer);
                }
                else
                {
                    SigmaMessageBox.Show("llllx");
                }
            }
            catch (SocketException exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            // After the base class stores the pair, the driver is initialised with the IC's
            // registers. Failures, including a null IC, are swallowed so that storing the pair
            // still completes.
            base.SetHWDriverAndIC(key, driver, ic);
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Remembered so that a rebuilt form and serialization use the same selection.
            this.selectedcomboindex = this.tcpform.comboBox1.SelectedIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenCommunication(System.Net.IPAddress ipaddress)
        {
            // The address is stored before connecting, so later retries and serialization keep it
            // even when the connect fails.
            this.TCPIPAddress = ipaddress;
            try
            {
                if (this.m_socWorker != null)
                {
                    this.m_socWorker.Close();
                }
                // Drivers receive the new socket before Connect, so after a failure they hold an
                // unconnected socket rather than the closed one.
                this.m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                IDictionaryEnumerator enumerator = base.driverTable.GetEnumerator();
                // Advances the enumerator once per entry, giving each driver the same socket.
                for (int i = 0; i < base.driverTable.Count; i++)
                {
                    enumerator.MoveNext();
                    ((ITCPIP) enumerator.Value).SocWorker = this.m_socWorker;
                }
                IPAddress address = this.TCPIPAddress;
                IPEndPoint remoteEP = new IPEndPoint(address, this.port);
                // Connect blocks the calling thread until it succeeds or throws; every exception
                // lands in the catch below.
                this.m_socWorker.Connect(remoteEP);
            }
            catch (Exception exception)
            {
                if (this.ShowSigmaMessagebox)
                {
                    MessageBox.Show("There is a problem with your TCPIP connection. Please check your ethernet cable and IP address. " + exception.Message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowTCPIP(object sender, EventArgs e)
        {
            if (base.driverTable.Count > 0)
            {
                // The form is built and wired only once; later calls reuse it until tcpform_closed
                // clears the field.
                if (this.tcpform == null)
                {
                    this.tcpform = new TCPIPFormB(this.TCPIPAddress, ((ADAU1442EB_TCPIP) base.GetHWDriver(0)).BufferSize);
                    this.tcpform.comboBox1.SelectedIndex = this.selectedcomboindex;
                    this.tcpform.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
                    this.tcpform.CloseConnection += new EventHandler(this.tcpform_CloseConnection);
                    this.tcpform.OpenConnection += new EventHandler(this.tcpform_OpenConnection);
                    this.tcpform.RegisterASAPConnection += new EventHandler(this.tcpform_RegisterASAPConnection);
                    this.tcpform.Closed += new EventHandler(this.tcpform_closed);
                    this.tcpform.FormClosing += new FormClosingEventHandler(this.tcpform_FormClosing);
                    this.tcpform.BufferSizeChanged += new EventHandler(this.tcpform_BufferSizeChanged);
                    this.tcpform.ipaddresslabel.Validated += new EventHandler(this.ipaddresslabel_Validated);
                    this.tcpform.PortCtrl.Value = this.port;
                    this.tcpform.PortCtrl.ValueChanged += new EventHandler(this.PortCtrl_ValueChanged);
                }
                this.tcpform.WindowState = FormWindowState.Minimized;
                Point point = new Point();
                // Places the form at the panel's bottom-right corner on screen. For example, with
                // Location (10,20), a client origin at screen (500,300) and a size of 200×50,
                // PointToScreen gives (510,320), so the form goes to X=200+510-10=700 and
                // Y=50+320-20=350.
                point.X = ((base.panelCtrl.Width + base.panelCtrl.PointToScreen(base.panelCtrl.Location).X) - base.panelCtrl.Location.X);
                point.Y = ((base.panelCtrl.Height + base.panelCtrl.PointToScreen(base.panelCtrl.Location).Y) - base.panelCtrl.Location.Y);
                this.tcpform.Location = point;
                this.tcpform.WindowState = FormWindowState.Normal;
                this.tcpform.Show();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ShowCommunicationError(bool bSuccess)
        {
            if (base.iCaptureWnd != null)
            {
                if (bSuccess)
                {
                    base.iCaptureWnd.OutputOK();
                }
                else
                {
                    // Exchanging the flag to 0 and testing for 1 lets only one caller, even across
                    // threads, show the warning until the flag is 1 again; later failures only
                    // reach the capture window.
                    bool flag = Interlocked.Exchange(ref this._bShowCommsError, 0) == 1;
                    string messageBoxText = string.Empty;
                    // The capture window receives an empty error text; the warning text is
                    // assigned only afterwards.
                    base.iCaptureWnd.OutputError(messageBoxText);
                    if (flag)
                    {
                        messageBoxText = "lllxx";
                        SigmaMessageBox.ShowWarn(messageBoxText, "gsAFGcbjhE", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly, false);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tcpform_BufferSizeChanged(object sender, EventArgs e)
        {
            // Only driver 0 receives the new size, and the combo item's text must parse as an
            // unsigned integer.
            if (base.driverTable.Count > 0)
            {
                ((ADAU1442EB_TCPIP) base.GetHWDriver(0)).BufferSize = uint.Parse(this.tcpform.comboBox1.SelectedItem.ToString());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tcpform_closed(object sender, EventArgs e)
        {
            // Clearing the field makes the next ShowTCPIP build a fresh form with fresh handlers.
            this.tcpform = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tcpform_CloseConnection(object sender, EventArgs e)
        {
            if (base.driverTable.Count > 0)
            {
                // The form text is updated to the disconnected state after the socket is closed.
                this.CloseCommunication();
                this.tcpform.UpdateText(false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tcpform_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (base.driverTable.Count > 0)
            {
                // The port is saved even when the address text fails to parse and the old address
                // is kept.
                this.port = (int) this.tcpform.PortCtrl.Value;
                try
                {
                    this.TCPIPAddress = System.Net.IPAddress.Parse(this.tcpform.ipaddresslabel.Text);
                }
                catch (FormatException)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tcpform_OpenConnection(object sender, EventArgs e)
        {
            if (base.driverTable.Count > 0)
            {
                try
                {
                    // Text that does not parse returns at once, leaving both the socket and the
                    // form text untouched.
                    this.OpenCommunication(System.Net.IPAddress.Parse(this.tcpform.ipaddresslabel.Text));
                }
                catch (FormatException)
                {
                    return;
                }
                // Shows Connected of the socket that OpenCommunication created, which is false if
                // its Connect failed.
                this.tcpform.UpdateText(this.m_socWorker.Connected);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tcpform_RegisterASAPConnection(object sender, EventArgs e)
        {
            if (base.driverTable.Count > 0)
            {
                this.RegisterASAPConnection();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool UpdateComs(int cs)
        {
            // Connects again unless a socket exists; an existing socket is kept only after checking
            // that it is still connected.
            if ((this.m_socWorker == null) || !this.m_socWorker.Connected)
            {
                try
                {
                    // Takes the first IPv4 address resolved for the local host name as the target; if
                    // none is found the thrown Exception is not a SocketException and passes out
                    // of this method.
                    System.Net.IPHostEntry hostEntry = Dns.Resolve(Dns.GetHostName());
                    if (hostEntry.AddressList.Length > 0)
                    {
                        foreach (IPAddress address in hostEntry.AddressList)
                        {
                            if (address.AddressFamily != AddressFamily.InterNetwork) continue;
                            this.TCPIPAddress = address;
                            break;
                        }
                    }
                    else
                    {
                        throw new Exception("Couldn't get an ip address for this computer.");
                    }
                    // Closes any old socket before creating a new one, so drivers never keep a
                    // socket this channel has replaced without closing it.
                    this.CloseCommunication();
                    this.m_socWorker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    // The drivers send on the same socket as the channel.
                    foreach (ITCPIP driver in base.driverTable.Values)
                        driver.SocWorker = this.m_socWorker;
                    System.Net.IPAddress address2 = this.TCPIPAddress;
                    IPEndPoint remoteEP = new IPEndPoint(address2, this.port);
                    this.m_socWorker.Connect(remoteEP);
                    // RegisterASAPConnection handles its own send errors with a message box, so
                    // this method still returns true after a failed send.
                    this.RegisterASAPConnection();
                }
                catch (SocketException exception)
                {
                    if (this.ShowSigmaMessagebox)
                    {
                        MessageBox.Show("There is a problem with your TCPIP connection. Please check your ethernet cable and IP address. " + exception.Message);
                    }
                    // Returning false reports the failed connect to the caller; m_socWorker stays
                    // set but unconnected, so the next call connects again.
                    return false;
                }
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PortCtrl_ValueChanged(object sender, EventArgs e)
        {
            if ((base.driverTable.Count > 0) && (this.tcpform != null))
            {
                // Keeps the port in step with the form while it is open, not only when it closes.
                this.port = (int) this.tcpform.PortCtrl.Value;
            }
        }

        /// <summary>
        /// The value is constant and does not depend on the drivers or the connection state.
        /// </summary>
        public override int AllowedIC
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return 4;
            }
        }

    }
}
