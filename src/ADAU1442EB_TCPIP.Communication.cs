/*
 * Drives a board over a TCP socket by packing register reads and writes into binary command
 * frames, sending them asynchronously and delivering read results through a registered callback.
 * Write, Read and ReadWrite append frames to a shared byte buffer through WriteData and ReadData,
 * and Flush sends that buffer in one BeginSend and then clears it. RAM writes in mode 1 take the
 * safe-load path: data is split into pages of SafeLoadDataRegs.Size words, and each page is
 * written to the safe-load data registers together with its target address and word count. Each
 * read is queued as a package and tick-count pair before its flush. ReceiveCallBack matches the
 * reply by address, and TimerElapsed drops entries after 100 ticks, reporting them with a null
 * result. ProtocolInit must run first, because Write and the safe-load code use the memory map it
 * sets without a null check.
 */
using System;
using System.Collections;
using Analog.FixInt;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.Data;
using System.Net.Sockets;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;
using Analog.Logging;
using Analog.BaseLib;
using ADICtrls;

namespace TCPIP
{
    public partial class ADAU1442EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        /// <summary>
        /// Pending outgoing bytes, stored boxed and shared by WriteData, ReadData and WriteWait.
        /// Flush copies them into one send and clears the list, so commands appended between
        /// flushes go out together.
        /// </summary>
        protected ArrayList databuffer = new ArrayList();
        /// <summary>
        /// Scratch values that each WriteData or ReadData call overwrites, used to split the byte
        /// count and the register address into bytes.
        /// </summary>
        protected BitVector32 length, address;
        /// <summary>
        /// Handlers added by RegisterAsyncReadCallback. They receive the read package and its
        /// result, a null result on timeout, and both values null when a reply cannot be processed.
        /// </summary>
        private event AsyncReadHandler _asyncReadCallback;
        /// <summary>
        /// Outstanding reads. Each entry is a two-element ArrayList holding the Package and an int
        /// count of the timer ticks it has waited. The read methods, ReceiveCallBack and
        /// TimerElapsed all lock on this list.
        /// </summary>
        private ArrayList _packQueue = new ArrayList();
        /// <summary>
        /// Read timeout timer. Flush starts it when a read is sent, and RemoveFromPackQueue stops
        /// it once no reads are outstanding.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer();

        public int port;
        private Socket m_socWorker;
        protected BaseSpiSpecMap spiSpecMap;
        /// <summary>
        /// Sent as the third byte of every write frame. Only its low 8 bits are kept, and read
        /// frames do not carry it.
        /// </summary>
        public int driverplacement;
        private uint buffersize = 1500;

        /// <summary>
        /// Byte sections used to split ints into bytes. b0 is bits 0–7, and b1 to b3 each follow
        /// the matching BaseHWdriver byte section. lsb and msb are the low byte and the next byte,
        /// and all covers the low 15 bits (32767).
        /// </summary>
        protected static BitVector32.Section b0, b1, b2, b3, lsb, msb, all;
        /// <summary>
        /// Page address built by GetAddresses; every call overwrites it.
        /// </summary>
        protected BitVector32 pageaddress;

        static ADAU1442EB_TCPIP()
        {
            b0 = BitVector32.CreateSection(255);
            b1 = BitVector32.CreateSection(255, BaseHWdriver.byte0);
            b2 = BitVector32.CreateSection(255, BaseHWdriver.byte1);
            b3 = BitVector32.CreateSection(255, BaseHWdriver.byte2);
            lsb = BitVector32.CreateSection(255);
            msb = BitVector32.CreateSection(255, lsb);
            all = BitVector32.CreateSection(32767);
        }

