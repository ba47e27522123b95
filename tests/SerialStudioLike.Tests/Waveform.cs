using System;
using System.Collections.Generic;

namespace SerialStudioLike.Tests
{
    // Sensor readings as the sensor gives them, 20 a second.
    internal static class Waveform
    {
        public const double SampleSeconds = 0.05;

        // A first-order response to the targets, with the sensor's time constant of 0.2 s.
        public static IEnumerable<double> Follow(IEnumerable<double> targets)
        {
            double value = double.NaN;
            foreach (double target in targets)
            {
                // The first target is taken as is. After that each step closes 1 - e^-0.25 ≈ 22%
                // of the gap: from 400 toward 4000 the first step reaches about 1196.
                value = double.IsNaN(value) ? target : value + (target - value) * (1 - Math.Exp(-SampleSeconds / 0.2));
                // Rounded, because the sensor reports whole numbers.
                yield return Math.Round(value);
            }
        }

        // Breath targets: the first half of each period at the baseline, the second at the exhaled plateau.
        public static IEnumerable<double> Breaths(double breathsPerMinute, double seconds, double baseline, double plateau)
        {
            double period = 60 / breathsPerMinute;
            for (int i = 0; i * SampleSeconds < seconds; i++)
            {
                // At 12 a minute the period is 5 s, and samples from 2.5 s up to 5 s into each
                // period are at the plateau.
                yield return (i * SampleSeconds) % period >= period / 2 ? plateau : baseline;
            }
        }
    }
}
