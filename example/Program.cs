// Does the host's part: makes a channel and an IC, links them, and drives the driver.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Northwoods.Go;
using TCPIP;

public static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment, and the settings path shows a dialog and
    /// runs a message loop on this thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example <part> <address> <hexbytes> [board address] | Example <part> settings");
            return 2;
        }
        // Upper-casing lets a lower-case part name match the same cases in both factories.
        string part = args[0].ToUpperInvariant();
        // Declared dynamic, so the communication calls on it below are bound at run time to the
        // concrete channel type; the casts serve the statically typed calls.
        dynamic channel = MakeChannel(part);
        BaseIC ic = MakeIC(part);
        BaseHWdriver driver = ((BaseChannel)channel).Link(new BaseHWPin(ic));

        if (args[1] == "settings")
        {
            var view = new GoView();
            ((BaseChannel)channel).OnContextClick(new GoInputEventArgs(), view);
            // Picks the menu item by position, the second, and clicks it; Last then throws if that
            // click left no form open.
            view.ContextMenu.MenuItems[1].PerformClick();
            Form dialog = Application.OpenForms.Cast<Form>().Last();
            Application.Run(dialog);
            channel.CloseCommunication();
            return 0;
        }

        uint address = Convert.ToUInt32(args[1], 16);
        // Pairs of hex digits become bytes: "0A0B0C0D" gives 0A 0B 0C 0D, and an odd last digit is
        // dropped because the length is halved with integer division.
        byte[] bytes = Enumerable.Range(0, args[2].Length / 2).Select(i => Convert.ToByte(args[2].Substring(2 * i, 2), 16)).ToArray();
        channel.OpenCommunication(IPAddress.Parse(args.Length > 3 ? args[3] : "127.0.0.1"));
        if (part != "ADAU1472")
            channel.RegisterASAPConnection();

        driver.Halt(true);
        driver.Write(new Package(null, ic, "Parameter") { address = address, values = bytes, mode = EnMode.Single });
        driver.Halt(false);
        // The same bytes go again as AutoSafeLoad words of 4 at consecutive addresses: 8 bytes at
        // 0x10 give words at 0x10 and 0x11, and a tail shorter than 4 bytes is not sent.
        driver.Write(Enumerable.Range(0, bytes.Length / 4).Select(i => new Package(null, ic, "Parameter")
            { address = address + (uint)i, values = bytes.Skip(4 * i).Take(4).ToArray(), mode = EnMode.AutoSafeLoad }).ToArray());

        var read = new Package(null, ic, "Parameter") { address = address, values = new byte[bytes.Length], read = true };
        PackageReturn result;
        // An asynchronous driver delivers the reply through a callback registered before Read; the
        // wait gives up after 11 seconds and leaves the result null, which prints as nothing.
        if (driver is IAsyncRead)
        {
            var done = new ManualResetEvent(false);
            PackageReturn answer = null;
            ((IAsyncRead)driver).RegisterAsyncReadCallback((sender, e) => { answer = e.Result; done.Set(); });
            driver.Read(read);
            done.WaitOne(11000);
            result = answer;
        }
        else
            result = driver.Read(read);
        Console.WriteLine("read back: " + (result == null || result.ReturnBytes == null ? "nothing" : string.Join(" ", ((byte[])result.ReturnBytes).Select(b => b.ToString("X2")))));
        channel.CloseCommunication();

        // Saved and loaded as the host does: the drivers are linked again, then the channel finishes.
        var file = new MemoryStream();
        new BinaryFormatter().Serialize(file, channel);
        file.Position = 0;
        var loaded = (BaseChannel)new BinaryFormatter().Deserialize(file);
        BaseHWdriver restored = loaded.Link(new BaseHWPin(ic));
        loaded.FinishDeserialization();
        // GetField with only a name finds public fields alone; if the restored driver has none
        // called port, that part of the line is left out.
        var port = restored.GetType().GetField("port");
        Console.WriteLine("restored buffer size " + ((ITCPIP)restored).BufferSize + (port == null ? "" : ", port " + port.GetValue(restored)));
        Environment.Exit(0);
        return 0;
    }

    public static BaseChannel MakeChannel(string part)
    {
        switch (part)
        {
            case "ADAU1442": return new TCPIPADAU1442();
            case "ADAU1452": return new TCPIPADAU1452();
            case "ADAU1467": return new TCPIPADAU1467();
            case "ADAU1701": return new TCPIP1701();
            case "ADAU1953": return new TCPIP1953();
            case "ADAU1472": return new TCPIPADAU1472();
        }
        throw new ArgumentException("unknown part " + part);
    }

    /// <summary>The part's IC: its driver's part number and its memory map.</summary>
    public static BaseIC MakeIC(string part)
    {
        var map = new SigmaSpiSpecMap();
        string partNumber = part;
        // This branch adds an EB suffix to the part number, uses 0x400 parameter registers of 4
        // bytes, and sets one address field as both SafeLoadAddressRegs and SafeLoadRegs.
        if (part == "ADAU1701")
        {
            partNumber = "ADAU1701EB";
            map.ParameterRam = new MemoryField("ParameterRam", 0x0000, 0x0400, 4, true, true);
            map.SafeLoadDataRegs = new MemoryField("SAFELOAD_DATA", 0x0810, 5, 5, false, false);
            map.SafeLoadAddressRegs = map.SafeLoadRegs = new MemoryField("SAFELOAD_ADDR0", 0x0815, 5, 2, false, false);
        }
        else if (part == "ADAU1953")
        {
            // No safeload address field is set here, so the default one added below has size 0 and
            // Contain never matches it.
            partNumber = "ADAU1953EB";
            map.ParameterRam = new MemoryField("ParameterRam", 0x0000, 0x0100, 3, true, true);
            map.SafeLoadDataRegs = new MemoryField("SafeloadData", 0x0102, 8, 3, false, false);
        }
        else
        {
            map.ParameterRam = new MemoryField("ParameterRam", 0x0000, 0x5000, 4, true, true);
            map.SafeLoadDataRegs = new MemoryField("SafeloadData", 0x6000, 5, 4, false, true);
            // The address registers follow the five data registers at 0x6005; one part gets 3 of
            // them, the others 2.
            map.SafeLoadAddressRegs = new MemoryField("SafeloadAddress", 0x6005, part == "ADAU1467" ? 3u : 2u, 4, false, true);
        }
        map.Fields.Add(map.SafeLoadDataRegs);
        map.Fields.Add(map.SafeLoadAddressRegs);
        return new BaseIC { PartNumber = partNumber, ChipAddress = 0x38, Registers = new SigmaRegisters { SpiMap = map } };
    }
}
