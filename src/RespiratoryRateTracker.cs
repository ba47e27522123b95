/*
 * Estimates breathing rate in breaths per minute from a stream of timed readings. Each AddSample
 * call smooths the value with an exponential moving average and stores it. It then sets two
 * thresholds from the smoothed minimum and maximum over the window. A peak is recorded when the
 * previous sample is a local maximum above the upper threshold and the signal has dropped below
 * the lower one since the last peak. UpdateRate turns the median of recent peak-to-peak intervals
 * into a rate. The trimming loops assume readings arrive in time order, and prev1/prev2 carry the
 * last two samples between calls.
 */
using System;
using System.Collections.Generic;

namespace SerialStudioLike
{
    internal sealed class RespiratoryRateTracker
    {
        private struct RespSample
        {
            public readonly DateTime Time;
            public readonly double Raw;
            public readonly double Smoothed;
            public RespSample(DateTime time, double raw, double smoothed)
            {
                Time = time;
                Raw = raw;
                Smoothed = smoothed;
            }
        }

        private readonly List<RespSample> samples = new List<RespSample>();
        private readonly List<DateTime> peaks = new List<DateTime>();
        /// <summary>
        /// Index of the first live sample; entries before it are logically dropped but stay in the
        /// list until compaction.
        /// </summary>
        private int sampleStartIndex;
        private int peakStartIndex;
        private double emaValue = double.NaN;
        private bool hasPrev1, hasPrev2;
        private RespSample prev1, prev2;
        /// <summary>
        /// Hysteresis flag: starts true so the first peak can count, is cleared by each recorded
        /// peak and is set again once the smoothed value falls to the lower threshold.
        /// </summary>
        private bool belowLowerThresholdSeen = true;

        public double? CurrentRate { get; private set; }
        public string StateText { get; private set; }

        public RespiratoryRateTracker()
        {
            StateText = "等待数据";
        }

        public void Reset()
        {
            samples.Clear();
            peaks.Clear();
            sampleStartIndex = 0;
            peakStartIndex = 0;
            emaValue = double.NaN;
            hasPrev1 = false;
            hasPrev2 = false;
            belowLowerThresholdSeen = true;
            CurrentRate = null;
            StateText = "等待数据";
        }

        public void AddSample(DateTime time, double value, double minAmplitude, int minIntervalMs, int windowSeconds)
        {
            const double SmoothingAlpha = 0.30;
            // The first reading seeds the average; afterwards, with average 10 and reading 20, the
            // new value is 10 + 0.3 × 10 = 13.
            emaValue = double.IsNaN(emaValue) ? value :
                emaValue + SmoothingAlpha * (value - emaValue);

            var current = new RespSample(time, value, emaValue);
            samples.Add(current);

            // Samples are retained for at least 30 seconds even when the analysis window is
            // shorter.
            var trimBefore = time.AddSeconds(-Math.Max(windowSeconds, 30));
            while (sampleStartIndex < samples.Count && samples[sampleStartIndex].Time < trimBefore)
                sampleStartIndex++;
            CompactSamplesIfNeeded();

            // Fewer than five live samples are too few to judge amplitude.
            if (samples.Count - sampleStartIndex < 5)
            {
                StateText = "等待稳定波形";
                Shift(current);
                return;
            }

            var windowStart = time.AddSeconds(-windowSeconds);
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = sampleStartIndex; i < samples.Count; i++)
            {
                if (samples[i].Time < windowStart) continue;
                double smoothed = samples[i].Smoothed;
                if (smoothed < min) min = smoothed;
                if (smoothed > max) max = smoothed;
            }

            double amplitude = max - min;
            if (double.IsInfinity(min) || double.IsInfinity(max) || amplitude < minAmplitude)
            {
                CurrentRate = null;
                StateText = "幅度不足";
                // The hysteresis flag is still updated here so that a later peak is not blocked
                // once amplitude recovers.
                if (current.Smoothed <= min + amplitude * 0.35)
                    belowLowerThresholdSeen = true;
                Shift(current);
                return;
            }