        /// <summary>
        /// The timer ticks every 100 ms but is not started here. The first read's Flush starts it,
        /// so 100 ticks give the roughly 10-second read timeout used in TimerElapsed.
        /// </summary>
        public ADAU1442EB_TCPIP()
        {
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerElapsed);
            _timer.Interval = 100;
            port = 8086;
        }

        /// <summary>
        /// The socket that Flush sends on. Nothing here opens it, and Flush returns false unless it
        /// is set and connected.
        /// </summary>
        public Socket SocWorker
        {
            get { return m_socWorker; }
            set { m_socWorker = value; }
        }

        public override void ProtocolInit(RegisterGroup reg)
        {
            // The register group must be a SigmaRegisters. For any other type the as-cast yields
            // null, and reading SpiMap throws.
            spiSpecMap = (reg as SigmaRegisters).SpiMap;


        }


        public override bool DoCommunicationInit()
        {
            return false;
        }

        /// <summary>
        /// False when a direct write could not be sent; true says nothing about whether any bytes reached
        /// the board.
        /// </summary>
        public override bool Write(Package pack)
        {
            // Runs on every single-package write before the address is classified, so a mode-3
            // batch repeats it once per package.
            PreservedRegValues(pack);
            SetPackPartProtocol(pack);

            MemoryField field = spiSpecMap.GetMemoryField(pack.address);

            // RAM fields branch on mode: modes 0 and 3 write directly, mode 1 goes through
            // safe-load, and any other mode queues nothing but still returns true. Non-RAM fields
            // are written directly whatever their mode.
            if (field.IsRam)
            {
                if (pack.mode == 0 || pack.mode == 3)
                {
                    WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                    if (!Flush()) return false;
                }
        
                if (pack.mode == 1)
                {
                    // SafeLoad sends each page through WriteSafeLoad's own Flush, so the buffer is
                    // already empty when this Flush runs.
                    SafeLoad(pack);
                    Flush();
                }

            }
            else
            {
                WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                if (!Flush()) return false;
            }
            return true;
        }

        public override bool Write(Package[] packs)
        {
            // Number of words per safe-load page. The cast requires spiSpecMap to be a
            // SigmaSpiSpecMap.
            int safeloadsize =(int) ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs.Size;
       
            SetPackPartProtocol(packs);

            // One mode-3 package anywhere in the batch switches the whole batch to per-package
            // writes through Write(Package), which stop at the first failure.
            foreach (Package pack in packs)
            {
                if (pack.mode == 3)
                {
                    foreach (Package pack2 in packs)
                    {
                        bool b = Write(pack2);
                        if (!b) return false;
                    }        
                    return true;
                }
            }

            // Only the first package's mode decides safe-load handling; batches in other modes are
            // written one package at a time.
            if (packs[0].mode == 1)
            {
                // Example with a page size of 5 and 12 packs: pages = 2 and remain = 2.
                // GetAddresses builds 3 page addresses, and the loop writes two pages of 5 words
                // and then one page of 2.
                int pages = packs.Length / safeloadsize;
                if (pages >= 1)
                {
                    int remain = packs.Length % safeloadsize;
                    // Page target addresses come only from packs[0].address, stepped by the page
                    // size, so the packs are treated as consecutive words in order.
                    byte[] addr = GetAddresses(packs[0], pages + (remain == 0 ? 0 : 1), true);
                    for (int i = 0; i < pages; ++i)
                    {
                        bool b = WriteSafeLoad(i, safeloadsize, 0, addr, packs);
                        if (!b) return false;
                    }
                    if (remain > 0)
                    {
                        bool b = WriteSafeLoad(pages, remain, 0, addr, packs);
                        if (!b) return false;
                    }
                }
                else
                {
                    // Fewer packs than one page are sent as a single page. With exactly one pack,
                    // WriteSafeLoad takes its first BytesWrite bytes.
                    byte[] addr = GetAddresses(packs[0], packs.Length, true);
                    bool b = WriteSafeLoad(0, packs.Length, 0, addr, packs);
                    if (!b) return false;
                }
            }
            else
            {
                foreach (Package pack in packs)
                    if (!Write(pack)) return false;
            }

            return true;
        }

        /// <summary>
        /// Queues one safe-load page as two write frames with the safe-load flag set, sends both in
        /// a single Flush and returns Flush's result. pageNum selects both the slice of data and
        /// the pair of bytes in addresses, so addresses must hold at least (pageNum + 1) * 2 bytes.
        /// </summary>
        protected virtual bool WriteSafeLoad(int pageNum, int numWordinPage, int zeroPadding, byte[] addresses, params Package[] packs)
        {
            MemoryField SafeLoadData = ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs;
            MemoryField SafeLoadAddress = ((SigmaSpiSpecMap)spiSpecMap).SafeLoadAddressRegs;

            int safeloadsize = (int)SafeLoadData.Size;

            byte[] saferamdatatemp = new byte[numWordinPage * SafeLoadData.BytesWrite];

            int n = 0;
            for (int i = 0; i < numWordinPage; ++i)
            {
                for (int j = 0; j < SafeLoadData.BytesWrite; ++j)
                {
                    // With one package, words are read in order from its flat value array. With
                    // several packages, word k of the page is the first BytesWrite bytes of
                    // package pageNum * safeloadsize + k. Example: with BytesWrite 4, a page size
                    // of 5, page 1 and one package, word 0 starts at values[20].
                    saferamdatatemp[n] = packs.Length == 1 ? packs[0].values[(pageNum * safeloadsize + i) * SafeLoadData.BytesWrite + j] : packs[pageNum * safeloadsize + i].values[j];
                    ++n;
                }

            }

            WriteData((ushort)SafeLoadData.Start, saferamdatatemp, n, true);

            // The address block is two zero bytes, the page's target address (high byte, then low
            // byte), two more zero bytes, and then the word count split by BaseHWdriver.byte1 and
            // byte0. Example: page 1 with addresses {0x01,0x00,0x01,0x05} puts 0x01 and 0x05 in
            // bytes 2 and 3.
            byte[] saferamaddressdata = new byte[8];
            // This local hides the address field and holds the word count, not an address.
            BitVector32 address = new BitVector32(numWordinPage);

            saferamaddressdata[0] = 0x00;
            saferamaddressdata[1] = 0x00;
            saferamaddressdata[2] = addresses[pageNum * 2];
            saferamaddressdata[3] = addresses[pageNum * 2 + 1];
            saferamaddressdata[4] = 0x00;
            saferamaddressdata[5] = 0x00;
            saferamaddressdata[6] = (byte)address[BaseHWdriver.byte1];
            saferamaddressdata[7] = (byte)address[BaseHWdriver.byte0];

            // Appended after the data frame in the same buffer, so the single send carries the
            // data before the address block.
            WriteData((ushort)SafeLoadAddress.Start, saferamaddressdata, 8, true);

            bool b = Flush();
            return b;
        }




        public override PackageReturn Read(Package pack)
        {
            // Returns null without sending when no memory map is set, and throws when the field is
            // not readable. Otherwise it returns an empty PackageReturn at once, and the data
            // arrives later through the async read callback.
            SetPackPartProtocol(pack);
            bool b;
            MemoryField field = new MemoryField();
            if (spiSpecMap != null)
                field = spiSpecMap.GetMemoryField(pack.address);
            else return null;
                

            if (!field.IsReadable)
                throw new  Exception("Memory field is not readable: " + field.Start.ToString());

            if (field.IsRam)
            {
                ReadData((ushort)pack.address, pack.values.Length);
            }
            else
            {
                ReadData((ushort)pack.address, pack.values.Length);
            }
            pack.status = ComStatus.QUEUED;
            ArrayList packq = new ArrayList();
            packq.Add(pack);
            // The second element is the timeout tick count, which starts at zero.
            packq.Add(0);
            // Queued before the flush, so the reply cannot arrive before its pack is waiting.
            lock (_packQueue)
                _packQueue.Add(packq);
            b = Flush();

            // A read whose flush failed is taken off the queue again, so it does not time out later.
            if (!b) lock (_packQueue) _packQueue.Remove(packq);
            if (!b)return null;

                PackageReturn packret = new PackageReturn();
            return packret;

        }

        public override PackageReturn Read(Package[] packs)
        {
            // Unlike Read(Package), this skips SetPackPartProtocol and the readable check. Each
            // package gets its own frame and flush, and so its own BeginReceive. The first failed
            // flush returns null and leaves the earlier reads queued.
            foreach (Package pack in packs)
            {
                ReadData((ushort)pack.address, pack.values.Length);
                ArrayList packq = new ArrayList();
                packq.Add(pack);
                packq.Add(0);
                lock (_packQueue)
                    _packQueue.Add(packq);

                bool b;
                b = Flush();
                if (!b) lock (_packQueue) _packQueue.Remove(packq);
                if (!b) return null;
            }
            PackageReturn packret = new PackageReturn();
            return packret;
        }

        public override PackageReturn ReadWrite(Package[] packs)
        {
            // Sends each read or write in its own flush, in list order. Statuses become QUEUED
            // only after every send has started, and a failed write returns null with no queue
            // entry.
            int i = 0;
            SetPackPartProtocol(packs);
            foreach (Package pack in packs)
            {
                if (pack.read)
                {
                    ReadData((ushort)pack.address, pack.values.Length);
                    i += pack.values.Length;
                    ArrayList packq = new ArrayList();
                    packq.Add(pack);
                    packq.Add(0);
                    lock (_packQueue)
                        _packQueue.Add(packq);

                    bool b = Flush();
                    if (!b) lock (_packQueue) _packQueue.Remove(packq);
                    if (!b) return null;
                }
                else
                {
                    WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                    bool b = Flush();
                    if (!b) return null;
                }
            }

            foreach (Package pack in packs)
                pack.status = ComStatus.QUEUED;
            PackageReturn packret = new PackageReturn();
            return packret;
        }

        public uint BufferSize
        {
            get { return buffersize; }
            set { buffersize = value; }
        }

        /// <summary>
        /// Appends one write frame to databuffer without sending it. The frame is a 14-byte header
        /// followed by the first size bytes of data. The header holds command 9, the safe-load
        /// flag, the driver byte, the frame length (14 + size), the chip address, size, and the
        /// 16-bit register address. Example: a 2-byte write declares a frame length of 16.
        /// </summary>
        private void WriteData(ushort addr, byte[] data, int size, bool safeload)
        {
            length = new BitVector32(size);

            address = new BitVector32(addr);


            byte driverid = (byte)driverplacement;

            BitVector32 framelength = new BitVector32(14 + size);


            databuffer.Add((byte)9);

            if (safeload)
                databuffer.Add((byte)1);
            else
                databuffer.Add((byte)0);

            databuffer.Add(driverid);

            // Multi-byte fields are written from b3 down to b0, the order Flush assumes when it
            // decodes bytes 6–9 of a read frame as big-endian.
            databuffer.Add((byte)framelength[b3]);
            databuffer.Add((byte)framelength[b2]);
            databuffer.Add((byte)framelength[b1]);
            databuffer.Add((byte)framelength[b0]);

            databuffer.Add((byte)_chipAddress);

            databuffer.Add((byte)length[b3]);
            databuffer.Add((byte)length[b2]);
            databuffer.Add((byte)length[b1]);
            databuffer.Add((byte)length[b0]);

            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);

            for (int i = 0; i < size; ++i)
            {
                databuffer.Add(data[i]);
            }
        }

        /// <summary>
        /// Appends a 14-byte read request with no payload: command 10, frame length 14, chip
        /// address, byte count, register address and two zero bytes. Flush depends on this layout:
        /// it checks byte 0 for command 10 and reads the expected reply length from bytes 6–9.
        /// </summary>
        private void ReadData(ushort addr, int size)
        {
            length = new BitVector32(size);

            address = new BitVector32(addr);

            BitVector32 framelength = new BitVector32(14);

            databuffer.Add((byte)10);
            databuffer.Add((byte)framelength[b3]);
            databuffer.Add((byte)framelength[b2]);
            databuffer.Add((byte)framelength[b1]);
            databuffer.Add((byte)framelength[b0]);

            databuffer.Add((byte)_chipAddress);

            databuffer.Add((byte)length[b3]);
            databuffer.Add((byte)length[b2]);
            databuffer.Add((byte)length[b1]);
            databuffer.Add((byte)length[b0]);

            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);

            databuffer.Add((byte)0x00);
            databuffer.Add((byte)0x00);
        }



        /// <summary>
        /// Splits one package's byte array into safe-load pages and sends each page through
        /// WriteSafeLoad. The word width comes from parameter RAM, or from a SpiSpecMap1940's
        /// TargetRam when the address lies there. Any other address returns without queuing
        /// anything.
        /// </summary>
        private void SafeLoad(Package pack)
        {
            MemoryField SafeLoadData = ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs;

            int safeloadsize = (int)SafeLoadData.Size;


            SetPackPartProtocol(pack);

            MemoryField field = spiSpecMap.GetMemoryField(pack.address);

            int datasize = spiSpecMap.ParameterRam.BytesWrite;
            int startaddroffset = SafeLoadData.BytesWrite - spiSpecMap.ParameterRam.BytesWrite;

            if (spiSpecMap.ParameterRam.Contain(pack.address))
            {
                datasize = spiSpecMap.ParameterRam.BytesWrite;
                startaddroffset = SafeLoadData.BytesWrite - spiSpecMap.ParameterRam.BytesWrite;
            }
            else if (spiSpecMap is SpiSpecMap1940)
            {
                MemoryField field2 = ((SpiSpecMap1940)spiSpecMap).TargetRam;
                if (field2.Contain(pack.address))
                {
                    datasize = field2.BytesWrite;
                    startaddroffset = SafeLoadData.BytesWrite - field2.BytesWrite;
                }
                else return;
            }
            else return;

            // Example: a page size of 5 and 4-byte words give safesize 20. 48 value bytes then
            // give pages = 2 and remains = 8, so three addresses are built and the last page
            // carries 8 / 4 = 2 words.
            int safesize = safeloadsize * datasize;
            int pages = pack.values.Length / safesize;
            byte[] addr;
            if (pages < 1)
            {

                // Less than one full page is sent as a single page of Length / datasize words.
                // Trailing bytes that fall short of a whole word are not sent.
                int numWordinPage = pack.values.Length / datasize;
                addr = GetAddresses(pack, numWordinPage, true);
                WriteSafeLoad(0, numWordinPage, 0, addr, pack);


            }
            else
            {
                int remains = pack.values.Length % safesize;

                addr = GetAddresses(pack, pages + (remains == 0 ? 0 : 1), true);
                for (int i = 0; i < pages; ++i)
                {
                    WriteSafeLoad(i, safeloadsize, startaddroffset, addr, pack);
                }
                if (remains > 0)
                {
                    WriteSafeLoad(pages, remains / datasize, startaddroffset, addr, pack);
                }
            }
        }

        public override void Halt(bool OnOff)
        {
            // Writes two bytes to register 0x1052 and flushes them: 0x11, 0xC0 when OnOff is true,
            // and 0x02, 0x00 when false, where the second byte keeps its default of zero. Any
            // other queued commands go out in the same send, and the flush result is not reported.
            if (OnOff)
            {
                int data = 0x1052;
                byte[] databa = new byte[2];
                databa[0] = 0x11;
                databa[1] = 0xC0;
                WriteData((ushort)data, databa, 2, false);

            }
            else
            {
                int data = 0x1052;
                byte[] databa = new byte[2];
                databa[0] = 0x02;

                WriteData((ushort)data, databa, 2, false);
            }
            Flush();
        }

        /// <summary>
        /// Returns Pages two-byte entries, high byte then low byte, starting at pack.address and
        /// stepping by SafeLoadData.Size per page. Example: address 0x0100, size 5 and 3 pages give
        /// 01 00, 01 05, 01 0A. The step is stored through the 15-bit all section, so sums above
        /// 0x7FFF wrap within those bits.
        /// </summary>
        protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
        {
            int startaddress = (int)pack.address;
            MemoryField SafeLoadData = ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs;

            byte[] output = new byte[Pages * 2];
            pageaddress = new BitVector32(startaddress);
            for (int i = 0; i < output.Length; i = i + 2)
            {
                output[i] = (byte)pageaddress[msb];
                output[i + 1] = (byte)pageaddress[lsb];
                pageaddress[all] = pageaddress.Data + (int)SafeLoadData.Size;
            }
            return output;
        }



        /// <summary>
        /// Copies the pending bytes into one array and starts a single asynchronous send. True
        /// means the send, and for a read also the receive, was started, not that the board
        /// received or answered it. It returns false on an empty buffer, a missing or disconnected
        /// socket, or when starting either operation throws. In every case except an empty buffer,
        /// the buffer is cleared.
        /// </summary>
        private bool Flush()
        {

            if (databuffer.Count == 0) return false;
            byte[] b = new byte[databuffer.Count];
            int i;
            for (i = 0; i < databuffer.Count; ++i)
            {
                b[i] = (byte)databuffer[i];

            }

            StateObject sendstate;
            // When the socket is not connected nothing is sent, the queued commands are dropped
            // and Flush returns false.
            if (m_socWorker != null && m_socWorker.Connected)
            {
                try
                {
                    sendstate = new StateObject();
                    sendstate.workSocket = m_socWorker;
                    m_socWorker.BeginSend(b, 0, b.Length, SocketFlags.None, new AsyncCallback(SendCallback), sendstate);
                }
                catch
                {
                    databuffer.Clear();
                    return false;
                }
            }
            else
            {
                databuffer.Clear();
                return false;
            }

            byte readcommand = 10;

            // Only the first frame's command is checked. The read methods flush each read on its
            // own, which keeps that read at the front of the buffer.
            if ((byte)databuffer[0] == readcommand)
            {
                try
                {
                    // Bytes 6–9 of a read frame hold the requested byte count, big-endian. The
                    // reply is expected to be that many data bytes after a 14-byte header, so a
                    // 4-byte read receives up to 18 bytes.
                    int messagelength = b[9] | b[8] << 8 | b[7] << 16 | b[6] << 24;
                    StateObject receivestate;
                    receivestate = new StateObject();
                    receivestate.workSocket = m_socWorker;

                    m_socWorker.BeginReceive(receivestate.buffer, 0, messagelength + 14, SocketFlags.None, new AsyncCallback(ReceiveCallBack), receivestate);
                    // The caller queued the read before this flush, so the timeout timer runs
                    // from now; it is stopped again when the queue empties.
                    _timer.Start();
                }
                catch
                {
                    databuffer.Clear();
                    return false;
                }
            }

            databuffer.Clear();
            return true;

        }

        /// <summary>
        /// Completes the send. Any exception from EndSend is swallowed, so a send that fails after
        /// BeginSend started does not reach Flush's caller.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket s = state.workSocket;
                s.EndSend(ar);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs when a read reply arrives. It takes the register address from bytes 10–11, removes
        /// the first queued read with that address, and reports the decoded result through
        /// _asyncReadCallback. A reply whose address matches no queued read is dropped without a
        /// callback.
        /// </summary>
        private void ReceiveCallBack(IAsyncResult ar)
        {
            StateObject so;
            Socket masterSocket;
            int byteLength;
            byte[] inputBuffer;

            try
            {
                so = (StateObject)ar.AsyncState;
                masterSocket = so.workSocket;

                byteLength = masterSocket.EndReceive(ar);
                inputBuffer = so.buffer;



                ushort pAddress;
                // Byte 10 is the high byte and byte 11 the low byte. The swap keeps the result
                // big-endian on either host byte order.
                if (BitConverter.IsLittleEndian)
                    pAddress = BitConverter.ToUInt16(new byte[] { inputBuffer[11], inputBuffer[10] }, 0);
                else
                    pAddress = BitConverter.ToUInt16(new byte[] { inputBuffer[10], inputBuffer[11] }, 0);

                Package pack = null;
                // Matching is by address only, so two outstanding reads of the same register are
                // answered in queue order.
                lock (_packQueue)
                    for (int i = 0; i < _packQueue.Count; ++i)
                        if (((Package)((ArrayList)_packQueue[i])[0]).address == pAddress)
                        {
                            pack = (Package)((ArrayList)_packQueue[i])[0];
                            this.RemoveFromPackQueue(i);
                            break;
                        }


                if (pack != null)
                {



                    PackageReturn packret = new PackageReturn();
                    packret.Name = pack.parameterName;
                    // Data starts after the 14-byte header. A reply shorter than 14 bytes gives a
                    // negative array size, and that exception goes to the catch below, which
                    // reports nulls.
                    byte[] bytesreturned = new byte[byteLength - 14];
                    // 0x0B marks a read reply and byte 12 holds its status, where zero means
                    // success. Any other first byte still triggers the callback, with a
                    // PackageReturn that carries only the name.
                    if (inputBuffer[0] == 0x0B)
                    {
                        for (int i = 0; i < bytesreturned.Length; ++i)
                        {
                            bytesreturned[i] = inputBuffer[i + 14];
                        }

                        if (inputBuffer[12] == 0)
                        {
                            // The type check is an exact match, so subclasses of FixInt32Package
                            // take the raw-bytes branch. The fixed-point package receives the
                            // bytes and reports its TruncatedValue as a single double.
                            if (pack.GetType() == typeof(FixInt32Package))
                            {
                                ((FixInt32Package)pack).Values = bytesreturned;
                                packret.ReturnData = new Double[1];
                                packret.ReturnData.SetValue(((FixInt32Package)pack).TruncatedValue, 0);
                                packret.ReturnBytes = bytesreturned;
                                packret.ReadAddress = pAddress;
                            }
                            else
                            {
                                pack.values = bytesreturned;
                                packret.ReturnData = bytesreturned;
                                packret.ReturnBytes = bytesreturned;
                                packret.ReadAddress = pAddress;
                            }
                        }
                        else
                        {
                            SigmaMessageBox.Show("Read error", "TCPIP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    if (_asyncReadCallback != null)
                        _asyncReadCallback(this, new AsyncReadArgs(pack, packret));
                }
            }
            catch (Exception)
            {
                // A failure before the queue removal, such as in EndReceive, leaves that read
                // queued, so it is reported again later by the timeout.
                if (_asyncReadCallback != null)
                    _asyncReadCallback(this, new AsyncReadArgs(null, null));
            }
        }

        public void RegisterAsyncReadCallback(AsyncReadHandler handler)
        {
            // Handlers are added to a multicast delegate, so registering the same handler twice
            // makes it run twice per result.
            _asyncReadCallback += handler;
        }

        /// <summary>
        /// Runs every 100 ms while the timer is started. Every entry's count goes up by one, and an
        /// entry that reaches 100 ticks (about 10 seconds) is removed and reported with a null
        /// result. Handlers are called while _packQueue is locked.
        /// </summary>
        public void TimerElapsed(Object sender, System.Timers.ElapsedEventArgs args)
        {
            lock (_packQueue)
            {
                foreach (ArrayList a in _packQueue)
                    a[1] = ((int)a[1]) + 1;
                for (int i = 0; i < _packQueue.Count; ++i)
                {
                    if ((int)(((ArrayList)_packQueue[i])[1]) == 100)
                    {
                        Package pack = (Package)((ArrayList)_packQueue[i])[0];
                        this.RemoveFromPackQueue(i);
                        // Steps back because RemoveAt shifted the next entry into index i.
                        --i;
                        if (_asyncReadCallback != null)
                            _asyncReadCallback(this, new AsyncReadArgs(pack, null));
                    }
                }
            }
        }

        /// <summary>
        /// Callers hold the _packQueue lock. The timer stops when the last outstanding read leaves
        /// the queue.
        /// </summary>
        private void RemoveFromPackQueue(int index)
        {
            _packQueue.RemoveAt(index);
            if (_packQueue.Count == 0)
                _timer.Stop();
        }

        void a_Completed(object sender, SocketAsyncEventArgs e)
        {
        }

        /// <summary>
        /// Appends a two-byte wait command (4, then the microsecond count from 0 to 255). It is
        /// sent with the next Flush, between the frames queued around it.
        /// </summary>
        private void WriteWait(byte microseconds)
        {
            databuffer.Add((byte)4);
            databuffer.Add(microseconds);
        }

        public void Close()
        {
        }

        /// <summary>
        /// Copies from input[startindex] up to but not including input[stopindex], so 14 and 18
        /// give 4 bytes. A stopindex below startindex makes the array size negative, which throws.
        /// </summary>
        private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {
            byte[] output = new byte[stopindex - startindex];

            for (int i = 0; i < output.Length; ++i)
                output[i] = input[startindex + i];
            return output;
        }





    }


}
