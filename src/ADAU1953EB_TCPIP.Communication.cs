/*
 * Reads and writes the part's registers over a TCP socket by building byte frames in a shared
 * buffer and sending them. Writes pick a word length from the register address and split the data
 * into chunks that fit BufferSize. Each chunk is queued behind a 10-byte header, and Flush then
 * sends the buffer and clears it. Safe loads use the same framing with a different second byte.
 * Reads queue an 8-byte request, flush it, and parse a reply whose first byte is 0x0b and whose
 * data starts at byte 4. ProtocolInit must run before Read, and SocWorker must be set before
 * anything is flushed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Specialized;
using Analog.Logging;
using Analog.BaseLib;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Dialogs;
using Analog.FixInt;
using Analog.Data;

namespace TCPIP
{
	[PartNumber("ADAU1953EB")]
	[PartProtocol("I2C")]
    [PCprotocol("TCPIP")]
	public partial class ADAU1953EB_TCPIP : BaseHWdriver, ITCPIP
	{
		/// <summary>
		/// Flush sends on this socket and the read methods receive from it, so it has to be
		/// assigned through SocWorker before any frame is flushed.
		/// </summary>
		private Socket m_socWorker;
		protected BaseSpiSpecMap spiSpecMap;
		/// <summary>
		/// Sent as the third byte of every write and safe-load frame; read request frames do not
		/// carry it.
		/// </summary>
		public int driverplacement = 0;
		/// <summary>
		/// WriteData, ReadData, SafeLoad and WriteWait queue bytes here. Flush sends the whole list
		/// in one Send and empties it, so anything already queued goes out with the next frame.
		/// </summary>
		protected ArrayList databuffer = new ArrayList();
		protected BitVector32 length;
        protected BitVector32 address;
        /// <summary>
        /// Upper bound on a frame's size, counting its 10-byte header. Values of 10 plus
        /// wordlengthinbytes or less make wordsPerFrame zero, and the frame-count division then
        /// throws.
        /// </summary>
        private uint buffersize = 1500;
        /// <summary>
        /// Bytes per register word. Write picks it from the address before WriteData or SafeLoad
        /// chunks the data, and it stays set between calls.
        /// </summary>
        private int wordlengthinbytes = 3;
		private StreamWriter inputdataarrayfile;
        private StreamWriter databufferfile;

		//Safeloading
		protected BitVector32 pageaddress;
		/// <summary>
		/// lsb covers bits 0 to 7, msb the next 8 bits, and all a 15-bit mask; GetAddresses uses
		/// them to split and advance a page address.
		/// </summary>
		static protected BitVector32.Section lsb = BitVector32.CreateSection(0xff);
		static protected BitVector32.Section msb = BitVector32.CreateSection(0xff, lsb);
		static protected BitVector32.Section all = BitVector32.CreateSection(0x7fff);

		public Socket SocWorker
		{
			get { return m_socWorker; }
			set { m_socWorker = value; }
		}

		public override void ProtocolInit(RegisterGroup reg)
		{
			// reg must be a SigmaRegisters, because for any other type the as cast gives null and
			// reading SpiMap throws. Read returns null until this map is set.
			spiSpecMap = (reg as SigmaRegisters).SpiMap;
		}
		
		public override bool DoCommunicationInit()
		{
			return false; 
		}

		public override bool Write(Analog.BaseLib.IC.Package pack)
		{
			this.PreservedRegValues(pack);
			SetPackPartProtocol(pack);

			int Start = preservedRegPacks[0].values[0];
			int size = preservedRegPacks[0].values[1];

			// Registers up to 0xff use 3-byte words, written directly in mode 0 and safe-loaded in
			// mode 1. Above 0xff the address range picks the word length, 0x112 to 0x116 are
			// skipped, and addresses outside every listed range are ignored. The method returns
			// true in all of these cases.
			if (pack.address <= 0xff)
			{
				if (pack.mode == 0) { wordlengthinbytes = 3; WriteData((ushort)pack.address, pack.values, pack.values.Length);}
				if (pack.mode == 1) { wordlengthinbytes = 3; SafeLoad(pack); }
			}
			else
			{
				if(pack.address == 0x100 || pack.address == 0x101)
				{
					wordlengthinbytes = 2;
					this.WriteData((ushort)pack.address, pack.values, 2);
				}
				else
				{
					if(pack.address >= 0x102 && pack.address <= 0x109)
					{
						wordlengthinbytes = 3;
						this.WriteData((ushort)pack.address, pack.values, 3);
					}
					else if(pack.address >= 0x10A && pack.address <= 0x111)
					{
						wordlengthinbytes = 2;
						this.WriteData((ushort)pack.address, pack.values, 2);
					}
					else if(pack.address >= 0x112 && pack.address <= 0x116)
					{
						//do NOTHING for these addresses
					}
					else if(pack.address >= 0x200 && pack.address <= 0x400)
					{
						// With 5-byte words and the default BufferSize, each frame holds 1490 / 5
						// = 298 words.
						wordlengthinbytes = 5;
						this.WriteData((ushort)pack.address, pack.values, pack.values.Length);
					}
				}
			}
			return true;
		}

		public override bool Write(Analog.BaseLib.IC.Package[] packs)
		{
			this.SetPackPartProtocol(packs);

			int Start = preservedRegPacks[0].values[0];
			int size = preservedRegPacks[0].values[1];

			// The packages are joined into one buffer and safe-loaded from the first package's
			// address, so they must be contiguous and in address order. The current
			// wordlengthinbytes is reused, not set here.
			if(packs[0].mode == 1)
			{
				// The combined package takes only sender, chip and address from the first package;
				// its values are the bytes of all packages in array order.
				Package newpack = new Package(packs[0].sender, packs[0].chip, packs[0].address);
				List<byte> tmpList = new List<byte>();
				foreach(Package p in packs)
				{
					foreach(byte value in p.values)
						tmpList.Add(value);
				}
				newpack.values = tmpList.ToArray();

				SafeLoad(newpack);

			}
			else
			{
				// Packages in any other mode are written one at a time.
				foreach (Package p in packs)
					Write(p);
			}
			// Frames are normally flushed as they are built, so this usually finds an empty
			// buffer; Flush then returns false, which is ignored here.
			Flush();
			return true;
		}

		public override Analog.BaseLib.IC.PackageReturn Read(Analog.BaseLib.IC.Package pack)
		{

			SetPackPartProtocol(pack);
			MemoryField readfield = new MemoryField();

			// Without the map there is no field to check, so null is returned before anything is
			// queued.
			if (this.spiSpecMap != null)
			{
				readfield = this.spiSpecMap.GetMemoryField(pack.address);
			}
			else { return null; };

			if (!readfield.IsReadable) throw new Exception(TDResources.l("Exc_cant_read_from") + readfield.Start);// Register not readable
			// Communication specific
			if(readfield.IsRam)
            {
				this.ReadData((ushort)pack.address, pack.values.Length);
			}
			else
			{
				this.ReadData((ushort)pack.address, pack.values.Length);
			}
			// The request frame is sent here. If nothing was sent, null is returned and the socket
			// is not read.
			bool flush = this.Flush();
			pack.status = ComStatus.OK;

			if(!flush) { return null; }
			byte[] receiveBuffer = new byte[1024];
			// A single Receive of at most 1024 bytes is taken as the whole reply.
			int bytesReceived = this.m_socWorker.Receive(receiveBuffer);

			char[] c = new char[bytesReceived];
			Decoder d = Encoding.UTF8.GetDecoder();
			int charLen = d.GetChars(receiveBuffer, 0, bytesReceived, c, 0);
			ASCIIEncoding e = new ASCIIEncoding();
			byte[] replyBytes = new byte[bytesReceived];

			for (int i = 0; i < bytesReceived; i++)
			{
				replyBytes[i] = receiveBuffer[i];
			}

			PackageReturn readResult = new PackageReturn();
			readResult.Name = pack.parameterName;

			// The data is everything after the 4-byte reply header; for example, 8 bytes received
			// give 4 data bytes.
			byte[] replyData = new byte[replyBytes.Length - 4];

			// 0x0b marks a read reply and byte 3 is its status, where 0x00 means success. Any
			// other first byte returns readResult with no data.
			if(replyBytes[0] == 0x0b)
            {
				for(int i = 0; i < replyData.Length; i++)
                {
					replyData[i] = replyBytes[i + 4];
                }
				if(replyBytes[3] == 0x00)
                {
                    // For a FixInt32Package the raw bytes are stored on the package and ReturnData
                    // holds its TruncatedValue as a single double. Other packages get the raw
                    // bytes in both ReturnData and ReturnBytes.
                    if (pack.GetType() == typeof(FixInt32Package))
                    {
                        ((FixInt32Package)pack).Values = replyData;
                        readResult.ReturnData = new double[1];
                        readResult.ReturnData.SetValue(((FixInt32Package)pack).TruncatedValue, 0);
                    }
                    else
                    {
                        pack.values = replyData;
                        readResult.ReturnData = replyData;
                        readResult.ReturnBytes = replyData;
                    }
					
				}
				else
                {
					// A failed read shows a dialog instead of throwing, and readResult is still returned
					// with no data set.
					SigmaMessageBox.Show(TDResources.l("Exc_register_read_nack"), TDResources.l("Exc_communication_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
            }
			return readResult;

		}

		public override PackageReturn Read(Package[] packs)
		{

			return null;
		}

		public override PackageReturn ReadWrite(Package[] packs)
		{
			SetPackPartProtocol(packs);
			// size sums the lengths of the read packages only. It sizes recvBuffer and ends the
			// receive loop below.
			int size = 0;
			// Reads and writes are queued in package order and then sent together by the single
			// Flush below.
			foreach (Package pack in packs)
			{
				if (pack.read)
				{
					this.ReadData((ushort)pack.address, pack.values.Length);
					size += pack.values.Length;
				}
				else
				{
					this.WriteData((ushort)pack.address, pack.values, pack.values.Length);
				}
			}
			bool flush = this.Flush();
            foreach (Package pack in packs)
            {
                pack.status = ComStatus.OK;
            }

			if (flush)
			{
				ulong bytesRead = 0;
				byte[] recvBuffer = new byte[size];
				int next = 0;
				// Each read is answered in pack order by 0x0b, two bytes, the status and the data,
				// as Read(Package) parses it; the data of all replies is gathered in recvBuffer.
				while ((long)bytesRead != size)
				{
					while (!packs[next].read) next++;
					// A read package of 3 bytes, for example, expects a 7-byte reply. The inner
					// loop keeps receiving until all of it has arrived.
					byte[] reply = new byte[4 + packs[next++].values.Length];
					for (int got = 0; got < reply.Length; )
					{
						int bytesReceived = this.m_socWorker.Receive(reply, got, reply.Length - got, SocketFlags.None);
						// If the peer closes the connection part way through a reply, no result is
						// returned.
						if (bytesReceived == 0) return null;
						got += bytesReceived;
					}
					// The 4-byte header is dropped, and the data is appended at offset bytesRead,
					// so recvBuffer holds the replies back to back.
					Array.Copy(reply, 4, recvBuffer, (int)bytesRead, reply.Length - 4);
					bytesRead += (ulong)(reply.Length - 4);
				}

				PackageReturn readResult = new PackageReturn();
                // There is one result slot per three packages, and package i fills slot i / 3.
                // With 6 packages, packages 0 to 2 write slot 0 in turn, so the last
                // FixInt32Package of each group of three leaves its value there.
                readResult.ReturnData = new double[packs.Length / 3];
                readResult.ReturnBytes = new object[packs.Length / 3];
				readResult.Name = packs[0].parameterName;
				if(bytesRead > 0)
				{
					int position = 0;
					for (int i = 0; i < packs.Length; i++)
					{
						if (packs[i].read)
						{
                            ((FixInt32Package)packs[i]).Values = MakeSubArray(recvBuffer, position, position + packs[i].values.Length);
                            position += packs[i].values.Length;
						}

                        if (packs[i].GetType() == typeof(FixInt32Package))
                        {
                            readResult.ReturnData.SetValue(((FixInt32Package)packs[i]).TruncatedValue, i / 3);
                            readResult.ReturnBytes.SetValue(packs[i].values, i / 3);
                        }   
					}
				}
				return readResult;
			}
			else return null;
		}

		public uint BufferSize
		{
			get { return buffersize; }
			set
			{
				buffersize = value;
			}
		}

		private void WriteData(ushort addr, byte[] data, int size)
		{
			// Each frame carries a 10-byte header, so a chunk holds (BufferSize - 10) /
			// wordlengthinbytes whole words; with the default 1500 and 3-byte words that is 496
			// words, or 1488 data bytes per frame.
			int wordsPerFrame = (int)(this.BufferSize - 10) / wordlengthinbytes;
			// For example, 3000 bytes of 3-byte words give 1000 words and 1000 / 496 + 1 = 3
			// frames. These carry 1488, 1488 and 24 bytes at addr, addr + 496 and addr + 992. The
			// frame count comes from data.Length, not from size.
			int wordCount = data.Length / wordlengthinbytes;
			// One is always added, so an exact multiple of wordsPerFrame yields a trailing chunk
			// with no data bytes that is still framed and sent with only its header.
			int frameCount = (wordCount / wordsPerFrame) + 1;
			int newAddress = addr;
			for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
			{
				List<byte> frameData = new List<byte>();
				for (int i = 0; i < (wordsPerFrame * wordlengthinbytes); i++)
				{
					if (data.Length > (frameIndex * (wordsPerFrame * wordlengthinbytes) + i))
						frameData.Add(data[(frameIndex * (wordsPerFrame * wordlengthinbytes) + i)]);
				}

				byte driverId = (byte)driverplacement;
				// frameLength counts the header plus the data, while length counts the data bytes
				// only.
				BitVector32 frameLength = new BitVector32(10 + frameData.Count);
				BitVector32 frameAddress = new BitVector32(newAddress);
				// The address advances by word count, not byte count, so each chunk starts
				// wordsPerFrame registers after the one before it.
				newAddress += wordsPerFrame;
				length = new BitVector32(frameData.Count);


                databuffer.Add((byte)0x08);// "Write with Addressing"
                // The second byte is 0x00 for a plain write; SafeLoad puts 0x01 here.
                databuffer.Add((byte)0x00);
				databuffer.Add(driverId);
				databuffer.Add((byte)frameLength[byte1]); //  frameLength[byte1]
				databuffer.Add((byte)frameLength[byte0]); //  frameLength[byte0]
				databuffer.Add((byte)_chipAddress); //  (byte)chipid
				databuffer.Add((byte)length[byte1]);
				databuffer.Add((byte)length[byte0]);
				databuffer.Add((byte)frameAddress[byte1]);
				databuffer.Add((byte)frameAddress[byte0]);

				for (int i = 0; i < (wordsPerFrame * wordlengthinbytes); i++)
				{
					if (frameData.Count > i)
						databuffer.Add(frameData.ToArray()[i]);
				}
				// Each chunk is flushed as soon as it is built, so every frame goes out in its own
				// Send, together with anything queued before it.
				this.Flush();
			}
		}

        private void AccessDebugTextFiles(int packs)
        {
            // Opens an appending writer under TCPIP\data in the current directory. 1 selects the
            // input-array file and 2 the databuffer file, and each is opened at most once.
            if (packs == 1 && inputdataarrayfile == null)
                inputdataarrayfile = new StreamWriter(Directory.GetCurrentDirectory() + "\\TCPIP\\data\\inputdataarray.txt", true);
            if (packs == 2 && databufferfile == null)
                databufferfile = new StreamWriter(Directory.GetCurrentDirectory() + "\\TCPIP\\data\\databuffer.txt", true);
        }

        private void ReadData(ushort addr, int size)
		{
			// The request is 8 bytes: 0x0A, the frame length 8, the chip address, the byte count
			// and the register address. Nothing is sent until Flush.
			length = new BitVector32(size);
			address = new BitVector32(addr);
			BitVector32 frameLength = new BitVector32(8);
			databuffer.Add((byte)0x0A);
			databuffer.Add((byte)frameLength[byte1]);
			databuffer.Add((byte)frameLength[byte0]);
			databuffer.Add((byte)_chipAddress); 
			databuffer.Add((byte)length[byte1]);
			databuffer.Add((byte)length[byte0]);
			databuffer.Add((byte)address[byte1]);
			databuffer.Add((byte)address[byte0]);
		}

		private void SafeLoad(Package pack)
		{
			// This uses the same chunking as WriteData; wordlengthinbytes must already be set by
			// the caller, and Write(Package) sets it to 3 before calling here.
			int wordsPerFrame = (int)(this.BufferSize - 10) / wordlengthinbytes;
			int wordCount = pack.values.Length / wordlengthinbytes;
			int frameCount = (wordCount / wordsPerFrame) + 1;
			int newAddress = (int)pack.address;
			for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
			{
				// Each chunk gets its own package at the advanced address, and only its address
				// and values feed the frame.
				Package newpack = new Package(pack.sender, pack.chip, (uint)newAddress);
				newAddress += wordsPerFrame;
				List<byte> frameData = new List<byte>();
				for (int i = 0; i < (wordsPerFrame * wordlengthinbytes); i++)
				{
					if (pack.values.Length > (frameIndex * (wordsPerFrame * wordlengthinbytes) + i))
						frameData.Add(pack.values[(frameIndex * (wordsPerFrame * wordlengthinbytes) + i)]);
				}
				newpack.values = frameData.ToArray();

				byte driverId = (byte)driverplacement;
				BitVector32 frameLength = new BitVector32(10 + newpack.values.Length);
				BitVector32 frameAddress = new BitVector32((int)newpack.address);
				length = new BitVector32(frameData.Count);


                databuffer.Add((byte)0x08); // "Write with Addressing"
                databuffer.Add((byte)0x01); // "Safe Load"
				databuffer.Add(driverId);
				databuffer.Add((byte)frameLength[byte1]);
				databuffer.Add((byte)frameLength[byte0]);
				databuffer.Add((byte)_chipAddress);
				databuffer.Add((byte)length[byte1]);
				databuffer.Add((byte)length[byte0]);
				databuffer.Add((byte)frameAddress[byte1]);
				databuffer.Add((byte)frameAddress[byte0]);



				for (int i = 0; i < newpack.values.Length; i++)
				{
					if (frameData.Count > i)
						databuffer.Add(newpack.values[i]);
				}
				// As in WriteData, each chunk is sent as soon as it is framed.
				Flush();
			}

		}

		public override void Halt(bool OnOff)
		{
			// Both branches write two bytes to 0x100. When OnOff is true, a wait of 0xff is queued
			// after the write has already been flushed, so it stays in databuffer until the next
			// Flush sends it.
			if (OnOff)
			{
				byte[] data = new byte[] { 0x04, 0x00 };
                WriteData(0x100, data, 2);
				WriteWait(0xff);
			}
			else
			{
                byte[] data = new byte[] { 0x00, 0x00 };
                WriteData(0x100, data, 2);
            }
		}

		protected byte[] GetAddresses(Package pack, int Pages, bool safeLoad)
		{
			// Builds Pages two-byte addresses, each written as msb then lsb, and steps by
			// SafeLoadDataRegs.Size each time. For example, start 0x0123 with size 5 and 2 pages
			// gives 0x01, 0x23, 0x01, 0x28.
			int startAddress = (int)pack.address;
			MemoryField reg = ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs;
			// In safe-load mode the address is made relative to the start of SafeLoadDataRegs.
			if (safeLoad) startAddress = startAddress - (int)reg.Start;

			byte[] data = new byte[2*Pages];
			pageaddress = new BitVector32(startAddress);
			for (int i = 0; i < data.Length; i = i + 2)
			{				
				data[i] = (byte)pageaddress[msb];
				data[i + 1] = (byte)pageaddress[lsb];
				// Assigning through all keeps only 15 bits, so an address past 0x7fff wraps.
				pageaddress[all] = pageaddress.Data + (int)reg.Size;
			}
			return data;
			
		}

		private bool Flush()
		{
			// An empty buffer returns false without sending; Read and ReadWrite treat false as
			// there being no reply to read.
			if (databuffer.Count == 0) return false;
			Byte[] buff = new Byte[databuffer.Count];
			for (int i = 0; i < databuffer.Count; i++)
			{
				buff[i] = (byte)databuffer[i];
			}

            // If the socket is not connected, the buffer is still cleared and false is returned, so
            // the queued frames are dropped.
            if (m_socWorker.Connected)
            {
                m_socWorker.Send(buff);
            }
            else
            {
                databuffer.Clear();
                return false;
            }
            databuffer.Clear();
			return true;
		}

		/// <summary>
		/// make delay in microseconds + 450, relative to embedded processor clock
		/// </summary>
		private void WriteWait(byte microseconds)
		{
			// The wait command is the byte 0x04 followed by the count. It is only queued and goes
			// out with the next Flush.
			databuffer.Add((byte)0x04);
            databuffer.Add((byte)microseconds);
        }

        #region ITCPIP Members

        public void Close()
        {
            
        }

        #endregion

		private byte[] MakeSubArray(byte[] input, int startindex, int stopindex)
		{
			// stopindex is exclusive, so MakeSubArray(buf, 3, 6) copies buf[3], buf[4] and buf[5]
			// into a 3-byte array.
			byte[] output = new byte[stopindex - startindex];
			for (int i = 0; i < output.Length; i++)
			{
				output[i] = input[startindex + i];
			}
			return output;
		}
    }
}
