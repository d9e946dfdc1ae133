/*
 * Decides whether a periodic rescan is due, which is only once strictly more than the interval has
 * passed.
 */
namespace WKLoc.Core
{
    public static class ScanInterval
    {
        public static bool ShouldRefresh(float now, float lastRefresh, float intervalSeconds)
        {
            if (intervalSeconds <= 0f) return false; // ≤0 — периодическое обновление выключено
            return (now - lastRefresh) > intervalSeconds;
        }
    }
}
