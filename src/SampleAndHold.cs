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
    [Category("Advanced DSP"), ToolboxItem(false),
    CellFriendlyName("S&H"),
    Description("Sample And Hold"),
    StackingAttribute(),
    RequiredAlgIntf(typeof(ISampleAndHold))]
    public class SampleAndHold : BaseCell
    {
        public SampleAndHold()
        {
        }

        /// <summary>
        /// The formatter calls this signature on deserialization, and no fields are read back from
        /// info.
        /// </summary>
        public SampleAndHold(SerializationInfo info, StreamingContext context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only base state is written, so there is nothing cell-specific to restore in
            // FinishDeserialize.
            base.GetObjectData(info, context);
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
