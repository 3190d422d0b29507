/*
 * Tests the websocket channel and its driver end to end against an in-process board on a free
 * loopback port. The constructor gives each test a fresh board, IC and channel and connects
 * through the channel's own settings dialog. Dispose closes the dialog, then the channel, then the
 * board. Checks cover what the driver returns and, through the board's recorded frames and memory,
 * what went over the socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Analog.FixInt;
using Board;
using Northwoods.Go;
using TCPIP;
using Xunit;


namespace TCPIP.Tests
{
    /// <summary>
    /// The ADAU1472 channel and driver on the websocket board stand-in, linked as the host links
    /// them and connected through the settings dialog.
    /// </summary>
    public class Adau1472Tests : IDisposable
    {
        readonly WsBoard board = new WsBoard(0, TextWriter.Null);
        readonly TCPIPADAU1472 channel = new TCPIPADAU1472();
        readonly BaseIC ic;
        readonly ADAU1472EB_TCPIP driver;
        TCPIPFormC form;

        public Adau1472Tests()
        {
            board.Start();
            // Parameter RAM starts at 0x20000, and five 4-byte safeload data registers at 0x6000
            // are followed by the address registers at 0x6005.
            var map = new SigmaSpiSpecMap
            {
                ParameterRam = new MemoryField("ParameterRam", 0x20000, 0x1000, 4, true, true),
                SafeLoadDataRegs = new MemoryField("SafeLoadData", 0x6000, 5, 4, false, false),
                SafeLoadAddressRegs = new MemoryField("SafeLoadAddress", 0x6005, 2, 4, false, false)
            };
            ic = new BaseIC { PartNumber = "ADAU1472", ChipAddress = 0x38, Registers = new SigmaRegisters { SpiMap = map } };
            driver = (ADAU1472EB_TCPIP)channel.Link(new BaseHWPin(ic));
            // Connecting goes through the dialog as a user would: address, then port, then
            // button1, which the test later finds labelled Close.
            form = ShowSettings(channel);
            form.ipaddresslabel.Text = "127.0.0.1";
            form.PortCtrl.Value = board.Port;
            ((Button)form.Controls["button1"]).PerformClick();
        }

        public void Dispose()
        {
            form.Close();
            channel.Dispose();
            board.Dispose();
        }

        /// <summary>The context menu's settings item; the dialog it opens.</summary>
        static TCPIPFormC ShowSettings(TCPIPADAU1472 channel)
        {
            var view = new GoView();
            channel.OnContextClick(new GoInputEventArgs(), view);
            view.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == "TCP-IP Settings").PerformClick();
            // The channel keeps its dialog in the private field tcpform, so the instance that the
            // click created is read by reflection.
            return (TCPIPFormC)typeof(TCPIPADAU1472).GetField("tcpform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(channel);
        }

        Package Pack(uint address, params byte[] values)
        {
            return new Package(null, ic, address) { values = values };
        }

        [Fact]
        public void WritesSafeloadsReadsAndHaltsThenKeepsItsSettings()
        {
            var button = (Button)form.Controls["button1"];
            Assert.Equal("Close", button.Text);
            // Index 0 of the buffer combo must leave both the driver and the device property at
            // 256.
            form.comboBox1.SelectedIndex = 0;
            Assert.Equal(256u, driver.BufferSize);
            Assert.Equal(256u, channel.iIclild.Device.Properties["Buffer Size"]);

            // A write, 7 safeload words as pages of 5 and 2, a read back as 8.24, mixed reads and
            // writes, and halts.
            Assert.True(driver.Write(Pack(0x20010, 1, 0, 0, 0)));
            // Seven words at 0x20100 to 0x20106 go in pages of 5 and 2. Each page is a data frame
            // at 0x6000 and then an address frame at 0x6005. The address frame holds the target,
            // 0x00020100 or 0x00020105, and the count, 5 or 2.
            Package[] words = Enumerable.Range(0, 7).Select(i => Pack((uint)(0x20100 + i), 0, 0, 0, (byte)i)).ToArray();
            foreach (Package p in words)
                p.mode = EnMode.AutoSafeLoad;
            Assert.True(driver.Write(words));
            // The earlier write of 01 00 00 00 at 0x20010 reads back as raw 0x01000000, which
            // divided by 2^24 in 8.24 format is 1.0.
            var gain = new FixInt32Package { address = 0x20010, values = new byte[4], parameterName = "gain" };
            PackageReturn read = driver.Read(gain);
            Assert.Equal("gain", read.Name);
            Assert.Equal(1.0, read.ReturnData.GetValue(0));
            Package back = Pack(0x20020, 0, 0, 0, 0);
            back.read = true;
            Assert.Equal(new byte[] { 0, 0, 0, 9 }, driver.ReadWrite(new[] { Pack(0x20020, 0, 0, 0, 9), back }).ReturnBytes);
            driver.Halt(true);
            // Nine frames by now: one write, four safeload frames, one read, the write and the
            // read of ReadWrite, and the halt, which writes 0x1052; releasing makes the tenth.
            Assert.True(board.WaitForFrames(9));
            Assert.Equal(new byte[] { 0x11, 0xC0 }, board.Memory(0x38, 0x1052));
            driver.Halt(false);
            Assert.True(board.WaitForFrames(10));
            Assert.Equal(new byte[] { 0x02, 0x00 }, board.Memory(0x38, 0x1052));

            Frame[] safeload = board.Frames.Where(f => f.Safeload).ToArray();
            Assert.Equal(new uint[] { 0x6000, 0x6005, 0x6000, 0x6005 }, safeload.Select(f => f.Address));
            Assert.Equal(new byte[] { 0, 0, 0, 5, 0, 0, 0, 6 }, safeload[2].Bytes);
            Assert.Equal(new byte[] { 0, 2, 1, 0, 0, 0, 0, 5 }, safeload[1].Bytes);
            Assert.Equal(new byte[] { 0, 2, 1, 5, 0, 0, 0, 2 }, safeload[3].Bytes);

            // Close disconnects; the closed dialog is forgotten, and a new one shows the settings.
            button.PerformClick();
            Assert.Equal("Open", button.Text);
            Assert.False(driver.Write(Pack(0x20010, 0, 0, 0, 2)));
            form.Close();
            TCPIPFormC first = form;
            form = ShowSettings(channel);
            Assert.NotSame(first, form);
            Assert.Equal(board.Port, form.PortCtrl.Value);

            // Saved and loaded as the host does: address, port, buffer size and combo index come back.
            var info = new SerializationInfo(typeof(TCPIPADAU1472), new FormatterConverter());
            channel.GetObjectData(info, new StreamingContext());
            var loaded = new TCPIPADAU1472(info, new StreamingContext());
            var loadedDriver = (ADAU1472EB_TCPIP)loaded.Link(new BaseHWPin(ic));
            loaded.FinishDeserialization();
            Assert.Equal(256u, loadedDriver.BufferSize);
            TCPIPFormC loadedForm = ShowSettings(loaded);
            Assert.Equal("127.0.0.1", loadedForm.ipaddresslabel.Text);
            Assert.Equal(board.Port, loadedForm.PortCtrl.Value);
            Assert.Equal(0, loadedForm.comboBox1.SelectedIndex);
            loadedForm.Close();
        }

        [Fact]
        public void ReadGivesNullWhenNoReadReplyComes()
        {
            // Three kinds of missing answer each give null: no reply, a reply that is not JSON,
            // and JSON whose method is not read.
            board.Silent = true;
            Assert.Null(driver.Read(Pack(0x20010, 0, 0, 0, 0)));
            board.Silent = false;
            board.ReplyText = "nack";
            Assert.Null(driver.Read(Pack(0x20010, 0, 0, 0, 0)));
            board.ReplyText = "{\"method\":\"write\",\"params\":[]}";
            Assert.Null(driver.Read(Pack(0x20010, 0, 0, 0, 0)));

            // After 100 ticks the unanswered reads are dropped, so the next reply is the new read's.
            board.ReplyText = null;
            // The timer handler is called directly, with null sender and arguments, so the ticks
            // are counted without waiting on a real timer.
            for (int i = 0; i < 100; i++)
                driver.TimerElapsed(null, null);
            var again = new Package(null, ic, 0x20010) { values = new byte[4], parameterName = "again" };
            // The name shows the reply was matched to this read and not to one of the three
            // dropped ones.
            Assert.Equal("again", driver.Read(again).Name);
        }
    }
}
