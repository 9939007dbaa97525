// Stand-in for a NeoBeat monitor: advertises, authenticates, answers commands and sends heart rate and episode files from its description.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Zalrevel.BLE.Authentication;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;

namespace Zalrevel.BLE.Droid
{
    /// <summary>
    /// Does its work in order on its own thread. Callbacks run on a callback thread; when a handler
    /// keeps it busy longer than CallbackPatienceMs, later callbacks go to a fresh thread, as on a
    /// phone's Bluetooth stack.
    /// </summary>
    internal sealed class StandInMonitor : IDevice
    {
        private const int CallbackPatienceMs = 200;
        private const ushort ErrorResponseId = 0x7FFF;
        private const int PacketPayload = 128;
        private static readonly Version FirstVersionDroppingLinkOnExitTestMode = new Version(1, 2, 6, 1);
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly Adapter _adapter;
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private Dictionary<Guid, Service> _services;
        private Characteristic _firmware;
        private Characteristic _authentication;
        private Characteristic _command;
        private Characteristic _response;
        private Characteristic _slowData;
        private readonly HashSet<uint> _downloaded = new HashSet<uint>();
        private BlockingCollection<Action> _callbacks;
        private MonitorDescription _description;
        private TimeSpan _clockOffset;
        private bool _liveStreaming;
        private bool? _stagedLiveStreaming;
        private int _corruptTransfersLeft;
        private List<EpisodeDescription> _listing = new List<EpisodeDescription>();
        private int _listingIndex;
        private EpisodeDescription _selected;
        private byte[] _challenge;
        private bool _authenticated;
        private Timer _heartRateTimer;
        private DateTime _streamStart;
        private int _samplesSent;

        public StandInMonitor(Adapter adapter, MonitorDescription description)
        {
            _adapter = adapter;
            _description = description;
            _clockOffset = TimeSpan.FromSeconds(description.ClockOffsetSeconds);
            _liveStreaming = description.LiveStreaming;
            _corruptTransfersLeft = description.CorruptTransfers;
            using (var md5 = MD5.Create())
            {
                ID = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(description.SerialNumber)));
            }

