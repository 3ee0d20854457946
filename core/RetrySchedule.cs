namespace SessionsPro.Core;

/// <summary>When to try a failing call again: a wait that doubles from first up to max.</summary>
public sealed class RetrySchedule(TimeSpan first, TimeSpan max)
{
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

    /// <summary>How many failures in a row.</summary>
    public int Failures { get; private set; }

    public bool IsDue(DateTimeOffset now) => now >= _notBefore;

    /// <summary>Counts a failure and returns the wait before the next try.</summary>
    public TimeSpan Failed(DateTimeOffset now)
    {
        var wait = TimeSpan.FromTicks((long)Math.Min(max.Ticks, first.Ticks * Math.Pow(2, Failures)));
        Failures++;
        _notBefore = now + wait;
        return wait;
    }

    public void Reset()
    {
        Failures = 0;
        _notBefore = DateTimeOffset.MinValue;
    }

    /// <summary>After a success: not due before then, and the next failure waits the first wait again.</summary>
    public void NotBefore(DateTimeOffset time)
    {
        Failures = 0;
        _notBefore = time;
    }
}
