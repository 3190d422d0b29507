/*
 * Encodes register reads and writes as framed byte commands, collects them in a shared byte list
 * and sends them over an asynchronous TCP socket. Each write or read call appends one or more
 * frames, then Flush turns the pending bytes into one send and empties the list whether or not the
 * send started. Writes to RAM in auto-safeload mode are split into pages and go through the
 * safeload data and address registers. A read queues its package before flushing; the receive
 * callback matches the reply to that package by address, while a 100 ms timer expires entries that
 * get no reply. Results come back only through the registered read callback, never through the
 * PackageReturn that the read methods return.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using EvviNex;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Target;
using Analog.Data;
using Analog.FixInt;
using Analog.BaseLib;
using Analog.Logging;

namespace TCPIP
{
    public partial class ADAU1452EB_TCPIP : BaseHWdriver, ITCPIP,IAsyncRead
    {
        /// <summary>
        /// Multicast handler fed by RegisterAsyncReadCallback; it is invoked from socket receive
        /// callbacks and from timer ticks, so handlers run on thread-pool threads rather than on
        /// the caller's thread.
        /// </summary>
        private event AsyncReadHandler _asyncReadCallback;
        /// <summary>
        /// Pending reads: each entry is a two-element ArrayList holding the Package and an int
        /// count of timer ticks spent waiting. Every access locks this list, because the socket
        /// callback, the timer and the caller's thread all touch it.
        /// </summary>
        private ArrayList _packQueue = new ArrayList();
        /// <summary>
        /// Started by Flush when a read goes out and stopped by RemoveFromPackQueue once no read is
        /// pending.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer();

        /// <summary>
        /// Bytes of the frames built since the last Flush; every Flush clears it, so frames never
        /// carry over into a later send.
        /// </summary>
        protected ArrayList databuffer = new ArrayList();
        /// <summary>
        /// Overwritten by each WriteData or ReadData call to hold the current frame's byte count;
        /// only the frame being built uses it.
        /// </summary>
        protected BitVector32 length;
        protected BitVector32 address;
        /// <summary>
        /// Public TCP port value; nothing in these methods reads it.
        /// </summary>
        public int port=8086;
        private Socket m_socWorker;

        protected BaseSpiSpecMap spiSpecMap;
        public int driverplacement;
        /// <summary>
        /// Exposed through BufferSize; no method here limits frame sizes by it.
        /// </summary>
        private uint buffersize = 1500;
        /// <summary>
        /// Size of the frame header for both reads and writes. A write header is command, flag,
        /// placement, 4 length bytes, chip address, 4 count bytes and 2 address bytes, which is 14.
        /// A read header fills the flag and placement slots with two trailing zero bytes instead.
        /// </summary>
        const int dataindex = 14;
        //SPI commands
        const int SPIWrite = 9;
        const int SPIRead = 10;

        //SPI specific values
        const int SAFELOADBIT = 1;
        const int NORMALBIT = 0;

        //Direct Memory access
        const int DIRECTACCESS = 4178;

        //delay
        const int DELAY = 4;

        /// <summary>
        /// b0 to b3 are used as the least to most significant bytes of a 32-bit value when frames
        /// are built, and are always written in b3, b2, b1, b0 order so that counts go out
        /// big-endian.
        /// </summary>
        protected static BitVector32.Section b0;
        protected static BitVector32.Section b1;
        protected static BitVector32.Section b2;
        protected static BitVector32.Section b3;
        /// <summary>
        /// Working value for GetAddresses; it holds the start address of the page currently being
        /// emitted.
        /// </summary>
        protected BitVector32 pageaddress;
        protected static BitVector32.Section lsb;
        protected static BitVector32.Section msb;
        protected static BitVector32.Section all;

        /// <summary>
        /// Sets up the shared bit sections once. lsb and msb are the low and next 8 bits of a
        /// value, and all masks the low 15 bits, so any page address GetAddresses advances is kept
        /// within 0..32767.
        /// </summary>
        static ADAU1452EB_TCPIP()
        {
            b0 = BitVector32.CreateSection(255);
            b1 = BitVector32.CreateSection(255, byte0);
            b2 = BitVector32.CreateSection(255, byte1);
            b3 = BitVector32.CreateSection(255, byte2);
            lsb = BitVector32.CreateSection(255);
            msb = BitVector32.CreateSection(255, lsb);
            all = BitVector32.CreateSection(32767);
        }

        /// <summary>
        /// The timer is only configured here; it does not run until a read is flushed. At 100 ms
        /// per tick, the 100-tick limit in TimerElapsed gives a pending read about 10 seconds.
        /// </summary>
        public ADAU1452EB_TCPIP()
        {
            _timer.Elapsed += TimerElapsed;
            _timer.Interval = 100;
        }

        #region Interface implements

        public Socket SocWorker
        {
            get { return m_socWorker; }
            set { m_socWorker = value; }
        }


        /// <summary>
        /// The register group is assumed to be SigmaRegisters. Every later read and write looks up
        /// memory fields through the map stored here, so this has to run before any of them.
        /// </summary>
        public override void ProtocolInit(RegisterGroup reg)
        {
            spiSpecMap = (reg as SigmaRegisters).SpiMap;
        }

        public override bool DoCommunicationInit()
        {
            return false;
        }

        /// <summary>
        /// Chooses how one package is written. Non-RAM addresses and RAM packages in Single or
        /// SingleSafeLoad mode get a direct write frame with the safeload flag cleared. RAM
        /// packages in AutoSafeLoad mode go through SafeLoad, whose page results are not checked. A
        /// RAM package in any other mode is not written, yet true is still returned.
        /// </summary>
        public override bool Write(Package pack)
        {
            PreservedRegValues(pack);
            SetPackPartProtocol(pack);
            // The memory field decides whether the address is RAM, which selects the branch below.
            MemoryField m = spiSpecMap.GetMemoryField(pack.address);
            if (!m.IsRam)
            {
                WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                bool result = Flush();
                if (!result)
                {
                    return false;
                }
                return true;
            }
            // SingleSafeLoad is written here like Single, as a plain frame with no safeload flag.
            if (pack.mode == EnMode.Single || pack.mode == EnMode.SingleSafeLoad)
            {
                WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                bool result = Flush();
                if (!result)
                {
                    return false;
                }
            }
            // SafeLoad does its own flushing page by page; its outcome does not change the return
            // value.
            if (pack.mode == EnMode.AutoSafeLoad)
            {
                SafeLoad(pack);
            }
            return true;
        }

        /// <summary>
        /// Writes a batch. If any package is in SingleSafeLoad mode, every package is written
        /// singly. Otherwise the first package's mode decides for the whole batch: AutoSafeLoad
        /// sends one package per safeload word, split into pages of the safeload data register
        /// size.
        /// </summary>
        public override bool Write(Package[] packs)
        {
            // This is read before the empty-batch check, so the map has to be a SigmaSpiSpecMap
            // even when packs is empty.
            int pageSize = (int)(spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs.Size;
            if (packs.Length==0)
            {
                return true;
            }

            SetPackPartProtocol(packs);
            // A single SingleSafeLoad package anywhere in the batch switches the whole batch to
            // one write per package, even for packages in other modes.
            foreach (Package p in packs)
            {
                if (p.mode == EnMode.SingleSafeLoad)
                {
                    foreach (Package p1 in packs)
                    {
                        bool result = Write(p1);
                        if (!result)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            // In the paged path each package supplies one word, and its first BytesWrite value
            // bytes are copied into the page.
            if (packs[0].mode == EnMode.AutoSafeLoad)
            {
                // Example: pageSize 5 and 12 packages give totalpages 2 and remainingPacks 2, so
                // two full pages and a third page of 2 words go out, needing 3 address pairs.
                int totalpages = packs.Length / pageSize;
                if (totalpages < 1)
                {
                    // Asks for packs.Length address pairs, but only page 0's pair is read when
                    // everything fits in one page.
                    byte[] addresses = GetAddresses(packs[0], packs.Length, true);
                    bool result = WriteSafeLoad(0, packs.Length, 0, addresses, packs);
                    if (!result)
                    {
                        return false;
                    }
                }
                else
                {
                    int remainingPacks = packs.Length % pageSize;
                    // One address pair is made per page, including a partial last page. Each page
                    // after the first starts pageSize words further on from packs[0].address.
                    byte[] addresses = GetAddresses(packs[0], totalpages + (remainingPacks == 0 ? 0 : 1), true);

                    for (int i = 0; i < totalpages; i++)
                    {
                        bool result = WriteSafeLoad(i, pageSize, 0, addresses, packs);
                        if (!result)
                        {
                            return false;
                        }
                    }
                    // The partial last page starts at package index totalpages * pageSize, which
                    // WriteSafeLoad derives from pageNum.
                    if (remainingPacks > 0)
                    {
                        bool result = WriteSafeLoad(totalpages, remainingPacks, 0, addresses, packs);
                        if (!result)
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                // A batch in any other mode is written one package at a time
                foreach (Package p1 in packs)
                {
                    if (!Write(p1))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        //Collects the bytes of one page and writes it through the safeload registers
        protected virtual bool WriteSafeLoad(int pageNum, int numWordinPage, int zeroPadding, byte[] addresses, params Package[] packs)
        {
            // Both register blocks come from the map, so the map has to be a SigmaSpiSpecMap.
            MemoryField safeLoadDataRegs = (spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            MemoryField safeLoadAddressRegs = (spiSpecMap as SigmaSpiSpecMap).SafeLoadAddressRegs;
            int pageSize = (int)safeLoadDataRegs.Size;

            // The buffer is sized from the number of words actually sent in this page, not from
            // the full page size.
            byte[] dataBytes = new byte[numWordinPage * safeLoadDataRegs.BytesWrite];
            int dataIndex = 0;
            for (int i = 0; i < numWordinPage; i++)
                for (int j = 0; j < safeLoadDataRegs.BytesWrite; j++)
                {
                    // With a single package, the bytes come from one long value array indexed by
                    // word position: page 1, word 2, pageSize 5 and 4 bytes per word start at
                    // index (5 + 2) * 4 = 28. With several packages, package pageNum * pageSize +
                    // i gives the word, and its first bytes are used.
                    dataBytes[dataIndex] = (packs.Length == 1 ? packs[0].values[(pageNum * pageSize + i) * safeLoadDataRegs.BytesWrite + j] : (packs[pageNum * pageSize + i].values[j]));
                    dataIndex++;
                }
            // The data frame is queued before the address frame, and both leave in the single
            // Flush below.
            WriteData((ushort)safeLoadDataRegs.Start, dataBytes, dataIndex, true);

            BitVector32 wordCount = new BitVector32(numWordinPage);
            // Eight bytes for the safeload address registers: the page start address from
            // GetAddresses in bytes 2 and 3, most significant first, and the word count in bytes 6
            // and 7, high byte first. The remaining bytes are zero.
            byte[] addressBytes = new byte[8]{
                0,
                0,
                addresses[pageNum * 2],//MSB
                addresses[pageNum * 2 + 1],//LSB
                0,
                0,
                (byte)wordCount[byte1],
                (byte)wordCount[byte0]
            };
            // Only after this second frame is queued does one send carry both frames. The return
            // value reports whether that send could be started.
            WriteData((ushort)safeLoadAddressRegs.Start, addressBytes, 8, true);
            bool result = Flush();
            return result;
        }

        /// <summary>
        /// Starts an asynchronous read. The returned PackageReturn is always empty on success,
        /// because the data comes later through the read callback. Null means no map is set or the
        /// send failed. Addresses the map marks as unreadable throw.
        /// </summary>
        public override PackageReturn Read(Package pack)
        {
            bool ackState = true;
            SetPackPartProtocol(pack);
            MemoryField registerField = new MemoryField();
            // With no map, a read returns null before any frame is built.
            if (spiSpecMap != null)
	        {
                 registerField = spiSpecMap.GetMemoryField(pack.address);
            }
            else 
	        {
                return null;
	        }
            
            if (!registerField.IsReadable )
            {
                throw new Exception("Address not readable: "+registerField.Start.ToString());
            }

            // Both branches build the same read frame.
            if (registerField.IsRam)
            {
                ReadData((ushort)pack.address, pack.values.Length);
            }
            else
            {
                ReadData((ushort)pack.address, pack.values.Length);
            }
            // The package is queued before the send, so the reply finds it waiting, and taken off
            // the queue again when the send failed.
            pack.status = ComStatus.WaitingForReply;
            // The tick counter starts at 0; TimerElapsed increments it and expires the entry at
            // 100.
            ArrayList queueEntry = new ArrayList();
            queueEntry.Add(pack);
            queueEntry.Add(0);
            lock (_packQueue)
                _packQueue.Add(queueEntry);
            // Flush also posts the receive and starts the timeout timer, because the buffer now
            // begins with a read command.
            ackState = Flush();

            if (!ackState)
            {
                lock (_packQueue)
                    _packQueue.Remove(queueEntry);
                return null;
            }
            PackageReturn returnMessage = new PackageReturn();
            return returnMessage;
        }

        /// <summary>
        /// Reads each package with its own frame and Flush, so each gets a separate send and a
        /// separate receive. Unlike the single-package read, this neither calls SetPackPartProtocol
        /// nor sets status. The first failed send removes only that package's entry and returns
        /// null; earlier packages stay queued.
        /// </summary>
        public override PackageReturn Read(Package[] packs)
        {
            bool ackState = true;

            foreach (Package p1 in packs)
            {
                ReadData((ushort)p1.address, p1.values.Length);
                ArrayList queueEntry = new ArrayList();
                queueEntry.Add(p1);
                queueEntry.Add(0);
                lock (_packQueue)
                    _packQueue.Add(queueEntry);
                ackState = Flush();
                if (ackState == false)
                {
                    lock (_packQueue)
                        _packQueue.Remove(queueEntry);
                    return null;
                }
            }
            PackageReturn returnMessage = new PackageReturn();
            return returnMessage;
        }

        /// <summary>
        /// Processes packages in array order, a read or a write per package, each flushed on its
        /// own. A failed write returns null without touching the queue. Status is set to
        /// WaitingForReply only after every package succeeds, and that includes packages that were
        /// writes.
        /// </summary>
        public override PackageReturn ReadWrite(Package[] packs)
        {
            int size = 0;
            SetPackPartProtocol(packs);

            foreach (Package p1 in packs)
            {
                if (p1.read)
                {
                    ReadData((ushort)p1.address, p1.values.Length);
                    size += p1.values.Length;
                    ArrayList queueEntry = new ArrayList();
                    queueEntry.Add(p1);
                    queueEntry.Add(0);
                    lock (_packQueue)
                        _packQueue.Add(queueEntry);
                    bool result = Flush();
                    if (!result)
                    {
                        lock (_packQueue)
                            _packQueue.Remove(queueEntry);
                        return null;
                    }
                }
                else
                {
                    WriteData((ushort)p1.address, p1.values, p1.values.Length, false);
                    bool result = Flush();
                    if (!result)
                    {
                        return null;
                    }
                }
            }

            // Status is set only after the loop, so a read reply arriving earlier finds its
            // package still in its previous status.
            foreach (Package p in packs)
            {
                p.status = ComStatus.WaitingForReply;
            }

            PackageReturn withData = new PackageReturn();
            return withData;
        }

        /// <summary>
        /// Only stores the value; nothing in these methods uses it when sizing frames or receive
        /// buffers.
        /// </summary>
        public uint BufferSize
        {
            get { return buffersize; }
            set { buffersize = value; }
        }
        #endregion

        #region PrivateFunctions

        //Add data to the byte stream
        private void WriteData(ushort addr, byte[] data, int size, bool safeload)
        {
            // Appends one write frame of 14 header bytes plus size data bytes to databuffer
            // without sending it. Only the first size bytes of data are copied, and addresses
            // above 16 bits are cut to their low 16 bits by the ushort parameter.
            length = new BitVector32(size);
            address = new BitVector32((int)addr);
            byte driverPlacement = (byte)driverplacement;
            // The frame length field counts header and data: a 2-byte write gives 14 + 2 = 16.
            BitVector32 frameLength = new BitVector32(dataindex + size);

            // The safeload flag byte follows the command, so the receiver can tell
            // safeload-register writes from ordinary ones.
            databuffer.Add((byte)SPIWrite);
            if (safeload)
            {
                databuffer.Add((byte)SAFELOADBIT);
            }
            else
            {
                databuffer.Add((byte)NORMALBIT);
            }
            databuffer.Add(driverPlacement);
            // The frame length is sent big-endian, most significant byte first.
            databuffer.Add((byte)frameLength[b3]);
            databuffer.Add((byte)frameLength[b2]);
            databuffer.Add((byte)frameLength[b1]);
            databuffer.Add((byte)frameLength[b0]);
            databuffer.Add((byte)_chipAddress);
            databuffer.Add((byte)length[b3]);
            databuffer.Add((byte)length[b2]);
            databuffer.Add((byte)length[b1]);
            databuffer.Add((byte)length[b0]);
            // The register address takes two bytes, high byte first, and the payload follows at
            // offset dataindex.
            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);
            for (int i = 0; i < size; i++)
            {
                databuffer.Add(data[i]);
            }
        }

        /// <summary>
        /// Appends a 14-byte read request. The frame length field always says 14 because the
        /// request carries no payload. The count at offsets 6 to 9 is what Flush reads back to size
        /// the receive.
        /// </summary>
        private void ReadData(ushort addr, int size)
        {
            length = new BitVector32(size);
            address = new BitVector32((int)addr);
            BitVector32 frameLength = new BitVector32(dataindex);

            databuffer.Add((byte)SPIRead);
            databuffer.Add((byte)frameLength[b3]);
            databuffer.Add((byte)frameLength[b2]);
            databuffer.Add((byte)frameLength[b1]);
            databuffer.Add((byte)frameLength[b0]);
            databuffer.Add((byte)_chipAddress);
            databuffer.Add((byte)length[b3]);
            databuffer.Add((byte)length[b2]);
            databuffer.Add((byte)length[b1]);
            databuffer.Add((byte)length[b0]);
            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);
            // These two zeros pad the read request to dataindex bytes, since it has no flag or
            // placement bytes after the command.
            databuffer.Add((byte)0);
            databuffer.Add((byte)0);
        }

        /// <summary>
        /// Splits one package's value bytes into safeload pages. The word width comes from
        /// parameter RAM or, on a SpiSpecMap1940, from its target RAM. Any other address returns
        /// without writing, and page write results are ignored.
        /// </summary>
        private void SafeLoad(Package pack)
        {
            SigmaSpiSpecMap spimap = (spiSpecMap as SigmaSpiSpecMap);
            MemoryField safeLoadDataRegs = spimap.SafeLoadDataRegs;
            int maxSafeloadSize = (int)safeLoadDataRegs.Size;

            SetPackPartProtocol(pack);
            MemoryField registerField = spiSpecMap.GetMemoryField(pack.address);
            // These defaults match the parameter RAM branch below and are used when the address is
            // in parameter RAM.
            int installedDataWordBytes = spimap.ParameterRam.BytesWrite;
            int installedDataAddBytes = safeLoadDataRegs.BytesWrite - spimap.ParameterRam.BytesWrite;
            MemoryField targetRam;  

            if (spimap.ParameterRam.Contain(pack.address))
            {
                 installedDataWordBytes = spimap.ParameterRam.BytesWrite;
                 installedDataAddBytes = safeLoadDataRegs.BytesWrite - spimap.ParameterRam.BytesWrite;
	        }
            else if(spiSpecMap is SpiSpecMap1940)
            {
                // An address outside this target RAM is dropped here with no error.
                targetRam = (spiSpecMap as SpiSpecMap1940).TargetRam;
                 if(targetRam.Contain(pack.address)){
                     installedDataWordBytes = targetRam.BytesWrite;
                     installedDataAddBytes = safeLoadDataRegs.BytesWrite - targetRam.BytesWrite;
                }
                else{
                    return;
                }
            }
            else
            {
                return;
            }
            // Example: a safeload size of 5 words and 4-byte words give 20 bytes per page. 28
            // value bytes then make totalpages 1 and remainder 8, so a 5-word page and a 2-word
            // page are written.
            int singleSafeloadMaxBytes = maxSafeloadSize * installedDataWordBytes;
            int totalpages = pack.values.Length / singleSafeloadMaxBytes;
            if (totalpages < 1)//if Pack size is smaller than the size of single Safeload
            {
                // Example: 12 value bytes with 4-byte words give 3 words in a single page.
                // Trailing bytes that do not fill a word are dropped.
                int newLength = pack.values.Length / installedDataWordBytes;
                byte[] addresses = GetAddresses(pack, newLength, true);
                WriteSafeLoad(0, newLength, 0, addresses, pack);
            }
            else
            {
                int remainder = pack.values.Length % singleSafeloadMaxBytes;
                byte[] addresses = GetAddresses(pack, totalpages + (remainder == 0 ? 0 : 1), true);

                for (int i = 0; i < totalpages; i++)
                {
                    WriteSafeLoad(i, maxSafeloadSize, installedDataAddBytes, addresses, pack);
                }
                if (remainder > 0)
                {
                    // The remainder is converted from bytes to words for the last, partial page.
                    WriteSafeLoad(totalpages, remainder / installedDataWordBytes, installedDataAddBytes, addresses, pack);
                }
            }

        }

        /// <summary>
        /// Queues and sends a 2-byte write to the fixed DIRECTACCESS register: one byte pair when
        /// OnOff is true, another when false. The result of the send is not checked.
        /// </summary>
        public override void Halt(bool OnOff)
        {
            if (OnOff)
            { 
                // Any frames already waiting in databuffer go out in the same send as this one.
                int adr = DIRECTACCESS;
                byte[] halt = new byte[2] { 0x11, 0xc0 };
                WriteData((ushort)adr, halt, 2, false);
            }
            else
            {
                int adr = DIRECTACCESS;
                byte[] halt = new byte[2] { 0x02, 0x00 };
                WriteData((ushort)adr, halt, 2, false);
            }
            Flush();
        }
        //generate the address for safeload as it is shared among all the drivers
        protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
        {
            // The page addresses start at the package address.
            int addr = (int)pack.address;
            MemoryField dataregs = (spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;

            // Two bytes per page, most significant first. Example: address 0x0100 with a data
            // register size of 5 gives 01 00, then 01 05, then 01 0A.
            byte[] addresses = new byte[2*Pages];
            pageaddress = new BitVector32(addr);
            for (int i = 0; i < addresses.Length; i = i + 2)//32 bit register so much increment by 2
            {
                // After each pair, the next page start is found by adding the data register size
                // and storing only the 15 bits under all.
                addresses[i] = (byte)pageaddress[msb];
                addresses[i + 1] = (byte)pageaddress[lsb];//low byte
                (pageaddress[all]) = (pageaddress.Data) + (int)dataregs.Size;
            }
            return addresses;
        }

        /// <summary>
        /// Sends everything in databuffer as one asynchronous send and always empties the buffer.
        /// False means the buffer was empty, the socket was missing or disconnected, or starting
        /// the send or receive threw. True means only that the operation was started, not that it
        /// completed.
        /// </summary>
        private bool Flush()
        {
            // An empty buffer counts as failure, so callers that flush without queuing a frame see
            // false.
            if (databuffer.Count == 0)
            {
                return false;
            }
            byte[] datatosend = new byte[databuffer.Count];
            for (int i = 0; i < databuffer.Count; i++)
            {
                datatosend[i] = (byte)databuffer[i];
            }
            StateObject so;
            // The byte array is built before the connection check; with no connected socket the
            // queued frames are thrown away.
            if(m_socWorker != null && m_socWorker.Connected)
            {
                try{
                    so = new StateObject();
                    so.workSocket = m_socWorker;
                    m_socWorker.BeginSend(datatosend, 0, datatosend.Length, SocketFlags.None,
                        new AsyncCallback(SendCallback), so);
                }
                catch{ 
                    databuffer.Clear();
                    return false;
                }
                
            }
            else
            {
                databuffer.Clear();
                return false;
            }
            // Only the first frame in the buffer is checked. A receive is posted only when the
            // buffer starts with a read command, and its count decides how many bytes are
            // expected.
            if ((byte)databuffer[0] == SPIRead)
            {
                int size;
                try
                {
                    // Offsets 6 to 9 of a read frame hold the requested byte count, high byte
                    // first; a 4-byte read expects 4 + 14 = 18 bytes back.
                    size = datatosend[9] | datatosend[8] << 8 | datatosend[7] << 16 | datatosend[6] << 24;
                    so = new StateObject();
                    so.workSocket = m_socWorker;
                    // The receive is posted after the send; the caller queued the package before,
                    // so the reply is matched against _packQueue when it arrives.
                    m_socWorker.BeginReceive(so.buffer, 0, size + dataindex, SocketFlags.None,
                                            new AsyncCallback(ReceiveCallBack), so);
                    // The timer runs while packages are pending; RemoveFromPackQueue stops it
                    // once the queue empties.
                    _timer.Start();
                }
                catch
                {
                    databuffer.Clear();
                    return false;
                }
            }
            // The send has already been started with its own copy of the bytes, so clearing here
            // does not affect it.
            databuffer.Clear();
            return true;
        }

        /// <summary>
        /// Completes a send. Errors are swallowed, so a send failure after BeginSend is never
        /// reported to the caller.
        /// </summary>
        private void SendCallback(IAsyncResult ar) 
        {
            try
            {
                // Retrieve the socket from the state object.
                StateObject so = (StateObject)ar.AsyncState;
                Socket server = so.workSocket;
                server.EndSend(ar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles one read reply. The 16-bit address at offsets 10 and 11 finds the oldest queued
        /// package with that address. Its data is decoded, and the read callback receives the
        /// package and result. Any exception reports null and null to the callback.
        /// </summary>
        private void ReceiveCallBack(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;
                int bytesReceived = client.EndReceive(ar);
                byte[] rxBuffer = state.buffer;
                UInt16 rxaddress;
                byte[] rxAddressBytes = new byte[2];
                // Both branches build the same value, rxBuffer[10] * 256 + rxBuffer[11], putting
                // the bytes in whatever order BitConverter needs on this machine.
                if (BitConverter.IsLittleEndian)
                {
                    rxAddressBytes = new byte[2] { rxBuffer[11], rxBuffer[10] };
                    rxaddress = BitConverter.ToUInt16(rxAddressBytes, 0);
                }
                else
                {
                    rxAddressBytes = new byte[2] { rxBuffer[10], rxBuffer[11] };
                    rxaddress = BitConverter.ToUInt16(rxAddressBytes, 0);
                }
                Package tmpPackage = null;
                // A reply whose address matches no queued package is dropped, and no callback
                // runs.
                lock (_packQueue)
                {
                    for (int i = 0; i < _packQueue.Count; i++)
                    {
                        if (((_packQueue[i] as ArrayList)[0] as Package).address == rxaddress)
                        {
                            tmpPackage = (Package)(_packQueue[i] as ArrayList)[0];
                            RemoveFromPackQueue(i);
                            break;
                        }
                    }
                }
                if (tmpPackage != null)
                {
                    PackageReturn readResult = new PackageReturn();
                    readResult.Name = tmpPackage.parameterName;
                    // The payload is the received bytes after the 14-byte header. A reply shorter
                    // than the header makes this length negative, and the handler then reports
                    // nulls.
                    byte[] data = new byte[bytesReceived - dataindex];
                    // Data is taken only when the first reply byte is 11. For any other value the
                    // callback still fires with a result that has only Name set.
                    if (rxBuffer[0] == 11)
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i] = rxBuffer[i + dataindex];
                        }
                        // A zero at offset 12 is treated as acknowledgement; anything else shows
                        // the error box and leaves the result without data.
                        if (rxBuffer[12] == 0)
                        {
                            // A FixInt32Package gets its bytes converted and returns a single
                            // truncated double. Other packages return the raw bytes as both
                            // ReturnData and ReturnBytes.
                            if (tmpPackage.GetType() == typeof(FixInt32Package))
                            {
                                (tmpPackage as FixInt32Package).Values = data;
                                readResult.ReturnData = new double[1];
                                readResult.ReturnData.SetValue((tmpPackage as FixInt32Package).TruncatedValue, 0);
                                readResult.ReturnBytes = data;
                                readResult.ReadAddress = rxaddress;
                            }
                            else
                            {
                                tmpPackage.values = data;
                                readResult.ReturnData = data;
                                readResult.ReturnBytes = data;
                                readResult.ReadAddress = rxaddress;
                            }


                        }
                        else
                        {
                            // This message box is shown from the socket callback thread.
                            SigmaMessageBox.Show("Nack received", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    // The delegate is copied to a local first, so a handler added between the null
                    // check and the call cannot cause a null call.
                    AsyncReadHandler readCallback = _asyncReadCallback;
                    if (null != readCallback)
                    {
                        readCallback(this, new AsyncReadArgs(tmpPackage, readResult));
                    }

                }
            }
            catch (Exception)
            {
                // This null, null notification is also sent when the failure happened inside a
                // caller's own read handler.
                AsyncReadHandler readCallback = _asyncReadCallback;
                if (null != readCallback)
                {
                    readCallback(this, new AsyncReadArgs(null, null));
                }
            }

        }

        /// <summary>
        /// Adds a 2-byte delay command to databuffer. It has no header or length and goes out with
        /// the next Flush.
        /// </summary>
        private void WriteWait(byte microseconds)
        {
            databuffer.Add((byte)DELAY);
            databuffer.Add(microseconds);
        }

        public void Close()
        {
        }

        /// <summary>
        /// Copies input from startindex up to, but not including, stopindex; a stop index below the
        /// start throws when the array is created.
        /// </summary>
        private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {
            byte[] output = new byte[stopindex - startindex];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = (byte)(input[startindex + i]);
            }
            return output;
        }

        #endregion

        #region IAsyncRead Members

        /// <summary>
        /// Handlers are added and never removed here; each one registered gets every read result
        /// and timeout.
        /// </summary>
        public void RegisterAsyncReadCallback(AsyncReadHandler handler)
        {
            _asyncReadCallback += handler;
        }

        #endregion
        /// <summary>
        /// Runs about every 100 ms while reads are pending. It ages every queued read by one tick
        /// and expires those reaching 100, reporting them with a null result. The lock is held
        /// while handlers run, so a handler that waits on another thread using the queue can
        /// deadlock.
        /// </summary>
        public void TimerElapsed(object sender, ElapsedEventArgs args)
        {
            lock (_packQueue)
            {
                foreach (ArrayList pack in _packQueue)
                {
                    pack[1] = (int)pack[1] + 1;
                }

                for (int i = 0; i < _packQueue.Count; i++)
                {
                    // A count of exactly 100 expires the entry. Every tick adds one, so an entry
                    // reaches 100 on its hundredth tick.
                    if ((int)(_packQueue[i] as ArrayList)[1] == 100)
                    {
                        Package tmpPackage = (Package)(_packQueue[i] as ArrayList)[0];
                        RemoveFromPackQueue(i);
                        // Stepping back keeps the next entry, which has just moved into slot i,
                        // from being skipped.
                        i--;
                        AsyncReadHandler readCallback = _asyncReadCallback;
                        if (null != readCallback)
                        {
                            readCallback(this, new AsyncReadArgs(tmpPackage,null));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callers must already hold the _packQueue lock; both callers do. Stopping the timer when
        /// the queue empties stops the ageing until the next read restarts it.
        /// </summary>
        private void RemoveFromPackQueue(int index)
        {
            _packQueue.RemoveAt(index);
            if (_packQueue.Count == 0)
            {
                _timer.Stop();
            }
        }
    }

}
