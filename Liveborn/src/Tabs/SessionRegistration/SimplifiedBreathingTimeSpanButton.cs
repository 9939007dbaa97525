using System;

namespace Liveborn.Tabs.SessionRegistration
{
    /// <summary>
    /// The breathing button of the simplified page, which has no breathing selector. It is lit
    /// while the newborn breathes and records that span as any time-span button does; the time
    /// it is not lit, from the session start on, is recorded as not breathing.
    /// </summary>
    public class SimplifiedBreathingTimeSpanButton : ActivityTimeSpanButton
    {
        private DateTime? _notBreathingStart;

        public SimplifiedBreathingTimeSpanButton(Debrief.ActivityType type, float buttonSize) : base(type, buttonSize)
        {
        }

        public override void StartSession()
        {
            _notBreathingStart = DateTime.UtcNow;
        }

        protected override void StartActivity(bool starting)
        {
            base.StartActivity(starting);
            RecordNotBreathing(ActivityStart.Value);
        }

        public override void StopActivity()
        {
            var wasBreathing = ActivityStart.HasValue;
            base.StopActivity();
            if (wasBreathing)
            {
                _notBreathingStart = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// A breathing span swiped away was tapped by mistake: not breathing goes on from its start.
        /// </summary>
        protected override void UndoCurrentActivity()
        {
            var breathingStart = ActivityStart;
            base.UndoCurrentActivity();
            _notBreathingStart = breathingStart;
        }

        internal override void EndSession()
        {
            if (!ActivityStart.HasValue)
            {
                RecordNotBreathing(DateTime.UtcNow);
            }
            base.EndSession();
            _notBreathingStart = null;
        }

        private void RecordNotBreathing(DateTime stop)
        {
            if (!_notBreathingStart.HasValue)
            {
                return;
            }
            InvokeNewActivityRegistered(this, new TappedActivity
            {
                Type = Debrief.ActivityType.NotBreathing,
                Start = _notBreathingStart.Value,
                Stop = stop
            });
            _notBreathingStart = null;
        }
    }
}
