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
    /// All three simultaneous-volume cells carry the friendly name "Sim-Vol " with its trailing
    /// space, so only Description and the required interface tell them apart.
    /// </summary>
    [Serializable]
    [Category("Volume Controls"), ToolboxItem(false),
    CellFriendlyName("Sim-Vol "),
    Description("Simultaneous Volume Controls (separate slew rates)"),
    StackingAttribute(),
    RequiredAlgIntf(typeof(ISimultaneousVolumeSepSlew))]

    public class SimultaneousVolumeSepSlew : BaseCell
    {
        public SimultaneousVolumeSepSlew()
        {
        }

        /// <summary>
        /// The formatter needs this (SerializationInfo, StreamingContext) signature to rebuild the
        /// cell, and nothing is read from info here.
        /// </summary>
        public SimultaneousVolumeSepSlew(SerializationInfo info, StreamingContext context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only base state goes into info, and this cell adds no entries, which matches the
            // ctor reading none.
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

/// <summary>
/// This has the same friendly name as the separate-slew cell, so Description and
/// ISimultaneousVolumeWith distinguish it.
/// </summary>
[Serializable]
    [Category("Volume Controls"), ToolboxItem(false),
    CellFriendlyName("Sim-Vol "),
    Description("Simultaneous Volume Controls (w/notification)"),
    StackingAttribute(),
    RequiredAlgIntf(typeof(ISimultaneousVolumeWith))]

    public class SimultaneousVolumewith : BaseCell
    {
       public SimultaneousVolumewith()
        {
        }

       /// <summary>
       /// Reads nothing from info, in step with GetObjectData adding nothing beyond base.
       /// </summary>
       public SimultaneousVolumewith(SerializationInfo info, StreamingContext context)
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
            // Returns null for every index a.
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
