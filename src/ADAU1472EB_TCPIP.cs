using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using WebSocketSharp;

using Analog.BaseLib.IC;
using Analog.BaseLib.Channel;

using Analog.FixInt;

namespace TCPIP
{
    /// <summary>
    /// The attributes bind this driver to the ADAU1472 part and the TCPIP PC protocol for every
    /// part protocol.
    /// </summary>
    [PartProtocol("All")]
    [PartNumber("ADAU1472")]
    [PCprotocol("TCPIP")]
    public class ADAU1472EB_TCPIP : BaseHWdriver, ITCPIP
    {
        #region Private 
        private event AsyncReadHandler _asyncReadCallback;
        private ArrayList _packQueue = new ArrayList();
        private System.Timers.Timer _timer = new System.Timers.Timer();
        private JWebSocket _jSocWorker;
        // Commands not sent yet, and the last message the board sent.
        private JWebSocket.JPacket _packet;
        private volatile string _message;
        private BaseSpiSpecMap spiSpecMap;
        private uint buffersize = 1500;

        //Direct Memory access
        const uint DIRECTACCESS = 0x1052;

        #endregion

        #region public

        public ADAU1472EB_TCPIP()
        {
            _timer.Elapsed += TimerElapsed;
            // 100 ms tick for the pending-read timeout count.
            _timer.Interval = 100;
        }

        public Socket SocWorker
        {
            // Always returns null, and the setter ignores its value, so callers never get a socket
            // back.
            get { return null; }
            set { }
        }

        /// <summary>
        /// The websocket to the board; the driver listens to its messages, so it must be connected
        /// before it is set.
        /// </summary>
        public JWebSocket JSocWorker
        {
            get { return _jSocWorker; }
            set
            {
                _jSocWorker = value;
                if (value != null)
                {
                    value.OnMessage += JSocWorker_OnMessage;
                }
            }
        }

        #endregion

        #region Override BaseIC0 Function

        public override void ProtocolInit(RegisterGroup reg)
        {
            spiSpecMap = (reg as SigmaRegisters).SpiMap;
        }

        /// <summary>
        /// Tells whether the websocket to the board is open.
        /// </summary>
        public override bool DoCommunicationInit()
        {
            return _jSocWorker != null && _jSocWorker.IsAlive;
        }

        public override bool Write(Package pack)
        {
            PreservedRegValues(pack);
            SetPackPartProtocol(pack);
            WriteData(pack.address, pack.values, pack.values.Length, false);
            return Flush();
        }

