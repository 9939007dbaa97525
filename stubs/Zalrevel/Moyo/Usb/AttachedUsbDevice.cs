// Stands in for Zalrevel.Moyo.Usb's description of a device on the USB port (the maker's library, not served).
namespace Zalrevel.Moyo.Usb
{
    public class AttachedUsbDevice
    {
        public AttachedUsbDevice(bool isMoyo, bool isMoyoInConfigMode)
        {
            IsMoyo = isMoyo;
            IsMoyoInConfigMode = isMoyo && isMoyoInConfigMode;
        }

        public bool IsMoyo { get; }

        /// <summary>
        /// A Moyo plugged in while its middle button is held opens its configuration instead of
        /// its storage, so it is never mounted.
        /// </summary>
        public bool IsMoyoInConfigMode { get; }
    }
}
