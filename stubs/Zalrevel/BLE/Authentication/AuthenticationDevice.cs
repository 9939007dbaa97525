// Stand-in for Zalrevel.BLE.Authentication (the maker's BLE library): connect, then answer the device's challenge.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Zalrevel.BLE.Authentication
{
    public enum AuthenticationStatus
    {
        NotAuthenticated,
        Authenticated,
        Failed
    }

    /// <summary>
    /// A device that must be authenticated after connecting: the app reads a challenge from the
    /// authentication characteristic and writes back the first 16 bytes of its SHA-256; the device
    /// accepts the write only when they match.
    /// </summary>
    public class AuthenticationDevice
    {
        public static readonly Guid AuthenticationService = new Guid("7a1e0001-3c55-4b8e-9d1a-2f6c8e1b0a01");
        public static readonly Guid AuthenticationCharacteristic = new Guid("7a1e0002-3c55-4b8e-9d1a-2f6c8e1b0a01");

        protected IDevice _device;

        public AuthenticationDevice(IDevice device)
        {
            _device = device;
        }

        public IDevice Device => _device;

        protected async Task<AuthenticationStatus> ConnectAndAuthenticateAsync()
        {
            _device = await _device.Adapter.ConnectToDeviceAsync(_device);
            var service = await _device.GetServiceAsync(AuthenticationService);
            var characteristic = await service.GetCharacteristicAsync(AuthenticationCharacteristic);
            var challenge = await characteristic.StartReadAsync();
            if (challenge.Status != BleConstants.GattCallbackStatus.Success)
            {
                return AuthenticationStatus.Failed;
            }

            byte[] response;
            using (var sha = SHA256.Create())
            {
                response = sha.ComputeHash(challenge.Characteristic.Value).Take(16).ToArray();
            }

            var written = new TaskCompletionSource<BleConstants.GattCallbackStatus>();
            void WriteCompleted(object sender, WriteEventArgs e)
            {
                characteristic.CharacteristicWriteCompleted -= WriteCompleted;
                written.TrySetResult(e.Status);
            }
            characteristic.CharacteristicWriteCompleted += WriteCompleted;
            characteristic.Write(response);
            var status = await written.Task;
            return status == BleConstants.GattCallbackStatus.Success ? AuthenticationStatus.Authenticated : AuthenticationStatus.Failed;
        }

        public void Disconnect()
        {
            _device.Disconnect();
        }
    }
}
