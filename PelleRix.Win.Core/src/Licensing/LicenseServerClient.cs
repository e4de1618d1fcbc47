using System.Net.Http.Json;
using System.Text.Json;

namespace PelleRix.Win.Core.Licensing;

/// <summary>
/// The licence server: each exchange POSTs its body as JSON to the server's address followed by
/// the path, and hands back the JSON answer. The address is the build's own
/// (<see cref="LicenseManager.EmbeddedServerUrl"/>); a build without one makes no client.
/// </summary>
public sealed class LicenseServerClient : ILicenseServer
{
    // The activate and deactivate buttons wait on an exchange with no cancellation of their own,
    // so this bounds how long they hang on a server that doesn't answer.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http = new() { Timeout = Timeout };
    private readonly string _address;

    public LicenseServerClient(string address) => _address = address.TrimEnd('/');

    /// <summary>
    /// Null when the server can't be reached, times out, or answers an error without naming it.
    /// A cancelled exchange throws, as the caller asked for.
    /// </summary>
    public async Task<JsonElement?> PostAsync(string path, object body, CancellationToken cancel)
    {
        try
        {
            using var response = await _http.PostAsync(_address + path, JsonContent.Create(body, body.GetType()), cancel);
            await using var stream = await response.Content.ReadAsStreamAsync(cancel);
            var reply = await JsonSerializer.DeserializeAsync<JsonElement>(stream, cancellationToken: cancel);
            // A refusal ("revoked", "rate-limited", ...) may come with an error status; one that
            // names its error code is an answer the licence must act on, not an unreachable server.
            return response.IsSuccessStatusCode
                || reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String
                ? reply : null;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException
                                  || e is OperationCanceledException && !cancel.IsCancellationRequested)
        {
            return null;
        }
    }
}
