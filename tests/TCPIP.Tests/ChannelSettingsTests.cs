/*
 * Tests the TCP/IP channel classes of five parts without the wire tests' Rig, so each channel here
 * comes from New, whose connect timer is disposed, and reaches its driver by linking a pin from
 * Pin. The settings dialog is opened through the channel's context menu against a loopback board,
 * and its address, port and buffer choices are checked to survive closing and reopening the form.
 * Binary save and load, and the constructor that old files go through, are checked to bring back
 * or default the channel's private port, address, combo index and driver buffer size. The
 * forced-driver and device-count methods and the once-only communication warning are tested in
 * isolation.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Board;
using Northwoods.Go;
using Xunit;

// Forms, Console.Error and the board's ports are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TCPIP.Tests
{
    public class ChannelSettingsTests
    {
        /// <summary>
        /// Instance plus non-public only, so a public member is not found with these flags, and
        /// GetField returns null for it.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Counts how often the channel reports OK and error to its capture window; the error text
        /// is dropped because only the counts are asserted.
        /// </summary>
        class CaptureWnd : ICaptureWnd
        {
            public int Ok, Errors;
            public void OutputOK() { Ok++; }
            public void OutputError(string text) { Errors++; }
        }

        /// <summary>
        /// Every case gets the same chip address 0x38 and an empty SPI register map, so the part
        /// number is the one thing a case varies on the pin.
        /// </summary>
        static BaseHWPin Pin(string part)
        {
            return new BaseHWPin(new BaseIC { PartNumber = part, ChipAddress = 0x38, Registers = new SigmaRegisters { SpiMap = new SigmaSpiSpecMap() } });
        }

        // A new channel without its 5 s connect timer.
        static BaseChannel New(Type type)
        {
            // The parameterless constructor that Activator calls is what creates the timer, so the
            // private field is read right after construction and the timer is disposed before it
            // can fire during a test.
            var channel = (BaseChannel)Activator.CreateInstance(type);
            ((System.Timers.Timer)type.GetField("connectTimer", Private).GetValue(channel)).Dispose();
            return channel;
        }

        static object Field(object o, string name)
        {
            // GetField on the runtime type does not see private fields declared on a base class;
            // for such a name it returns null and GetValue throws.
            return o.GetType().GetField(name, Private).GetValue(o);
        }

        static TCPIPFormB OpenSettings(BaseChannel channel)
        {
            var view = new GoView();
            // A context click on a fresh view makes the channel fill that view's context menu.
            channel.OnContextClick(new GoInputEventArgs(), view);
            // The settings dialog is opened from the second menu item.
            view.ContextMenu.MenuItems[1].PerformClick();
            // Single throws when no settings form or more than one is open, so every test closes
            // the forms it opened before it opens settings again.
            return Application.OpenForms.OfType<TCPIPFormB>().Single();
        }

        [Theory]
        [InlineData(typeof(TCPIPADAU1442), "ADAU1442")]
        [InlineData(typeof(TCPIPADAU1452), "ADAU1452")]
        [InlineData(typeof(TCPIPADAU1467), "ADAU1467")]
        [InlineData(typeof(TCPIP1701), "ADAU1701EB")]
        [InlineData(typeof(TCPIP1953), "ADAU1953EB")]
        public void SettingsDialogOpensRegistersSetsBufferAndCloses(Type type, string part)
        {
            // Port 0 lets the system choose a free loopback port, read back through board.Port;
            // TextWriter.Null discards the board's log.
            using (var board = new EvalBoard(IPAddress.Loopback, 0, Framing.Long, TextWriter.Null))
            {
                board.Start();
                BaseChannel channel = New(type);
                // The driver Link returns is kept so buffer size and socket state can be checked
                // after the dialog changes them.
                var driver = (ITCPIP)channel.Link(Pin(part));
                TCPIPFormB form = OpenSettings(channel);
                // This one button both opens and closes the link, and its text names the action
                // the next click takes.
                var openClose = (Button)form.Controls["button1"];
                // Text that is no address opens nothing and is not kept.
                form.ipaddresslabel.Text = "no address";
                openClose.PerformClick();
                Assert.Equal("Open", openClose.Text);
                form.ipaddresslabel.Text = "127.0.0.1";
                // Only after a valid loopback address and the board's real port are both set can
                // the next click connect.
                form.PortCtrl.Value = board.Port;

                openClose.PerformClick();
                Assert.Equal("Close", openClose.Text);
                ((Button)form.Controls["button2"]).PerformClick();
                // The 1953 also registers on the link to its own host that it makes first.
                Assert.True(board.WaitForFrames(type == typeof(TCPIP1953) ? 2 : 1));
                // The board saw nothing but registration frames: opening and registering send no
                // writes.
                Assert.All(board.Frames, f => Assert.Equal("register", f.Command));
                form.comboBox1.SelectedIndex = 0;
                // Choosing the first buffer entry sets the linked driver's buffer to 256 bytes at
                // once.
                Assert.Equal(256u, driver.BufferSize);
                openClose.PerformClick();
                Assert.Equal("Open", openClose.Text);
                // Closing from the dialog disconnects the socket the driver holds.
                Assert.False(driver.SocWorker.Connected);

                form.ipaddresslabel.Text = "no address";
                type.GetMethod("ipaddresslabel_Validated", Private).Invoke(channel, new object[] { form.ipaddresslabel, EventArgs.Empty });
                form.Close();
                // A second OpenSettings builds a new form, so what it shows comes from the
                // channel's fields rather than from the closed form.
                TCPIPFormB again = OpenSettings(channel);
                Assert.NotSame(form, again);
                Assert.Equal("127.0.0.1", again.ipaddresslabel.Text);
                Assert.Equal(board.Port, (int)again.PortCtrl.Value);
                Assert.Equal(0, again.comboBox1.SelectedIndex);
                again.Close();
                channel.Dispose();
            }
        }

        [Theory]
        [InlineData(typeof(TCPIPADAU1442), "ADAU1442")]
        [InlineData(typeof(TCPIPADAU1452), "ADAU1452")]
        [InlineData(typeof(TCPIPADAU1467), "ADAU1467")]
        [InlineData(typeof(TCPIP1701), "ADAU1701EB")]
        [InlineData(typeof(TCPIP1953), "ADAU1953EB")]
        public void SavedSettingsComeBack(Type type, string part)
        {
            BaseChannel channel = New(type);
            ((ITCPIP)channel.Link(Pin(part))).BufferSize = 512;
            type.GetField("port", Private).SetValue(channel, 4321);
            type.GetField("TCPIPAddress", Private).SetValue(channel, IPAddress.Parse("10.0.0.7"));
            type.GetField("selectedcomboindex", Private).SetValue(channel, 2);
            var file = new MemoryStream();
            // The driver is not saved directly; the buffer size of 512 must travel inside the
            // serialized channel to reach the driver linked after loading.
            new BinaryFormatter().Serialize(file, channel);
            channel.Dispose();
            file.Position = 0;

            var loaded = (BaseChannel)new BinaryFormatter().Deserialize(file);
            // Linking comes before FinishDeserialization, so the saved values are applied to a
            // driver made after loading.
            var driver = (ITCPIP)loaded.Link(Pin(part));
            loaded.FinishDeserialization();

            Assert.Equal(512u, driver.BufferSize);
            Assert.Equal(4321, Field(loaded, "port"));
            Assert.Equal(IPAddress.Parse("10.0.0.7"), Field(loaded, "TCPIPAddress"));
            Assert.Equal(2, Field(loaded, "selectedcomboindex"));
        }

        // A file of an older revision, with a legacy protocol name and none of the channel's values.
        [Theory]
        [InlineData(typeof(TCPIPADAU1442), "ADAU1442", "ADU1442_U2_EVAL_TCPIP", "ADAU1442_EVAL_TCPIP")]
        [InlineData(typeof(TCPIPADAU1452), "ADAU1452", "TCPIP", "ADAU1452_EVAL_TCPIP")]
        [InlineData(typeof(TCPIPADAU1467), "ADAU1467", "TCPIP", "ADAU1467_EVAL_TCPIP_REV0F")]
        [InlineData(typeof(TCPIP1701), "ADAU1701EB", "TCPIP", "ADAU1701_EVAL_TCPIP")]
        [InlineData(typeof(TCPIP1953), "ADAU1953EB", "ADAU1953_EVAL", "ADAU1953_EVAL_TCPIP")]
        public void OldFileMapsProtocolAndKeepsDefaults(Type type, string part, string saved, string current)
        {
            // Only Name, the legacy protocol name and revision 50 are stored, so every other
            // channel value must fall back to its default.
            var info = new SerializationInfo(type, new FormatterConverter());
            info.AddValue("Name", "old");
            info.AddValue("m_CommonPCprotocol", saved);
            info.AddValue("Revision", 50);

            // The non-public serialization constructor is invoked directly with this info, as a
            // formatter would call it.
            var loaded = (BaseChannel)Activator.CreateInstance(type, Private | BindingFlags.Public, null, new object[] { info, new StreamingContext() }, null);
            var driver = (ITCPIP)loaded.Link(Pin(part));
            loaded.FinishDeserialization();

            // The legacy name saved in the file is replaced by the current protocol name of that
            // part.
            Assert.Equal(current, loaded.commonPCprotocol);
            // Defaults expected when the file holds no values: buffer 1500, port 8086, no address
            // and combo index 8.
            Assert.Equal(1500u, driver.BufferSize);
            Assert.Equal(8086, Field(loaded, "port"));
            Assert.Null(Field(loaded, "TCPIPAddress"));
            Assert.Equal(8, Field(loaded, "selectedcomboindex"));
        }

        [Theory]
        [InlineData(typeof(TCPIPADAU1442), 0, "lllx", "ADAU1442_EVAL_TCPIP1", 0)]
        [InlineData(typeof(TCPIPADAU1442), 0, "duepOOMGeMqGHJIu", "", 1)]
        [InlineData(typeof(TCPIPADAU1452), 0, "ADAU1452_EVAL_TCPIP", "", 1)]
        [InlineData(typeof(TCPIPADAU1467), 0, "ADAU1401", "ADAU1402", 0)]
        [InlineData(typeof(TCPIPADAU1467), 0, "ADAU1467_EVAL_TCPIP_REV4X_RevC", "", 1)]
        [InlineData(typeof(TCPIP1701), -1, "ADAU1701_EVAL_TCPIP", "ADAU1701EB", 1)]
        [InlineData(typeof(TCPIP1701), 0, "ADAU1701EB", "", 0)]
        [InlineData(typeof(TCPIP1953), -1, "ADAU1953_EVAL_TCPIP", "ADAU1953_EVAL_TCPIP", 1)]
        [InlineData(typeof(TCPIP1953), 0, "ADAU1953EB", "", 0)]
        public void ForcedDriverAndDeviceCount(Type type, int cs, string name, string forced, int devices)
        {
            // GetUninitializedObject runs no constructor and sets no fields, so both private
            // methods are tested on their arguments alone.
            object channel = FormatterServices.GetUninitializedObject(type);
            // An empty result means no driver is forced for that name.
            Assert.Equal(forced, type.GetMethod("ForceHWdriver", Private).Invoke(channel, new object[] { cs, "TCPIP", name }));
            Assert.Equal(devices, type.GetMethod("PCdevicesCount", Private).Invoke(channel, new object[] { name }));
        }

        [Theory]
        [InlineData(typeof(TCPIPADAU1442))]
        [InlineData(typeof(TCPIPADAU1452))]
        [InlineData(typeof(TCPIPADAU1467))]
        public void CommunicationErrorWarnsOnlyOnce(Type type)
        {
            BaseChannel channel = New(type);
            var capture = new CaptureWnd();
            channel.iCaptureWnd = capture;
            TextWriter stderr = Console.Error;
            var warnings = new StringWriter();
            // Warnings go to Console.Error, which is captured here and put back in finally even if
            // a call throws.
            Console.SetError(warnings);
            try
            {
                channel.ShowCommunicationError(true);
                channel.ShowCommunicationError(false);
                // One OK report and two error reports in a row reach the capture window.
                channel.ShowCommunicationError(false);
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Equal(1, capture.Ok);
            Assert.Equal(2, capture.Errors);
            // Two errors yet one warning line: the repeated error does not warn again.
            Assert.Single(warnings.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
