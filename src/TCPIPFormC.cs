/*
 * Shows a fixed dialog for entering an IP address, a port and a buffer size, with one button that
 * toggles between Open and Close. The form opens no sockets itself: a click raises OpenConnection
 * or CloseConnection, chosen by the _sOpen flag. The owner must call UpdateText after the socket
 * state changes to keep the flag, the button caption and the input lock in sync. Picking a listed
 * buffer size raises BufferSizeChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace TCPIP
{
	/// <summary>
	/// Windows form providing common TCP/IP configuration controls for http server/client config.
	/// </summary>
	public class TCPIPFormC : Form
	{
		/// <summary>
		/// Holds the state last passed to UpdateText, and only UpdateText changes it.
		/// </summary>
		private bool _sOpen;
		private EventHandler BufferSizeChanged_Event;
		private EventHandler CloseConnectionEvent;
		private EventHandler OpenConnectionEvent;
		private IContainer components;
		private Label label3;
		public NumericUpDown PortCtrl;
		public ComboBox comboBox1;
		private Label label2;
		private Button button1;
		private Label label1;
		public TextBox ipaddresslabel;

		public TCPIPFormC()
		{
			InitializeComponent();
		}

		public TCPIPFormC(IPAddress address, uint bufferSize, bool socketOpen)
		{
			InitializeComponent();
			// A null address leaves the text box empty.
			if (address != null)
			{
				ipaddresslabel.Text = address.ToString();
			}
			// The combo box accepts free text, so a size that is not in the list, such as 2048,
			// still shows as typed.
			comboBox1.Text = bufferSize.ToString();
			UpdateText(socketOpen);
		}

		public void UpdateText(bool socket)
		{
			_sOpen = socket;
			// The inputs stay locked while the socket is open, so the settings of a live
			// connection can't be edited.
			comboBox1.Enabled = !socket;
			PortCtrl.Enabled = !socket;
			ipaddresslabel.Enabled = !socket;
			button1.Text = socket ? "Close" : "Open";
		}

		public event EventHandler CloseConnection
		{
			add
			{
				CloseConnectionEvent = (EventHandler)Delegate.Combine(CloseConnectionEvent, value);
			}
			remove
			{
				CloseConnectionEvent = (EventHandler)Delegate.Remove(CloseConnectionEvent, value);
			}
		}

		public event EventHandler OpenConnection
		{
			add
			{
				OpenConnectionEvent = (EventHandler)Delegate.Combine(OpenConnectionEvent, value);
			}
			remove
			{
				OpenConnectionEvent = (EventHandler)Delegate.Remove(OpenConnectionEvent, value);
			}
		}

		protected virtual void OnOpenConnection()
		{
			// The delegate is copied before the null check so that an unsubscribe between the
			// check and the call can't null it.
			EventHandler handler = OpenConnectionEvent;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		protected virtual void OnCloseConnection()
		{
			EventHandler handler = CloseConnectionEvent;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private void button1_Click(object sender, EventArgs e)
		{
			// A click does not flip _sOpen, so the caption stays the same until the owner calls
			// UpdateText.
			if (_sOpen)
			{
				OnCloseConnection();
			}
			else
			{
				OnOpenConnection();
			}
		}

		public event EventHandler BufferSizeChanged
		{
			add
			{
				BufferSizeChanged_Event = (EventHandler)Delegate.Combine(BufferSizeChanged_Event, value);
			}
			remove
			{
				BufferSizeChanged_Event = (EventHandler)Delegate.Remove(BufferSizeChanged_Event, value);
			}
		}

		protected virtual void OnBufferSizeChanged()
		{
			EventHandler handler = BufferSizeChanged_Event;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The event carries no size, so handlers must read comboBox1.Text.
			OnBufferSizeChanged();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			label3 = new Label();
			PortCtrl = new NumericUpDown();
			comboBox1 = new ComboBox();
			label2 = new Label();
			button1 = new Button();
			label1 = new Label();
			ipaddresslabel = new TextBox();
			((ISupportInitialize)PortCtrl).BeginInit();
			SuspendLayout();

			label1.AutoSize = true;
			label1.Location = new Point(12, 15);
			label1.Name = "label1";
			label1.Text = "IP Address";

			ipaddresslabel.Location = new Point(90, 12);
			ipaddresslabel.Name = "ipaddresslabel";
			ipaddresslabel.Size = new Size(140, 20);

			label2.AutoSize = true;
			label2.Location = new Point(12, 41);
			label2.Name = "label2";
			label2.Text = "Port";

			PortCtrl.Location = new Point(90, 38);
			PortCtrl.Maximum = 65535;
			PortCtrl.Name = "PortCtrl";
			PortCtrl.Size = new Size(140, 20);

			label3.AutoSize = true;
			label3.Location = new Point(12, 67);
			label3.Name = "label3";
			label3.Text = "Buffer Size";

			comboBox1.Location = new Point(90, 64);
			comboBox1.Name = "comboBox1";
			comboBox1.Items.AddRange(new object[] { "256", "384", "512", "640", "768", "896", "1024", "1280", "1500" });
			comboBox1.Size = new Size(140, 21);
			comboBox1.SelectedIndexChanged += comboBox1_SelectedIndexChanged;

			button1.Location = new Point(155, 94);
			button1.Name = "button1";
			button1.Size = new Size(75, 23);
			button1.Text = "Open";
			button1.UseVisualStyleBackColor = true;
			button1.Click += button1_Click;

			ClientSize = new Size(244, 129);
			Controls.Add(label1);
			Controls.Add(ipaddresslabel);
			Controls.Add(label2);
			Controls.Add(PortCtrl);
			Controls.Add(label3);
			Controls.Add(comboBox1);
			Controls.Add(button1);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "TCPIPFormC";
			Text = "TCP/IP";
			((ISupportInitialize)PortCtrl).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
