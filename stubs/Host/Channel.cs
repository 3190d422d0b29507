// Stand-in for the host design program's library: the channel and hardware driver base classes
// that the plug-in derives from. Only the members that the plug-in and the example use.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Northwoods.Go;

namespace Analog.BaseLib.Channel
{
    /// <summary>
    /// Lets a channel link IC pins to drivers and save its own fields, with drivers and channels
    /// tagged by the three name attributes declared here. Link adds the pin, then
    /// DefineHWDriverDefault scans the channel's own assembly for the first non-abstract
    /// BaseHWdriver whose PCprotocol name equals the channel's and whose PartNumber names the part
    /// that ForceHWdriver returns, or the IC's part when that is empty; with no match the driver is
    /// null. SetHWDriverAndIC files driver and IC under a fresh key, copying the IC's chip address
    /// into a non-null driver. GetHWDriver indexes drivers in link order. Serialization saves the
    /// name, the protocol and CurrentRevision.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PCprotocolAttribute : Attribute
    {
        public PCprotocolAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PartNumberAttribute : Attribute
    {
        public PartNumberAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PartProtocolAttribute : Attribute
    {
        public PartProtocolAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Identifies one linked IC of a channel: the pin it hangs on.</summary>
    public class HWdriverKey
    {
        public HWdriverKey(BaseHWPin pin) { Pin = pin; }
        public BaseHWPin Pin { get; }
    }

    /// <summary>The host's capture window, told whether a transfer went through.</summary>
    public interface ICaptureWnd
    {
        void OutputOK();
        void OutputError(string text);
    }

    /// <summary>The host's device model of the linked IC; keeps its properties.</summary>
    public class Device
    {
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public void SetProperty(string name, object value) { Properties[name] = value; }
    }

    public class IcChild
    {
        public Device Device { get; } = new Device();
    }

    public delegate void AsyncReadHandler(object sender, AsyncReadArgs args);

    public class AsyncReadArgs : EventArgs
    {
        public AsyncReadArgs(Package pack, PackageReturn result) { Pack = pack; Result = result; }
        public Package Pack { get; }
        public PackageReturn Result { get; }
    }

    public interface IAsyncRead
    {
        void RegisterAsyncReadCallback(AsyncReadHandler handler);
    }

    /// <summary>
    /// A channel on the hardware canvas: the pins linked to it, one driver per pin, and the
    /// channel's own saved fields.
    /// </summary>
    [Serializable]
    public abstract class BaseChannel : ISerializable, IDisposable
    {
        public const int CurrentRevision = 200;
        public static bool ALLOWCOMMMUNICATION = true;

        protected OrderedDictionary driverTable = new OrderedDictionary();
        protected Dictionary<HWdriverKey, BaseIC> ics = new Dictionary<HWdriverKey, BaseIC>();
        protected List<BaseHWPin> pinarr = new List<BaseHWPin>();
        protected Control panelCtrl = new Panel { Size = new Size(70, 25) };
        protected int _bShowCommsError = 1;
        public ICaptureWnd iCaptureWnd;
        public IcChild iIclild = new IcChild();
        public string Name = "";
        public string commonPCprotocol = "";
        public PointF Location;

        /// <summary>Revision of the file this channel was loaded from; the current one when new.</summary>
        public int Revision { get; private set; } = CurrentRevision;

        protected BaseChannel() { }

        protected BaseChannel(SerializationInfo info, StreamingContext context)
        {
            Name = info.GetString("Name");
            commonPCprotocol = info.GetString("m_CommonPCprotocol");
            Revision = info.GetInt32("Revision");
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("m_CommonPCprotocol", commonPCprotocol);
            info.AddValue("Revision", CurrentRevision);
        }

        public virtual void FinishDeserialization() { }

        protected bool IsBackwardSerializationSupported()
        {
            return Revision < CurrentRevision;
        }

        /// <summary>
        /// Links an IC's pin to the channel as the host does: the default driver for the
        /// channel's protocol, then the driver and IC stored together.
        /// </summary>
        public BaseHWdriver Link(BaseHWPin pin)
        {
            pinarr.Add(pin);
            BaseHWdriver driver = DefineHWDriverDefault(ProtocolOf(GetType()), pin);
            SetHWDriverAndIC(new HWdriverKey(pin), driver, pin.IC);
            return driver;
        }

        protected virtual BaseHWdriver DefineHWDriverDefault(string pcProtocol, BaseHWPin pin)
        {
            string partNumber = ForceHWdriver(pinarr.IndexOf(pin), pcProtocol, pin.IC.PartNumber);
            if (string.IsNullOrEmpty(partNumber))
                partNumber = pin.IC.PartNumber;
            Type type = GetType().Assembly.GetTypes().FirstOrDefault(t =>
                typeof(BaseHWdriver).IsAssignableFrom(t) && !t.IsAbstract && ProtocolOf(t) == pcProtocol
                && t.GetCustomAttributes(typeof(PartNumberAttribute), false).Cast<PartNumberAttribute>().Any(a => a.Name == partNumber));
            return type == null ? null : (BaseHWdriver)Activator.CreateInstance(type);
        }

        protected virtual void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            driverTable[key] = driver;
            ics[key] = ic;
            if (driver != null)
                driver._chipAddress = ic.ChipAddress;
        }

        public virtual BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            HWdriverKey key = ics.Where(p => p.Value == ic).Select(p => p.Key).FirstOrDefault();
            if (key == null)
                return null;
            BaseHWdriver driver = (BaseHWdriver)driverTable[key];
            driverTable.Remove(key);
            ics.Remove(key);
            return driver;
        }

        public BaseHWdriver GetHWDriver(int i)
        {
            return (BaseHWdriver)driverTable[i];
        }

        protected virtual string ForceHWdriver(int cs, string pcProtocol, string partNum) { return ""; }
        protected virtual int PCdevicesCount(string pcProtocol) { return 0; }
        public virtual int AllowedIC { get { return 0; } }
        public virtual bool UpdateComs(int cs) { return true; }
        public virtual void ShowCommunicationError(bool bSuccess) { }
        public virtual bool OnContextClick(GoInputEventArgs evt, GoView view) { return false; }

        public virtual Control CreateCtrl(int i)
        {
            return panelCtrl;
        }

        /// <summary>The host's data capture; here it only reports the request.</summary>
        protected void CaptureData(object sender, EventArgs e)
        {
            Console.Error.WriteLine("Capture data: " + Name);
        }

        public virtual void Dispose() { }

        static string ProtocolOf(Type type)
        {
            return type.GetCustomAttributes(typeof(PCprotocolAttribute), false).Cast<PCprotocolAttribute>().Select(a => a.Name).FirstOrDefault();
        }
    }

    /// <summary>Frames the host's packages for one IC's hardware.</summary>
    public abstract class BaseHWdriver
    {
        public static BitVector32.Section byte0 = BitVector32.CreateSection(255);
        public static BitVector32.Section byte1 = BitVector32.CreateSection(255, byte0);
        public static BitVector32.Section byte2 = BitVector32.CreateSection(255, byte1);

        public int _chipAddress;
        protected List<Package> preservedRegPacks = new List<Package>();

        public abstract void ProtocolInit(RegisterGroup reg);
        public virtual bool DoCommunicationInit() { return true; }
        public abstract bool Write(Package pack);
        public abstract bool Write(Package[] packs);
        public abstract PackageReturn Read(Package pack);
        public abstract PackageReturn Read(Package[] packs);
        public abstract PackageReturn ReadWrite(Package[] packs);
        public abstract void Halt(bool OnOff);

        /// <summary>Keeps the packages written, in order.</summary>
        protected void PreservedRegValues(Package pack)
        {
            preservedRegPacks.Add(pack);
        }

        /// <summary>Marks packages with the driver's part protocol.</summary>
        protected void SetPackPartProtocol(params Package[] packs)
        {
            string protocol = GetType().GetCustomAttributes(typeof(PartProtocolAttribute), false)
                .Cast<PartProtocolAttribute>().Select(a => a.Name).FirstOrDefault();
            foreach (Package pack in packs)
                pack.partProtocol = protocol;
        }
    }
}
