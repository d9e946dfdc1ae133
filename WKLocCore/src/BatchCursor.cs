using System;

namespace WKLoc.Core
{
    /// <summary>Incremental cursor for time-budgeted batching: each Step consumes one slice and the
    /// next call resumes where the previous one stopped; Reset starts a new sweep over a fresh snapshot.
    /// Plain index math so the chunking is unit-testable without Unity.</summary>
    public sealed class BatchCursor
    {
        public int Length { get; private set; }
        public int Index { get; private set; }
        public bool HasRemaining { get { return Index < Length; } }

        /// <summary>
        /// Negative lengths count as empty.
        /// </summary>
        public void Reset(int length)
        {
            Length = length < 0 ? 0 : length;
            Index = 0;
        }

        /// <summary>Advance one budget slice; returns the [start,end) range to process and whether it
        /// reached the end (the sweep is complete — run the per-pass epilogue).</summary>
        public bool Step(int batchSize, out int start, out int end)
        {
            if (Length <= 0) { start = 0; end = 0; return true; } // empty source = complete sweep
            if (Index >= Length) { start = Length; end = Length; return true; } // resumed on a swept/empty cursor
            start = Index;
            // A batchSize of zero or less still advances one item. Example: Length 10 with
            // batchSize 4 gives [0,4), [4,8), then [8,10), which returns true.
            end = Math.Min(Index + Math.Max(1, batchSize), Length);
            Index = end;
            return Index >= Length;
        }
    }
}
