using System;

namespace WKLoc.Core
{
    /// <summary>Pure per-object scale bookkeeping for the dynamic-scale reload path.
    /// The object's current font size is captured as the new base whenever it drifted from the last
    /// applied size; a new generation triggers a re-apply.</summary>
    public sealed class ReloadableScaleState
    {
        private const float Epsilon = 0.001f;

        private int _generation = -1;
        private float _baseSize = 0f;
        private float _lastApplied = 0f;
        private bool _initialized = false;

        public bool NeedsApply(int generation)
        {
            return !_initialized || _generation != generation;
        }

        /// <returns>The base font size to scale from (recaptured if the object's current size drifted).</returns>
        public float BeginApply(int generation, float current)
        {
            // Example: base 20 is applied as 30. If the game then sets 24, the base becomes 24. If
            // it still reads 30, the base stays 20, so re-applying never compounds the scale.
            if (!_initialized || Math.Abs(current - _lastApplied) > Epsilon) _baseSize = current;
            _generation = generation;
            _initialized = true;
            return _baseSize;
        }

        public void CompleteApply(float applied)
        {
            _lastApplied = applied;
        }
    }
}
