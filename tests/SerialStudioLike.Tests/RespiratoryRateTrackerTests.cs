/*
 * Feeds RespiratoryRateTracker smoothed breathing samples and checks its state text and rate. Feed
 * advances a shared clock by 50 ms per sample, so 20 samples make one second of signal. xUnit
 * builds a new instance for each test, so every test starts with a fresh tracker and clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SerialStudioLike.Tests
{
    public class RespiratoryRateTrackerTests
    {
        private readonly RespiratoryRateTracker tracker = new RespiratoryRateTracker();
        private DateTime time = new DateTime(2026, 1, 1);

        [Fact]
        public void PeriodicWaveformGivesItsRateThroughTheStatesAndResetStartsOver()
        {
            // At 12 breaths a minute the period is 5 s, so the first 50 samples (2.5 s) stay at
            // baseline. This is why the first 30 samples show too little amplitude, and the first
            // rise only comes within samples 30 to 59.
            List<double> breaths = Waveform.Follow(Waveform.Breaths(12, 30, 400, 4000)).ToList();

            Feed(breaths.Take(3), 800);
            Assert.Equal("等待稳定波形", tracker.StateText);
            Feed(breaths.Skip(3).Take(27), 800);
            Assert.Equal("幅度不足", tracker.StateText);
            Feed(breaths.Skip(30).Take(30), 800);
            Assert.Equal("等待完整周期", tracker.StateText);
            Assert.Null(tracker.CurrentRate);

            Feed(breaths.Skip(60), 800);
            Assert.Equal("检测中", tracker.StateText);
            Assert.InRange(tracker.CurrentRate.Value, 11, 13);

            tracker.Reset();
            Assert.Equal("等待数据", tracker.StateText);
            Assert.Null(tracker.CurrentRate);
        }

        [Fact]
        public void WaveformBelowTheMinimumAmplitudeGivesNoRate()
        {
            Feed(Waveform.Follow(Waveform.Breaths(12, 30, 400, 500)), 800);
            Assert.Equal("幅度不足", tracker.StateText);
            Assert.Null(tracker.CurrentRate);
        }

        [Fact]
        public void PeaksCloserThanTheMinimumIntervalCountOnce()
        {
            // Peaks come 1 s apart while the minimum interval is 1500 ms, so only every second
            // peak counts. The expected rate, near 30, is half the true 60.
            Feed(Waveform.Follow(Waveform.Breaths(60, 30, 400, 4000)), 1500);
            Assert.InRange(tracker.CurrentRate.Value, 29, 31);
        }

        private void Feed(IEnumerable<double> values, int minIntervalMs)
        {
            foreach (double value in values)
            {
                tracker.AddSample(time, value, 120, minIntervalMs, 20);
                time = time.AddSeconds(Waveform.SampleSeconds);
            }
        }
    }
}
