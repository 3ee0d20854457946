using System.Globalization;

namespace SessionsPro.Core;

/// <summary>
/// The license and the preview as recorded in the state folder, one file a record, so the
/// app and the preview checker see the same state and a restart changes nothing.
/// </summary>
public sealed class LicenseState(string stateDirectory)
{
    public static readonly TimeSpan PreviewLength = TimeSpan.FromHours(1);

    public sealed record Stored(string Key, string Token);

    /// <summary>How long, in all, a checkout and the device list have held the close countdown.</summary>
    public sealed record CloseHolds(double CheckoutSeconds, double DeviceLimitSeconds);

    private string LicenseFile => Path.Combine(stateDirectory, "license.json");
    private string StartFile => Path.Combine(stateDirectory, "preview-start.txt");
    /// <summary>The latest time measured or heard from the server.</summary>
    private string ClockFile => Path.Combine(stateDirectory, "preview-clock.txt");
    private string DeadlineFile => Path.Combine(stateDirectory, "close-deadline.txt");
    private string HoldsFile => Path.Combine(stateDirectory, "close-holds.json");

    public Access Access(string deviceId)
    {
        if (Read() is { } stored && LicenseVerifier.Verify(stored.Token, deviceId) is { } payload)
            return new Access.Licensed(payload);
        if (EvaluationStart() is not { } start)
            return new Access.NotStarted();
        var remaining = start + PreviewLength - Measure(DateTimeOffset.UtcNow, start);
        return remaining > TimeSpan.Zero ? new Access.Evaluating(remaining) : new Access.Expired();
    }

    public DateTimeOffset? EvaluationStart() => ReadTime(StartFile);

    /// <summary>Records the preview's start once; it never moves later.</summary>
    public void StartEvaluationIfNeeded()
    {
        if (EvaluationStart() is null)
            WriteTime(StartFile, DateTimeOffset.UtcNow);
    }

    /// <summary>Takes the server's start when it is earlier: the preview can only get shorter.</summary>
    public void AdoptEarlierEvaluationStart(DateTimeOffset? start)
    {
        if (start is { } server && (EvaluationStart() is not { } local || server < local))
            WriteTime(StartFile, server);
    }

    public void NoteServerTime(DateTimeOffset time)
    {
        if (!(ReadTime(ClockFile) >= time))
            WriteTime(ClockFile, time);
    }

    /// <summary>
    /// The time the preview and the close countdown are measured by: never earlier than a
    /// time already measured or heard from the server, so turning the clock back gives no
    /// time back. Null while no preview has started.
    /// </summary>
    public DateTimeOffset? MeasuringTime(DateTimeOffset now) =>
        EvaluationStart() is { } start ? Measure(now, start) : null;

    /// <summary>MeasuringTime, with the preview's start already read.</summary>
    private DateTimeOffset Measure(DateTimeOffset now, DateTimeOffset start)
    {
        var latest = ReadTime(ClockFile);
        var measured = new[] { now, start, latest ?? now }.Max();
        if (measured != latest)
        {
            // Best effort: the other process may be writing the same record.
            try { WriteTime(ClockFile, measured); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return measured;
    }

    /// <summary>The stored close deadline's distance; the full length while none is stored.</summary>
    public TimeSpan CloseCountdownRemaining(DateTimeOffset now) =>
        ReadTime(DeadlineFile) is { } deadline
            ? deadline - (MeasuringTime(now) ?? now)
            : LicenseVerifier.CloseCountdownLength;

    /// <summary>Stores a deadline unless one is there; Started says whether this call stored it.</summary>
    public (DateTimeOffset Deadline, bool Started) StartCloseCountdownIfNeeded(DateTimeOffset at)
    {
        if (ReadTime(DeadlineFile) is { } stored)
            return (stored, false);
        var deadline = at + LicenseVerifier.CloseCountdownLength;
        WriteTime(DeadlineFile, deadline);
        return (deadline, true);
    }

    public void SetCloseDeadline(DateTimeOffset time) => WriteTime(DeadlineFile, time);

    /// <summary>Clears the deadline and the holds, which belong to one license's countdown.</summary>
    public void ClearCloseDeadline()
    {
        File.Delete(DeadlineFile);
        File.Delete(HoldsFile);
    }

    public CloseHolds ReadCloseHolds() => StateFiles.ReadJson<CloseHolds>(HoldsFile) ?? new CloseHolds(0, 0);

    public void SaveCloseHolds(CloseHolds holds) => StateFiles.WriteJson(HoldsFile, holds);

    public Stored? Read() => StateFiles.ReadJson<Stored>(LicenseFile);

    public void Write(Stored license) => StateFiles.WriteJson(LicenseFile, license);

    public void Remove() => File.Delete(LicenseFile);

    /// <summary>
    /// Writes the replacement, or removes the license when it is null, only while the stored
    /// license is still the expected one. Says whether it did.
    /// </summary>
    public bool ReplaceIfUnchanged(Stored expected, Stored? replacement)
    {
        if (Read() != expected)
            return false;
        if (replacement is null)
            Remove();
        else
            Write(replacement);
        return true;
    }

    private static DateTimeOffset? ReadTime(string file) =>
        DateTimeOffset.TryParse(StateFiles.Read(file), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
            ? time
            : null;

    private static void WriteTime(string file, DateTimeOffset time) =>
        StateFiles.Write(file, time.ToString("o", CultureInfo.InvariantCulture));
}