            _callbacks = StartThread("monitor callbacks");
            var work = new Thread(() =>
            {
                foreach (var action in _work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true, Name = "monitor " + description.SerialNumber };
            work.Start();
        }

        public event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged;

        public Guid ID { get; }
        public string DisplayName => _description.Name ?? _description.SerialNumber;
        public int Rssi => _description.Rssi;
        public DeviceState State { get; private set; } = DeviceState.Disconnected;
        public IAdapter Adapter => _adapter;
        public ManufacturerData ManufacturerData => new ManufacturerData(Advertisement());

        private NeoBeatMode Mode => (NeoBeatMode)Enum.Parse(typeof(NeoBeatMode), _description.Mode, true);
        private Version Firmware => new Version(_description.Firmware);
        private DateTime Now => DateTime.UtcNow + _clockOffset;

        /// <summary>
        /// A changed description replaces the advertised facts and episodes; the monitor's own
        /// state (clock, committed settings, downloads) stays.
        /// </summary>
        public void Describe(MonitorDescription description)
        {
            _description = description;
        }

        /// <summary>
        /// A new link gets its own services and characteristics, as a phone's GATT connection does,
        /// so writes through those of a closed link fail.
        /// </summary>
        public void Connect()
        {
            if (State != DeviceState.Connected)
            {
                _firmware = new Characteristic(this, BleConstants.Characteristic.DeviceInformation.FirmwareRevisionString);
                _authentication = new Characteristic(this, AuthenticationDevice.AuthenticationCharacteristic);
                _command = new Characteristic(this, NeoBeat.BLE.NeoBeatCommandCharacteristic);
                _response = new Characteristic(this, NeoBeat.BLE.NeoBeatResponseCharacteristic);
                _slowData = new Characteristic(this, NeoBeat.BLE.NeoBeatSlowDataCharacteristic);
                _services = new[]
                {
                    new Service(BleConstants.Service.DeviceInformation, _firmware),
                    new Service(AuthenticationDevice.AuthenticationService, _authentication),
                    new Service(NeoBeat.BLE.NeoBeatService, _command, _response),
                    new Service(NeoBeat.BLE.NeoBeatSlowDataService, _slowData)
                }.ToDictionary(s => s.ID);
            }
            State = DeviceState.Connected;
            _authenticated = false;
        }

        public void Disconnect()
        {
            Post(() => Drop(null));
        }

        public System.Threading.Tasks.Task<IService> GetServiceAsync(Guid serviceId)
        {
            if (State != DeviceState.Connected || !_services.TryGetValue(serviceId, out var service))
            {
                throw new InvalidOperationException($"Service {serviceId} not available on {DisplayName} ({State})");
            }
            return System.Threading.Tasks.Task.FromResult<IService>(service);
        }

        public void Write(Characteristic characteristic, byte[] data)
        {
            Post(() => HandleWrite(characteristic, data));
        }

        public CharacteristicReadEventArgs Read(Characteristic characteristic)
        {
            if (State != DeviceState.Connected || (characteristic != _firmware && characteristic != _authentication))
            {
                return new CharacteristicReadEventArgs(characteristic, BleConstants.GattCallbackStatus.ReadNotPermitted);
            }
            if (characteristic == _authentication)
            {
                _challenge = Guid.NewGuid().ToByteArray();
                return new CharacteristicReadEventArgs(new Characteristic(characteristic, _challenge), BleConstants.GattCallbackStatus.Success);
            }
            return new CharacteristicReadEventArgs(new Characteristic(characteristic, Encoding.ASCII.GetBytes(_description.Firmware)), BleConstants.GattCallbackStatus.Success);
        }

        public void SetNotifying(Characteristic characteristic, bool notifying)
        {
            Post(() =>
            {
                characteristic.Notifying = notifying && State == DeviceState.Connected;
                if (characteristic == _slowData)
                {
                    _heartRateTimer?.Dispose();
                    _heartRateTimer = null;
                    if (characteristic.Notifying)
                    {
                        _streamStart = DateTime.UtcNow;
                        _samplesSent = 0;
                        _heartRateTimer = new Timer(_ => Post(SendHeartRate), null, _description.HeartRateIntervalMs, _description.HeartRateIntervalMs);
                    }
                }
            });
        }

        /// <summary>
        /// Its description is gone: the monitor is out of range.
        /// </summary>
        public void Leave()
        {
            Post(() => Drop("Out of range"));
        }

        /// <summary>
        /// Drops the link (left test mode, out of range, or asked to); the adapter reports it.
        /// </summary>
        private void Drop(string reason)
        {
            if (State != DeviceState.Connected)
            {
                return;
            }
            State = DeviceState.Disconnected;
            _authenticated = false;
            _heartRateTimer?.Dispose();
            _heartRateTimer = null;
            foreach (var characteristic in new[] { _response, _slowData })
            {
                characteristic.Notifying = false;
            }
            Deliver(() => _adapter.RaiseDeviceDisconnected(this, reason));
        }

        private void Post(Action action)
        {
            _work.Add(action);
        }

        private static BlockingCollection<Action> StartThread(string name)
        {
            var queue = new BlockingCollection<Action>();
            new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true, Name = name }.Start();
            return queue;
        }

