/*
 * Holds a count and the UTC time of the last accepted Touch; IsExpired is true before any Touch
 * and again once ten minutes have passed since it.
 */
using System;

namespace App.Common;

internal class CooldownGate
{
    private const int CurrentVersion = 1;

    private static readonly TimeSpan _interval = TimeSpan.FromMinutes(10);
    private DateTime? _lastStamp = null;
    private int _count = 1;

    public int Version => CurrentVersion;

    public int Count() => _count;

    public DateTime? LastStamp() => _lastStamp;

    public TimeSpan Interval => _interval;

    public bool IsExpired()
    {
        return _lastStamp == null || DateTime.UtcNow - _lastStamp.Value >= _interval;
    }

    public void Touch(int count)
    {
        // A zero or negative count is ignored, so neither the count nor the stamp changes and the
        // interval does not restart.
        if (count > 0)
        {
            _count = count;
            _lastStamp = DateTime.UtcNow;
        }
    }

    public TimeSpan? ElapsedSinceTouch()
    {
        if (_lastStamp == null)
            return null;

        return DateTime.UtcNow - _lastStamp.Value;
    }
}
