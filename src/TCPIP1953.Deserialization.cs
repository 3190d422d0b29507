/*
 * Rebuilds a TCPIP1953 channel from serialized data: the base constructor runs first, then the
 * stored buffer size, port, address and combo index are copied into fields, and
 * BackWardDeserialization runs last with the Revision value.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.CustomControls;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using WebSocketSharp;
using Analog.BaseLib.IC;
using Northwoods.Go;

namespace TCPIP
{
    public partial class TCPIP1953 : BaseChannel, ISerializable
    {
        #region Serialization
        #region Deserializer
        #region Constructors
        public TCPIP1953(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Values GetObjectData could not write are missing and keep their defaults
            foreach (SerializationEntry entry in info)
            {
                // Entries are matched by name, so their order in the stream does not matter, and
                // names not listed are skipped.
                switch (entry.Name)
                {
                    // Each direct cast needs the stored value to be exactly that type, or an
                    // InvalidCastException is thrown.
                    case Tokens.TCPBuffer: serializedBufferSize = (uint)entry.Value; break;
                    case Tokens.TCPPort: serializedport = (int)entry.Value; break;
                    // Unlike the casts around it, Convert.ToString accepts a value of any type.
                    case Tokens.TCPAddress: serializedipaddress = Convert.ToString(entry.Value); break;
                    case Tokens.TCPSelectedIdx: selectedcomboindex = (int)entry.Value; break;
                }
            }
            // Called after the loop, so the fields read above are already set when it runs.
            BackWardDeserialization(info, Revision);
        }
        #endregion Constructors
        #endregion Deserializer
        #endregion Serialization
    }
}
