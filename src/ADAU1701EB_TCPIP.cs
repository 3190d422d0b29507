/*
 * Sends commands to a DSP part over a TCP socket by queuing frames as bytes in databuffer and
 * sending them with Flush. Write paths first set a word length in bytes from the target memory
 * field or parameter name. They then split the data into frames of at most BufferSize bytes and
 * flush each frame as it is built. Each frame gets a 10-byte header: command 9, a
 * direct-or-safeload flag, driver placement, frame length, chip address, data length and start
 * address. Reads queue an 8-byte command 10 request, flush it, and parse replies that start with
 * 0x0b, carry a status in their fourth byte and data from the fifth. The memory map set by
 * ProtocolInit and the socket set through SocWorker must both be present before writes, reads or
 * Halt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Text;

using Northwoods.Go;
using Analog.Logging;
using Analog.BaseLib.IC;
using Analog.Data;
using Analog.BaseLib.Channel;
using System.IO;

using Analog.FixInt;
using Analog.BaseLib;


namespace TCPIP
{
    [PartNumber("ADAU1701EB"), PartProtocol("I2C"), PCprotocol("TCPIP")]
    public class ADAU1701EB_TCPIP : BaseHWdriver, ITCPIP
    {
        /// <summary>
        /// This driver's own part number, the same as in its PartNumber attribute.
        /// </summary>
        public const string HWDRIVERSTR = "ADAU1701EB";

        /// <summary>
        /// Socket that every flushed frame is sent on and replies are received from; it is assigned
        /// only through SocWorker.
        /// </summary>
        private Socket m_socWorker;

        /// <summary>
        /// Memory map taken in ProtocolInit; used to classify addresses and, cast to
        /// SigmaSpiSpecMap, to find the safeload registers and their size.
        /// </summary>
        protected BaseSpiSpecMap spiSpecMap;

        /// <summary>
        /// Queued as the third header byte of every write frame, cut to one byte.
        /// </summary>
        public int driverplacement;
        /// <summary>
        /// Queue of boxed bytes that WriteData, ReadData, SafeLoad and WriteWait append to; Flush
        /// copies it to the socket and empties it.
        /// </summary>
        protected ArrayList databuffer;
        protected BitVector32 length;//accumlated length contained in all dataframes
        /// <summary>
        /// Holds the start address of the latest read request while its bytes are queued.
        /// </summary>
        protected BitVector32 address;
        /// <summary>
        /// Largest frame in bytes, header included; WriteData and SafeLoad subtract the 10 header
        /// bytes to get the room left for data.
        /// </summary>
        private uint buffersize;

        #region ADAU1706EBZ_DebugV2.cs

        /// <summary>
        /// Bytes per word used to split the next write into frames; the Write paths set it before
        /// splitting, while Halt uses whatever value was last set.
        /// </summary>
        private int wordlengthinbytes;
        /// <summary>
        /// Append-mode writers opened on first use by AccessDebugTextFiles; null until then.
        /// </summary>
        private StreamWriter inputdataarrayfile;
        private StreamWriter databufferfile;

        #endregion

        /// <summary>
        /// Running page address left by GetAddresses one page past the last entry it produced.
        /// </summary>
        protected BitVector32 pageaddress;
        protected static BitVector32.Section lsb;
        protected static BitVector32.Section msb;
        protected static BitVector32.Section all;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ADAU1701EB_TCPIP()
        {
            // CreateSection(255) takes bits 0-7, chaining after lsb puts msb at bits 8-15, and
            // 32767 needs 15 bits, so all spans bits 0-14.
            lsb = BitVector32.CreateSection(255);
            msb = BitVector32.CreateSection(255, lsb);
            all = BitVector32.CreateSection(32767);
        }

        /// <summary>
        /// Starts with 1500-byte frames and 4-byte words; the socket and spiSpecMap stay unset
        /// until assigned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ADAU1701EB_TCPIP()
        {
            databuffer = new ArrayList();
            buffersize = 1500;
            this.wordlengthinbytes = 4;
        }

        /// <summary>
        /// Must hold a socket before anything is flushed, because Flush reads Connected on it.
        /// </summary>
        public Socket SocWorker
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_socWorker; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_socWorker = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProtocolInit(RegisterGroup reg)
        {

            // reg must be a SigmaRegisters; otherwise the as-cast yields null and reading SpiMap
            // throws NullReferenceException.
            this.spiSpecMap = (reg as SigmaRegisters).SpiMap;

        }//end of ProtocolInit

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoCommunicationInit()
        {
            // Always reports false; no connection setup is done here.
            return false;
        }//end of OnlineCommunicationInit

        [MethodImpl(MethodImplOptions.NoInlining)]
		public override bool Write(Package pack)
        {
            // Writes one package and returns true whether or not bytes went out. RAM targets use
            // 4-byte words: modes 0 and 3 are direct writes, mode 1 goes by safeload, and any
            // other mode queues nothing.
            PreservedRegValues(pack);
            SetPackPartProtocol(pack);

            MemoryField memoryfield = spiSpecMap.GetMemoryField(pack.address);
            if (memoryfield.IsRam)
            {
                if (pack.mode == 0 || pack.mode == 3)
                {
                    this.wordlengthinbytes = 4;
                    WriteData((UInt16)pack.address, pack.values, pack.values.Length * 1);
                    Flush();
                }//end if
                if (pack.mode == 1)
                {
                    this.wordlengthinbytes = 4;
                    SafeLoad(pack);
                    Flush();
                }//end if
                return true;
            }//end if

            // The checks run in order and the first match wins: 5 bytes for the safeload data
            // register, 2 for any name containing the safeload register prefix, 4 for the safeload
            // register itself or any address below 1024, and 6 for everything else.
            if (pack.parameterName == ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs.Name)
                this.wordlengthinbytes = 5;
            else if (pack.parameterName.Contains(((SigmaSpiSpecMap)spiSpecMap).SafeLoadRegs.BeginningOfName))
                this.wordlengthinbytes = 2; //ASUMES THAT YOU WRITE SAFELOAD1_ADDR IN ALL CAPS
            else if (pack.parameterName == ((SigmaSpiSpecMap)spiSpecMap).SafeLoadRegs.Name || pack.address < 1 << 10)
                this.wordlengthinbytes = 4;
            else
                this.wordlengthinbytes = 6;

            if (pack.mode == 1)
                SafeLoad(pack);
            else
                WriteData((UInt16)pack.address, pack.values, pack.values.Length * 1);
            // WriteData and SafeLoad have already flushed each frame, so this normally finds an
            // empty buffer and returns false, which is ignored.
            Flush();

            return true;
        }//end of Write

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Write(Package[] packs)
        {
            int pagesize = (int)((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs.Size;
            SetPackPartProtocol(packs);
            foreach (Package pack in packs)
            {
                // A single mode 3 pack anywhere in the batch sends every pack through
                // Write(Package) one at a time.
                if (pack.mode == 3) //this is the indicator for when we have two seperate writes that are not transactions
                {
                    foreach (Package singlepack in packs)
                        Write(singlepack);
                    return true;
                }//end if
            }//end foreach


            // Without mode 3, a first pack in mode 1 sends the batch by safeload; in any other mode
            // each pack is written on its own.
            if ((packs[0]).mode == 1) // =0 is write immeiate and =1 is safeload...
            {
                this.wordlengthinbytes = 4; //all packets written must be divisible with 4,weather write or safeloadwrite
                // Packs are grouped into pages of SafeLoadDataRegs.Size packs; e.g. 12 packs with
                // a size of 5 give wholepages 2 and rest 2, so pages 0 and 1 carry 5 packs each
                // and page 2 carries the last 2.
                int wholepages = packs.Length / pagesize;//the safeload memory management has to be somewhat special...
                if (wholepages < 1)
                {
                    // A batch smaller than one page goes out as page 0 holding every pack.
                    byte[] pageaddresses = GetAddresses(packs[0], packs.Length, true);
                    WriteSafeLoad(0, packs.Length, 0, pageaddresses, packs);
                }//end if
                else
                {
                    int rest = packs.Length % pagesize;
                    byte[] pageaddresses = GetAddresses(packs[0], wholepages + (rest == 0 ? 0 : 1), true);
                    for (int i = 0; i < wholepages; i++)
                        WriteSafeLoad(i, pagesize, 0, pageaddresses, packs);

                    if (rest > 0)
                        WriteSafeLoad(wholepages, rest, 0, pageaddresses, packs);
                }//end if
            }//end if
            else
            {
                foreach (Package singlepack in packs)
                    Write(singlepack);
            }//end else
            return true;
        }//end of Write

        /// <summary>
        /// Page pageNum begins at pack index pageNum times the safeload page size; e.g. page 2 with
        /// size 5 starts at pack 10. The page's values are joined into one package carrying the
        /// first pack's sender, chip, name and address, which SafeLoad then frames. numWordinPage
        /// must be at least 1, or packs[0] throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void WriteSafeLoad(int pageNum, int numWordinPage, int zeroPadding, byte[] addresses, params Package[] packs)
        {
            List<byte> bytelist = new List<byte>();
            // Only this page's packs are sent, from the address of its first pack.
            packs = packs.Skip(pageNum * (int)((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs.Size).Take(numWordinPage).ToArray();
            //assuming that singletransaction is set...and there is a data chain ordered by address for the packs
            foreach (Package p in packs)
            {
                foreach (byte bt in p.values)
                    bytelist.Add(bt);
            }//edn foreach

            Package pack = new Package(packs[0].sender, packs[0].chip, packs[0].parameterName);
            pack.address = packs[0].address;
            pack.values = bytelist.ToArray();

            SafeLoad(pack);
        }//end ofWriteSafeLoad


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override PackageReturn Read(Package pack)
        {
            // Returns null when spiSpecMap is unset or nothing could be sent, and throws when the
            // field is not readable; otherwise it waits for one reply.
            SetPackPartProtocol(pack);
            PackageReturn readresult = new PackageReturn();
            MemoryField readfield;
            if (spiSpecMap != null)
                readfield = spiSpecMap.GetMemoryField((uint)pack.address);
            else
                return null;

            if (!readfield.IsReadable)
                throw new Exception("Cannot read from adress: " + readfield.Start.ToString());

            if (readfield.IsRam)
                ReadData((ushort)pack.address, pack.values.Length * 1);
            else
                ReadData((ushort)pack.address, pack.values.Length * 1);

            bool flush = Flush();
            // The status is set before the flush result is checked, so the pack is marked
            // ReadComplete even when null is returned.
            pack.status = ComStatus.ReadComplete;

            if (!flush)
                return null;
                  
            Byte[] RecvBytes = new Byte[1024];
            // One blocking Receive of up to 1024 bytes is taken as the whole reply.
            Int32 iRx = m_socWorker.Receive(RecvBytes);
            char[] chars = new char[iRx];
            System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
            int charLen = d.GetChars(RecvBytes, 0, iRx, chars, 0);
            System.Text.ASCIIEncoding asen = new System.Text.ASCIIEncoding();

            /* since I send data on a stream of bytes over sockets
             * the resceiver will try to read as many bytes from
             * his receive buffers... resulting in errormessages
             */
            byte[] byteframe = new byte[iRx];
            for(int iRxi = 0; iRxi < iRx ; iRxi++)
                byteframe[iRxi] = RecvBytes[iRxi];
            readresult.Name = pack.parameterName;
            // Data follows four header bytes; e.g. an 8-byte reply yields 4 data bytes.
            byte[] replydata = new Byte[byteframe.Length - 4];
            // Only replies beginning with 0x0b are parsed; anything else returns a result carrying
            // only Name.
            if (byteframe[0] == 0x0b)
            {
                for (int i = 0; i < replydata.Length; i++)
                    replydata[i] = byteframe[i + 4];
                // A zero status byte is the success case; any other value shows an error box and
                // leaves ReturnData unset.
                if (byteframe[3] == 0x00)
                {
                    // Exact type match: a FixInt32Package gets its bytes back and yields one
                    // TruncatedValue double, while any other type, subclasses included, takes the
                    // raw-bytes path.
                    if (pack.GetType() == typeof(FixInt32Package))
                    {
                        (pack as FixInt32Package).Values = replydata;
                        readresult.ReturnData = new Double[1];
                        readresult.ReturnData.SetValue((pack as FixInt32Package).TruncatedValue, 0);
                    }//end if   
                    else
                    {
                        pack.values = replydata;
                        readresult.ReturnData = replydata;
                        readresult.ReturnBytes = replydata;
                    }//end else
                }//end if
                else
                {
                    SigmaMessageBox.Show("PacketQueueErro", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }//end else
            }//end if
            return readresult;
        }//end of Read

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override PackageReturn Read(Package[] packs)
        {
            return null;
        }//end of Read

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override PackageReturn ReadWrite(Package[] packs)
        {
            SetPackPartProtocol(packs);
            // Queues every pack in order, reads as read requests and the rest as direct writes.
            // Each write flushes its own frames inside WriteData, which also sends any read
            // requests queued ahead of it, so requests reach the socket in pack order.
            int lengthread =0;// foreach package that is a read we must accumulate the total length that is to be read from the IC.
		    foreach (Package pack in packs)
            {
                if (pack.read)
                {
                    ReadData((UInt16)pack.address, pack.values.Length * 1);
                    lengthread += pack.values.Length*1;
                }//end if
                else
                {
                    WriteData((UInt16)pack.address, pack.values, pack.values.Length * 1);
                }//end if
            }//end foreach

            bool flush = Flush();
            // As in Read(Package), every pack is marked ReadComplete even if null is returned
            // next.
            foreach (Package pack in packs)
                pack.status = ComStatus.ReadComplete;
            
            if (!flush)
                return null;

            ulong trytoread = 0;
            byte[] replydata = new byte[lengthread];
            int next = 0;
            // Each read is answered in pack order by 0x0b, two bytes, the status and the data, as
            // Read(Package) parses it; the data of all replies is gathered in replydata.
            while ((long)trytoread != lengthread)
            {
                while (!packs[next].read) next++;
                // Each reply is expected to be exactly 4 header bytes plus that read pack's value
                // length.
                byte[] reply = new byte[4 + packs[next++].values.Length];
                // Receive may return only part of a reply, so the loop continues until the full
                // size is in; a 0-byte receive means the peer closed, and null is returned.
                for (int got = 0; got < reply.Length; )
                {
                    int iRx = m_socWorker.Receive(reply, got, reply.Length - got, SocketFlags.None);
                    if (iRx == 0) return null;
                    got += iRx;
                }
                Array.Copy(reply, 4, replydata, (int)trytoread, reply.Length - 4);
                trytoread += (ulong)(reply.Length - 4);
            }//end while

		    PackageReturn readresult = new PackageReturn();
            // Results are kept per group of three packs: pack i lands in slot i / 3, and within a
            // group the last FixInt32Package wins. E.g. write, write, read(4 bytes) twice gives 8
            // bytes read and slots 0 and 1 holding packs 2 and 5.
            readresult.ReturnData = new Double[(int)packs.Length / 3];//precatch
            readresult.ReturnBytes = new Object[packs.Length / 3];
            readresult.Name = packs[0].parameterName;
		    // With no read packs trytoread stays 0 and the arrays keep their default entries.
		    if (trytoread>0)//get the total length of the readpacket
		    {
			    int start =0;
                for (int i = 0; i < packs.Length; i++)
                {
                    if (packs[i].read)
                    {
                        (packs[i] as FixInt32Package).Values = this.MakeSubArray(replydata,start,start + packs[i].values.Length);
                        start+=packs[i].values.Length;
                    }//end if
                    if (packs[i].GetType() == typeof(FixInt32Package))
                    {
                        readresult.ReturnData.SetValue((packs[i] as FixInt32Package).TruncatedValue, i / 3);
                        readresult.ReturnBytes.SetValue(packs[i].values, i / 3);
                    }
                }//end foreach
		    }//end if

		    return readresult;
        }


        /// <summary>
        /// Must leave at least one word after the 10 header bytes; otherwise wordsperframe is zero
        /// or less in WriteData and SafeLoad. With 1500 and 4-byte words a frame holds 372 words.
        /// </summary>
        public uint BufferSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { buffersize = value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return buffersize; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteData(UInt16 addr, Byte[] data, int size)
        {
            // E.g. 3000 bytes with 4-byte words and BufferSize 1500: 372 words per frame and 750
            // words give 750 / 372 + 1 = 3 frames of 1488, 1488 and 24 bytes, starting at addr,
            // addr + 372 and addr + 744.
            int wordsperframe = (int)(BufferSize - 10) / (wordlengthinbytes);
            int numberofwords = data.Length / (wordlengthinbytes);
            int packets = numberofwords / wordsperframe + 1;
            int currentadd = addr;

            for (int i = 0; i < packets; i++)
            {
                List<byte> framedata = new List<byte>();
                for (int j = 0; j < (wordsperframe * (wordlengthinbytes)); j++)
                    if (data.Length > (i * wordsperframe * (wordlengthinbytes) + j))
                        framedata.Add(data[i * wordsperframe * (wordlengthinbytes) + j]);

                byte driverid = (byte)driverplacement;
                // Counts the 10 header bytes plus this frame's data bytes.
                BitVector32 framelength = new BitVector32(10 + framedata.Count);
                BitVector32 tempaddress = new BitVector32(currentadd);
                // The address advances by words, not bytes.
                currentadd += wordsperframe;

                length = new BitVector32(framedata.Count);
                databuffer.Add((byte)9);
                // The second header byte is 0 here and 1 in SafeLoad, the only header difference
                // between direct and safeload frames.
                databuffer.Add((byte)0);
                databuffer.Add(driverid);//just driver id...
                // Each 16-bit field is queued as its byte1 section followed by its byte0 section.
                databuffer.Add((byte)framelength[BaseHWdriver.byte1]);
                databuffer.Add((byte)framelength[BaseHWdriver.byte0]);
                databuffer.Add((byte)this._chipAddress);
                databuffer.Add((byte)length[BaseHWdriver.byte1]);
                databuffer.Add((byte)length[BaseHWdriver.byte0]);
                databuffer.Add((byte)tempaddress[BaseHWdriver.byte1]);
                databuffer.Add((byte)tempaddress[BaseHWdriver.byte0]);

                for (int j = 0; j < wordsperframe * (wordlengthinbytes); j++)
                    if (framedata.Count > j)
                        databuffer.Add(framedata.ToArray()[j]);

                // Flushing inside the loop makes every frame a separate Send.
                Flush();
            }//end for
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AccessDebugTextFiles(int packs)
        {
            // Opens one of two append-mode debug writers in the current directory on first use. 1
            // selects the input array file and 2 the data buffer file; other values do nothing,
            // and a writer that is already open is kept.
            if (packs == 1)
            {
                if (inputdataarrayfile == null)
                    inputdataarrayfile = new StreamWriter(System.IO.Directory.GetCurrentDirectory() + "\\input_bytearray_file.txt", true);
            }//end if


            if (packs == 2)
            {
                if (databufferfile == null)
                    databufferfile = new StreamWriter(System.IO.Directory.GetCurrentDirectory() + "\\databuffer_file.txt", true);
            }//end if
        }//end of AccessDebugTextFiles

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadData(UInt16 addr, int size)
        {
            // Queues an 8-byte read request without sending it; size is the byte count asked for,
            // and the frame length 6 + 2 equals the 8 bytes queued.
            length = new BitVector32(size);
            address = new BitVector32(addr);
            BitVector32 frameLength = new BitVector32(6 + 2);
            databuffer.Add((byte)10);
            databuffer.Add((byte)frameLength[byte1]);
            databuffer.Add((byte)frameLength[byte0]);
            databuffer.Add((byte)this._chipAddress);
            databuffer.Add((byte)length[byte1]);
            databuffer.Add((byte)length[byte0]);
            databuffer.Add((byte)address[byte1]);
            databuffer.Add((byte)address[byte0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SafeLoad(Package pack)
        {
            // Frames pack.values like WriteData but marks each header as safeload and flushes each
            // frame. A temporary Package holds each frame's address, which advances by
            // wordsperframe words per frame.
            int wordsperframe = (int)(BufferSize - 10) / (wordlengthinbytes);
            int numberofwords = pack.values.Length / (wordlengthinbytes);
            int packets = numberofwords / wordsperframe + 1;
            int currentadd = (int)pack.address;

            for (int i = 0; i < packets; i++)
            {
                Package lpack = new Package(pack.sender, pack.chip, (UInt32)currentadd);
                currentadd += wordsperframe;

                List<byte> framedata = new List<byte>();
                for (int j = 0; j < (wordsperframe * (wordlengthinbytes)); j++)
                    if (pack.values.Length > (i * wordsperframe * (wordlengthinbytes) + j))
                        framedata.Add(pack.values[i * wordsperframe * (wordlengthinbytes) + j]);//still there are values to put in the byteframe to be written

                lpack.values = framedata.ToArray();

                byte driverid = (byte)driverplacement;
                BitVector32 framelength = new BitVector32(10 + lpack.values.Length);
                BitVector32 tempaddress = new BitVector32((int)lpack.address);

                length = new BitVector32(framedata.Count);
                databuffer.Add((byte)9);
                databuffer.Add((byte)1);
                databuffer.Add(driverid);//just driver id...
                databuffer.Add((byte)framelength[byte1]);
                databuffer.Add((byte)framelength[byte0]);
                databuffer.Add((byte)this._chipAddress);
                databuffer.Add((byte)length[byte1]);
                databuffer.Add((byte)length[byte0]);
                databuffer.Add((byte)tempaddress[byte1]);
                databuffer.Add((byte)tempaddress[byte0]);

                for (int j = 0; j < lpack.values.Length; j++)
                    if (framedata.Count > j)
                        databuffer.Add(lpack.values[j]);

                Flush();
            }//end for

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Halt(bool OnOff)
        {
            {
                // True and false each queue a two-byte direct write to address 0x1052 and send it,
                // split using whatever wordlengthinbytes the last write left.
                if (OnOff)
                {
                    int directaccess = 0x1052;
                    byte[] data = new byte[2];
                    data[0] = 0x11;
                    data[1] = 0xC0;
                    WriteData((UInt16)directaccess, data, 2);
                }
                else
                {
                    int directaccess = 0x1052;
                    byte[] data1 = new byte[2];
                    data1[0] = 0x02;
                    WriteData((UInt16)directaccess, data1, 2);
                }
            }

        }//end haltonoff


        [MethodImpl(MethodImplOptions.NoInlining)]
        protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
        {
            // Returns Pages two-byte entries, msb then lsb, each one safeload page size above the
            // previous. With safeLoad the start is made relative to SafeLoadDataRegs.Start; e.g.
            // an address of Start + 2 with size 5 and 2 pages gives {0, 2, 0, 7}.
            int regaddress = (int)pack.address;
            #region spiSepcMap.SafeLoadDataRegs
            MemoryField safeloadregs = (spiSpecMap as SigmaSpiSpecMap).SafeLoadDataRegs;
            if (safeLoad)
                regaddress -= (int)safeloadregs.Start;
            byte[] ret = new byte[2 * Pages];
            pageaddress = new BitVector32(regaddress);
            int i = 0;
            for (; i < ret.Length; i += 2)
            {
                ret[i] = (byte)pageaddress[msb];
                ret[i + 1] = (byte)pageaddress[lsb];
                pageaddress[all] = pageaddress.Data + (int)safeloadregs.Size;
            }
            return ret;
            #endregion
        }//end getaddreses

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean Flush()
        {
            // Returns true only when queued bytes were sent; an empty queue returns false and
            // sends nothing.
            if (databuffer.Count == 0)
                return false;

            // The buffer is cleared even when the socket is not connected, so queued bytes are
            // then dropped and false is returned, as when nothing was queued.
            byte[] senddata = new byte[databuffer.Count];

            for (int i = 0; i < databuffer.Count; i++)
                senddata[i] = (byte)databuffer[i];

            // Send data to the remote host. 
            if(m_socWorker.Connected)
                m_socWorker.Send(senddata);
            else
            {
                databuffer.Clear();
                return false;
            }

            databuffer.Clear();
            return true;
        }//end of Flush

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteWait(byte microseconds)
        {
            // Queues a two-byte wait command, 4 and the microsecond count; it is sent with the
            // next Flush.
            databuffer.Add((byte)4);
            databuffer.Add(microseconds);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
        }//end of Close

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
        {
            // stopindex is exclusive; e.g. 4 and 8 copy input[4] through input[7] into a 4-byte
            // array.
            byte[] output = new byte[(stopindex - startindex)];
            for (int set = 0; set < output.Length; set++)
                output[set] = input[startindex + set];
            return output;
        }
    }
}
