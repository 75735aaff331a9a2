/*
 * Wraps HTTP GET calls to a hosting panel and to individual game-server hosts. Each call builds
 * its address with BuildUrl from a base address plus URL-escaped query pairs. The two client
 * lookups share the panel endpoint and deserialize the JSON into ClientResponse. The switch and
 * console calls return the raw response body, and the remaining-time call reshapes its body
 * through ParseRemainingTime. One HttpClient with a 30-second timeout serves every call, and no
 * method checks the HTTP status code, so error bodies flow on to the deserializer or the caller.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DorvaRa.Models;

namespace DorvaRa.Services;

public sealed class ApiService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read once per instance; when the environment variable is unset, requests go to the fallback
    /// host.
    /// </summary>
    private readonly string _panelUrl = Environment.GetEnvironmentVariable("DORVARA_PANEL_URL") ?? "https://panel.example";

    public ApiService()
    {
        // A single client is reused for the lifetime of the service; a request running past 30
        // seconds throws TaskCanceledException from the awaited call.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Looks up a client by login and auth key. It returns null only if the body is the JSON
    /// literal null; an empty or non-JSON body makes Deserialize throw JsonException to the caller.
    /// </summary>
    public async Task<ClientResponse?> GetClientAsync(string login, string authKey, CancellationToken cancellationToken = default)
    {
        var url = BuildUrl($"{_panelUrl}/user/admin/clients.php", new Dictionary<string, string>
        {
            ["login"] = login,
            ["authkey"] = authKey
        });

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<ClientResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Uses the same endpoint as GetClientAsync but sends the password under the pass parameter
    /// instead of authkey; parsing and failure behavior are identical.
    /// </summary>
    public async Task<ClientResponse?> GetClientWithPasswordAsync(string login, string password, CancellationToken cancellationToken = default)
    {
        var url = BuildUrl($"{_panelUrl}/user/admin/clients.php", new Dictionary<string, string>
        {
            ["login"] = login,
            ["pass"] = password
        });

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<ClientResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Targets a host by address over http with no port, passing the status value through
    /// unchanged; the body is returned as text without interpretation.
    /// </summary>
    public async Task<string> SwitchServerAsync(string ip, string login, string authKey, string status, CancellationToken cancellationToken = default)
    {
        var url = BuildUrl($"http://{ip}/host2/switch.php", new Dictionary<string, string>
        {
            ["login"] = login,
            ["authkey"] = authKey,
            ["status"] = status
        });

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The command text travels as the cmd query value, and BuildUrl escapes it, so spaces and
    /// symbols in the command arrive intact.
    /// </summary>
    public async Task<string> SendConsoleCommandAsync(string ip, string portApi, string token, string command, CancellationToken cancellationToken = default)
    {
        var url = BuildUrl($"http://{ip}:{portApi}/v3/server/rawcmd", new Dictionary<string, string>
        {
            ["token"] = token,
            ["cmd"] = command
        });

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queries port 3303 on the given host with a fixed token and the timeend command for the
    /// login, then condenses the reply into display text.
    /// </summary>
    public async Task<string> GetRemainingTimeAsync(string ip, string login, CancellationToken cancellationToken = default)
    {
        var url = BuildUrl($"http://{ip}:3303/", new Dictionary<string, string>
        {
            ["token"] = "YOUR_API_TOKEN",
            ["commands"] = "timeend",
            ["user"] = login
        });

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ParseRemainingTime(content);
    }

    /// <summary>
    /// Picks the most informative field. With left "02:10" and endday 3 the result is "3 дн 02:10";
    /// with only left it is "02:10"; failing that, end; failing that, the trimmed raw text. Empty
    /// or whitespace input yields "-".
    /// </summary>
    private static string ParseRemainingTime(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "-";
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var left = root.TryGetProperty("left", out var leftElement) ? leftElement.GetString() : null;
            var end = root.TryGetProperty("end", out var endElement) ? endElement.GetString() : null;
            // ToString accepts endday as either a JSON number or a string, whereas left and end
            // are read with GetString and are expected to be JSON strings.
            var endDay = root.TryGetProperty("endday", out var endDayElement) ? endDayElement.ToString() : null;

            if (!string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(endDay))
            {
                return $"{endDay} дн {left}";
            }

            if (!string.IsNullOrWhiteSpace(left))
            {
                return left;
            }

            if (!string.IsNullOrWhiteSpace(end))
            {
                return end;
            }
        }
        catch (JsonException)
        {
            // Fall back to raw text below.
        }

        // Reached when parsing fails or no usable field exists, so non-JSON replies are shown as
        // they came.
        return json.Trim();
    }

    /// <summary>
    /// Builds the query from scratch, replacing any query already in baseUrl, and joins pairs with
    /// &amp; in dictionary enumeration order. Example: login "a b" and authkey "k&amp;1" become
    /// login=a%20b&amp;authkey=k%261.
    /// </summary>
    private static Uri BuildUrl(string baseUrl, IDictionary<string, string> query)
    {
        var builder = new UriBuilder(baseUrl);
        var sb = new StringBuilder();
        foreach (var pair in query)
        {
            if (sb.Length > 0)
            {
                sb.Append('&');
            }

            sb.Append(Uri.EscapeDataString(pair.Key));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(pair.Value));
        }

        builder.Query = sb.ToString();
        return builder.Uri;
    }
}
