using System;
using System.Linq;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Integrate {
    /// <param name="Image">The stacked mean, in unit terms (the first frame's scale).</param>
    /// <param name="Contributing">Per-pixel number of samples that went into each mean.</param>
    /// <param name="Rejected">Per-pixel number of samples the stacker discarded (fitted outliers).</param>
    public sealed record StackResult(FloatPlane Image, ushort[] Contributing, ushort[] Rejected) {
        /// <summary>
        /// Summed into a long seed, since millions of ushort counts can pass int.MaxValue.
        /// </summary>
        public long RejectedSampleCount => Rejected.Aggregate(0L, (total, value) => total + value);
        public long ContributingSampleCount => Contributing.Aggregate(0L, (total, value) => total + value);
        /// <summary>
        /// Pixels that no frame supplied a usable sample for.
        /// </summary>
        public long UncoveredPixelCount => Contributing.Count(value => value == 0);
    }
}
