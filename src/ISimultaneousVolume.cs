/*
 * Declares three interfaces of slew, volume and DoChange callbacks with no shared state or
 * implementation.
 */
using System.Net.Sockets;

namespace TCPIP
{
    public interface ISimultaneousVolume
    {
        void SlewChanged(double slew);
        void VolumeChanged(double vol, int number);
        void DoChange();
    }
    public interface ISimultaneousVolumeSepSlew
    {
        /// <summary>
        /// Only this interface passes a number with slew, matching VolumeChanged's signature.
        /// </summary>
        void SlewChanged(double slew, int number);
        void VolumeChanged(double vol, int number);
        void DoChange();
    }
    public interface ISimultaneousVolumeWith
    {
        void SlewChanged(double slew);
        void VolumeChanged(double vol, int number);
        void DoChange();
    }
}
