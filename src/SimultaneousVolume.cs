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
    /// <summary>
    /// This shares the "Sim-Vol " friendly name with the two slew variants, so the plain
    /// Description and ISimultaneousVolume mark this one.
    /// </summary>
    [Serializable]
    [Category("Volume Controls"), ToolboxItem(false),
    CellFriendlyName("Sim-Vol "),
    Description("Simultaneous Volume Controls"),
    StackingAttribute(),
    RequiredAlgIntf(typeof(ISimultaneousVolume))]
    public class SimultaneousVolume : BaseCell
    {
        public SimultaneousVolume()
        {
        }

        /// <summary>
        /// Needed for deserialization, it reads nothing from info, matching GetObjectData which
        /// adds nothing beyond base.
        /// </summary>
        public SimultaneousVolume(SerializationInfo info, StreamingContext context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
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
            // Returns null for every index a, so no control is created.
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

        private void knob_ValueChanged(object sender, EventArgs e)
        {
        }

        private void slewtextbox_ValueChanged(object sender, EventArgs e)
        {
        }

        private void gobutton_Click(object sender, EventArgs e)
        {
        }
    }
}
