/*
 * Talks to an Xtream Codes panel. It builds URLs that carry the username and password as query
 * parameters, or as path segments for streams, and turns the loosely typed JSON or XMLTV answers
 * into the app's records. Every request goes through GetAsync, which throws
 * UnauthorizedAccessException for 401 or 403 and HttpRequestException for other failures. Single
 * answers are parsed by GetJsonAsync, while large lists go through StreamArrayAsync so items are
 * yielded as they are parsed. The static helpers absorb panels that send values as strings, as
 * numbers or as empty strings.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.Services;

/// <summary>
/// Client of the Xtream Codes API: player_api.php for the login, catalogue, series, movie
/// details and short EPG; xmltv.php for the full guide; stream paths for playback.
/// </summary>
public sealed class XtreamClient : IDisposable
{
    // One connection pool for every client; each client only owns its HttpClient.
    private static readonly SocketsHttpHandler Handler = new()
    {
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };
    /// <summary>
    /// Each client's HttpClient reuses the static handler and leaves it undisposed, so Dispose
    /// releases only this client.
    /// </summary>
    private readonly HttpClient _http = new(Handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _server, _username, _password;

    public XtreamClient(PlaylistCredentials credentials)
    {
        _server = credentials.ServerUrl.Trim().TrimEnd('/');
        _username = credentials.Username;
        _password = credentials.Password;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Cyvofen/1.0");
    }

    public async Task VerifyAsync(CancellationToken cancellationToken = default)
    {
        // Calls player_api.php with only the login, which panels answer with user_info; without
        // that object the server is not treated as a panel.
        using var json = await GetJsonAsync(Api(null), cancellationToken);
        var user = Child(json.RootElement, "user_info");
        if (user.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The server did not answer as an Xtream Codes provider.");
        var auth = Child(user, "auth");
        // auth may be JSON true or "1", and Text renders the number 1 as "1" too. Anything else is
        // a refused login, reported with the panel's message when it sends one.
        if (auth.ValueKind != JsonValueKind.True && Text(user, "auth") != "1")
            throw new UnauthorizedAccessException(Text(user, "message") ?? "The provider refused this username and password.");
        // A missing status passes; any other status than Active, in any letter case, is refused.
        if (Text(user, "status") is { } status && !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"The provider reports this account as {status}.");
    }

    public async IAsyncEnumerable<CategoryRecord> StreamCategoriesAsync(CatalogueKind kind, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Any kind other than Live or Movie is treated as series.
        var action = kind switch { CatalogueKind.Live => "get_live_categories", CatalogueKind.Movie => "get_vod_categories", _ => "get_series_categories" };
        // Categories without an id are skipped, the name falls back to the id, and both counts
        // start at zero.
        await foreach (var category in StreamArrayAsync(Api(action), cancellationToken))
            if (Text(category, "category_id") is { } id)
                yield return new CategoryRecord(kind, id, Text(category, "category_name") ?? id, 0, 0);
    }

    public async IAsyncEnumerable<ContentItem> StreamContentAsync(CatalogueKind kind, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var action = kind switch { CatalogueKind.Live => "get_live_streams", CatalogueKind.Movie => "get_vod_streams", _ => "get_series" };
        await foreach (var item in StreamArrayAsync(Api(action), cancellationToken))
        {
            // Series are keyed by series_id and the other kinds by stream_id; an item without its
            // id is skipped.
            if (Text(item, kind == CatalogueKind.Series ? "series_id" : "stream_id") is not { } id) continue;
            // The year comes from year, or else from the first four characters of whichever
            // release date spelling is present; e.g. "2019-05-03" gives "2019".
            var year = Text(item, "year") ?? Year(Text(item, "releaseDate") ?? Text(item, "releasedate") ?? Text(item, "release_date"));
            // Live items always get the ts extension and no subtitle or synopsis; movies take the
            // panel's container extension, and series get none. The subtitle joins genre and year,
            // e.g. "Drama · 2019".
            yield return new ContentItem
            {
                ProviderId = id,
                Kind = kind,
                Title = Text(item, "name") ?? Text(item, "title") ?? id,
                CategoryId = Text(item, "category_id"),
                EpgChannelId = kind == CatalogueKind.Live ? Text(item, "epg_channel_id") : null,
                ArtworkUrl = Text(item, kind == CatalogueKind.Series ? "cover" : "stream_icon"),
                ContainerExtension = kind switch { CatalogueKind.Live => "ts", CatalogueKind.Movie => Text(item, "container_extension"), _ => null },
                Subtitle = kind == CatalogueKind.Live ? null : Join(Text(item, "genre"), year),
                Synopsis = kind == CatalogueKind.Live ? null : Text(item, "plot")
            };
        }
    }

    public async IAsyncEnumerable<Programme> StreamXmlTvAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The guide is read as a stream rather than buffered, so a large XMLTV file is parsed as
        // it arrives.
        using var response = await GetAsync($"{_server}/xmltv.php?{Login()}", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // DTDs are ignored and comments and whitespace are dropped; Async must be set for the
        // awaited reads below.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { Async = true, DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true, IgnoreWhitespace = true });
        await reader.MoveToContentAsync();
        while (!reader.EOF)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Nodes other than programme elements are stepped over one at a time, which moves down
            // into the enclosing elements.
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "programme") { await reader.ReadAsync(); continue; }
            // ReadFromAsync consumes the whole programme element and leaves the reader on the next
            // node, so the loop doesn't read again here.
            var programme = (XElement)await XNode.ReadFromAsync(reader, cancellationToken);
            var channel = (string?)programme.Attribute("channel");
            // Programmes without a channel, or whose start or stop can't be parsed, are dropped.
            if (string.IsNullOrWhiteSpace(channel) || XmlTvTime((string?)programme.Attribute("start")) is not { } start || XmlTvTime((string?)programme.Attribute("stop")) is not { } end) continue;
            var description = programme.Element("desc")?.Value.Trim();
            // An empty description becomes null and a missing title becomes an empty string.
            yield return new Programme(channel.Trim(), programme.Element("title")?.Value.Trim() ?? "", string.IsNullOrEmpty(description) ? null : description, start, end);
        }
    }

    public async Task<List<Programme>> GetShortEpgAsync(string streamId, int limit, CancellationToken cancellationToken)
    {
        // The id is escaped into the query, and limit is passed as given.
        using var json = await GetJsonAsync(Api("get_short_epg", $"&stream_id={Uri.EscapeDataString(streamId)}&limit={limit}"), cancellationToken);
        var listings = Child(json.RootElement, "epg_listings");
        // An answer without an epg_listings array gives an empty list rather than an error.
        if (listings.ValueKind != JsonValueKind.Array) return [];
        var programmes = new List<Programme>();
        foreach (var listing in listings.EnumerateArray())
        {
            // Timestamps are Unix seconds sent as text or as numbers; a listing missing either one
            // is skipped.
            if (Seconds(Text(listing, "start_timestamp")) is not { } start || Seconds(Text(listing, "stop_timestamp")) is not { } end) continue;
            programmes.Add(new Programme(Text(listing, "channel_id") ?? "", Base64(Text(listing, "title")) ?? "", Base64(Text(listing, "description")), start, end));
        }
        return programmes;
    }

    public async Task<List<SeriesEpisode>> GetSeriesEpisodesAsync(string seriesId, CancellationToken cancellationToken)
    {
        using var json = await GetJsonAsync(Api("get_series_info", $"&series_id={Uri.EscapeDataString(seriesId)}"), cancellationToken);
        var episodes = Child(json.RootElement, "episodes");
        // Most panels key the seasons by number; some send an array of season arrays.
        var seasons = episodes.ValueKind switch
        {
            JsonValueKind.Object => episodes.EnumerateObject().Select(season => (Key: season.Name, Value: season.Value)).ToList(),
            JsonValueKind.Array => episodes.EnumerateArray().Select(season => (Key: "", Value: season)).ToList(),
            _ => []
        };
        var result = new List<SeriesEpisode>();
        // Seasons from an array have an empty key, so their number comes only from each episode's
        // season field, or else 0. A season value that is a single object rather than an array is
        // taken as one episode.
        foreach (var (key, value) in seasons)
            foreach (var episode in value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : [value])
            {
                if (Text(episode, "id") is not { } id) continue;
                var info = Child(episode, "info");
                // A missing episode number becomes 0, which also gives the fallback title "Episode
                // 0".
                var number = Number(episode, "episode_num") ?? 0;
                result.Add(new SeriesEpisode
                {
                    SeriesId = seriesId,
                    ProviderId = id,
                    SeasonNumber = Number(episode, "season") ?? (int.TryParse(key, out var season) ? season : 0),
                    EpisodeNumber = number,
                    Title = Text(episode, "title") ?? $"Episode {number}",
                    Plot = Text(info, "plot"),
                    ArtworkUrl = Text(info, "movie_image"),
                    ContainerExtension = Text(episode, "container_extension"),
                    DurationSeconds = Number(info, "duration_secs")
                });
            }
        // Sorts by season, then by episode; OrderBy is stable, so ties keep the panel's order.
        return result.OrderBy(episode => episode.SeasonNumber).ThenBy(episode => episode.EpisodeNumber).ToList();
    }

    public async Task<(string? Plot, string? Duration)?> GetVodInfoAsync(string vodId, CancellationToken cancellationToken)
    {
        using var json = await GetJsonAsync(Api("get_vod_info", $"&vod_id={Uri.EscapeDataString(vodId)}"), cancellationToken);
        var info = Child(json.RootElement, "info");
        // Null means the panel sent no info object; the plot falls back to description.
        if (info.ValueKind != JsonValueKind.Object) return null;
        return (Text(info, "plot") ?? Text(info, "description"), Text(info, "duration"));
    }

    public Uri StreamUri(CatalogueKind kind, string providerId, string? extension)
    {
        // An empty extension defaults to ts for live and mp4 otherwise; a given extension loses
        // any leading dot, e.g. ".mkv" becomes "mkv".
        var ext = string.IsNullOrWhiteSpace(extension) ? kind == CatalogueKind.Live ? "ts" : "mp4" : extension.Trim().TrimStart('.');
        // Username, password and id are each escaped as path segments.
        return new Uri($"{_server}/{kind.ApiName()}/{Uri.EscapeDataString(_username)}/{Uri.EscapeDataString(_password)}/{Uri.EscapeDataString(providerId)}.{ext}");
    }

    public void Dispose() => _http.Dispose();

    private string Login() => $"username={Uri.EscapeDataString(_username)}&password={Uri.EscapeDataString(_password)}";
    /// <summary>
    /// Without an action this is the bare login call that VerifyAsync uses; query must start with
    /// &amp; to be appended.
    /// </summary>
    private string Api(string? action, string query = "") => $"{_server}/player_api.php?{Login()}{(action is null ? "" : "&action=" + action)}{query}";

    private async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken)
    {
        // Completing at the headers lets callers stream the body; on success the caller owns the
        // response and disposes it.
        var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            // A short body that doesn't start with "<" is shown as the panel's own message; e.g. a
            // 403 carrying an HTML page gives "403 Forbidden".
            var answer = body.Length is > 0 and <= 200 && !body.StartsWith('<') ? body : $"{(int)response.StatusCode} {response.ReasonPhrase}";
            throw response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? new UnauthorizedAccessException($"The provider refused the login: {answer}")
                : new HttpRequestException($"The provider answered: {answer}", null, response.StatusCode);
        }
    }

    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await GetAsync(url, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON parse failure is reported as an answer that isn't from a panel, instead of as a
        // JsonException.
        try { return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken); }
        catch (JsonException) { throw new InvalidDataException("The server did not answer as an Xtream Codes provider."); }
    }

    // Lists can hold tens of thousands of entries: read them element by element.
    private async IAsyncEnumerable<JsonElement> StreamArrayAsync(string url, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await GetAsync(url, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Items are deserialized one at a time from a top-level array, and the response stays open
        // until enumeration ends.
        await foreach (var element in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(stream, cancellationToken: cancellationToken))
            yield return element;
    }

    /// <summary>
    /// Returns default, whose ValueKind is Undefined, for a non-object or a missing property, so
    /// chained lookups never throw.
    /// </summary>
    private static JsonElement Child(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    // Panels send numbers and ids as strings or numbers, and empty strings for missing values.
    private static string? Text(JsonElement element, string name) => Child(element, name) switch
    {
        { ValueKind: JsonValueKind.String } value when !string.IsNullOrWhiteSpace(value.GetString()) => value.GetString()!.Trim(),
        { ValueKind: JsonValueKind.Number } value => value.GetRawText(),
        _ => null
    };

    /// <summary>
    /// Parses through double so that "12.0" or 12.5 both work, truncating toward zero; e.g. "3.7"
    /// gives 3.
    /// </summary>
    private static int? Number(JsonElement element, string name) =>
        double.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (int)value : null;

    private static DateTimeOffset? Seconds(string? value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    /// <summary>
    /// Checks only that the first four characters parse as an integer.
    /// </summary>
    private static string? Year(string? date) => date is { Length: >= 4 } && int.TryParse(date[..4], out _) ? date[..4] : null;

    /// <summary>
    /// Blank parts are left out, and null is returned when none remain.
    /// </summary>
    private static string? Join(params string?[] parts) =>
        string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part))) is { Length: > 0 } text ? text : null;

    // get_short_epg sends titles and descriptions base64-encoded.
    private static string? Base64(string? value)
    {
        if (value is null) return null;
        // Base64 text decodes to no more bytes than it has characters, so this buffer is always
        // large enough.
        var buffer = new byte[value.Length];
        // Text that isn't valid base64 is returned as sent.
        return Convert.TryFromBase64String(value, buffer, out var length) ? Encoding.UTF8.GetString(buffer, 0, length).Trim() : value;
    }

    // XMLTV times: "yyyyMMddHHmmss +hhmm"; a missing zone means UTC.
    private static DateTimeOffset? XmlTvTime(string? value)
    {
        // The first 14 characters must match the pattern exactly, or the value gives no time.
        if (value is not { Length: >= 14 } || !DateTime.TryParseExact(value[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        var zone = value[14..].Trim().Replace(":", "");
        // With any colon removed, the zone must be a sign and four digits; e.g. "+0130" gives
        // +1:30 and "-0500" gives -5:00, while any other form counts as UTC.
        var offset = zone.Length == 5 && int.TryParse(zone[1..3], out var hours) && int.TryParse(zone[3..], out var minutes)
            ? new TimeSpan(hours, minutes, 0) * (zone[0] == '-' ? -1 : 1) : TimeSpan.Zero;
        return new DateTimeOffset(time, offset);
    }
}
