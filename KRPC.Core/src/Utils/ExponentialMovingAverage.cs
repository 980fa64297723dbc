/*
 * Smooths a stream of samples with an exponential moving average that starts at zero. The weight
 * of each new sample grows with the real time since the previous update or reset, measured by a
 * Stopwatch.
 */
using System;
using System.Diagnostics;
namespace KRPC.Utils {
    sealed class ExponentialMovingAverage {
        double value;
        readonly double meanLifetime;
        readonly Stopwatch timer;
        long lastUpdate;

        public ExponentialMovingAverage(double meanLifetime = 1.0) {
            value = 0.0;
            this.meanLifetime = meanLifetime;
            timer = Stopwatch.StartNew ();
            lastUpdate = timer.ElapsedTicks;
        }

        public float Update(float newValue) {
            long now = timer.ElapsedTicks;
            double deltaWallClockTime = (now - lastUpdate) / (double)Stopwatch.Frequency;
            lastUpdate = now;
            // The weight is 1 - e^(-dt/meanLifetime); with meanLifetime 1s and dt 1s it is about
            // 0.632, so the value moves 63% of the way to the new sample, while a dt near zero
            // barely changes it.
            double weight = 1.0 - Math.Exp (-deltaWallClockTime / meanLifetime);
            value = weight * newValue + (1.0 - weight) * value;
            return (float)value;
        }

        public void Reset () {
            // Restarts both the average and the time base, so the next update blends against zero.
            value = 0.0;
            lastUpdate = timer.ElapsedTicks;
        }

        public float Value {
            get { return (float)value; }
        }
    }
}
