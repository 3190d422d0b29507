/*
 * Drives an ADAU1467 evaluation board over a TCP socket. Register writes and reads are encoded as
 * binary command frames, collected in the shared databuffer, and sent in one asynchronous
 * BeginSend by Flush. Writes go either directly to the target address or, in mode 1, through the
 * safeload data and address registers in page-sized chunks. Each read is queued with an age
 * counter before it is sent; ReceiveCallBack matches the reply to the queued pack by address and
 * passes it to the registered async read handlers. A 100 ms timer expires reads left unanswered.
 * ProtocolInit must have set the register map, and SocWorker must be connected, before any read or
 * write.
 */
#region DortaTor

namespace TCPIP
{
    #region using

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Timers;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using System.Linq;

    using Analog.BaseLib;
    using Analog.BaseLib.IC;
    using Analog.BaseLib.Channel;
    using Analog.Logging;
    using Analog.BaseLib.Common;
    using Analog.Data;
    using Analog.FixInt;

    #endregion //using

    /// <summary>
    ///  HW Driver template.
    /// </summary>
    [PCprotocol("TCPIP")]
    [PartProtocol("I2C")]
    [PartNumber("ADAU1467")]
    public partial class ADAU1467EB_TCPIP : BaseHWdriver, ITCPIP, IAsyncRead
    {
        #region class definition

        /// <summary>
        /// Set by ReOrderPacks when a batch holds both lower-memory and upper-memory packs.
        /// WriteSafeLoad resets it and then writes the two groups separately.
        /// </summary>
        bool _isBetweenTwoPages = false;
        /// <summary>
        /// The lower-memory and upper-memory packs from the most recent ReOrderPacks call, each
        /// sorted by address. WriteSafeLoad reads them right after that call.
        /// </summary>
        List<Package> page0Packs, page1Packs;

        /// <summary>
        /// The pending-read timer ticks every 100 ms, so the 100-tick expiry in TimerElapsed is
        /// about ten seconds.
        /// </summary>
        public ADAU1467EB_TCPIP()
        {
            _packQueue = new ArrayList();
            _timer = new System.Timers.Timer();
            databuffer = new ArrayList();
            port = 8086;
            buffersize = 1500;
            _timer.Elapsed += TimerElapsed;
            _timer.Interval = 100;
        }

        /// <summary>
        /// The socket that Flush sends on and receives from. It must be assigned and connected
        /// first, or every Flush fails.
        /// </summary>
        public Socket SocWorker
        {
            get { return m_socWorker; }
            set { m_socWorker = value; }
        }

        /// <summary>
        /// reg must be a SigmaRegisters; otherwise the as-cast gives null and reading SpiMap
        /// throws.
        /// </summary>
        public override void ProtocolInit(RegisterGroup reg)
        {
            this.spiSpecMap = (reg as SigmaRegisters).SpiMap;
        }

        public override bool DoCommunicationInit()
        {
            return false;
        }

