// Stand-in for the GATT services and characteristics of a NeoBeat monitor, as the Android BLE adapter shows them.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Zalrevel.BLE.Droid
{
    internal sealed class Service : IService
    {
        private readonly Dictionary<Guid, Characteristic> _characteristics = new Dictionary<Guid, Characteristic>();

        public Service(Guid id, params Characteristic[] characteristics)
        {
            ID = id;
            foreach (var characteristic in characteristics)
            {
                _characteristics[characteristic.ID] = characteristic;
            }
        }

        public Guid ID { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid characteristicId)
        {
            if (!_characteristics.TryGetValue(characteristicId, out var characteristic))
            {
                throw new InvalidOperationException($"Characteristic {characteristicId} not found in service {ID}");
            }
            return Task.FromResult<ICharacteristic>(characteristic);
        }
    }

    /// <summary>
    /// Writes and reads go to the owning monitor; a notification hands out a copy holding the
    /// notified value, so a late reader still sees its own value.
    /// </summary>
    internal sealed class Characteristic : ICharacteristic
    {
        private readonly StandInMonitor _monitor;

        public Characteristic(StandInMonitor monitor, Guid id)
        {
            _monitor = monitor;
            ID = id;
        }

        public Characteristic(Characteristic source, byte[] value) : this(source._monitor, source.ID)
        {
            Value = value;
        }

        public event EventHandler<WriteEventArgs> CharacteristicWriteCompleted;

        public Guid ID { get; }
        public byte[] Value { get; set; } = new byte[0];
        public string StringValue => Encoding.ASCII.GetString(Value);

        /// <summary>
        /// Whether the app has started updates (notifications) on this characteristic.
        /// </summary>
        public bool Notifying { get; set; }

        public void Write(byte[] data)
        {
            _monitor.Write(this, data);
        }

        public Task StartUpdatesAsync(BleConstants.CharacteristicNotification notification)
        {
            _monitor.SetNotifying(this, notification != BleConstants.CharacteristicNotification.None);
            return Task.CompletedTask;
        }

        public Task StopUpdates()
        {
            _monitor.SetNotifying(this, false);
            return Task.CompletedTask;
        }

        public Task<CharacteristicReadEventArgs> StartReadAsync()
        {
            return Task.Run(() => _monitor.Read(this));
        }

        public void RaiseWriteCompleted(BleConstants.GattCallbackStatus status)
        {
            CharacteristicWriteCompleted?.Invoke(this, new WriteEventArgs(this, status));
        }
    }
}
