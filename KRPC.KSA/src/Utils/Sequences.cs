/*
 * Looks up a vehicle's sequences by their Number and reads their flight performance. Performance
 * data is recomputed at most once for each elapsed-time value per part tree, and again whenever
 * the sequences are marked dirty. The last recompute time is kept in a weakly keyed table. Lookups
 * by number use a linear search that throws once the sequence is gone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KSA;

namespace KRPC.KSA.Utils
{
    static class Sequences
    {
        sealed class Box
        {
            /// <summary>
            /// NaN equals no time, so the first call for a part tree always recomputes.
            /// </summary>
            public double Time = double.NaN;
        }

        static readonly ConditionalWeakTable<PartTree, Box> recomputed = new ConditionalWeakTable<PartTree, Box> ();

        static ReadOnlySpan<SequencePerformance> Performances (Vehicle vehicle)
        {
            var parts = vehicle.Parts;
            var time = Universe.GetElapsedTime ().Seconds ();
            var box = recomputed.GetOrCreateValue (parts);
            if (box.Time != time || parts.PerformanceSequences.IsDirty) {
                // Uses the vehicle's ambient pressure at the moment of recompute, and later calls
                // in the same time step reuse those results.
                parts.PerformanceSequences.RecomputeForFlight (vehicle.PhysicsEnvironment.AtmosphericPressure);
                box.Time = time;
            }
            return parts.PerformanceSequences.PerformanceSequences;
        }

        public static List<int> Numbers (this Vehicle vehicle)
        {
            var result = new List<int> ();
            foreach (var sequence in vehicle.Parts.SequenceList.Sequences)
                result.Add (sequence.Number);
            return result;
        }

        public static Sequence Find (Vehicle vehicle, int number)
        {
            return vehicle.Parts.SequenceList.Sequences[Index (vehicle, number)];
        }

        public static SequencePerformance Performance (Vehicle vehicle, int number)
        {
            var index = Index (vehicle, number);
            var performances = Performances (vehicle);
            // Returns the default performance when there are fewer performances than sequences;
            // e.g. index 3 with only 3 performances.
            return index < performances.Length ? performances[index] : default;
        }

        public static float TotalDeltaV (this Vehicle vehicle)
        {
            // Called only to refresh the data before TotalDeltaV is read.
            Performances (vehicle);
            return vehicle.Parts.PerformanceSequences.TotalDeltaV;
        }

        static int Index (Vehicle vehicle, int number)
        {
            var sequences = vehicle.Parts.SequenceList.Sequences;
            for (int i = 0; i < sequences.Length; i++) {
                if (sequences[i].Number == number)
                    return i;
            }
            throw new InvalidOperationException ("The vehicle no longer has sequence " + number);
        }
    }
}
