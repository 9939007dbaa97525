// Stand-in for Zalrevel.NeoBeat.HeartRateParametrized (the maker's NeoBeat library): one heart-rate sample.
using System;
using System.Globalization;

namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// One heart-rate sample of a NeoBeat monitor.
    /// Byte form (this stand-in's own, the same for every firmware version), 5 bytes:
    /// [0..1] TimeStamp, ushort little-endian, seconds since the episode started;
    /// [2..3] HeartRate, ushort little-endian, beats per minute (0 = no rate);
    /// [4] SignalQuality, signed byte (compared with the Signal constants).
    /// CSV form: "TimeStamp;HeartRate;SignalQuality", e.g. "12;134;2".
    /// </summary>
    public class HeartRateParametrized
    {
        /// <summary>
        /// Size of one sample in the byte form.
        /// </summary>
        public const int ByteLength = 5;

        public ushort TimeStamp { get; private set; }
        public ushort HeartRate { get; }
        public int SignalQuality { get; }

        public HeartRateParametrized(byte[] characteristicValue, Version firmwareVersion)
        {
            if (characteristicValue == null || characteristicValue.Length < ByteLength)
                throw new ArgumentException($"A heart-rate sample needs {ByteLength} bytes", nameof(characteristicValue));

            TimeStamp = (ushort)(characteristicValue[0] | characteristicValue[1] << 8);
            HeartRate = (ushort)(characteristicValue[2] | characteristicValue[3] << 8);
            SignalQuality = (sbyte)characteristicValue[4];
        }

        /// <summary>
        /// Reads the form that <see cref="ToCsvSemiColon"/> writes.
        /// </summary>
        public HeartRateParametrized(string csv)
        {
            var values = csv.Split(';');
            TimeStamp = ushort.Parse(values[0], CultureInfo.InvariantCulture);
            HeartRate = ushort.Parse(values[1], CultureInfo.InvariantCulture);
            SignalQuality = int.Parse(values[2], CultureInfo.InvariantCulture);
        }

        public string ToCsvSemiColon()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", TimeStamp, HeartRate, SignalQuality);
        }

        /// <summary>
        /// Shifts the time stamp by the given seconds (wraps like the ushort it is).
        /// </summary>
        public void AddTimeStampOffset(ushort offset)
        {
            TimeStamp = (ushort)(TimeStamp + offset);
        }

        public override string ToString()
        {
            return ToCsvSemiColon();
        }
    }
}