        private void Deliver(Action callback)
        {
            var done = new ManualResetEventSlim();
            _callbacks.Add(() =>
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    Log.Error("Monitor callback failed", e, "STANDIN01");
                }
                finally
                {
                    done.Set();
                }
            });
            if (!done.Wait(CallbackPatienceMs))
            {
                _callbacks.CompleteAdding();
                _callbacks = StartThread("monitor callbacks");
            }
        }

        private void Notify(Characteristic characteristic, byte[] value)
        {
            if (!characteristic.Notifying)
            {
                return;
            }
            var notified = new Characteristic(characteristic, value);
            Deliver(() => CharacteristicChanged?.Invoke(this, new CharacteristicReadEventArgs(notified, BleConstants.GattCallbackStatus.Success)));
        }

        private void WriteDone(Characteristic characteristic, byte[] data, BleConstants.GattCallbackStatus status)
        {
            characteristic.Value = data;
            Deliver(() => characteristic.RaiseWriteCompleted(status));
        }

        private void HandleWrite(Characteristic characteristic, byte[] data)
        {
            if (State != DeviceState.Connected)
            {
                WriteDone(characteristic, data, BleConstants.GattCallbackStatus.Failure);
            }
            else if (characteristic == _authentication)
            {
                byte[] expected;
                using (var sha = SHA256.Create())
                {
                    expected = _challenge == null ? null : sha.ComputeHash(_challenge).Take(16).ToArray();
                }
                _authenticated = expected != null && expected.SequenceEqual(data);
                WriteDone(characteristic, data, _authenticated ? BleConstants.GattCallbackStatus.Success : BleConstants.GattCallbackStatus.InsufficientAuthentication);
            }
            else if (characteristic != _command)
            {
                WriteDone(characteristic, data, BleConstants.GattCallbackStatus.WriteNotPermitted);
            }
            else if (!_authenticated)
            {
                WriteDone(characteristic, data, BleConstants.GattCallbackStatus.InsufficientAuthentication);
            }
            else if (Mode != NeoBeatMode.Off || data.Length < 2)
            {
                WriteDone(characteristic, data, BleConstants.GattCallbackStatus.WriteNotPermitted);
            }
            else
            {
                WriteDone(characteristic, data, BleConstants.GattCallbackStatus.Success);
                HandleCommand(BitConverter.ToUInt16(data, 0), data.Skip(2).ToArray());
            }
        }

        private void HandleCommand(ushort id, byte[] value)
        {
            switch (id)
            {
                case 0x0101:
                    Reply(id, BitConverter.GetBytes(Timestamp(Now)));
                    break;
                case 0x0102:
                    _clockOffset = Epoch.AddSeconds(BitConverter.ToUInt32(value, 0)) - DateTime.UtcNow;
                    Reply(id, BitConverter.GetBytes(Timestamp(Now)));
                    break;
                case 0x0103:
                    Reply(id, new[] { (byte)(_liveStreaming ? 1 : 0) });
                    break;
                case 0x0104:
                    _stagedLiveStreaming = value[0] != 0;
                    Reply(id, new[] { value[0] });
                    break;
                case 0x0105:
                    var store = value[0] != 0 && _stagedLiveStreaming.HasValue;
                    _liveStreaming = store ? _stagedLiveStreaming.Value : _liveStreaming;
                    _stagedLiveStreaming = null;
                    Reply(id, new[] { (byte)(store ? 1 : 0) });
                    break;
                case 0x0201:
                    _listing = _description.Episodes.Where(e => value[0] == (byte)FileStatus.None || value[0] == (byte)Status(e)).OrderBy(e => e.Start).ToList();
                    _listingIndex = 0;
                    ReplyFileInfo(id);
                    break;
                case 0x0202:
                    _listingIndex++;
                    ReplyFileInfo(id);
                    break;
                case 0x0203:
                    var fileId = BitConverter.ToUInt32(value, 0);
                    _selected = _description.Episodes.FirstOrDefault(e => Timestamp(e.Start) == fileId && (value[5] == (byte)FileStatus.None || value[5] == (byte)Status(e)));
                    if (_selected == null)
                    {
                        Reply(ErrorResponseId, BitConverter.GetBytes(id));
                    }
                    else
                    {
                        Reply(id, new byte[0]);
                    }
                    break;
                case 0x0204 when _selected != null:
                    SendFile(id, _selected);
                    break;
                case 0x0301:
                    if (Firmware >= FirstVersionDroppingLinkOnExitTestMode)
                    {
                        Drop("Left test mode");
                    }
                    else
                    {
                        Reply(id, new byte[] { 1 });
                    }
                    break;
                default:
                    Reply(ErrorResponseId, BitConverter.GetBytes(id));
                    break;
            }
        }

        private void Reply(ushort id, byte[] value)
        {
            var responseId = id == ErrorResponseId ? id : (ushort)(id | 0x8000);
            Notify(_response, BitConverter.GetBytes(responseId).Concat(value).ToArray());
        }

        private void ReplyFileInfo(ushort id)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            if (_listingIndex >= _listing.Count)
            {
                writer.Write((byte)FileStatus.END_OF_QUEUE);
                writer.Write(new byte[17]);
            }
            else
            {
                var episode = _listing[_listingIndex];
                var raw = HasRawData(episode);
                writer.Write((byte)Status(episode));
                writer.Write(Timestamp(episode.Start));
                writer.Write((uint)Parts(episode).Sum(p => p.Value.Length));
                writer.Write((ushort)episode.LengthSeconds);
                writer.Write((ushort)episode.PatientSeconds);
                writer.Write((byte)(raw ? 1 : 0));
                writer.Write((ushort)(raw ? episode.EcgSampleFrequency : 0));
                writer.Write((ushort)(raw ? episode.AccelerometerSampleFrequency : 0));
            }
            Reply(id, reply.ToArray());
        }

        /// <summary>
        /// Sends each part as: start response, data packets, end of part, then the part's CRC; the
        /// Event part last. A transfer marked to be damaged has one byte of one packet flipped
        /// after the CRC was taken.
        /// </summary>
        private void SendFile(ushort id, EpisodeDescription episode)
        {
            var fileId = BitConverter.GetBytes(Timestamp(episode.Start));
            var damage = _corruptTransfersLeft > 0;
            _corruptTransfersLeft -= damage ? 1 : 0;
            foreach (var part in Parts(episode))
            {
                var header = fileId.Concat(new[] { (byte)part.Key }).ToArray();
                Reply(id, header);
                for (var i = 0; i < part.Value.Length; i += PacketPayload + 2)
                {
                    var packet = part.Value.Skip(i).Take(PacketPayload + 2).ToArray();
                    if (damage && packet.Length > 2)
                    {
                        packet[2] ^= 0xFF;
                        damage = false;
                    }
                    Notify(_response, packet);
                }
                Notify(_response, BitConverter.GetBytes(DataTransferEnd));
                Notify(_response, BitConverter.GetBytes(NoMorePackages).Concat(header).Concat(BitConverter.GetBytes(Crc(part.Value))).ToArray());
            }
            _downloaded.Add(Timestamp(episode.Start));
        }

        private const ushort DataTransferEnd = 0xFFFF;
        private const ushort NoMorePackages = 0xFFFE;

        private void SendHeartRate()
        {
            var samples = _description.HeartRateSamples;
            if (!_slowData.Notifying || Mode != NeoBeatMode.Normal || !_liveStreaming || samples.Count == 0)
            {
                return;
            }
            var sample = samples[_samplesSent++ % samples.Count];
            var bytes = new byte[5];
            BitConverter.GetBytes((ushort)(DateTime.UtcNow - _streamStart).TotalSeconds).CopyTo(bytes, 0);
            BitConverter.GetBytes((ushort)sample.HeartRate).CopyTo(bytes, 2);
            bytes[4] = (byte)(sbyte)sample.SignalQuality;
            Notify(_slowData, bytes);
        }

        /// <summary>
        /// The parts of an episode as they travel: packets of a 2-byte number and up to 128 bytes.
        /// </summary>
        private List<KeyValuePair<FileType, byte[]>> Parts(EpisodeDescription episode)
        {
            var parts = new List<KeyValuePair<FileType, byte[]>>();
            var ecg = Convert.FromBase64String(episode.Ecg ?? string.Empty);
            if (ecg.Length > 0)
            {
                parts.Add(new KeyValuePair<FileType, byte[]>(FileType.Ecg, Packets(ecg)));
            }
            parts.Add(new KeyValuePair<FileType, byte[]>(FileType.Accelerometer, Packets(Convert.FromBase64String(episode.Accelerometer ?? string.Empty))));

            var parameters = new MemoryStream();
            for (var i = 0; i < episode.HeartRate.Count; i++)
            {
                var sample = episode.HeartRate[i];
                parameters.Write(BitConverter.GetBytes((ushort)(sample.TimeStamp ?? i)), 0, 2);
                parameters.Write(BitConverter.GetBytes((ushort)sample.HeartRate), 0, 2);
                parameters.WriteByte((byte)(sbyte)sample.SignalQuality);
            }
            parts.Add(new KeyValuePair<FileType, byte[]>(FileType.Parametrized, Packets(parameters.ToArray())));

            var events = new MemoryStream();
            events.Write(BitConverter.GetBytes(Timestamp(episode.Start)), 0, 4);
            void Entry(byte type, string text)
            {
                if (text != null)
                {
                    events.WriteByte(type);
                    events.WriteByte((byte)text.Length);
                    events.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                }
            }
            Entry(1, _description.Firmware);
            Entry(2, _liveStreaming ? "1" : "0");
            Entry(3, episode.PostResult?.ToString("X"));
            Entry(4, episode.BatteryVoltage?.ToString());
            Entry(5, episode.Inactivity?.ToString());
            parts.Add(new KeyValuePair<FileType, byte[]>(FileType.Event, Packets(events.ToArray())));
            return parts;
        }

        private static byte[] Packets(byte[] data)
        {
            var packets = new MemoryStream();
            for (int i = 0, number = 0; i < data.Length; i += PacketPayload, number++)
            {
                packets.Write(BitConverter.GetBytes((ushort)number), 0, 2);
                packets.Write(data, i, Math.Min(PacketPayload, data.Length - i));
            }
            return packets.ToArray();
        }

        private static uint Crc(byte[] bytes)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
                }
            }
            return ~crc;
        }

        private static bool HasRawData(EpisodeDescription episode)
        {
            return !string.IsNullOrEmpty(episode.Ecg) || !string.IsNullOrEmpty(episode.Accelerometer);
        }

        private static FileStatus Status(EpisodeDescription episode)
        {
            return episode.Open ? FileStatus.Open : FileStatus.Closed;
        }

        private static uint Timestamp(DateTime date)
        {
            return (uint)(date.ToUniversalTime() - Epoch).TotalSeconds;
        }

        /// <summary>
        /// Flags, then the maker's manufacturer data (company id 0xFFFF) laid out as
        /// NeoBeatAdvertisementPackage reads it.
        /// </summary>
        private byte[] Advertisement()
        {
            var firmware = Firmware;
            var serial = Encoding.ASCII.GetBytes(_description.SerialNumber);
            var unread = _description.Episodes.Count(e => !e.Read && !_downloaded.Contains(Timestamp(e.Start)));
            var quality = (NeoBeatSignalQuality)Enum.Parse(typeof(NeoBeatSignalQuality), _description.SignalQuality, true);
            var payload = new List<byte> { (byte)BleConstants.DeviceType.NeoBeat, (byte)Mode, (byte)(sbyte)quality, (byte)Math.Min(unread, 255) };
            payload.AddRange(BitConverter.GetBytes((ushort)_description.HeartRate));
            payload.AddRange(new[] { firmware.Major, firmware.Minor, Math.Max(firmware.Build, 0), Math.Max(firmware.Revision, 0) }.Select(v => (byte)v));
            payload.Add((byte)serial.Length);
            payload.AddRange(serial);
            return new byte[] { 2, 0x01, 0x06, (byte)(payload.Count + 3), 0xFF, 0xFF, 0xFF }.Concat(payload).ToArray();
        }
    }
}
