/*
 * Converts a run of per-frame eye states into readable and countable results. StatesString
 * run-length encodes the states by their first letter. CountBreaksAndBlinks walks the states in
 * time order and cuts them into blinks, which are closed runs ended by a valid state, and breaks,
 * which span INVALID frames. ToSessionSummary totals their durations and counts blinks by type and
 * by minute from a given start time.
 */
using System.Text;

namespace BlinkEase.Detection
{
    public static class EyesStatesExtentionMethods
    {
        /// <summary>
        /// Example: OPEN, OPEN, OPEN, CLOSED, INVALID gives "O3CI", with no separators. The builder
        /// starts with the placeholder space, which Trim removes, so an empty input returns an
        /// empty string.
        /// </summary>
        public static string StatesString(this IEnumerable<EyesState> eyesStates)
        {
            StringBuilder builder = new();

            char lastState = ' ';
            int counter = 1;

            foreach (EyesState state in eyesStates)
            {
                char letter = state.Type.ToString()[0];

                if (letter == lastState)
                {
                    counter++;
                }

                else
                {
                    builder.Append(lastState);
                    if (counter > 1)
                    {
                        builder.Append(counter);
                    }

                    lastState = letter;
                    counter = 1;
                }
            }

            builder.Append(lastState);
            if (counter > 1)
            {
                builder.Append(counter);
            }

            return builder.ToString().Trim();
        }

        public static (Break[], Blink[]) CountBreaksAndBlinks(this IEnumerable<EyesState> eyesStates)
        {
            List<Blink> blinks = [];
            List<Break> breaks = [];

            IOrderedEnumerable<EyesState> ordered = eyesStates.OrderBy(state => state.Timestamp);
            // Requires at least one state, because ElementAt(0) throws on an empty sequence.
            DateTimeOffset lastStateChange = ordered.ElementAt(0).Timestamp;
            bool inBlink = false;
            bool erasedEye = false; // avoid counting blinks with obscured eyes

            // Each OPEN outside a blink moves lastStateChange forward, so a blink starts at the
            // last open frame. Example: OPEN at 0 ms, OPEN 40, CLOSED 80, CLOSED 120, OPEN 160
            // gives one blink from 40 to 160 lasting 120 ms, which is TYPICAL.
            foreach (EyesState state in ordered)
            {
                // INVALID cancels any blink in progress, so closed frames next to undetected ones
                // never count as blinks. The next valid state instead ends a break measured from
                // the last change. Example: OPEN 0, INVALID 40, INVALID 80, OPEN 120 gives a 120
                // ms break.
                if (state.Type == EyesStateType.INVALID)
                {
                    inBlink = false;
                    erasedEye = true;
                    continue;
                }

                // A CLOSED state right after INVALID does not start a blink. It falls through and
                // ends the break instead.
                if (state.Type == EyesStateType.CLOSED && !erasedEye)
                {
                    inBlink = true;
                    continue;
                }
                else if (!inBlink && !erasedEye)
                {
                    lastStateChange = state.Timestamp;
                    continue;
                }

                TimeSpan eyeStateSpan = state.Timestamp - lastStateChange;

                // Equal timestamps give a zero span, which records nothing but still resets the
                // flags below.
                if (inBlink && eyeStateSpan > TimeSpan.Zero)
                {
                    blinks.Add(new Blink
                    {
                        Duration = eyeStateSpan,
                        StartTime = lastStateChange,
                        EndTime = state.Timestamp,
                        Type = eyeStateSpan switch
                        {
                            var d when d < TimeSpan.FromMilliseconds(80) => BlinkType.PARTIAL,
                            var d when d < TimeSpan.FromMilliseconds(100) => BlinkType.BRIEF,
                            var d when d < TimeSpan.FromMilliseconds(400) => BlinkType.TYPICAL,
                            var d when d < TimeSpan.FromMilliseconds(700) => BlinkType.DELAYED,
                            var d when d < TimeSpan.FromMilliseconds(1000) => BlinkType.PROLONGED,
                            _ => BlinkType.MICROSLEEP
                        },
                    });
                }

                else if (eyeStateSpan > TimeSpan.Zero)
                {
                    breaks.Add(new Break
                    {
                        Duration = eyeStateSpan,
                        StartTime = lastStateChange,
                        EndTime = state.Timestamp
                    });
                }

                lastStateChange = state.Timestamp;
                inBlink = false;
                erasedEye = false;
            }

            return ([.. breaks], [.. blinks]);

        }

        /// <summary>
        /// Blinks fall into whole minutes since startTime, truncated, so a blink at 2 min 50 s
        /// counts in minute 2.
        /// </summary>
        public static SessionSummary ToSessionSummary(this (Break[] breaks, Blink[] blinks) breaksAndBlinks, DateTimeOffset startTime)
        {
            (Break[] breaks, Blink[] blinks) = breaksAndBlinks;

            // Both totals are summed in milliseconds; the blink total becomes EyeRestDuration.
            TimeSpan breakDuration = TimeSpan.FromMilliseconds(breaks.Select(screenBreak => screenBreak.Duration.TotalMilliseconds).Sum());
            TimeSpan eyeRestDuration = TimeSpan.FromMilliseconds(blinks.Select(blink => blink.Duration.TotalMilliseconds).Sum());

            return new SessionSummary
            {
                StartTime = startTime,
                BlinksByMinute = blinks.CountBy(blink => (uint)(blink.StartTime - startTime).TotalMinutes)
                .Select(kvp =>
                {
                    uint minute = kvp.Key;
                    int breakCount = kvp.Value;
                    // This adds up the fraction of the minute covered by breaks. A break that lies
                    // fully before or after the minute is skipped.
                    float minuteBreaking = breaks.Select(screenBreak =>
                    {
                        // Each break is clipped to the minute. Example: for minute 2, a break from
                        // 2.25 to 2.75 minutes gives a start of 0.25 and an end of −0.25, so the
                        // function returns 1 − 0.25 − 0.25 = 0.5.
                        double breakStartMinute = (screenBreak.StartTime - startTime).TotalMinutes - minute;
                        double breakEndMinute = (screenBreak.EndTime - startTime).TotalMinutes - minute - 1;
                        if(breakStartMinute >= 1 || breakEndMinute <= -1) { return 0; }

                        float breakingSeconds = 1;
                        if (breakStartMinute > 0) { breakingSeconds -= (float)breakStartMinute; }
                        if (breakEndMinute < 0) { breakingSeconds += (float)breakEndMinute; }
                        return breakingSeconds;
                    }).Sum();
                    // Scales the minute's blink count to the part of the minute not covered by
                    // breaks. With 6 blinks and 0.5 covered, the count becomes round(6 / 0.5) =
                    // 12. Coverage of 1 or more reports 0.
                    return new KeyValuePair<uint, int>(minute, minuteBreaking < 1 ? (int)Math.Round(breakCount / (1 - minuteBreaking)) : 0);
                }).ToDictionary()!,
                BlinksByType = blinks.CountBy(blink => blink.Type).ToDictionary()!,
                EyeRestDuration = eyeRestDuration,
                BreakDuration = breakDuration,
                BreaksCount = (uint)breaks.Length
            };
        }
    }
}
