using System;
using System.Collections.Generic;
using Zalrevel.Moyo.Usb;

namespace Liveborn.Moyo
{
    /// <summary>
    /// The phone's USB port: devices on it, and events when one is attached and when a Moyo's
    /// storage is mounted (with the mount path).
    /// </summary>
    public interface IMoyoUsbManager
    {
        event EventHandler<AttachedUsbDevice> UsbDeviceAttached;
        event EventHandler<string> MediaMounted;

        IEnumerable<AttachedUsbDevice> GetDevices();
    }
}
