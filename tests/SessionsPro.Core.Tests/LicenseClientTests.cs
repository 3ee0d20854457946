/*
 * Tests LicenseClient against a local HTTP server, plus ActivationLink parsing and SingleInstance
 * pipe names. FakeServer listens on a free loopback port and answers each path, trimmed of
 * slashes, with the status and body the test mapped to it. ClientFor sets the URL environment
 * variable only while the client is constructed, so these tests depend on the client taking its
 * address then.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SessionsPro.Core;

namespace SessionsPro.Core.Tests;

/// <summary>A license server of the test's own on loopback: one fixed answer for each route.</summary>
internal sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>
    /// Listening starts before the loop, which runs as a background task serving one request at a
    /// time until Dispose closes the listener.
    /// </summary>
    public FakeServer(Dictionary<string, (int Status, string Body)> answers)
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var route = context.Request.Url!.AbsolutePath.Trim('/');
                // A path not in the map gets 404 with an empty body.
                var (status, body) = answers.TryGetValue(route, out var answer) ? answer : (404, "");
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so Url already holds the port
    /// when it is added as the prefix.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";

    /// <summary>
    /// Port 0 makes the OS pick an unused port; the probe is stopped on dispose, leaving the port
    /// free to bind again or to find nothing listening.
    /// </summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose() => _listener.Close();
}

public sealed class LicenseClientTests
{
    private static LicenseClient ClientFor(string url)
    {
        // The variable is process-wide, so finally clears it right after construction, even when
        // construction throws.
        Environment.SetEnvironmentVariable(LicenseClient.UrlSetting, url);
        try { return new LicenseClient(); }
        finally { Environment.SetEnvironmentVariable(LicenseClient.UrlSetting, null); }
    }

    private static LicenseClient ClientFor(FakeServer server) => ClientFor(server.Url);

    [Fact]
    public async Task ActivationGivesTheServersToken()
    {
        using var server = new FakeServer(new() { ["activate"] = (200, "{\"token\":\"abc.def\"}") });
        var activation = await ClientFor(server).ActivateAsync("KEY", "device", "PC", "1.0.0");
        Assert.Equal("abc.def", activation.Token);
    }

    [Fact]
    public async Task EachRefusalBecomesItsFailureKind()
    {
        // Each route pairs a status and body with the FailureKind asserted below: 409 device_limit
        // gives DeviceLimit, 403 refused gives Refused, 400 invalid_input gives InvalidInput, and
        // a 500 with a non-JSON body gives Server.
        using var server = new FakeServer(new()
        {
            ["activate"] = (409, "{\"error\":\"device_limit\",\"maxDevices\":2,\"devices\":["
                + "{\"deviceId\":\"a\",\"name\":\"Desk\",\"lastSeen\":1700000000},{\"deviceId\":\"b\",\"name\":\"Laptop\",\"lastSeen\":1}]}"),
            ["validate"] = (403, "{\"error\":\"refused\",\"message\":\"This license was refunded.\",\"invalidatesLicense\":true}"),
            ["deactivate"] = (400, "{\"error\":\"invalid_input\"}"),
            ["device-pack"] = (500, "<html>oops</html>"),
        });
        var client = ClientFor(server);

        var limit = await Assert.ThrowsAsync<LicenseClient.Failure>(() => client.ActivateAsync("KEY", "c", "PC", "1"));
        Assert.Equal((LicenseClient.FailureKind.DeviceLimit, 2), (limit.Kind, limit.MaxDevices));
        // Devices keep the server's order and fields, lastSeen as the raw number sent.
        Assert.Equal(new LicenseClient.Device("a", "Desk", 1700000000), limit.Devices[0]);
        Assert.Equal(2, limit.Devices.Count);
        // InvalidatesLicense is false when the body leaves it out.
        Assert.False(limit.InvalidatesLicense);

        var refused = await Assert.ThrowsAsync<LicenseClient.Failure>(() => client.ValidateAsync("token"));
        // The server's message becomes the exception's Message.
        Assert.Equal((LicenseClient.FailureKind.Refused, true, "This license was refunded."),
            (refused.Kind, refused.InvalidatesLicense, refused.Message));

        var invalid = await Assert.ThrowsAsync<LicenseClient.Failure>(() => client.DeactivateAsync("KEY", "c"));
        Assert.Equal(LicenseClient.FailureKind.InvalidInput, invalid.Kind);
        var broken = await Assert.ThrowsAsync<LicenseClient.Failure>(() => client.DevicePackCheckoutAsync("KEY"));
        Assert.Equal(LicenseClient.FailureKind.Server, broken.Kind);
    }

    [Fact]
    public async Task NothingListeningIsOffline()
    {
        // FreePort's probe has already let the port go, so nothing answers there and the client
        // must report Offline with a message that isn't blank.
        var offline = await Assert.ThrowsAsync<LicenseClient.Failure>(() =>
            ClientFor($"http://127.0.0.1:{FakeServer.FreePort()}").EvaluationAsync("device"));
        Assert.Equal(LicenseClient.FailureKind.Offline, offline.Kind);
        Assert.False(string.IsNullOrWhiteSpace(offline.Message));
    }

    [Fact]
    public async Task AClaimIsNullUntilPaidAndTheCheckoutCarriesItsReference()
    {
        // Two servers: one whose claim key is null, as before payment, and one answering with a
        // key and with an evaluation start and server time.
        using var unpaid = new FakeServer(new() { ["claim"] = (200, "{\"key\":null}") });
        using var paid = new FakeServer(new()
        {
            ["claim"] = (200, "{\"key\":\"KEY-PAID\"}"),
            ["evaluation"] = (200, "{\"start\":\"2026-01-01T10:00:00Z\",\"now\":\"2026-01-01T12:00:00Z\"}"),
        });

        Assert.Null(await ClientFor(unpaid).ClaimAsync("ref"));
        Assert.Equal("KEY-PAID", await ClientFor(paid).ClaimAsync("ref"));
        var (start, serverNow) = await ClientFor(paid).EvaluationAsync("device");
        // Both times must come back parsed, non-null and with their offsets.
        Assert.Equal((DateTimeOffset.Parse("2026-01-01T10:00:00Z"), DateTimeOffset.Parse("2026-01-01T12:00:00Z")), (start!.Value, serverNow!.Value));

        // Two calls must give different references, and BuyUrl must start with the server's
        // address and carry the reference in its query.
        var reference = LicenseClient.NewCheckoutRef();
        Assert.NotEqual(reference, LicenseClient.NewCheckoutRef());
        var buy = ClientFor(paid).BuyUrl(reference);
        Assert.StartsWith(paid.Url, buy.AbsoluteUri);
        Assert.Contains(reference, buy.Query);
    }

    /// <summary>
    /// The scheme matches in any letter case, the key is percent-decoded (AB%2DCD-12 becomes
    /// AB-CD-12), and a trailing slash or extra parameters are accepted.
    /// </summary>
    [Theory]
    [InlineData("cursorsessions:activate?key=AB%2DCD-12", "AB-CD-12")]
    [InlineData("CursorSessions://activate/?key=XY-1&from=web", "XY-1")]
    public void ActivationLinksCarryTheirKey(string link, string key) =>
        Assert.Equal(key, Assert.IsType<ActivationLink.Activate>(ActivationLink.Parse(link)).Key);

    [Fact]
    public void OtherLinksAreReadOrLeftUnknown()
    {
        Assert.IsType<ActivationLink.ComputersAdded>(ActivationLink.Parse("cursorsessions:computers-added"));
        Assert.IsType<ActivationLink.ComputersAdded>(ActivationLink.Parse("CURSORSESSIONS://computers-added/"));
        // An activate link without a key, an unknown action and a link of another scheme must all
        // parse to null.
        Assert.Null(ActivationLink.Parse("cursorsessions:activate"));
        Assert.Null(ActivationLink.Parse("cursorsessions:open?key=1"));
        Assert.Null(ActivationLink.Parse("https://example.com/activate?key=1"));
    }

    [Fact]
    public void EachUserAndSessionHasItsOwnPipe()
    {
        // Five pairs of user identifier, null included, and session number must give five distinct
        // names, and the same pair must give the same name again.
        string[] names =
        [
            SingleInstance.PipeName("S-1-5-21-1", 1), SingleInstance.PipeName("S-1-5-21-1", 2),
            SingleInstance.PipeName("S-1-5-21-2", 1), SingleInstance.PipeName(null, 1), SingleInstance.PipeName(null, 2),
        ];
        Assert.Equal(names.Length, names.Distinct().Count());
        Assert.Equal(SingleInstance.PipeName("S-1-5-21-1", 1), names[0]);
    }
}
