using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// Speaks JSON over HTTP to the license server, at the address in SESSIONSPRO_LICENSE_URL.
/// Every call is a POST of a JSON object to a route under that address; a refusal comes
/// back as a 4xx answer with an "error" field.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>The setting that points the app at its license server.</summary>
    public const string UrlSetting = "SESSIONSPRO_LICENSE_URL";

    /// <summary>How many computers a pack adds to a license.</summary>
    public const int DeviceLimitExtension = 3;

    public const string DevicePackPriceLabel = "$9";

    /// <summary>Under the reserved .invalid domain, so an unset setting reads as offline.</summary>
    private const string DefaultUrl = "https://license.sessionspro.invalid/";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Uri _server;

    public LicenseClient()
    {
        var url = Environment.GetEnvironmentVariable(UrlSetting) is { Length: > 0 } set ? set : DefaultUrl;
        _server = new Uri(url.EndsWith('/') ? url : url + "/");
    }

    /// <summary>A computer that holds a license; LastSeen in Unix seconds.</summary>
    public sealed record Device(string DeviceId, string Name, long LastSeen);

    public sealed record Activation(string Token);

    public sealed record Checkout(Uri Url);

    public enum FailureKind
    {
        /// <summary>No answer, or none in time.</summary>
        Offline,
        /// <summary>A server error, or an answer that can't be read.</summary>
        Server,
        Refused,
        InvalidInput,
        /// <summary>The license is on all the computers it allows.</summary>
        DeviceLimit,
    }

    /// <summary>A call that didn't succeed, with a Message a user can read.</summary>
    public sealed class Failure(FailureKind kind, string message, Exception? inner = null) : Exception(message, inner)
    {
        public FailureKind Kind { get; } = kind;

        /// <summary>With DeviceLimit: the computers that hold the license, and how many it allows.</summary>
        public IReadOnlyList<Device> Devices { get; init; } = [];
        public int? MaxDevices { get; init; }

        /// <summary>The server says the license itself is no longer good.</summary>
        public bool InvalidatesLicense { get; init; }
    }

    public async Task<Activation> ActivateAsync(string key, string deviceId, string deviceName, string appVersion) =>
        new(Required((await PostAsync("activate", new { key, deviceId, deviceName, appVersion })).Token));

    public Task DeactivateAsync(string key, string deviceId) => PostAsync("deactivate", new { key, deviceId });

    /// <summary>A renewed token for the license in that token.</summary>
    public async Task<string> ValidateAsync(string token) =>
        Required((await PostAsync("validate", new { token })).Token);

    /// <summary>The preview start the server has for this device, and the server's clock.</summary>
    public async Task<(DateTimeOffset? Start, DateTimeOffset? ServerNow)> EvaluationAsync(string deviceId)
    {
        var answer = await PostAsync("evaluation", new { deviceId });
        return (answer.Start, answer.Now);
    }

    /// <summary>The key bought under that checkout reference, or null while it is unpaid.</summary>
    public async Task<string?> ClaimAsync(string reference) => (await PostAsync("claim", new { reference })).Key;

    /// <summary>The checkout page for extra computers on that license.</summary>
    public async Task<Checkout> DevicePackCheckoutAsync(string key) =>
        new(new Uri(Required((await PostAsync("device-pack", new { key })).Url)));

    /// <summary>The checkout page, carrying the reference that the claim asks about.</summary>
    public Uri BuyUrl(string reference) => new(_server, "buy?ref=" + Uri.EscapeDataString(reference));

    public static string NewCheckoutRef() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>Every field any route answers with; each route fills its own.</summary>
    private sealed record Answer(
        string? Token, string? Key, string? Url, DateTimeOffset? Start, DateTimeOffset? Now,
        string? Error, string? Message, IReadOnlyList<Device>? Devices, int? MaxDevices, bool InvalidatesLicense);

    private async Task<Answer> PostAsync(string route, object body)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(new Uri(_server, route), body, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new Failure(FailureKind.Offline,
                "Couldn’t reach the license server. Check your internet connection and try again.", ex);
        }
        using (response)
        {
            Answer? answer;
            try
            {
                answer = await response.Content.ReadFromJsonAsync<Answer>(Json);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or TaskCanceledException)
            {
                answer = null;
            }
            if (response.IsSuccessStatusCode && answer is not null)
                return answer;
            throw Refusal(answer);
        }
    }

    private static Failure Refusal(Answer? answer)
    {
        var kind = answer?.Error switch
        {
            "refused" => FailureKind.Refused,
            "invalid_input" => FailureKind.InvalidInput,
            "device_limit" => FailureKind.DeviceLimit,
            _ => FailureKind.Server,
        };
        var message = kind switch
        {
            FailureKind.Server => "The license server had a problem. Please try again in a few minutes.",
            FailureKind.DeviceLimit => "This license is already used on all the computers it allows.",
            FailureKind.InvalidInput => "That doesn’t look like a license key. Check it and try again.",
            _ => "The license server refused this license.",
        };
        return new Failure(kind, answer?.Message ?? message)
        {
            Devices = answer?.Devices ?? [],
            MaxDevices = answer?.MaxDevices,
            InvalidatesLicense = answer?.InvalidatesLicense ?? false,
        };
    }

    /// <summary>A field the route must answer with; without it the answer can't be used.</summary>
    private static string Required(string? field) =>
        field ?? throw new Failure(FailureKind.Server, "The license server sent an answer this app can’t read.");
}
