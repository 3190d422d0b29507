/*
 * Rebuilds a TCPIPADAU1467 channel from serialized data. The base constructor restores the shared
 * channel state first. Entries are then matched by name and copied into four fields, and
 * BackWardDeserialization runs last with Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using CustomControls;
using Northwoods.Go;
using Analog.BaseLib.Channel;
using System.Net.NetworkInformation;
using System.Net;
using Analog.BaseLib.IC;
using System.Net.Sockets;
using Analog.BaseLib.IC.Util;
using Analog.BaseLib;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Analog.BaseLib.Pin;
using System.Timers;

namespace TCPIP
{
    public partial class TCPIPADAU1467 : BaseChannel, ISerializable
    {
        #region Serialization routine
        public TCPIPADAU1467(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Values GetObjectData could not write are missing and keep their defaults
            foreach (SerializationEntry entry in info)
            {
                // Entries with any other name fall through the switch and are ignored.
                switch (entry.Name)
                {
                    // These casts unbox directly, so an entry stored under a different numeric
                    // type throws InvalidCastException.
                    case "BufferSize": serializedBufferSize = (uint)entry.Value; break;
                    case "port": serializedport = (int)entry.Value; break;
                    // Convert.ToString accepts any stored type, unlike the unboxing casts.
                    case "TCPIPAddress": serializedipaddress = Convert.ToString(entry.Value); break;
                    case "selectedconmboindex": selectedcomboindex = (int)entry.Value; break;
                }
            }
            // Runs after the loop, so it sees every field set above.
            BackWardDeserialization(info, Revision);
        }
        #endregion
    }
}