            // Example: smoothed min 2 and max 12 give amplitude 10, peak threshold 8.5 and lower
            // threshold 5.5.
            double peakThreshold = min + amplitude * 0.65;
            double lowerThreshold = min + amplitude * 0.35;
            if (current.Smoothed <= lowerThreshold)
                belowLowerThresholdSeen = true;

            if (hasPrev1 && hasPrev2)
            {
                // The peak test runs one sample late on prev1; the >= lets the last sample of a
                // flat top count as the maximum.
                bool isLocalMax = prev1.Smoothed >= prev2.Smoothed && prev1.Smoothed > current.Smoothed;
                bool highEnough = prev1.Smoothed >= peakThreshold;
                // With no live peaks the gap rule is waived; otherwise prev1 must lie at least
                // minIntervalMs after the latest peak.
                bool enoughGap = peaks.Count == peakStartIndex ||
                    (prev1.Time - peaks[peaks.Count - 1]).TotalMilliseconds >= minIntervalMs;

                if (belowLowerThresholdSeen && isLocalMax && highEnough && enoughGap)
                {
                    peaks.Add(prev1.Time);
                    belowLowerThresholdSeen = false;
                }
            }

            // Peaks outlive samples, kept for twice the window or 40 seconds, so enough intervals
            // remain for the median.
            var peakTrimBefore = time.AddSeconds(-Math.Max(windowSeconds * 2, 40));
            while (peakStartIndex < peaks.Count && peaks[peakStartIndex] < peakTrimBefore)
                peakStartIndex++;
            CompactPeaksIfNeeded();
            UpdateRate(minIntervalMs);
            StateText = CurrentRate.HasValue ? "检测中" : "等待完整周期";
            Shift(current);
        }

        private void UpdateRate(int minIntervalMs)
        {
            if (peaks.Count - peakStartIndex < 2)
            {
                CurrentRate = null;
                return;
            }

            var intervals = new List<double>(Math.Min(7, peaks.Count - peakStartIndex));
            for (int i = peakStartIndex + 1; i < peaks.Count; i++)
            {
                double seconds = (peaks[i] - peaks[i - 1]).TotalSeconds;
                // Intervals shorter than the minimum gap or longer than 12 seconds are ignored,
                // and only the six newest are kept.
                if (seconds >= minIntervalMs / 1000.0 && seconds <= 12.0)
                    intervals.Add(seconds);
            }

            while (intervals.Count > 6) intervals.RemoveAt(0);
            if (intervals.Count == 0)
            {
                CurrentRate = null;
                return;
            }

            // Example: intervals 3.8, 4.0, 4.2 and 4.4 give median (4.0 + 4.2) / 2 = 4.1, so about
            // 14.6 breaths per minute.
            intervals.Sort();
            int mid = intervals.Count / 2;
            double median = (intervals.Count % 2 == 0)
                ? (intervals[mid - 1] + intervals[mid]) / 2.0
                : intervals[mid];
            CurrentRate = median > 0 ? 60.0 / median : (double?)null;
        }

        private void CompactSamplesIfNeeded()
        {
            // Compaction waits until more than 128 dead entries make up at least half the list,
            // which spreads the cost of RemoveRange.
            if (sampleStartIndex > 128 && sampleStartIndex * 2 >= samples.Count)
            {
                samples.RemoveRange(0, sampleStartIndex);
                sampleStartIndex = 0;
            }
        }

        private void CompactPeaksIfNeeded()
        {
            if (peakStartIndex > 32 && peakStartIndex * 2 >= peaks.Count)
            {
                peaks.RemoveRange(0, peakStartIndex);
                peakStartIndex = 0;
            }
        }

        /// <summary>
        /// Every path through AddSample ends here, so prev1 and prev2 always hold the two most
        /// recent samples.
        /// </summary>
        private void Shift(RespSample current)
        {
            prev2 = prev1;
            prev1 = current;
            hasPrev2 = hasPrev1;
            hasPrev1 = true;
        }
    }
}
