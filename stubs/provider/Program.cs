// Stand-in for an Xtream Codes provider, for runs and tests.
// Serves player_api.php, xmltv.php, the stream paths and artwork from provider.json, on 127.0.0.1.
// Start: dotnet run --project stubs/provider -- --port 8781   (or PROVIDER_PORT; --port 0 picks a free port)
// Media (two 75 s films with two audio tracks and a subtitle track, PNG artwork) is made with ffmpeg at start.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Xml;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration["port"] ?? builder.Configuration["PROVIDER_PORT"] ?? "8781";
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "provider.json");
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath),
    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true })!;
const int MediaSeconds = 75;
var cache = Path.Combine(Path.GetTempPath(), "cyvofen-provider");
Directory.CreateDirectory(cache);
var started = DateTimeOffset.UtcNow;
var images = Task.Run(MakeImages);
var films = images.ContinueWith(_ => MakeFilms()).Unwrap();

var app = builder.Build();
app.UsePathBase("/xc"); // a server URL with a path (http://127.0.0.1:PORT/xc) is served too
app.UseRouting();
app.Use(async (context, next) =>
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} {context.Request.Query["action"]}".TrimEnd());
    await next();
});

app.MapGet("/player_api.php", async (HttpContext context, string? username, string? password, string? action) =>
{
    if (Find(username, password) is not { } user) return Results.Json(new { user_info = new { auth = 0 } });
    var query = context.Request.Query;
    string? category = query["category_id"];
    if (action is not null && user.DelayMs > 0) await Task.Delay(user.DelayMs, context.RequestAborted);
    var live = user.Catalogue ? data.Live : [];
    var movies = user.Catalogue ? data.Movies : [];
    var series = user.Catalogue ? data.Series : [];
    return action switch
    {
        null or "" => Results.Json(Login(context, user)),
        "get_live_categories" => Results.Json(Categories(user.Catalogue ? data.LiveCategories : [])),
        "get_vod_categories" => Results.Json(Categories(user.Catalogue ? data.VodCategories : [])),
        "get_series_categories" => Results.Json(Categories(user.Catalogue ? data.SeriesCategories : [])),
        "get_live_streams" => Results.Json(live.Where(c => category is null || c.Category == category).Select((c, i) => new
        {
            num = i + 1, name = c.Name, stream_type = "live", stream_id = c.Id, stream_icon = Image(context, c.Logo),
            epg_channel_id = c.Epg, added = Added(c.Id), category_id = c.Category, custom_sid = "", tv_archive = 0,
            direct_source = "", tv_archive_duration = 0
        })),
        "get_vod_streams" => Results.Json(movies.Where(m => category is null || m.Category == category).Select((m, i) => new
        {
            num = i + 1, name = m.Name, stream_type = "movie", stream_id = m.Id, stream_icon = Image(context, m.Poster),
            rating = m.Rating, rating_5based = Math.Round(double.Parse(m.Rating, System.Globalization.CultureInfo.InvariantCulture) / 2, 1),
            added = Added(m.Id), category_id = m.Category, container_extension = m.Ext, custom_sid = "", direct_source = "", year = m.Year.ToString()
        })),
        "get_series" => Results.Json(series.Where(s => category is null || s.Category == category).Select((s, i) => SeriesInfo(context, s, i + 1))),
        "get_series_info" => series.FirstOrDefault(s => s.Id.ToString() == query["series_id"]) is { } show
            ? Results.Json(new
            {
                seasons = show.Seasons.Select((episodes, n) => new { season_number = n + 1, name = $"Season {n + 1}", episode_count = episodes.Length, cover = Image(context, show.Cover) }),
                info = SeriesInfo(context, show, 1),
                episodes = show.Seasons.Select((episodes, n) => (n, episodes)).ToDictionary(p => (p.n + 1).ToString(), p => p.episodes.Select((title, e) => new
                {
                    id = EpisodeId(show, p.n + 1, e + 1).ToString(), episode_num = e + 1, title,
                    container_extension = show.Ext, season = p.n + 1, added = Added(show.Id), custom_sid = "", direct_source = "",
                    info = new { movie_image = Image(context, show.Cover), plot = $"{title}: episode {e + 1} of season {p.n + 1} of {show.Name}.", duration_secs = MediaSeconds, duration = Duration(), rating = show.Rating }
                }))
            })
            : Results.Json(Array.Empty<object>()),
        "get_vod_info" => movies.FirstOrDefault(m => m.Id.ToString() == query["vod_id"]) is { } movie
            ? Results.Json(new
            {
                info = new
                {
                    name = movie.Name, movie_image = Image(context, movie.Poster), plot = movie.Plot, description = movie.Plot, genre = movie.Genre,
                    releasedate = $"{movie.Year}-01-01", rating = movie.Rating, duration_secs = MediaSeconds, duration = Duration()
                },
                movie_data = new { stream_id = movie.Id, name = movie.Name, added = Added(movie.Id), category_id = movie.Category, container_extension = movie.Ext, custom_sid = "", direct_source = "" }
            })
            : Results.Json(Array.Empty<object>()),
        "get_short_epg" => Results.Json(new { epg_listings = ShortEpg(user, query["stream_id"], int.TryParse(query["limit"], out var limit) ? limit : 4) }),
        _ => Results.Json(Array.Empty<object>())
    };
});

