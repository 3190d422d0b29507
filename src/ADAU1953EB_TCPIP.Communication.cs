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
		private Socket m_socWorker;
		protected BaseSpiSpecMap spiSpecMap;
		public int driverplacement = 0;
		protected ArrayList databuffer = new ArrayList();
		protected BitVector32 length;
        protected BitVector32 address;
        private uint buffersize = 1500;
        private int wordlenghtinbytes = 3;
		private StreamWriter inputdataarrayfile;
        private StreamWriter databufferfile;

		//Safeloading
		protected BitVector32 bv1;
		// Low byte of a 32 bit vector, bits 0 to 7.
		static protected BitVector32.Section lsb = BitVector32.CreateSection(0xff);
		// Next byte, bits 8 to 15, placed directly after lsb.
		static protected BitVector32.Section msb = BitVector32.CreateSection(0xff, lsb);
		// Fifteen bits from bit 0, so it covers lsb, msb and bits 16 to 22 are not reached;
		// e.g. 0x1234 reads lsb 0x34, msb 0x12.
		static protected BitVector32.Section all = BitVector32.CreateSection(0x7fff);

		/// <summary>
		/// Raw socket and websocket for the board link; both may be null until a connection is set.
		/// </summary>
		public Socket SocWorker
		{
			get { return m_socWorker; }
			set { m_socWorker = value; }
		}

		public override void ProtocolInit(RegisterGroup reg)
		{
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

			// Both Write overloads read preservedRegPacks[0], so it must hold a package with at
			// least two values before this runs.
			int Start = preservedRegPacks[0].values[0];
			int size = preservedRegPacks[0].values[1];

			// The word width picked here decides how WriteData and SafeLoad split data into
			// chunks, so every address range must set it before writing.
			if (pack.address <= 0xff)
			{
				// Mode 0 writes directly and mode 1 safe-loads; any other mode on an address up to
				// 0xff sends nothing.
				if (pack.mode == 0) { wordlenghtinbytes = 3; WriteData((ushort)pack.address, pack.values, pack.values.Length);}
				if (pack.mode == 1) { wordlenghtinbytes = 3; SafeLoad(pack); }
			}
			else
			{
				if(pack.address == 0x100 || pack.address == 0x101)
				{
					wordlenghtinbytes = 2;
					this.WriteData((ushort)pack.address, pack.values, 2);
				}
				else
				{
					if(pack.address >= 0x102 && pack.address <= 0x109)
					{
						wordlenghtinbytes = 3;
						this.WriteData((ushort)pack.address, pack.values, 3);
					}
					else if(pack.address >= 0x10A && pack.address <= 0x111)
					{
						wordlenghtinbytes = 2;
						this.WriteData((ushort)pack.address, pack.values, 2);
					}
					else if(pack.address >= 0x112 && pack.address <= 0x116)
					{
						//do NOTHING for these addresses
					}
					else if(pack.address >= 0x200 && pack.address <= 0x400)
					{
						wordlenghtinbytes = 5;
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
			// wordlenghtinbytes is reused, not set here.
			if(packs[0].mode == 1)
			{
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
			Flush();
			return true;
		}

		public override Analog.BaseLib.IC.PackageReturn Read(Analog.BaseLib.IC.Package pack)
		{
			byte[] temp;

			SetPackPartProtocol(pack);
			MemoryField mf = new MemoryField();

			if (this.spiSpecMap != null)
			{
				mf = this.spiSpecMap.GetMemoryField(pack.address);
			}
			else { return null; };

			// The register map is checked before any frame is queued, so reading from an
			// unreadable field queues nothing.
			if (!mf.IsReadable) throw new Exception(TDResources.l("Exc_cant_read_from") + mf.Start);// Register not readable
			// Communication specific
			if(mf.IsRam)
            {
				this.ReadData((ushort)pack.address, pack.values.Length);
			}
			else
			{
				this.ReadData((ushort)pack.address, pack.values.Length);
			}
			bool flush = this.Flush();
			pack.status = ComStatus.OK;

			if(!flush) { return null; }
			// One Receive call takes at most 1024 bytes, so a reply longer than that, or split
			// across packets, is cut short.
			byte[] rec = new byte[1024];
			int br = this.m_socWorker.Receive(rec);

			char[] c = new char[br];
			Decoder d = Encoding.UTF8.GetDecoder();
			int charLen = d.GetChars(rec, 0, br, c, 0);
			ASCIIEncoding e = new ASCIIEncoding();
			byte[] byteString = new byte[br];

			for (int i = 0; i < br; i++)
			{
				byteString[i] = rec[i];
			}

			temp = pack.values;
			PackageReturn ret = new PackageReturn();
			ret.Name = pack.parameterName;

			// The first 4 bytes of the reply are a header, so a reply shorter than 4 bytes makes
			// this array size negative and throws.
			byte[] trimarray = new byte[byteString.Length - 4];

			// 0x0b marks a read reply and byte 3 is its status, where 0x00 means success. Any
			// other first byte returns ret with no data.
			if(byteString[0] == 0x0b)
            {
				for(int i = 0; i < trimarray.Length; i++)
                {
					trimarray[i] = byteString[i + 4];
                }
				if(byteString[3] == 0x00)
                {
                    if (pack.GetType() == typeof(FixInt32Package))
                    {
                        ((FixInt32Package)pack).Values = trimarray;
                        ret.ReturnData = new double[1];
                        ret.ReturnData.SetValue(((FixInt32Package)pack).TruncatedValue, 0);
                    }
                    else
                    {
                        pack.values = trimarray;
                        ret.ReturnData = trimarray;
                        ret.ReturnBytes = trimarray;
                    }
					
				}
				else
                {
					// A failed read shows a dialog instead of throwing, and ret is still returned
					// with no data set.
					SigmaMessageBox.Show(TDResources.l("Exc_register_read_nack"), TDResources.l("Exc_communication_error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
            }
			return ret;

		}

		public override PackageReturn Read(Package[] packs)
		{

			return null;
		}

		public override PackageReturn ReadWrite(Package[] packs)
		{
			SetPackPartProtocol(packs);
			int size = 0;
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
				ulong recUID = 0;
				byte[] recvBuffer = new byte[size];
				int next = 0;
				// Each read is answered in pack order by 0x0b, two bytes, the status and the data,
				// as Read(Package) parses it; the data of all replies is gathered in recvBuffer.
				while ((long)recUID != size)
				{
					while (!packs[next].read) next++;
					byte[] reply = new byte[4 + packs[next++].values.Length];
					for (int got = 0; got < reply.Length; )
					{
						int br = this.m_socWorker.Receive(reply, got, reply.Length - got, SocketFlags.None);
						if (br == 0) return null;
						got += br;
					}
					Array.Copy(reply, 4, recvBuffer, (int)recUID, reply.Length - 4);
					recUID += (ulong)(reply.Length - 4);
				}

				PackageReturn ret = new PackageReturn();
                // The result has one slot for every three packages, so package i fills slot i / 3.
                ret.ReturnData = new double[packs.Length / 3];
                ret.ReturnBytes = new object[packs.Length / 3];
				ret.Name = packs[0].parameterName;
				if(recUID > 0)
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
                            ret.ReturnData.SetValue(((FixInt32Package)packs[i]).TruncatedValue, i / 3);
                            ret.ReturnBytes.SetValue(packs[i].values, i / 3);
                        }   
					}
				}
				return ret;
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
			// wordlenghtinbytes whole words; with the default 1500 and 3-byte words that is 496
			// words, or 1488 data bytes per frame.
			int packageSize = (int)(this.BufferSize - 10) / wordlenghtinbytes;
			int newSize = data.Length / wordlenghtinbytes;
			// One is always added, so an exact multiple of packageSize yields a trailing chunk
			// with no data bytes that is still framed and sent with only its header.
			int requiredPackages = (newSize / packageSize) + 1;
			int newAddress = addr;
			for (int currentPackage = 0; currentPackage < requiredPackages; currentPackage++)
			{
				List<byte> newData = new List<byte>();
				for (int i = 0; i < (packageSize * wordlenghtinbytes); i++)
				{
					if (data.Length > (currentPackage * (packageSize * wordlenghtinbytes) + i))
						newData.Add(data[(currentPackage * (packageSize * wordlenghtinbytes) + i)]);
				}

				byte sigaddr = (byte)driverplacement;
				// The size field counts the 10 header bytes plus the payload, so 1488 data bytes
				// give 1498, split big-endian into byte1 then byte0.
				BitVector32 datasize = new BitVector32(10 + newData.Count);
				BitVector32 original = new BitVector32(newAddress);
				// The address advances by word count, not byte count, so each chunk starts
				// packageSize registers after the one before it.
				newAddress += packageSize;
				length = new BitVector32(newData.Count);


                databuffer.Add((byte)0x08);// "Write with Addressing"
                databuffer.Add((byte)0x00);
				databuffer.Add(sigaddr);
				databuffer.Add((byte)datasize[byte1]); //  datasize[byte1]
				databuffer.Add((byte)datasize[byte0]); //  datasize[byte0]
				databuffer.Add((byte)_chipAddress); //  (byte)chipid
				databuffer.Add((byte)length[byte1]);
				databuffer.Add((byte)length[byte0]);
				databuffer.Add((byte)original[byte1]);
				databuffer.Add((byte)original[byte0]);

				for (int i = 0; i < (packageSize * wordlenghtinbytes); i++)
				{
					if (newData.Count > i)
						databuffer.Add(newData.ToArray()[i]);
				}
				// Each chunk is sent as soon as it is framed, so databuffer holds at most one
				// write frame at a time.
				this.Flush();
			}
		}

        private void AccessDebugTextFiles(int packs)
        {
            if (packs == 1 && inputdataarrayfile == null)
                inputdataarrayfile = new StreamWriter(Directory.GetCurrentDirectory() + "\\TCPIP\\data\\inputdataarray.txt", true);
            if (packs == 2 && databufferfile == null)
                databufferfile = new StreamWriter(Directory.GetCurrentDirectory() + "\\TCPIP\\data\\databuffer.txt", true);
        }

        private void ReadData(ushort addr, int size)
		{
			length = new BitVector32(size);
			address = new BitVector32(addr);
			BitVector32 datasize = new BitVector32(8);
			// A read frame is always 8 bytes and is only queued here. It goes out with the next
			// Flush, so the caller must flush and then receive the reply.
			databuffer.Add((byte)0x0A);
			databuffer.Add((byte)datasize[byte1]);
			databuffer.Add((byte)datasize[byte0]);
			databuffer.Add((byte)_chipAddress); 
			databuffer.Add((byte)length[byte1]);
			databuffer.Add((byte)length[byte0]);
			databuffer.Add((byte)address[byte1]);
			databuffer.Add((byte)address[byte0]);
		}

		private void SafeLoad(Package pack)
		{
			// This uses the same chunking as WriteData; wordlenghtinbytes must already be set by
			// the caller, and Write(Package) sets it to 3 before calling here.
			int packageSize = (int)(this.BufferSize - 10) / wordlenghtinbytes;
			int newSize = pack.values.Length / wordlenghtinbytes;
			int requiredPackages = (newSize / packageSize) + 1;
			int newAddress = (int)pack.address;
			for (int currentPackage = 0; currentPackage < requiredPackages; currentPackage++)
			{
				Package newpack = new Package(pack.sender, pack.chip, (uint)newAddress);
				newAddress += packageSize;
				List<byte> newData = new List<byte>();
				for (int i = 0; i < (packageSize * wordlenghtinbytes); i++)
				{
					if (pack.values.Length > (currentPackage * (packageSize * wordlenghtinbytes) + i))
						newData.Add(pack.values[(currentPackage * (packageSize * wordlenghtinbytes) + i)]);
				}
				newpack.values = newData.ToArray();

				byte sigaddr = (byte)driverplacement;
				BitVector32 datasize = new BitVector32(10 + newpack.values.Length);
				BitVector32 original = new BitVector32((int)newpack.address);
				length = new BitVector32(newData.Count);


                databuffer.Add((byte)0x08); // "Write with Addressing"
                // The second byte is the only header difference from a plain write: 0x01 marks a
                // safe-load frame, where WriteData sends 0x00.
                databuffer.Add((byte)0x01); // "Safe Load"
				databuffer.Add(sigaddr);
				databuffer.Add((byte)datasize[byte1]);
				databuffer.Add((byte)datasize[byte0]);
				databuffer.Add((byte)_chipAddress);
				databuffer.Add((byte)length[byte1]);
				databuffer.Add((byte)length[byte0]);
				databuffer.Add((byte)original[byte1]);
				databuffer.Add((byte)original[byte0]);



				for (int i = 0; i < newpack.values.Length; i++)
				{
					if (newData.Count > i)
						databuffer.Add(newpack.values[i]);
				}
				Flush();
			}

		}

		public override void Halt(bool OnOff)
		{
			if (OnOff == true)
			{
				// The value is written to 0x100 as a 2-byte word, and a 0xff wait is queued after
				// it. The wait goes out with the next Flush.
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
			int Address = (int)pack.address;
			MemoryField reg = ((SigmaSpiSpecMap)spiSpecMap).SafeLoadDataRegs;
			// For safe load, addresses are made relative to the first safe-load data register.
			if (safeLoad) Address = Address - (int)reg.Start;

			byte[] data = new byte[2*Pages];
			bv1 = new BitVector32(Address);
			for (int i = 0; i < data.Length; i = i + 2)
			{				
				data[i] = (byte)bv1[msb];
				data[i + 1] = (byte)bv1[lsb];
				// Each page moves the address on by reg.Size, stored big-endian as msb then lsb,
				// and masked to 15 bits by the all section.
				bv1[all] = bv1.Data + (int)reg.Size;
			}
			return data;
			
		}

		private bool Flush()
		{
			// Returns false when nothing is queued; Read treats that as a failure and returns
			// null.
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
			// stopindex is exclusive, so the result holds stopindex - startindex bytes.
			byte[] output = new byte[stopindex - startindex];
			for (int i = 0; i < output.Length; i++)
			{
				output[i] = input[startindex + i];
			}
			return output;
		}
    }
}