        public override bool Write(Package[] packs)
        {
            if (packs.Length == 0)
            {
                return true;
            }

            SetPackPartProtocol(packs);
            foreach (Package p in packs)
            {
                // If any package is a single safeload, every package is written one by one through
                // Write(Package) instead of being batched into pages.
                if (p.mode == EnMode.SingleSafeLoad)
                {
                    foreach (Package p1 in packs)
                    {
                        if (!Write(p1))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            if (packs[0].mode == EnMode.AutoSafeLoad)
            {
                // Each package is one word, so a page holds as many packages as there are
                // safeload data registers.
                int pageSize = (int)(spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs.Size;
                for (int first = 0; first < packs.Length; first += pageSize)
                {
                    if (!WriteSafeLoad(packs, first, Math.Min(pageSize, packs.Length - first)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override PackageReturn Read(Package pack)
        {
            SetPackPartProtocol(pack);
            if (spiSpecMap == null)
            {
                return null;
            }
            MemoryField registerField = spiSpecMap.GetMemoryField(pack.address);
            if (!registerField.IsReadable)
            {
                throw new Exception("Address not readable: " + registerField.Start.ToString());
            }

            ReadData(pack.address, pack.values.Length);
            _message = null;
            if (!Flush())
            {
                return null;
            }
            // The read stays queued until its reply comes; the timer drops it after 100 ticks.
            pack.status = ComStatus.WaitingForReply;
            if (_packQueue.Count == 0)
            {
                _timer.Start();
            }
            _packQueue.Add(new ArrayList { pack, 0 });
            WaitForMessage();
            return MessageToPackage(_message);
        }

        /// <summary>
        /// Matches a read reply to the pending read of its address and fills that package; null
        /// for a message that is not JSON of a read, or that no pending read asked for.
        /// </summary>
        private PackageReturn MessageToPackage(String msg)
        {
            try
            {
                JWebSocket.JPacket reply = JsonConvert.DeserializeObject<JWebSocket.JPacket>(msg);
                if (reply.method != "read")
                {
                    return null;
                }
                JWebSocket.JLine line = reply.@params[0];
                uint rxaddress = Convert.ToUInt32(line.address, 16);
                byte[] data = new byte[line.value.Length / 2];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = Convert.ToByte(line.value.Substring(2 * i, 2), 16);
                }
                for (int i = 0; i < _packQueue.Count; i++)
                {
                    Package tmpPackage = (Package)(_packQueue[i] as ArrayList)[0];
                    if (tmpPackage.address == rxaddress)
                    {
                        RemoveFromPackQueue(i);
                        PackageReturn readResult = new PackageReturn();
                        readResult.Name = tmpPackage.parameterName;
                        readResult.ReturnBytes = data;
                        readResult.ReadAddress = rxaddress;
                        if (tmpPackage.GetType() == typeof(FixInt32Package))
                        {
                            (tmpPackage as FixInt32Package).Values = data;
                            readResult.ReturnData = new double[] { (tmpPackage as FixInt32Package).TruncatedValue };
                        }
                        else
                        {
                            tmpPackage.values = data;
                            readResult.ReturnData = data;
                        }
                        return readResult;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Waits up to period milliseconds for a message from the board.
        /// </summary>
        private void WaitForMessage(int period = 400)
        {
            DateTime end = DateTime.Now.AddMilliseconds(period);
            while (_message == null && DateTime.Now < end)
            {
                DelayAndPump(10);
            }
        }

        /// <summary>
        /// Lets the window messages through, which JWebSocket's Windows Forms timers need, then
        /// sleeps.
        /// </summary>
        private static void DelayAndPump(int ms)
        {
            Application.DoEvents();
            Thread.Sleep(ms);
        }

        /// <summary>
        /// Reads the packages one by one; the last reply, or null when one did not come.
        /// </summary>
        public override PackageReturn Read(Package[] packs)
        {
            PackageReturn returnMessage = new PackageReturn();
            foreach (Package p1 in packs)
            {
                returnMessage = Read(p1);
                if (returnMessage == null)
                {
                    return null;
                }
            }
            return returnMessage;
        }

        public override PackageReturn ReadWrite(Package[] packs)
        {
            SetPackPartProtocol(packs);
            PackageReturn withData = new PackageReturn();
            foreach (Package p1 in packs)
            {
                if (p1.read)
                {
                    withData = Read(p1);
                    if (withData == null)
                    {
                        return null;
                    }
                }
                else
                {
                    WriteData(p1.address, p1.values, p1.values.Length, false);
                    if (!Flush())
                    {
                        return null;
                    }
                }
            }
            return withData;
        }

        /// <summary>
        /// No bounds are enforced here; zero or any uint value is accepted as given.
        /// </summary>
        public uint BufferSize
        {
            get { return buffersize; }
            set { buffersize = value; }
        }

        private void WriteData(uint addr, byte[] data, int size,bool safeload)
        {
            AddLine(safeload ? "safeload" : "write", addr, BitConverter.ToString(data, 0, size).Replace("-", ""));
        }

        private void ReadData(uint addr, int size)
        {
            AddLine("read", addr, size.ToString());
        }

        /// <summary>
        /// Adds a command to the pending packet; a packet holds one method, so a pending packet of
        /// another method is sent first.
        /// </summary>
        private void AddLine(string method, uint addr, string value)
        {
            if (_packet != null && _packet.method != method)
            {
                Flush();
            }
            if (_packet == null)
            {
                _packet = new JWebSocket.JPacket { method = method, @params = new JWebSocket.JLine[0] };
            }
            Array.Resize(ref _packet.@params, _packet.@params.Length + 1);
            _packet.@params[_packet.@params.Length - 1] = new JWebSocket.JLine { device = _chipAddress.ToString(), address = "0x" + addr.ToString("X"), value = value };
        }

        /// <summary>
        /// Writes one page: the words of count packages from first on to the safeload data
        /// registers, then the target address and the word count to the safeload address registers.
        /// </summary>
        private bool WriteSafeLoad(Package[] packs, int first, int count)
        {
            MemoryField safeLoadDataRegs = (spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            int bytesWrite = safeLoadDataRegs.BytesWrite;
            byte[] dataBytes = new byte[count * bytesWrite];
            for (int i = 0; i < count; i++)
            {
                Array.Copy(packs[first + i].values, 0, dataBytes, i * bytesWrite, bytesWrite);
            }
            WriteData(safeLoadDataRegs.Start, dataBytes, dataBytes.Length, true);

            // Target address and word count, 32 bits each, big-endian.
            uint target = packs[0].address + (uint)first;
            byte[] addressBytes = new byte[8]{
                (byte)(target >> 24), (byte)(target >> 16), (byte)(target >> 8), (byte)target,
                (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count
            };
            WriteData((spiSpecMap as SigmaSpiSpecMap).SafeLoadAddressRegs.Start, addressBytes, 8, true);
            return Flush();
        }

        public override void Halt(bool OnOff)
        {
            byte[] halt = OnOff ? new byte[2] { 0x11, 0xc0 } : new byte[2] { 0x02, 0x00 };
            WriteData(DIRECTACCESS, halt, 2, false);
            Flush();
        }

        /// <summary>
        /// Sends the pending packet as JSON; false when nothing was pending or it could not be
        /// sent. The packet is dropped either way.
        /// </summary>
        private bool Flush()
        {
            if (_packet == null)
            {
                return false;
            }
            string json = JsonConvert.SerializeObject(_packet);
            _packet = null;
            if (_jSocWorker == null)
            {
                return false;
            }
            try
            {
                _jSocWorker.Send(json);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private void JSocWorker_OnMessage(object sender, EventArgs e)
        {
            _message = (e as MessageEventArgs).Data;
        }

        public void TimerElapsed(object sender, System.Timers.ElapsedEventArgs args)
        {
            // Each tick is 100 ms, so a read is dropped and reported with null data after 100
            // ticks, about 10 seconds without a reply.
            foreach (ArrayList pack in _packQueue)
            {
                pack[1] = (int)pack[1] + 1;
            }

            for (int i = 0; i < _packQueue.Count; i++)
            {
                if ((int)(_packQueue[i] as ArrayList)[1] == 100)
                {
                    Package tmpPackage = (Package)(_packQueue[i] as ArrayList)[0];
                    RemoveFromPackQueue(i);
                    // Steps back so the element that moved into the removed slot is not skipped.
                    i--;
                    AsyncReadHandler readCallback = _asyncReadCallback;
                    if (null != readCallback)
                    {
                        readCallback(this, new AsyncReadArgs(tmpPackage, null));
                    }
                }
            }
        }
        #endregion Override Function


        private void RemoveFromPackQueue(int index)
        {
            _packQueue.RemoveAt(index);
            if (_packQueue.Count == 0)
            {
                _timer.Stop();
            }
        } //RemoveFromPackQueue

    } // ADAU1472EB_TCPIP
} // namespace TCPIP
