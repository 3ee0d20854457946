// STAND-IN for the license server, which can't be had here. It answers the routes that
// SessionsPro.Core's LicenseClient calls, on a loopback port, and always refuses: no key is
// activated, renewed or deactivated, no extra computers are sold, a claim is always unpaid,
// the preview start is refused, and the checkout page says no purchase can be made here.
//
//   dotnet run --project stubs/license-server [port]     (port 5178 unless given)
//   then start the app with SESSIONSPRO_LICENSE_URL=http://127.0.0.1:5178/
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5178;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"license server stand-in on http://127.0.0.1:{port}/ (refuses everything)");

const string Refusal = "This is the license server stand-in: it activates, renews and sells nothing.";
while (true)
{
    var context = await listener.GetContextAsync();
    var route = context.Request.Url!.AbsolutePath.Trim('/');
    Console.WriteLine($"{context.Request.HttpMethod} /{route}");
    var (status, type, body) = (context.Request.HttpMethod, route) switch
    {
        ("GET", "buy") => (200, "text/html",
            "<!doctype html><title>No purchase</title><p>No purchase can be made here: this is the license server stand-in.</p>"),
        ("POST", "claim") => (200, "application/json", JsonSerializer.Serialize(new { key = (string?)null })),
        ("POST", "activate" or "validate" or "deactivate" or "evaluation" or "device-pack") =>
            (403, "application/json", JsonSerializer.Serialize(new { error = "refused", message = Refusal })),
        _ => (404, "application/json", JsonSerializer.Serialize(new { error = "not_found" })),
    };
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = type + "; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