app.MapGet("/xmltv.php", async (HttpContext context, string? username, string? password) =>
{
    if (Find(username, password) is not { } user) { context.Response.StatusCode = 401; return; }
    context.Response.ContentType = "application/xml; charset=utf-8";
    await using var xml = XmlWriter.Create(context.Response.Body, new XmlWriterSettings { Async = true, Encoding = new UTF8Encoding(false), Indent = true });
    await xml.WriteStartDocumentAsync();
    await xml.WriteDocTypeAsync("tv", null, "xmltv.dtd", null);
    await xml.WriteStartElementAsync(null, "tv", null);
    await xml.WriteAttributeStringAsync(null, "generator-info-name", null, "Cyvofen provider stand-in");
    var channels = (user.Catalogue ? data.Live : []).Where(c => !string.IsNullOrEmpty(c.Epg)).ToList();
    foreach (var channel in channels)
    {
        await xml.WriteStartElementAsync(null, "channel", null);
        await xml.WriteAttributeStringAsync(null, "id", null, channel.Epg);
        await xml.WriteElementStringAsync(null, "display-name", null, channel.Name);
        await xml.WriteStartElementAsync(null, "icon", null);
        await xml.WriteAttributeStringAsync(null, "src", null, Image(context, channel.Logo));
        await xml.WriteEndElementAsync();
        await xml.WriteEndElementAsync();
    }
    foreach (var channel in channels)
        foreach (var p in Programmes(user, channel))
        {
            await xml.WriteStartElementAsync(null, "programme", null);
            await xml.WriteAttributeStringAsync(null, "start", null, $"{p.Start:yyyyMMddHHmmss} +0000");
            await xml.WriteAttributeStringAsync(null, "stop", null, $"{p.End:yyyyMMddHHmmss} +0000");
            await xml.WriteAttributeStringAsync(null, "channel", null, channel.Epg);
            await xml.WriteElementStringAsync(null, "title", null, p.Title);
            await xml.WriteElementStringAsync(null, "desc", null, p.Description);
            await xml.WriteEndElementAsync();
        }
    await xml.WriteEndElementAsync();
    await xml.WriteEndDocumentAsync();
});

// A live channel: ffmpeg makes an endless MPEG-TS in real time until the client goes away.
app.MapGet("/live/{username}/{password}/{file}", async (HttpContext context, string username, string password, string file) =>
{
    if (Find(username, password) is null) { context.Response.StatusCode = 401; return; }
    if (Split(file) is not (var id, "ts") || data.Live.FirstOrDefault(c => c.Id.ToString() == id) is not { } channel) { context.Response.StatusCode = 404; return; }
    context.Response.ContentType = "video/mp2t";
    using var ffmpeg = Ffmpeg($"-re -f lavfi -i testsrc2=size=480x270:rate=25 -f lavfi -i sine=frequency={300 + channel.Id % 10 * 60}:sample_rate=48000 " +
        "-map 0:v -map 1:a -c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p -g 50 -b:v 500k -c:a aac -b:a 64k " +
        $"-metadata service_name=\"{channel.Name}\" -metadata:s:a:0 language=eng -f mpegts pipe:1", output: true);
    try { await ffmpeg.StandardOutput.BaseStream.CopyToAsync(context.Response.Body, context.RequestAborted); }
    catch (Exception e) when (e is OperationCanceledException or IOException) { }
    finally { if (!ffmpeg.HasExited) ffmpeg.Kill(entireProcessTree: true); }
});

