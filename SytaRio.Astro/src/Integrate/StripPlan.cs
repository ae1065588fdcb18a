namespace SytaRio.Astro.Integrate {
    /// <param name="StripRows">Rows combined per pass; the unit of parallelism.</param>
    /// <param name="StripCount">Number of bands the frame is split into.</param>
    /// <param name="Passes">How many times the reader is asked for every band.</param>
    /// <param name="StackBufferBytes">One buffer per frame, present in every mode: a strip of every frame must be resident.</param>
    /// <param name="AccumulatorBytes">Long-lived state carried across the stack; zero for exact modes.</param>
    /// <param name="BytesReadPerPass">Compressed image bytes requested from the reader on each pass, over every frame and strip.</param>
    public sealed record StripPlan(
        StackMode Mode,
        int StripRows,
        int StripCount,
        int Passes,
        long StackBufferBytes,
        long AccumulatorBytes,
        long BytesReadPerPass) {
        /// <summary>
        /// Peak memory the plan budgets: every frame's strip buffer plus any state kept across the
        /// whole stack.
        /// </summary>
        public long WorkingSetBytes => StackBufferBytes + AccumulatorBytes;
        /// <summary>
        /// Example: 2 GB read per pass over 3 passes reads 6 GB in all.
        /// </summary>
        public long TotalBytesRead => BytesReadPerPass * Passes;
    }
}
