/*
 * Lists the wave operations the device relies on; each call returns zero on success and a nonzero
 * code the device stores as its error.
 */
using System;

namespace TorleVel.Voice
{
public interface IWaveApi
{
    uint Open(bool input,out IntPtr handle,ref AudioDevice.Format format);
    uint Prepare(bool input,IntPtr handle,IntPtr header,uint size);
    uint Unprepare(bool input,IntPtr handle,IntPtr header,uint size);
    uint Submit(bool input,IntPtr handle,IntPtr header,uint size);
    uint Start(IntPtr handle);
    uint Stop(IntPtr handle);
    uint Reset(bool input,IntPtr handle);
    uint Close(bool input,IntPtr handle);
    void Pump();
}
}
