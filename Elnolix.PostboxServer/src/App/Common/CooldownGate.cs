using System;

namespace App.Common;

internal class CooldownGate
{
    private const int CurrentVersion = 1;

    private static readonly TimeSpan _PostboxRestartInterval = TimeSpan.FromMinutes(10);
    private DateTime? _postBoxPingTime = null;
    private int _postBoxInterval = 1;

    public int Version => CurrentVersion;

    public int Count() => _postBoxInterval;

    public DateTime? LastStamp() => _postBoxPingTime;

    public TimeSpan Interval => _PostboxRestartInterval;

    public bool IsExpired()
    {
        // Never touched counts as expired, so the first check always passes.
        return _postBoxPingTime == null || DateTime.UtcNow - _postBoxPingTime.Value >= _PostboxRestartInterval;
    }

    public void Touch(int postBoxInterval)
    {
        // Zero or negative values are ignored entirely, leaving both the count and the timestamp
        // unchanged.
        if (postBoxInterval > 0)
        {
            _postBoxInterval = postBoxInterval;
            _postBoxPingTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Null until the first Touch with a positive value.
    /// </summary>
    public TimeSpan? ElapsedSinceTouch()
    {
        if (_postBoxPingTime == null)
            return null;

        return DateTime.UtcNow - _postBoxPingTime.Value;
    }
}
