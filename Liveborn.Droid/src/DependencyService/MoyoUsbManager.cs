/*
 * Exposes a UsbDeviceMonitor through IMoyoUsbManager, passing on its device-attached and
 * media-mounted events with this manager as sender.
 */
using System;
using System.Collections.Generic;
using Liveborn.Moyo;
using Zalrevel.Moyo.Usb;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.MoyoUsbManager))]
namespace Liveborn.Droid.DependencyService
{
    public class MoyoUsbManager : IMoyoUsbManager
    {
        private readonly UsbDeviceMonitor _monitor = new UsbDeviceMonitor();

        public event EventHandler<AttachedUsbDevice> UsbDeviceAttached;
        public event EventHandler<string> MediaMounted;

        public MoyoUsbManager()
        {
            // Raised only when someone has subscribed; these forwarding handlers stay attached as
            // long as the monitor, which lives as long as this manager.
            _monitor.DeviceAttached += (sender, device) => UsbDeviceAttached?.Invoke(this, device);
            _monitor.MediaMounted += (sender, mountPath) => MediaMounted?.Invoke(this, mountPath);
        }

        public IEnumerable<AttachedUsbDevice> GetDevices()
        {
            return _monitor.GetDevices();
        }
    }
}
