namespace Liveborn.Debrief
{
    /// <summary>
    /// Activity type
    /// </summary>
    public enum ActivityType
    {
        /// <summary>
        /// Skin-to-Skin
        /// </summary>
        SkinToSkin = 1,

        /// <summary>
        /// Stimulation, i.e. rubbing
        /// </summary>
        DryStimulate = 2,

        /// <summary>
        /// Suction
        /// </summary>
        Suction = 3,

        /// <summary>
        /// Ventilation
        /// </summary>
        Ventilation = 4,

        /// <summary>
        /// The classifier has detected a need to improve the current ventilation techique.
        /// Should be used for logging only, since these events are added via a listener during the session, 
        /// whereas the activity classifier happens afterwards for those sessions that have 
        /// a dashboard recording.
        /// </summary>
        ImproveVentilation = 5,

        /// <summary>
        /// Other
        /// </summary>
        Other = 20,

        /// <summary>
        /// Not breathing
        /// </summary>
        NotBreathing = 30,

        /// <summary>
        /// Gasping
        /// </summary>
        Gasping = 31,

        /// <summary>
        /// Breathing
        /// </summary>
        Breathing = 32,

        /// <summary>
        /// Cord clamped
        /// </summary>
        ClampCord = 40,
        
        /// <summary>
        /// Heart rate checked
        /// </summary>
        CheckHr = 41,

        // Types the app names that the debrief does not judge; new values, since the int is stored.
        CPR = 6,
        Medication = 7,
        Caress = 8,
        Massage = 9,
        Sensations = 10,
        TiltHeadBack = 11,
        Hat = 12,
        StartBreath = 33,
        FinishBreath = 34,
        Delivery = 42,
        MoyoTransfer = 50,
        NeoBeatStatus = 51,
        PostITRefLine = 52,
        VentilationMaskOnRoom = 60,
        VentilationMaskHeadTilt = 61,
        VentilationMaskHeadTiltMonitorOnRoom = 62
    }
}
