/*
 * Wraps HTTP calls to the service's API and turns every answer outside 200–299 into an ApiError
 * carrying the server's own message and error code. Call, Upload and Bytes each build their
 * content and hand it to Send. Send resolves the path against Endpoint, appends escaped query
 * pairs, adds Accept, User-Agent, an optional bearer token and extra headers, and returns the
 * status with the raw body. Call and Upload then require a JSON body, while Bytes parses the body
 * only on failure. Base and Endpoint read the environment variable on every access, and timeouts
 * or connection failures surface as ApiError with status 0.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tierfamilie.Core.Account;

/// <summary>A failure that can be shown to the person.</summary>
public sealed class ApiError : Exception
{
    /// <summary>
    /// Status stays -1 when no HTTP exchange set it, and Body stays the default Undefined element
    /// when the answer was not JSON.
    /// </summary>
    public ApiError(string message, int status = -1, string? code = null, JsonElement body = default) : base(message)
    {
        Status = status;
        Code = code;
        Body = body;
    }

    public int Status { get; }
    public string? Code { get; }
    public JsonElement Body { get; }
}

/// <summary>
/// Talks to the Tierfamilie API: JSON for accounts, profiles and records, raw bytes for images.
/// </summary>
public sealed class Api
{
    // Injectable so the client can be unit tested without a network.
    private readonly HttpClient _http;

    /// <summary>The site, overridable with <c>TIERFAMILIE_API</c>.</summary>
    public static Uri Base
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("TIERFAMILIE_API");
            return Uri.TryCreate(string.IsNullOrWhiteSpace(env) ? "https://petcare.example" : env.TrimEnd('/'), UriKind.Absolute, out Uri? uri)
                ? uri
                : new Uri("https://petcare.example");
        }
    }

    /// <summary>The page where an account is made.</summary>
    public static Uri WebAccount => new Uri(Base, "/konto/");

    /// <summary>The API root: the site's own API subdomain where the site has one.</summary>
    public static Uri Endpoint => EndpointFor(Base);

    /// <summary>
    /// Deployed, the site's API lives on its own subdomain; on any other host - a development
    /// container - the /api/ prefix is honoured.
    /// </summary>
    public static Uri EndpointFor(Uri site) => string.Equals(site.Host, "petcare.example", StringComparison.OrdinalIgnoreCase)
        ? new Uri("https://api.petcare.example/")
        : new Uri(site, "/api/");

    public string Version { get; }

    public Api(string version, HttpMessageHandler? handler = null)
    {
        Version = version;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // This limit covers each request as a whole. When it expires, SendAsync throws
        // TaskCanceledException, which Send turns into an ApiError with status 0.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>A JSON call; throws <see cref="ApiError"/> with the server's own words.</summary>
    public async Task<JsonElement> Call(string method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null, JsonNode? body = null, string? token = null)
    {
        StringContent? content = body is null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        (int status, byte[] data) = await Send(method, path, query, content, token).ConfigureAwait(true);
        string text = Encoding.UTF8.GetString(data);
        JsonElement json = default;
        // An empty or whitespace body counts as {}, so a successful empty answer returns an empty
        // object. Clone keeps the element usable after the parsed document is gone.
        try { json = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone(); }
        catch (JsonException) { /* handled below */ }

        // Status is checked before JSON validity, so a failing answer with an HTML or empty body
        // still yields Error's status message rather than the not-JSON message.
        if (status < 200 || status >= 300) throw Error(status, json);
        if (json.ValueKind == JsonValueKind.Undefined) throw new ApiError("Die Antwort des Servers ist kein JSON.", status);
        return json;
    }

    /// <summary>Sends raw bytes - a profile image - and reads the JSON the server answers with.</summary>
    public async Task<JsonElement> Upload(string path, byte[] data, string contentType, string? token,
        IEnumerable<KeyValuePair<string, string>>? headers = null)
    {
        ByteArrayContent content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        (int status, byte[] answer) = await Send("POST", path, null, content, token, headers).ConfigureAwait(true);
        JsonElement json = default;
        // The bytes are parsed directly, without the string decode Call uses, and an empty answer
        // still counts as {}.
        try { json = JsonDocument.Parse(answer.Length == 0 ? "{}"u8.ToArray() : answer).RootElement.Clone(); }
        catch (JsonException) { /* handled below */ }

        if (status < 200 || status >= 300) throw Error(status, json);
        if (json.ValueKind == JsonValueKind.Undefined) throw new ApiError("Die Antwort des Servers ist kein JSON.", status);
        return json;
    }

    /// <summary>Fetches raw bytes - a profile image.</summary>
    public async Task<byte[]> Bytes(string path, string? token)
    {
        (int status, byte[] data) = await Send("GET", path, null, null, token).ConfigureAwait(true);
        // On success the body is returned as it arrived and never parsed, since it is image data.
        if (status < 200 || status >= 300)
        {
            JsonElement json = default;
            try { json = JsonDocument.Parse(data.Length == 0 ? "{}"u8.ToArray() : data).RootElement.Clone(); }
            catch (JsonException) { /* handled below */ }
            throw Error(status, json);
        }
        return data;
    }

    /// <summary>
    /// The message comes from a string "message" property, otherwise a generic text with the
    /// status: a 502 with an HTML body gives "...(502).". Code comes from a string "error"
    /// property, and the parsed body stays available to callers.
    /// </summary>
    private static ApiError Error(int status, JsonElement json) => new ApiError(
        (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null)
        ?? $"Der Server antwortet nicht wie erwartet ({status}).",
        status,
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null,
        json);

    private async Task<(int Status, byte[] Data)> Send(string method, string path,
        IEnumerable<KeyValuePair<string, string>>? query, HttpContent? content, string? token,
        IEnumerable<KeyValuePair<string, string>>? headers = null)
    {
        string url = new Uri(Endpoint, path.TrimStart('/')).ToString();
        if (query is not null)
        {
            string qs = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            // When the path already carries a query, the pairs are joined with &. An empty
            // sequence adds nothing.
            if (qs.Length > 0) url += (url.Contains('?') ? "&" : "?") + qs;
        }

        using HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.UserAgent.ParseAdd("Tierfamilie-Windows/" + Version);
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // TryAddWithoutValidation accepts values the typed header collection would refuse to
        // parse.
        if (headers is not null) foreach ((string k, string v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        req.Content = content;

        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req).ConfigureAwait(true); }
        catch (TaskCanceledException) { throw new ApiError("Der Server antwortet nicht (Zeitüberschreitung).", 0); }
        catch (HttpRequestException e) { throw new ApiError($"Keine Verbindung zu {Endpoint.Host} ({e.Message}).", 0); }

        // The response is disposed once its body is read, so only the status code and the byte
        // array leave this method.
        using (resp)
        {
            int status = (int)resp.StatusCode;
            byte[] data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
            return (status, data);
        }
    }
}
