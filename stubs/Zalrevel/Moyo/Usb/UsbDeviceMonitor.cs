// Stands in for Zalrevel.Moyo.Usb's USB host side: the device on the phone's USB port, described in the folder named by MOYO_STANDIN_DIR.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zalrevel.Moyo.Usb
{
    /// <summary>
    /// The folder named by the environment variable MOYO_STANDIN_DIR (read at each look at the port)
    /// is the Moyo's storage. A file "usb.txt" in it means a device is plugged in; deleting it
    /// unplugs it. Its "key=value" lines may say moyo=false (some other device) or config=true (Moyo
    /// in config mode). A Moyo not in config mode has its storage mounted at that folder a moment
    /// after it is attached.
    /// </summary>
    public class UsbDeviceMonitor
    {
        public const string DeviceFileName = "usb.txt";
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan MountDelay = TimeSpan.FromSeconds(1);

        private AttachedUsbDevice _attached;

        public event EventHandler<AttachedUsbDevice> DeviceAttached;
        public event EventHandler<string> MediaMounted;

        public UsbDeviceMonitor()
        {
            Task.Run(WatchPortAsync);
        }

        public IEnumerable<AttachedUsbDevice> GetDevices()
        {
            var device = _attached;
            return device == null ? Enumerable.Empty<AttachedUsbDevice>() : new[] { device };
        }

        private async Task WatchPortAsync()
        {
            while (true)
            {
                string storageFolder = Environment.GetEnvironmentVariable("MOYO_STANDIN_DIR");
                string deviceFile = string.IsNullOrEmpty(storageFolder) ? null : Path.Combine(storageFolder, DeviceFileName);
                if (deviceFile == null || !File.Exists(deviceFile))
                {
                    _attached = null;
                }
                else if (_attached == null)
                {
                    try
                    {
                        var settings = File.ReadAllLines(deviceFile).Select(l => l.Split('=')).Where(kv => kv.Length == 2)
                            .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim().ToLowerInvariant());
                        var device = new AttachedUsbDevice(!settings.TryGetValue("moyo", out var moyo) || moyo != "false",
                            settings.TryGetValue("config", out var config) && config == "true");
                        _attached = device;
                        DeviceAttached?.Invoke(this, device);
                        if (device.IsMoyo && !device.IsMoyoInConfigMode)
                        {
                            await Task.Delay(MountDelay).ConfigureAwait(false);
                            MediaMounted?.Invoke(this, storageFolder);
                        }
                    }
                    catch (Exception e) when (e is IOException || e is ArgumentException)
                    {
                        // Being written or not yet complete: read again on the next poll.
                    }
                }
                await Task.Delay(PollInterval).ConfigureAwait(false);
            }
        }
    }
}
