/*
 * Tests LicenseState's preview clock, close countdown and stored license, LicenseVerifier's token
 * checks, RetrySchedule's back-off and the pending checkout and device pack records, all in a
 * fresh temp folder. Many assertions read through a new LicenseState on the same folder, which
 * shows the value reached disk and wasn't only held in memory.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using SessionsPro.Core;

namespace SessionsPro.Core.Tests;

public sealed class LicenseStateTests : IDisposable
{
    private const string Device = "device-1";
    /// <summary>
    /// Deleted with its contents by Dispose after each test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("license").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ThePreviewRunsFromSignInForAnHourAndEveryInstanceSeesIt()
    {
        var state = new LicenseState(_dir);
        // Before the preview starts, access is NotStarted and there is no measuring time.
        Assert.IsType<Access.NotStarted>(state.Access(Device));
        Assert.Null(state.MeasuringTime(DateTimeOffset.UtcNow));

        state.StartEvaluationIfNeeded();
        var start = state.EvaluationStart();
        // Another instance sees the started preview with 59 to 60 minutes left, the range allowing
        // for time passing between start and check.
        var evaluating = Assert.IsType<Access.Evaluating>(new LicenseState(_dir).Access(Device));
        Assert.InRange(evaluating.Remaining, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        // Starting again must keep the first start time.
        state.StartEvaluationIfNeeded();
        Assert.Equal(start, new LicenseState(_dir).EvaluationStart());

        // A start 61 minutes back puts the preview past its hour, so access becomes Expired.
        state.AdoptEarlierEvaluationStart(DateTimeOffset.UtcNow.AddMinutes(-61));
        Assert.IsType<Access.Expired>(new LicenseState(_dir).Access(Device));
    }

    [Fact]
    public void TurningTheClockBackGivesNoTimeBack()
    {
        var state = new LicenseState(_dir);
        state.StartEvaluationIfNeeded();
        var now = DateTimeOffset.UtcNow.AddMinutes(10);
        // MeasuringTime gives back the time asked with when it is the latest seen.
        Assert.Equal(now, state.MeasuringTime(now));

        // Asked with a time 2 hours earlier, a new instance still answers with the later time seen
        // before; a server time 5 minutes later then becomes the measuring time.
        Assert.Equal(now, new LicenseState(_dir).MeasuringTime(now.AddHours(-2)));
        state.NoteServerTime(now.AddMinutes(5));
        Assert.Equal(now.AddMinutes(5), state.MeasuringTime(now));
    }

    [Fact]
    public void OnlyAnEarlierServerStartIsAdopted()
    {
        var state = new LicenseState(_dir);
        state.StartEvaluationIfNeeded();
        var local = state.EvaluationStart()!.Value;

        // A later server start and a null are both ignored; only the earlier one replaces the
        // local start.
        state.AdoptEarlierEvaluationStart(local.AddMinutes(30));
        state.AdoptEarlierEvaluationStart(null);
        Assert.Equal(local, state.EvaluationStart());
        state.AdoptEarlierEvaluationStart(local.AddMinutes(-30));
        Assert.Equal(local.AddMinutes(-30), state.EvaluationStart());
    }

    [Fact]
    public void TheCloseCountdownStartsOnceRunsAndClearsWithItsHolds()
    {
        var state = new LicenseState(_dir);
        state.StartEvaluationIfNeeded();
        var at = DateTimeOffset.UtcNow;
        // Before the countdown starts, its full length remains.
        Assert.Equal(LicenseVerifier.CloseCountdownLength, state.CloseCountdownRemaining(at));

        // The first call sets the deadline at at plus the length and reports true; a later call
        // keeps that deadline and reports false, and 4 minutes in the remaining time is the length
        // less 4 minutes.
        Assert.Equal((at + LicenseVerifier.CloseCountdownLength, true), state.StartCloseCountdownIfNeeded(at));
        Assert.Equal((at + LicenseVerifier.CloseCountdownLength, false), state.StartCloseCountdownIfNeeded(at.AddMinutes(5)));
        Assert.Equal(LicenseVerifier.CloseCountdownLength - TimeSpan.FromMinutes(4),
            new LicenseState(_dir).CloseCountdownRemaining(at.AddMinutes(4)));

        // Holds round-trip through the file; clearing the deadline also resets them to zeros and
        // restores the full countdown.
        state.SaveCloseHolds(new LicenseState.CloseHolds(12.5, 3));
        Assert.Equal(new LicenseState.CloseHolds(12.5, 3), new LicenseState(_dir).ReadCloseHolds());
        state.ClearCloseDeadline();
        Assert.Equal(LicenseVerifier.CloseCountdownLength, state.CloseCountdownRemaining(at));
        Assert.Equal(new LicenseState.CloseHolds(0, 0), state.ReadCloseHolds());
    }

    [Fact]
    public void ReplaceIfUnchangedLeavesANewerLicenseAlone()
    {
        var state = new LicenseState(_dir);
        var old = new LicenseState.Stored("KEY-1", "t1");
        var newer = new LicenseState.Stored("KEY-2", "t2");
        state.Write(old);
        // ReplaceIfUnchanged swaps only when the stored record equals the expected one: it
        // replaces old's token, refuses once newer is written, and with newer expected and null
        // given removes the record.
        Assert.True(state.ReplaceIfUnchanged(old, old with { Token = "t1b" }));
        Assert.Equal("t1b", state.Read()!.Token);

        state.Write(newer);
        Assert.False(state.ReplaceIfUnchanged(old, null));
        Assert.Equal(newer, new LicenseState(_dir).Read());
        Assert.True(state.ReplaceIfUnchanged(newer, null));
        Assert.Null(state.Read());
    }

    /// <summary>
    /// A token here is the base64url payload bytes, a dot, then the base64url ECDSA SHA-256
    /// signature over those same bytes.
    /// </summary>
    private static string Signed(ECDsa key, string payloadJson)
    {
        var body = Encoding.UTF8.GetBytes(payloadJson);
        return Base64Url.EncodeToString(body) + "." + Base64Url.EncodeToString(key.SignData(body, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void TokensNotSignedByTheProductAreRefused()
    {
        // A key made by the test, which the verifier has no way to know.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = $"{{\"hint\":\"ABCDE\",\"device\":\"{Device}\",\"expires\":\"{DateTimeOffset.UtcNow.AddDays(30):o}\"}}";
        var foreignSigned = Signed(foreign, payload);
        var parts = foreignSigned.Split('.');
        // tampered pairs a changed payload with the signature of the original one, so signature
        // and body no longer match.
        var tampered = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.Replace("ABCDE", "ZZZZZ"))) + "." + parts[1];

        // Every one must fail both checks: empty, malformed strings of two or three parts, a
        // foreign signature and a changed payload.
        foreach (var token in new[] { "", "made.up", "bm90.YSB0b2tlbg", "a.b.c", foreignSigned, tampered })
        {
            Assert.Null(LicenseVerifier.Verify(token, Device));
            Assert.Null(LicenseVerifier.VerifyIgnoringExpiry(token, Device));
        }
        var state = new LicenseState(_dir);
        // A stored license with a foreign token leaves access NotStarted, as if none were stored.
        state.Write(new LicenseState.Stored("KEY-ABCDE", foreignSigned));
        Assert.IsType<Access.NotStarted>(state.Access(Device));
        // DeviceId must ignore letter case and trailing space and must not contain the raw
        // identifier.
        Assert.Equal(LicenseVerifier.DeviceId("guid"), LicenseVerifier.DeviceId("GUID "));
        Assert.DoesNotContain("guid", LicenseVerifier.DeviceId("guid"));
    }

    [Fact]
    public void RetriesBackOffUpToTheCap()
    {
        var now = DateTimeOffset.UtcNow;
        var retry = new RetrySchedule(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2));
        Assert.True(retry.IsDue(now));

        // With 30 seconds first and 2 minutes max, Failed takes min(120, 30 × 2^Failures) before
        // counting: 30, 60, 120, then 240 capped to 120; the last wait puts the due time at now
        // plus 120, so 119 seconds isn't due and 120 is.
        var waits = Enumerable.Range(0, 4).Select(_ => retry.Failed(now).TotalSeconds).ToArray();
        Assert.Equal([30, 60, 120, 120], waits);
        Assert.Equal(4, retry.Failures);
        Assert.False(retry.IsDue(now.AddSeconds(119)));
        Assert.True(retry.IsDue(now.AddSeconds(120)));

        retry.Reset();
        Assert.True(retry.IsDue(now));
        // NotBefore sets a later due time and zeroes Failures, so the next failure waits the first
        // 30 seconds again.
        retry.NotBefore(now.AddHours(1));
        Assert.False(retry.IsDue(now.AddMinutes(59)));
        Assert.Equal(TimeSpan.FromSeconds(30), retry.Failed(now));
    }

    [Fact]
    public void PendingRecordsAreSavedLoadedAndRemoved()
    {
        // Each record must round-trip through a new instance; Save reports true each time, saving
        // null removes the checkout record, and Clear removes the pack.
        var checkout = new PendingCheckout(_dir);
        var pending = new PendingCheckout.State("ref-1", DateTimeOffset.UtcNow, null);
        Assert.Null(checkout.Load());
        Assert.True(checkout.Save(pending));
        Assert.Equal(pending, new PendingCheckout(_dir).Load());
        Assert.True(checkout.Save(pending with { PaidKey = "KEY" }));
        Assert.Equal("KEY", checkout.Load()!.PaidKey);
        Assert.True(checkout.Save(null));
        Assert.Null(checkout.Load());

        var pack = new PendingDevicePack(_dir);
        pack.Save("KEY");
        Assert.Equal("KEY", new PendingDevicePack(_dir).Load());
        pack.Clear();
        Assert.Null(pack.Load());
    }
}
