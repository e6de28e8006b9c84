using System;

namespace CYREZA.Core.Recording
{
    // Pure derived values for the merged dashboard/home hero stats. No I/O — totals,
    // time-recorded and hoursSaved are all computed at render-time by callers from the
    // RecordingsStore snapshot, then handed in here.
    //
    // AssumedTypingWpm defaults to 40 WPM. Change the default here if the assumption
    // ever needs to shift.
    public readonly record struct TranscriptStats(
        int TotalWords,
        TimeSpan TotalRecordingTime,
        double AssumedTypingWpm = 40.0)
    {
        // The "time you'd have spent typing these words" — at the assumed WPM.
        public TimeSpan EstimatedTypingTime =>
            AssumedTypingWpm > 0 ? TimeSpan.FromMinutes(TotalWords / AssumedTypingWpm) : TimeSpan.Zero;

        // The gap between typing them yourself and the audio you actually spoke. Floors at
        // zero so a degenerate transcript (speaking much faster than the assumed wpm) never
        // reads as "negative time saved".
        public TimeSpan TimeSaved
        {
            get
            {
                // Worked example: 400 words at 40 WPM is 10 minutes of typing; with 3 minutes
                // recorded that leaves 7 minutes saved. A non-positive WPM makes typing time zero,
                // so saved time is zero.
                var saved = EstimatedTypingTime - TotalRecordingTime;
                // TimeSpan subtraction can go negative, for example when 50 words take 2 minutes
                // of audio, and the clamp keeps that from showing.
                return saved < TimeSpan.Zero ? TimeSpan.Zero : saved;
            }
        }

        // True when there is any transcript output the caller can meaningfully render.
        public bool HasContent => TotalWords > 0;
    }
}