// Films and episodes: the made file for the extension, with range requests so players can seek.
app.MapGet("/{kind:regex(^(movie|series)$)}/{username}/{password}/{file}", async (string kind, string username, string password, string file) =>
{
    if (Find(username, password) is null) return Results.StatusCode(401);
    var (id, ext) = Split(file) ?? ("", "");
    var known = kind == "movie" ? data.Movies.Any(m => m.Id.ToString() == id && m.Ext == ext)
        : data.Series.Any(s => s.Ext == ext && Enumerable.Range(0, s.Seasons.Length).Any(n => Enumerable.Range(1, s.Seasons[n].Length).Any(e => EpisodeId(s, n + 1, e).ToString() == id)));
    if (!known) return Results.NotFound();
    await films;
    return Results.File(Path.Combine(cache, $"film.{ext}"), ext == "mkv" ? "video/x-matroska" : "video/mp4", enableRangeProcessing: true);
});

app.MapGet("/images/{file}", async (string file) =>
{
    await images;
    var path = Path.Combine(cache, Path.GetFileName(file));
    return file.EndsWith(".png") && File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
});

await app.StartAsync();
foreach (var url in app.Urls) Console.WriteLine($"Provider stand-in listening on {url}");
await app.WaitForShutdownAsync();

User? Find(string? username, string? password) => data.Users.FirstOrDefault(u => u.Username == username && u.Password == password);

object Login(HttpContext context, User user) => new
{
    user_info = new
    {
        username = user.Username, password = user.Password, message = "Cyvofen provider stand-in", auth = 1, status = user.Status,
        exp_date = (user.Status == "Active" ? started.AddDays(365) : started.AddDays(-1)).ToUnixTimeSeconds().ToString(),
        is_trial = "0", active_cons = "0", created_at = started.AddDays(-30).ToUnixTimeSeconds().ToString(), max_connections = "1",
        allowed_output_formats = new[] { "ts" }
    },
    server_info = new
    {
        url = context.Request.Host.Host, port = context.Request.Host.Port?.ToString() ?? "80", https_port = "", server_protocol = context.Request.Scheme,
        rtmp_port = "", timezone = "UTC", timestamp_now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), time_now = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss}"
    }
};

static IEnumerable<object> Categories(IEnumerable<Category> categories) =>
    categories.Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0 });

object SeriesInfo(HttpContext context, Show s, int num) => new
{
    num, name = s.Name, series_id = s.Id, cover = Image(context, s.Cover), plot = s.Plot, cast = "", director = "", genre = s.Genre,
    releaseDate = $"{s.Year}-01-01", last_modified = Added(s.Id), rating = s.Rating, backdrop_path = Array.Empty<string>(),
    youtube_trailer = "", episode_run_time = (MediaSeconds / 60).ToString(), category_id = s.Category
};

// Programmes of a channel: 30, 45 or 60 minutes each, from yesterday 00:00 UTC to seven days ahead.
// For a user without a guide the same schedule lies wholly in the past.
IEnumerable<(DateTimeOffset Start, DateTimeOffset End, string Title, string Description)> Programmes(User user, Channel channel)
{
    var today = new DateTimeOffset(DateTimeOffset.UtcNow.UtcDateTime.Date, TimeSpan.Zero);
    var (from, to) = user.Guide ? (today.AddDays(-1), today.AddDays(7)) : (today.AddDays(-5), today.AddDays(-2));
    var index = data.Live.IndexOf(channel);
    for (var (start, k) = (from, 0); start < to; k++)
    {
        var end = start.AddMinutes(new[] { 30, 45, 60 }[(k + index) % 3]);
        var title = channel.Shows[k % channel.Shows.Length];
        yield return (start, end, title, $"{title} on {channel.Name}, {start:dddd HH:mm} UTC.");
        start = end;
    }
}

// get_short_epg takes the stream id (or the channel's XMLTV id) and answers from the current programme on.
IEnumerable<object> ShortEpg(User user, string? streamId, int limit)
{
    var channel = (user.Catalogue ? data.Live : []).FirstOrDefault(c => c.Id.ToString() == streamId || string.Equals(c.Epg, streamId, StringComparison.OrdinalIgnoreCase));
    if (channel is null || string.IsNullOrEmpty(channel.Epg)) return [];
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    return Programmes(user, channel).Where(p => p.End > DateTimeOffset.UtcNow).Take(Math.Max(1, limit)).Select((p, i) => new
    {
        id = $"{channel.Id}{p.Start.ToUnixTimeSeconds()}", epg_id = "1", title = B64(p.Title), lang = "en",
        start = $"{p.Start:yyyy-MM-dd HH:mm:ss}", end = $"{p.End:yyyy-MM-dd HH:mm:ss}", description = B64(p.Description),
        channel_id = channel.Epg, start_timestamp = p.Start.ToUnixTimeSeconds().ToString(), stop_timestamp = p.End.ToUnixTimeSeconds().ToString()
    });
}

