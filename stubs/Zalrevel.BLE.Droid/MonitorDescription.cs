// Stand-in for a NeoBeat monitor's own data: the description file of one monitor in NEOBEAT_STANDIN_DIR.
using System;
using System.Collections.Generic;

namespace Zalrevel.BLE.Droid
{
    /// <summary>
    /// One monitor, read from a *.json file (property names case-insensitive).
    /// </summary>
    internal class MonitorDescription
    {
        public string SerialNumber { get; set; }

        /// <summary>
        /// Advertised name; the serial number when absent. A name containing "Dfu" means firmware-update mode.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Off (on its stand), Normal (on a patient) or Debriefing (off its stand).
        /// </summary>
        public string Mode { get; set; } = "Off";

        public string Firmware { get; set; } = "1.0.0.0";
        public int Rssi { get; set; } = -60;

        /// <summary>
        /// Advertised contact quality: NoContact, Unknown, Attached, Fair or Good.
        /// </summary>
        public string SignalQuality { get; set; } = "Unknown";

        /// <summary>
        /// Advertised heart rate (bpm).
        /// </summary>
        public int HeartRate { get; set; }

        /// <summary>
        /// How far the monitor clock is from the true time when first seen (negative: behind).
        /// </summary>
        public double ClockOffsetSeconds { get; set; }

        public bool LiveStreaming { get; set; }
        public bool TestMode { get; set; }

        /// <summary>
        /// Streamed in turn, one every HeartRateIntervalMs, while on a patient with live streaming on.
        /// </summary>
        public List<SampleDescription> HeartRateSamples { get; set; } = new List<SampleDescription>();

        public int HeartRateIntervalMs { get; set; } = 1000;

        /// <summary>
        /// Number of file transfers in which one data packet arrives damaged (after its CRC was taken).
        /// </summary>
        public int CorruptTransfers { get; set; }

        public List<EpisodeDescription> Episodes { get; set; } = new List<EpisodeDescription>();
    }

    internal class SampleDescription
    {
        /// <summary>
        /// Seconds since the episode start; the sample's index when absent.
        /// </summary>
        public int? TimeStamp { get; set; }

        public int HeartRate { get; set; }
        public int SignalQuality { get; set; }
    }

    internal class EpisodeDescription
    {
        /// <summary>
        /// Start by the monitor's clock; it is also the file id.
        /// </summary>
        public DateTime Start { get; set; }

        public int LengthSeconds { get; set; }
        public int PatientSeconds { get; set; }

        /// <summary>
        /// Still being recorded (status Open instead of Closed).
        /// </summary>
        public bool Open { get; set; }

        /// <summary>
        /// Already downloaded; not counted as unread.
        /// </summary>
        public bool Read { get; set; }

        public List<SampleDescription> HeartRate { get; set; } = new List<SampleDescription>();

        /// <summary>
        /// Raw data, base64; an episode without either has no raw data.
        /// </summary>
        public string Ecg { get; set; }

        public string Accelerometer { get; set; }
        public int EcgSampleFrequency { get; set; } = 250;
        public int AccelerometerSampleFrequency { get; set; } = 25;
        public int? BatteryVoltage { get; set; }
        public int? PostResult { get; set; }
        public int? Inactivity { get; set; }
    }
}