        /// <summary>
        /// Mode 1 goes through SafeLoad. In the RAM branch only modes 0 and 3 are written directly;
        /// in the other branch every mode but 1 is. Each direct write is one frame and one Flush.
        /// </summary>
        public override bool Write(Package pack)
        {
            PreservedRegValues(pack);
            SetPackPartProtocol(pack);
            MemoryField reg = new MemoryField();
            if (reg.IsRam)
            {
                if (pack.mode == 0 || pack.mode == 3)
                {
                    WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                    if (!Flush())
                        return false;
                }
                if (pack.mode == 1)
                {
                    if (!SafeLoad(pack))
                        return false;
                }
            }
            else
            {
                if (pack.mode == 1)
                {
                    if (!SafeLoad(pack))
                        return false;
                }
                else
                {
                    WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                    if (!Flush())
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A mode-3 pack anywhere in the batch sends the whole batch through the single-pack Write.
        /// Otherwise, a mode-1 first pack makes the whole batch go by safeload, one word per pack.
        /// </summary>
        public override bool Write(Package[] packs)
        {
            // Number of words one safeload transfer carries, so packs are grouped into pages of
            // this many.
            int pageSize = (int)((SigmaSpiSpecMap)this.spiSpecMap).SafeLoadDataRegs.Size;
            SetPackPartProtocol(packs);
            #region Write in normal mode and no safe load
            foreach (Package pack in packs)
            {
                switch (pack.mode)
                {
                    case 3:
                        foreach (Package p in packs)
                        {
                            if (!Write(p))
                                return false;
                        }
                        return true;
                }
            }
            if (packs[0].mode == 1)
            {
                // Example with pageSize 5 and 12 packs: numPages is 2 and remainingPacks is 2, so
                // three pages are written as (0,5), (1,5) and (2,2).
                int numPages = packs.Length / pageSize;
                byte[] addresses;
                if (numPages < 1)
                {

                    addresses = GetAddresses(packs[0], packs.Length, true);
                    if (!WriteSafeLoad(0, packs.Length, 0, addresses, packs))
                        return false;
                }
                else
                {
                    int remainingPacks = packs.Length % pageSize;
                    addresses = GetAddresses(packs[0], numPages + (remainingPacks == 0 ? 0 : 1), true);
                    for (int k = 0; k < numPages; k++)
                    {
                        if (!WriteSafeLoad(k, pageSize, 0, addresses, packs))
                            return false;
                    }

                    if (remainingPacks > 0)
                    {
                        if (!WriteSafeLoad(numPages, remainingPacks, 0, addresses, packs))
                            return false;
                    }
                }
            }
            else
            {
                // A batch in any other mode is written one pack at a time.
                foreach (Package p in packs)
                {
                    if (!Write(p))
                        return false;
                }
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Writes one page of words into the safeload data registers, then the 12-byte address
        /// block, and sends both in a single Flush. With one pack, the words are cut from that
        /// pack's values by pageNum. With several packs, each pack gives one word.
        /// </summary>
        protected virtual bool WriteSafeLoad(int pageNum, int numWordinPage, int zeroPadding, byte[] addresses, params Package[] packs)
        {
            _isBetweenTwoPages = false;
            packs = ReOrderPacks(packs);
            // A batch of one-word packs writes only this page's packs, from the address of the first.
            if (packs.Length > 1)
            {
                _isBetweenTwoPages = false;
                // The batch is sorted (lower memory first, then by address), the page's slice is
                // taken and sorted again. The target address becomes the first pack of the slice,
                // and pageNum is reset to 0 because the slice now starts at index 0.
                packs = ReOrderPacks(packs.Skip(pageNum * (int)(this.spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs.Size).Take(numWordinPage).ToArray());
                addresses = UpdateAddress(packs[0]);
                pageNum = 0;
            }
            // A slice that mixes lower and upper memory is split into two transfers, each with its
            // own start address. The result is true only if both succeed.
            if (_isBetweenTwoPages)
            {
                addresses = UpdateAddress(page0Packs[0]);
                bool res1 = WriteSpecialSafeload(pageNum, page0Packs.Count, zeroPadding, addresses, page0Packs.ToArray());
                addresses = UpdateAddress(page1Packs[0]);
                bool res2 = WriteSpecialSafeload(pageNum, page1Packs.Count, zeroPadding, addresses, page1Packs.ToArray());
                return res1 == res2 ? res1 : false;
            }

            #region Write data
            MemoryField dreg = (this.spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            MemoryField areg = (this.spiSpecMap as SigmaSpiSpecMap).SafeLoadAddressRegs;
            int pageSize = (int)dreg.Size;
            // Example: pageSize 5, BytesWrite 4, one pack, pageNum 1. Word i=0 takes
            // values[20..23], and the buffer holds numWordinPage*4 bytes.
            byte[] buffer = new byte[numWordinPage * dreg.BytesWrite];
            int indx = 0;
            for (int i = 0; i < numWordinPage; i++)
            {
                for (int j = 0; j < dreg.BytesWrite; j++)
                {
                    buffer[indx] = (packs.Length == 1 ? packs[0].values[(pageNum * pageSize + i) * dreg.BytesWrite + j] : packs[pageNum * pageSize + i].values[j]);
                    indx++;
                }
            }
            WriteData((ushort)dreg.Start, buffer, indx, true);
            #endregion
            #region Write address
            // Bytes 2-3 carry the target address taken from addresses. The word count goes in
            // bytes 6-7 for lower memory and in bytes 10-11 otherwise; every other byte is zero.
            byte[] address = new byte[12];
            BitVector32 wordCount = new BitVector32(numWordinPage);
            address[0] = 0;
            address[1] = 0;
            address[2] = addresses[pageNum * 2];
            address[3] = addresses[pageNum * 2 + 1];

            if ((packs[0].Is_Lower_Memory))
            {
                address[4] = 0;
                address[5] = 0;
                address[6] = (byte)wordCount[byte1];
                address[7] = (byte)wordCount[byte0];
                address[8] = 0;
                address[9] = 0;
                address[10] = 0;
                address[11] = 0;
            }
            else
            {
                address[4] = 0;
                address[5] = 0;
                address[6] = 0;
                address[7] = 0;
                address[8] = 0;
                address[9] = 0;
                address[10] = (byte)wordCount[byte1];
                address[11] = (byte)wordCount[byte0];
            }
            // Both frames sit in databuffer at this point, so the data frame always goes out ahead
            // of the address block in one send.
            WriteData((ushort)areg.Start, address, 12, true);
            return Flush();
            #endregion
        }

        /// <summary>
        /// Same encoding as the write part of WriteSafeLoad, but without any reordering or
        /// splitting. It is called once for each memory group of a mixed page.
        /// </summary>
        private bool WriteSpecialSafeload(int pageNum, int numWordinPage, int zeroPadding, byte[] addresses, params Package[] packs)
        {
            #region Write data
            MemoryField dreg = (this.spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            MemoryField areg = (this.spiSpecMap as SigmaSpiSpecMap).SafeLoadAddressRegs;
            int pageSize = (int)dreg.Size;
            byte[] buffer = new byte[numWordinPage * dreg.BytesWrite];
            int indx = 0;
            for (int i = 0; i < numWordinPage; i++)
            {
                for (int j = 0; j < dreg.BytesWrite; j++)
                {
                    buffer[indx] = (packs.Length == 1 ? packs[0].values[(pageNum * pageSize + i) * dreg.BytesWrite + j] : packs[pageNum * pageSize + i].values[j]);
                    indx++;
                }
            }
            WriteData((ushort)dreg.Start, buffer, indx, true);
            #endregion
            #region Write address
            byte[] address = new byte[12];
            BitVector32 wordCount = new BitVector32(numWordinPage);
            address[0] = 0;
            address[1] = 0;
            address[2] = addresses[pageNum * 2];
            address[3] = addresses[pageNum * 2 + 1];

            if ((packs[0].Is_Lower_Memory))
            {
                address[4] = 0;
                address[5] = 0;
                address[6] = (byte)wordCount[byte1];
                address[7] = (byte)wordCount[byte0];
                address[8] = 0;
                address[9] = 0;
                address[10] = 0;
                address[11] = 0;
            }
            else
            {
                address[4] = 0;
                address[5] = 0;
                address[6] = 0;
                address[7] = 0;
                address[8] = 0;
                address[9] = 0;
                address[10] = (byte)wordCount[byte1];
                address[11] = (byte)wordCount[byte0];
            }
            WriteData((ushort)areg.Start, address, 12, true);
            return Flush();
            #endregion
        }


        /// <summary>
        /// Returns null when no register map is set or the send fails. On success it returns an
        /// empty PackageReturn, and the data comes later through the async read handlers.
        /// </summary>
        public override PackageReturn Read(Package pack)
        {
            MemoryField regInfo;
            SetPackPartProtocol(pack);

            regInfo = new MemoryField();
            if (spiSpecMap != null)
            {
                regInfo = spiSpecMap.GetMemoryField(pack.address);
            }
            else
            {
                return null;
            }

            // Both branches below send the same read frame.
            if (!regInfo.IsReadable)
                throw new Exception("Error - trying to read non readable reg " + regInfo.Start.ToString());
            if (regInfo.IsRam)
                ReadData((ushort)pack.address, pack.values.Length);
            else
                ReadData((ushort)pack.address, pack.values.Length);
            // Status is set to Success before anything is sent, and it stays set even if Flush
            // fails.
            pack.status = ComStatus.Success;
            ArrayList queueEntry = new ArrayList();
            queueEntry.Add(pack);
            queueEntry.Add(0);
            // Each pending read is queued as [pack, age in timer ticks], before it is sent. The
            // data arrives later through the async read callback, not in the returned
            // PackageReturn.
            lock (_packQueue)
                _packQueue.Add(queueEntry);
            bool sendOk = Flush();
            if (sendOk)
                return new PackageReturn();
            // A read whose send failed is taken off the queue again.
            lock (_packQueue)
                _packQueue.Remove(queueEntry);
            return null;
        }

        /// <summary>
        /// Each pack gets its own frame and Flush. At the first failed send it returns null, while
        /// earlier reads stay queued and can still be answered.
        /// </summary>
        public override PackageReturn Read(Package[] packs)
        {
            foreach (Package pack in packs)
            {
                ReadData((ushort)pack.address, pack.values.Length);
                ArrayList queueEntry = new ArrayList();
                queueEntry.Add(pack);
                queueEntry.Add(0);
                lock (_packQueue)
                    _packQueue.Add(queueEntry);
                if (!Flush())
                {
                    lock (_packQueue)
                        _packQueue.Remove(queueEntry);
                    return null;
                }
            }
            return new PackageReturn();
        }

        /// <summary>
        /// Packs are handled in order: reads are queued and sent, writes are sent directly, each
        /// with its own Flush. Statuses become Success only if every send started.
        /// </summary>
        public override PackageReturn ReadWrite(Package[] packs)
        {
            SetPackPartProtocol(packs);
            int totalLength = 0;
            foreach (Package pack in packs)
            {
                if (pack.read)
                {
                    ArrayList queueEntry;
                    ReadData((ushort)pack.address, pack.values.Length);
                    totalLength += pack.values.Length;
                    queueEntry = new ArrayList();
                    queueEntry.Add(pack);
                    queueEntry.Add(0);
                    lock (_packQueue)
                        _packQueue.Add(queueEntry);
                    if (!Flush())
                    {
                        lock (_packQueue)
                            _packQueue.Remove(queueEntry);
                        return null;
                    }
                }
                else
                {
                    WriteData((ushort)pack.address, pack.values, pack.values.Length, false);
                    if (!Flush())
                    {
                        return null;
                    }
                }
            }
            foreach (Package pack in packs)
                pack.status = ComStatus.Success;
            return new PackageReturn();
        }

        uint buffersize;

        public uint BufferSize
        {
            get { return buffersize; }
            set { buffersize = value; }
        }

        /// <summary>
        /// Appends a write frame with a 14-byte header: command 9, safeload flag, driver ID, 4-byte
        /// frame length, chip address, 4-byte data length, 2-byte register address, then the data.
        /// Example: size 2 gives frame length 16. Nothing is sent until Flush.
        /// </summary>
        void WriteData(ushort addr, byte[] data, int size, bool safeload)
        {
            length = new BitVector32(size);
            address = new BitVector32(addr);
            byte driverId = (byte)(driverplacement);
            BitVector32 frameLength = new BitVector32(14 + size);
            databuffer.Add((byte)9); //Code in Test Protocol.
            if (safeload)
                databuffer.Add((byte)0x1);
            else
                databuffer.Add((byte)0x0);
            databuffer.Add(driverId);   //Specify the selected NORM testboard.
            databuffer.Add((byte)frameLength[b3]);
            databuffer.Add((byte)frameLength[b2]);
            databuffer.Add((byte)frameLength[b1]);
            databuffer.Add((byte)frameLength[b0]);
            databuffer.Add((byte)(_chipAddress));
            databuffer.Add((byte)length[b3]);
            databuffer.Add((byte)length[b2]);
            databuffer.Add((byte)length[b1]);
            databuffer.Add((byte)length[b0]);
            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);
            for (int i = 0; i < size; i++)
                databuffer.Add((byte)data[i]);
        }

        /// <summary>
        /// Appends a 14-byte read request: command 10, frame length 14, chip address, 4-byte
        /// length, 2-byte address, and two zero bytes. Flush reads the length back from bytes 6-9
        /// to size the reply.
        /// </summary>
        void ReadData(ushort addr, int size)
        {
            length = new BitVector32(size);
            address = new BitVector32(addr);
            BitVector32 frameLength = new BitVector32(14);
            databuffer.Add((byte)10); //Code in Test Protocol.					
            databuffer.Add((byte)frameLength[b3]);
            databuffer.Add((byte)frameLength[b2]);
            databuffer.Add((byte)frameLength[b1]);
            databuffer.Add((byte)frameLength[b0]);
            databuffer.Add((byte)(_chipAddress));
            databuffer.Add((byte)length[b3]);
            databuffer.Add((byte)length[b2]);
            databuffer.Add((byte)length[b1]);
            databuffer.Add((byte)length[b0]);
            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);
            databuffer.Add((byte)0);
            databuffer.Add((byte)0);
        }

        /// <summary>
        /// Splits one pack's values into safeload pages of pageSize words each. Only addresses
        /// inside parameter RAM are accepted; any other address returns false and writes nothing.
        /// </summary>
        bool SafeLoad(Package pack)
        {
            MemoryField param = (this.spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            int pageSize = (int)param.Size;
            byte[] addresses;
            int wordBytes, numBytesinGlobalPacks, pageBytes, numPages, numSafeLoad, remainingBytes;
            SetPackPartProtocol(pack);
            MemoryField mem = spiSpecMap.GetMemoryField(pack.address);
            if (this.spiSpecMap.ParameterRam.Contain((uint)pack.address))
            {
                wordBytes = this.spiSpecMap.ParameterRam.BytesWrite;
                numBytesinGlobalPacks = param.BytesWrite - this.spiSpecMap.ParameterRam.BytesWrite;
            }
            else
                return false;

            // Example: pageSize 5, wordBytes 4, 48 value bytes. pageBytes is 20, numPages 2 and
            // remainingBytes 8, so the pages written are (0,5), (1,5) and (2,2).
            pageBytes = pageSize * wordBytes;
            numPages = pack.values.Length / pageBytes;
            if (numPages < 1)
            {
                // Fewer bytes than one page: all words go in a single transfer at page 0.
                addresses = GetAddresses(pack, pack.values.Length / wordBytes, true);
                if (!WriteSafeLoad(0, pack.values.Length / wordBytes, 0, addresses, pack))
                    return false;
            }
            else
            {
                remainingBytes = pack.values.Length % pageBytes;
                addresses = GetAddresses(pack, numPages + (remainingBytes == 0 ? 0 : 1), true);
                for (int k = 0; k < numPages; k++)
                {
                    if (!WriteSafeLoad(k, pageSize, numBytesinGlobalPacks, addresses, pack))
                        return false;
                }
                if (remainingBytes > 0)
                {
                    if (!WriteSafeLoad(numPages, remainingBytes / wordBytes, numBytesinGlobalPacks, addresses, pack))
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Writes one two-byte value to register 0x1052, a different value for on and off. Whether
        /// the send started is not reported.
        /// </summary>
        public override void Halt(bool OnOff)
        {

            if (OnOff)
                WriteData(0x1052, new byte[2] { 0x11, 0xC0 }, 0x2, false);
            else
                WriteData(0x1052, new byte[2] { 0x2, 0x0 }, 0x2, false);
            Flush();
        }

        /// <summary>
        /// Builds two bytes per page (the msb then lsb section of the address), advancing the
        /// address by the safeload page size each time. Example: address 0x100, Size 5, 3 pages
        /// gives 0x100, 0x105 and 0x10A. This overwrites the shared pageaddress field.
        /// </summary>
        protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
        {
            int addr = (int)pack.address;
            MemoryField param = (this.spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            byte[] pageAddresses = new byte[2 * Pages];
            pageaddress = new BitVector32(addr);
            for (int k = 0; k < pageAddresses.Length; k += 2)
            {
                pageAddresses[k] = (byte)pageaddress[msb];
                pageAddresses[k + 1] = (byte)pageaddress[lsb];
                pageaddress[all] = pageaddress.Data + (int)param.Size;
            }
            return pageAddresses;
        }

        /// <summary>
        /// Sends everything in databuffer as one frame and clears the buffer, whether or not the
        /// send succeeds. True only means the asynchronous send, and for reads the receive, were
        /// started.
        /// </summary>
        bool Flush()
        {
            // An empty buffer counts as a failure, with nothing sent.
            if (databuffer.Count == 0)
                return false;
            var frame = new byte[databuffer.Count];
            for (int i = 0; i < databuffer.Count; i++)
                frame[i] = (byte)databuffer[i];
            if (m_socWorker.Connected)
            {
                try
                {
                    StateObject so = new StateObject();
                    so.workSocket = m_socWorker;
                    m_socWorker.BeginSend(frame, 0, frame.Length, SocketFlags.None, new AsyncCallback(SendCallback), so);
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
            // Only the first byte of the buffer is checked, so a reply receive is started only
            // when the buffer begins with a read request.
            byte readCommand = 0x0A;
            if ((byte)databuffer[0] == readCommand)
            {
                try
                {
                    // The requested length is big-endian in bytes 6-9. The receive asks for that
                    // many bytes plus the 14-byte reply header.
                    int replyLength = frame[9] | frame[8] << 8 | frame[7] << 16 | frame[6] << 24;
                    StateObject so = new StateObject();
                    so.workSocket = m_socWorker;
                    m_socWorker.BeginReceive(so.buffer, 0, replyLength + 14, SocketFlags.None, new AsyncCallback(ReceiveCallBack), so);

                    // Callers add the pending read to _packQueue before Flush, so the timeout
                    // timer runs from here until the queue empties.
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
        /// Completes the asynchronous send. Send errors are swallowed, so the caller has no way to
        /// see them.
        /// </summary>
        void SendCallback(IAsyncResult ar)
        {
            try
            {
                StateObject so = (StateObject)ar.AsyncState;
                int bytesSent = so.workSocket.EndSend(ar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs when a reply arrives. Bytes 10-11 hold the big-endian start address, which is used
        /// to find the first queued pack with that address. A reply that matches no queued pack is
        /// dropped.
        /// </summary>
        void ReceiveCallBack(IAsyncResult ar)
        {
            try
            {
                StateObject so = (StateObject)ar.AsyncState;
                int bytesRead = so.workSocket.EndReceive(ar);
                byte[] recbuffer = so.buffer;
                ushort startAddr;
                // The two bytes are swapped on little-endian hosts so that recbuffer[10] is always
                // the high byte.
                if (BitConverter.IsLittleEndian)
                    startAddr = BitConverter.ToUInt16(new byte[2] { recbuffer[11], recbuffer[10] }, 0);
                else
                    startAddr = BitConverter.ToUInt16(new byte[2] { recbuffer[10], recbuffer[11] }, 0);
                Package pack = null;
                lock (_packQueue)
                {
                    for (int i = 0; i < _packQueue.Count; i++)
                    {
                        if (((_packQueue[i] as ArrayList)[0] as Package).address == startAddr)
                        {
                            pack = (Package)(_packQueue[i] as ArrayList)[0];
                            RemoveFromPackQueue(i);
                            break;
                        }
                    }
                }
                if (pack != null)
                {
                    PackageReturn readResult = new PackageReturn();
                    readResult.Name = pack.parameterName;
                    // The payload is whatever was received beyond the 14-byte header.
                    byte[] data = new byte[bytesRead - 14];
                    if (recbuffer[0] == 0x0b)
                    {
                        for (int i = 0; i < data.Length; i++)
                            data[i] = recbuffer[i + 14];
                        // A zero in byte 12 marks a successful read. Otherwise the user sees a
                        // message box, and the handlers still get the pack, with a result that has
                        // no data.
                        if (recbuffer[12] == 0)
                        {
                            // A FixInt32Package gets the bytes and reports a single double, its
                            // truncated value. Any other pack gets the raw bytes as both data and
                            // bytes.
                            if (pack.GetType() == typeof(FixInt32Package))
                            {
                                (pack as FixInt32Package).Values = data;
                                readResult.ReturnData = new double[1];
                                readResult.ReturnData.SetValue((pack as FixInt32Package).TruncatedValue, 0);
                                readResult.ReturnBytes = data;
                                readResult.ReadAddress = startAddr;
                            }
                            else
                            {
                                pack.values = data;
                                readResult.ReturnData = data;
                                readResult.ReturnBytes = data;
                                readResult.ReadAddress = startAddr;
                            }
                        }
                        else
                        {
                            SigmaMessageBox.Show("Failure -cannot read from this location.", "Rad failure",
                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                    if (_asyncReadCallback != null)
                        _asyncReadCallback(this, new AsyncReadArgs(pack, readResult));
                }
            }
            catch (Exception)
            {
                // Any failure while handling a reply is reported as a read with no pack and no
                // result.
                if (_asyncReadCallback != null)
                    _asyncReadCallback(this, new AsyncReadArgs(null, null));
            }
        }

        /// <summary>
        /// Appends a two-byte wait command. It is only sent with the next Flush.
        /// </summary>
        void WriteWait(byte microseconds)
        {
            databuffer.Add((byte)04); //Code in Test Protocol.					
            databuffer.Add(microseconds);
        }

        public void Close()
        {

        }

        /// <summary>
        /// Bytes of frames not yet sent, shared by WriteData, ReadData, WriteWait and Flush, and
        /// emptied by every Flush.
        /// </summary>
        protected ArrayList databuffer;

        /// <summary>
        /// Scratch values rebuilt by WriteData and ReadData for each frame.
        /// </summary>
        protected BitVector32 length;

        protected BitVector32 address;

        public int port;

        Socket m_socWorker;

        /// <summary>
        /// Sent as the driver ID byte in every write frame.
        /// </summary>
        public int driverplacement;

        /// <summary>
        /// Set by ProtocolInit. The safeload paths cast it to SigmaSpiSpecMap.
        /// </summary>
        protected BaseSpiSpecMap spiSpecMap;

        #endregion
        #region class utils

        /// <summary>
        /// Sections used to split 32-bit values into the four bytes of a frame, b3 first.
        /// </summary>
        protected static BitVector32.Section b0;
        protected static BitVector32.Section b1;
        protected static BitVector32.Section b2;
        protected static BitVector32.Section b3;


        /// <summary>
        /// Scratch value shared by GetAddresses and UpdateAddress; each call overwrites it.
        /// </summary>
        protected BitVector32 pageaddress;

        protected static BitVector32.Section lsb;
        protected static BitVector32.Section msb;
        protected static BitVector32.Section all;

        /// <summary>
        /// Copies input from startindex up to, but not including, stopindex. Example: (x, 2, 5)
        /// gives three bytes.
        /// </summary>
        byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {
            byte[] output = new byte[stopindex - startindex];
            for (int i = 0; i < output.Length; i++)
                output[i] = input[startindex + i];
            return output;
        }

        #endregion class utils

        #region IAsyncRead Members

        /// <summary>
        /// Handlers get every read result, every expired read, and every failed reply.
        /// </summary>
        private event AsyncReadHandler _asyncReadCallback;

        public void RegisterAsyncReadCallback(AsyncReadHandler handler)
        {
            this._asyncReadCallback += handler;
        }

        #region Timer
        /// <summary>
        /// Each tick ages every queued read by one. A read whose age reaches exactly 100 is removed
        /// and reported with a null result.
        /// </summary>
        public void TimerElapsed(Object sender, ElapsedEventArgs args)
        {
            lock (_packQueue)
            {
                foreach (ArrayList queueEntry in _packQueue)
                {
                    queueEntry[1] = (int)(queueEntry[1]) + 1;
                }
                for (int i = 0; i < _packQueue.Count; i++)
                {
                    if ((int)(_packQueue[i] as ArrayList)[1] == 100)
                    {
                        Package pack = (Package)(_packQueue[i] as ArrayList)[0];
                        RemoveFromPackQueue(i);
                        // Steps back one index so the entry that moved into the removed slot is
                        // not skipped.
                        i--;
                        if (_asyncReadCallback != null)
                            _asyncReadCallback(this, new AsyncReadArgs(pack, null));
                    }
                }
            }
        }
        /// <summary>
        /// Callers must hold the _packQueue lock. The timer stops once the queue is empty, and the
        /// next read's Flush starts it again.
        /// </summary>
        void RemoveFromPackQueue(int index)
        {
            _packQueue.RemoveAt(index);
            if (_packQueue.Count == 0)
                _timer.Stop();
        }

        /// <summary>
        /// Pending reads, each stored as an ArrayList of [Package, int age]. The request callers,
        /// ReceiveCallBack and TimerElapsed share it under its own lock.
        /// </summary>
        ArrayList _packQueue;
        System.Timers.Timer _timer;
        #endregion

        /// <summary>
        /// Returns lower-memory packs sorted by address, followed by upper-memory packs sorted by
        /// address, and fills page0Packs and page1Packs. Example: upper 0x20, lower 0x12, lower
        /// 0x10 gives 0x10, 0x12, 0x20 and sets the flag.
        /// </summary>
        private Package[] ReOrderPacks(Package[] packs)
        {
            page0Packs = new List<Package>();
            page1Packs = new List<Package>();
            List<Package> sortedPacks = new List<Package>();

            foreach (Package pack in packs)
            {
                if (pack.Is_Lower_Memory)
                    page0Packs.Add(pack);
                else
                    page1Packs.Add(pack);
            }

            page0Packs = page0Packs.OrderBy(pk0 => pk0.address).ToList();
            if (page1Packs.Count > 0)
                page1Packs = page1Packs.OrderBy(pk1 => pk1.address).ToList();

            sortedPacks.AddRange(page0Packs);
            sortedPacks.AddRange(page1Packs);

            // This only ever sets the flag, so callers reset it before reordering.
            if (page0Packs.Count > 0 && page1Packs.Count > 0)
                _isBetweenTwoPages = true;

            return sortedPacks.ToArray();
        }


        /// <summary>
        /// Encodes a single pack address as its msb and lsb bytes; the loop runs only once.
        /// </summary>
        private byte[] UpdateAddress(Package pack)
        {
            byte[] pageAddresses = new byte[2];
            pageaddress = new BitVector32((int)pack.address);
            for (int k = 0; k < pageAddresses.Length; k += 2)
            {
                pageAddresses[k] = (byte)pageaddress[msb];
                pageAddresses[k + 1] = (byte)pageaddress[lsb];
            }
            return pageAddresses;
        }
        #endregion
    }
}


#endregion
