using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Net;

using Analog.BaseLib;
using Analog.BaseLib.Pin;
using Analog.BaseLib.IC;
using Analog.BaseLib.Log;
using Analog.FixInt;

namespace TCPIP
{
    /// <summary>
    /// Serializable together with the ISerializable constructor, so the channel is written and
    /// rebuilt through GetObjectData and the info, context constructor.
    /// </summary>
    public partial class TCPIPADAU1442 : BaseChannel, ISerializable
    {
        #region [Constructor][Deserialization](4)

        /// <summary>
        /// Used after deserializing the XML.  This makes sure we are always up to speed
        /// </summary>        
        public TCPIPADAU1442(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Values GetObjectData could not write are missing and keep their defaults
            foreach (SerializationEntry entry in info)
            {
                switch (entry.Name)
                {
                    case "bsize": this.serializedBufferSize = (uint) entry.Value; break;
                    case "Port": this.serializedport = (int) entry.Value; break;
                    case "IPAddress": this.serializedipaddress = Convert.ToString(entry.Value); break;
                    case "CbIndex": this.selectedcomboindex = (int) entry.Value; break;
                }
            }
            this.BackWardDeserialization(info, base.Revision);
        }

        #endregion
    }
}
