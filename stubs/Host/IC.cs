// Stand-in for the host design program's library: the IC model (packages, memory map, IC and
// pin) that the host hands to the plug-in's drivers. The numbers of a part's memory map are set
// by whoever builds the IC.
using System;
using System.Collections.Generic;
using System.Linq;
using Analog.BaseLib.IC;

namespace Analog.BaseLib.IC
{
    public enum ComStatus { OK, QUEUED, WaitingForReply, ReadComplete, Success }

    /// <summary>Write modes of a package.</summary>
    public static class EnMode
    {
        public const int Single = 0;
        public const int AutoSafeLoad = 1;
        public const int SingleSafeLoad = 3;
    }

    /// <summary>One parameter transfer: the register address and its bytes.</summary>
    public class Package
    {
        public object sender;
        public object chip;
        public uint address;
        public byte[] values = new byte[0];
        public int mode;
        public bool read;
        public ComStatus status;
        public string parameterName;
        public bool Is_Lower_Memory;
        public string partProtocol;

        public Package() { }

        public Package(object sender, object chip, uint address)
        {
            this.sender = sender;
            this.chip = chip;
            this.address = address;
        }

        public Package(object sender, object chip, string name)
        {
            this.sender = sender;
            this.chip = chip;
            parameterName = name;
        }
    }

    public class PackageReturn
    {
        public string Name;
        public Array ReturnData;
        public Array ReturnBytes;
        public uint ReadAddress;
    }

    /// <summary>A range of registers of the same width.</summary>
    public struct MemoryField
    {
        public string Name;
        public uint Start;
        public uint Size;
        public int BytesWrite;
        public bool IsRam;
        public bool IsReadable;

        public MemoryField(string name, uint start, uint size, int bytesWrite, bool isRam, bool isReadable)
        {
            Name = name;
            Start = start;
            Size = size;
            BytesWrite = bytesWrite;
            IsRam = isRam;
            IsReadable = isReadable;
        }

        /// <summary>The name without its trailing register number.</summary>
        public string BeginningOfName
        {
            get { return Name == null ? "" : Name.TrimEnd("0123456789".ToCharArray()); }
        }

        public bool Contain(uint address)
        {
            return address >= Start && address < Start + Size;
        }
    }

    public class BaseSpiSpecMap
    {
        public MemoryField ParameterRam;
        public List<MemoryField> Fields = new List<MemoryField>();

        /// <summary>The field that holds the address; an empty field when none does.</summary>
        public MemoryField GetMemoryField(uint address)
        {
            return Fields.Concat(new[] { ParameterRam }).FirstOrDefault(f => f.Contain(address));
        }
    }

    public class SigmaSpiSpecMap : BaseSpiSpecMap
    {
        public MemoryField SafeLoadDataRegs;
        public MemoryField SafeLoadAddressRegs;
        public MemoryField SafeLoadRegs;
    }

    public class SpiSpecMap1940 : SigmaSpiSpecMap
    {
        public MemoryField TargetRam;
    }

    public class RegisterGroup { }

    public class SigmaRegisters : RegisterGroup
    {
        public SigmaSpiSpecMap SpiMap;
    }

    public class BaseIC
    {
        public string PartNumber;
        public int ChipAddress;
        public RegisterGroup Registers;
    }

    public enum IC_FLAG { None = 0, PANELv2 = 1 }

    [Flags]
    public enum E_SerialNumberMask { ALLOWED_IC_WT = 1, ALLOWED_IC_MIX = 2, ALLOWED_IC_ALLTYPE = 0xFFFF }
}

namespace Analog.BaseLib.Pin
{
    public class BaseHWPin
    {
        public BaseHWPin(BaseIC ic) { IC = ic; }
        public BaseIC IC { get; }
    }
}

namespace Analog.FixInt
{
    /// <summary>A package holding one signed 8.24 fixed point value.</summary>
    public class FixInt32Package : Package
    {
        public byte[] Values
        {
            get { return values; }
            set { values = value; }
        }

        public double TruncatedValue
        {
            get
            {
                int raw = 0;
                for (int i = 0; i < Math.Min(4, values.Length); i++)
                    raw = (raw << 8) | values[i];
                return raw / (double)(1 << 24);
            }
        }
    }
}
