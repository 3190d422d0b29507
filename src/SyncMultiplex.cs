using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Northwoods.Go;
using Analog.BaseLib.AD;
using Analog.BaseLib.Cell;
using Analog.BaseLib.Block;
using Analog.BaseLib.Pin;
using Analog.BaseLib.AlgorithmInstance;
using Analog.BaseLib.Util;
using Analog.BaseLib.Communications;
using CustomControls;
using Analog.BaseLib.Types;

namespace TCPIP
{
    [Serializable]
    [Category("Muxes/Demuxes"), ToolboxItem(false),
    CellFriendlyName("SMx"),
    Description("Synchronous Multiplexer"),
    StackingAttribute(),
    RequiredAlgIntf(typeof(ISyncMux))]
    public class SyncMultiplex : BaseCell
    {
        public SyncMultiplex()
        {
        }

        /// <summary>
        /// With no GetObjectData override here, BaseCell's version decides what info holds, and
        /// this ctor reads none of it.
        /// </summary>
        public SyncMultiplex(SerializationInfo info, StreamingContext context)
        {
        }

        public override void FinishDeserialize()
        {
        }

        /// <summary>
        /// Create the controls for this algorithm instance
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public override Control CreateAlgCtrl(int a)
        {
            // No control is created for any index a.
            return null;
        }


        /// <summary>
        /// This is important -- it packs all the data members specific to this algorithm into the major packet
        /// that is sent over the channel to the dsp.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="evt"></param>
        public override void PackData(object sender, EventArgs evt)
        {
        }



    }
}
