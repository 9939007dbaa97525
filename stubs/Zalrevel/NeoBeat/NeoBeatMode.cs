// Stand-in for the monitor states and signal-quality values of the maker's NeoBeat library (Zalrevel.NeoBeat).
namespace Zalrevel.NeoBeat
{
    public enum NeoBeatMode : byte
    {
        /// <summary>
        /// On its charging stand, not recording; the only mode in which it takes commands. The
        /// app's code also calls this state Charging and Advertising.
        /// </summary>
        Off = 0,
        Charging = Off,
        Advertising = Off,

        /// <summary>
        /// On a patient, recording and streaming heart rate.
        /// </summary>
        Normal = 1,

        /// <summary>
        /// Taken off its stand, not yet on a patient.
        /// </summary>
        Debriefing = 2
    }

    /// <summary>
    /// Contact quality of the heart-rate sensor, as advertised.
    /// </summary>
    public enum NeoBeatSignalQuality : sbyte
    {
        NoContact = -2,
        Unknown = -1,
        Attached = 0,
        Fair = 1,
        Good = 2
    }

    /// <summary>
    /// The NeoBeatSignalQuality values as the integers HeartRateParametrized.SignalQuality holds.
    /// </summary>
    public static class Signal
    {
        public static int Unknown { get; } = (int)NeoBeatSignalQuality.Unknown;
        public static int Attached { get; } = (int)NeoBeatSignalQuality.Attached;
        public static int Fair { get; } = (int)NeoBeatSignalQuality.Fair;
        public static int Good { get; } = (int)NeoBeatSignalQuality.Good;
    }
}
