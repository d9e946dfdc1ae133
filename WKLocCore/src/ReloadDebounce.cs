namespace WKLoc.Core
{
    /// <summary>Gates hard reload behind a quiet period: each NotifyChange resets the timer,
    /// TryConsume fires once the quiet window has elapsed with no further changes. Save editors
    /// write in bursts (truncate + several writes), so reloading on the first event could re-read
    /// half-written JSON. Change notifications may arrive on a background thread, so reads/writes
    /// are locked.</summary>
    public sealed class ReloadDebounce
    {
        private readonly object _gate = new object();
        private volatile bool _pending;
        private double _lastEventSeconds;

        public void NotifyChange(double nowSeconds)
        {
            lock (_gate)
            {
                _lastEventSeconds = nowSeconds;
                _pending = true;
            }
        }

        public bool TryConsume(double nowSeconds, double quietSeconds)
        {
            // The volatile read lets the common no-change path skip the lock; the check is
            // repeated under it.
            if (!_pending) return false;
            lock (_gate)
            {
                if (!_pending) return false;
                // Example: quiet period 0.5 s, with changes at 10.0 and 10.3. A call at 10.6
                // returns false; a call at 10.8 returns true.
                if (nowSeconds - _lastEventSeconds < quietSeconds) return false;
                _pending = false;
                return true;
            }
        }
    }
}
