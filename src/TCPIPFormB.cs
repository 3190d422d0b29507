/*
 * Extends the base TCP/IP settings dialog, built with false as its third argument, with a Register
 * button whose click raises RegisterASAPConnection to any subscribed handlers. The custom
 * accessors keep the handler list in a private delegate field by combining and removing delegates.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace TCPIP
{
	/// <summary>
	/// TCP/IP settings form with an extra Register button that asks the channel to register its ASAP connection.
	/// </summary>
	public class TCPIPFormB : TCPIPFormC
	{
		private EventHandler RegisterASAPConnectionEvent;
		private Button button2;

		public TCPIPFormB(IPAddress address, uint bufferSize)
			: base(address, bufferSize, false)
		{
			button2 = new Button();
			button2.Location = new Point(74, 94);
			button2.Name = "button2";
			button2.Size = new Size(75, 23);
			button2.Text = "Register";
			button2.UseVisualStyleBackColor = true;
			button2.Click += button2_Click;
			Controls.Add(button2);
		}

		public event EventHandler RegisterASAPConnection
		{
			add
			{
				RegisterASAPConnectionEvent = (EventHandler)Delegate.Combine(RegisterASAPConnectionEvent, value);
			}
			remove
			{
				RegisterASAPConnectionEvent = (EventHandler)Delegate.Remove(RegisterASAPConnectionEvent, value);
			}
		}

		protected virtual void OnRegisterASAPConnection()
		{
			// Copying the delegate first means a handler removed after the null check cannot make
			// the call hit null.
			EventHandler handler = RegisterASAPConnectionEvent;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private void button2_Click(object sender, EventArgs e)
		{
			OnRegisterASAPConnection();
		}
	}
}