string Image(HttpContext context, string name) => $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/images/{name}.png";
string Added(int id) => started.AddHours(-id).ToUnixTimeSeconds().ToString();
static string Duration() => TimeSpan.FromSeconds(MediaSeconds).ToString(@"hh\:mm\:ss");
static int EpisodeId(Show show, int season, int episode) => show.Id * 1000 + season * 100 + episode;
static (string Id, string Ext)? Split(string file) => file.LastIndexOf('.') is > 0 and var dot ? (file[..dot], file[(dot + 1)..]) : null;

static Process Ffmpeg(string arguments, bool output = false)
{
    var start = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -nostdin -y " + arguments) { RedirectStandardOutput = output, UseShellExecute = false };
    return Process.Start(start) ?? throw new InvalidOperationException("ffmpeg did not start.");
}

// Made once per machine; written to a temporary name, then moved, so parallel stand-ins never read half a file.
async Task Make(string name, Func<string, string> arguments)
{
    var path = Path.Combine(cache, name);
    if (File.Exists(path)) return;
    var part = Path.Combine(cache, $"{Environment.ProcessId}-{name}");
    using var ffmpeg = Ffmpeg(arguments(part));
    await ffmpeg.WaitForExitAsync();
    if (ffmpeg.ExitCode != 0) throw new InvalidOperationException($"ffmpeg could not make {name}.");
    File.Move(part, path, overwrite: true);
}

async Task MakeImages()
{
    var names = data.Live.Select(c => (c.Logo, "256x256")).Concat(data.Movies.Select(m => (m.Poster, "300x450"))).Concat(data.Series.Select(s => (s.Cover, "300x450")));
    foreach (var (name, size) in names.Distinct())
    {
        var colour = (uint)name.Aggregate(2166136261, (hash, c) => (hash ^ c) * 16777619) & 0x7f7f7f | 0x303030;
        await Make($"{name}.png", part => $"-f lavfi -i color=c=0x{colour:x6}:s={size} -frames:v 1 -f image2 -c:v png \"{part}\"");
    }
}

async Task MakeFilms()
{
    var subtitles = Path.Combine(cache, "subtitles.srt");
    if (!File.Exists(subtitles))
        File.WriteAllText(subtitles, string.Concat(Enumerable.Range(0, MediaSeconds / 10).Select(i =>
            $"{i + 1}\n{TimeSpan.FromSeconds(i * 10 + 1):hh\\:mm\\:ss},000 --> {TimeSpan.FromSeconds(i * 10 + 6):hh\\:mm\\:ss},000\nEnglish subtitle {i + 1}\n\n")));
    await Make("film.mkv", part =>
        $"-f lavfi -i testsrc2=size=320x180:rate=25:duration={MediaSeconds} -f lavfi -i sine=frequency=440:sample_rate=48000:duration={MediaSeconds} " +
        $"-f lavfi -i sine=frequency=660:sample_rate=48000:duration={MediaSeconds} -i \"{subtitles}\" -map 0:v -map 1:a -map 2:a -map 3:s " +
        "-c:v libx264 -preset veryfast -crf 35 -pix_fmt yuv420p -g 50 -c:a aac -b:a 48k -c:s srt " +
        "-metadata:s:a:0 language=eng -metadata:s:a:0 title=English -metadata:s:a:1 language=fra -metadata:s:a:1 title=Français " +
        $"-metadata:s:s:0 language=eng -metadata:s:s:0 title=English -f matroska \"{part}\"");
    await Make("film.mp4", part => $"-i \"{Path.Combine(cache, "film.mkv")}\" -map 0 -c copy -c:s mov_text -movflags +faststart -f mp4 \"{part}\"");
}

record User(string Username, string Password, string Status = "Active", bool Catalogue = true, bool Guide = true, int DelayMs = 0);
record Category(string Id, string Name);
record Channel(int Id, string Name, string Category, string Epg, string Logo, string[] Shows);
record Movie(int Id, string Name, string Category, string Ext, int Year, string Genre, string Rating, string Poster, string Plot);
record Show(int Id, string Name, string Category, string Ext, int Year, string Genre, string Rating, string Cover, string Plot, string[][] Seasons);
record Data(List<User> Users, List<Category> LiveCategories, List<Channel> Live, List<Category> VodCategories, List<Movie> Movies,
    List<Category> SeriesCategories, List<Show> Series);
