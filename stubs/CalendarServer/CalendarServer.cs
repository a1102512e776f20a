// Stand-in of the Microsoft Graph calendar and Google Calendar servers: a small HTTP server on
// 127.0.0.1 that answers, from a JSON data file a user writes (read again on every request), what
// the plug-ins ask: /v1.0/me/calendarView and /v1.0/me/mailboxSettings of Graph, and
// /calendar/v3/users/me/calendarList, /calendar/v3/calendars/{id}/events and /calendar/v3/colors of
// Google. Only events that overlap the asked range are answered, a page at a time, and a request
// without a bearer token is refused.
//
// Data file: {"graph": {"timeZone": "...", "pageSize": 10, "events": [Graph events, start and end
// as {"dateTime", "timeZone"}]}, "google": {"pageSize": 10, "colors": {"calendar": {"1":
// {"background": "#...", "foreground": "#..."}}}, "calendars": [{"id", "summary", "colorId",
// "backgroundColor", "events": [Google events, start and end as {"dateTime"} or {"date"}]}]}}
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataFile;

    public CalendarServer(int port, string dataFile)
    {
        _dataFile = dataFile;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: CalendarServer PORT DATA.json");
            Environment.Exit(2);
        }
        using var server = new CalendarServer(int.Parse(args[0]), Path.GetFullPath(args[1]));
        Console.WriteLine($"serving {args[1]} on http://127.0.0.1:{args[0]}/ (Graph: /v1.0, Google: /calendar/v3/); Enter stops");
        Console.ReadLine();
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JToken) Answer(HttpListenerRequest request)
    {
        try
        {
            var authorization = request.Headers["Authorization"];
            // Any non-empty bearer token is accepted here, whereas the real Graph and Google
            // servers validate the token and refuse an invalid one.
            if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length)
                return (401, Error("InvalidAuthenticationToken", "Access token is empty."));

            var data = JObject.Parse(File.ReadAllText(_dataFile));
            var path = request.Url!.AbsolutePath;
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            if (path.EndsWith("/v1.0/me/mailboxSettings"))
                return (200, new JObject { ["timeZone"] = data["graph"]!["timeZone"] });
            if (path.EndsWith("/v1.0/me/calendarView"))
                return (200, CalendarView(request, (JObject)data["graph"], query));
            if (path.EndsWith("/calendar/v3/users/me/calendarList"))
                return (200, new JObject { ["kind"] = "calendar#calendarList", ["items"] = new JArray(Calendars(data).Select(c => WithoutEvents(c))) });
            if (path.EndsWith("/calendar/v3/colors"))
                return (200, data["google"]!["colors"]);
            var events = Regex.Match(path, "/calendar/v3/calendars/([^/]+)/events$");
            if (events.Success)
            {
                var id = Uri.UnescapeDataString(events.Groups[1].Value);
                var calendar = Calendars(data).FirstOrDefault(c => (string)c["id"] == id);
                return calendar == null ? (404, Error("notFound", $"No calendar {id}.")) : (200, GoogleEvents((JObject)data["google"], calendar, query));
            }
            return (404, Error("notFound", $"No route {path}."));
        }
        catch (Exception e)
        {
            return (500, Error("serverError", e.Message));
        }
    }

    private static JObject Error(string code, string message) => new() { ["error"] = new JObject { ["code"] = code, ["message"] = message } };

    private static JObject[] Calendars(JObject data) => data["google"]?["calendars"]?.Cast<JObject>().ToArray() ?? [];

    private static JObject WithoutEvents(JObject calendar)
    {
        var copy = (JObject)calendar.DeepClone();
        copy.Remove("events");
        return copy;
    }

    /// <summary>
    /// The Graph events overlapping [startDateTime, endDateTime), their times in the zone that the
    /// Prefer header asks for (else UTC); an all-day event keeps its dates.
    /// </summary>
    private static JObject CalendarView(HttpListenerRequest request, JObject graph, System.Collections.Specialized.NameValueCollection query)
    {
        var from = DateTimeOffset.Parse(query["startDateTime"], CultureInfo.InvariantCulture);
        var to = DateTimeOffset.Parse(query["endDateTime"], CultureInfo.InvariantCulture);
        var zoneName = Regex.Match(request.Headers["Prefer"] ?? "", "outlook.timezone=\"([^\"]+)\"") is { Success: true } m ? m.Groups[1].Value : "UTC";
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneName);
        var matching = ((JArray)graph["events"] ?? []).Cast<JObject>()
            .Where(e => GraphTime(e["start"], zone, (bool?)e["isAllDay"] == true) < to && GraphTime(e["end"], zone, (bool?)e["isAllDay"] == true) > from)
            .OrderBy(e => GraphTime(e["start"], zone, (bool?)e["isAllDay"] == true))
            .ToArray();
        // A $top query is ignored here, while Graph honours it for the page size.
        var (page, next) = Page(matching, (int?)graph["pageSize"], query["$skip"]);
        var answer = new JObject
        {
            ["value"] = new JArray(page.Select(e =>
            {
                var copy = (JObject)e.DeepClone();
                foreach (var key in new[] { "start", "end" })
                {
                    var time = (bool?)e["isAllDay"] == true
                        ? DateTime.Parse((string)e[key]!["dateTime"], CultureInfo.InvariantCulture)
                        : TimeZoneInfo.ConvertTime(GraphTime(e[key], zone, false), zone).DateTime;
                    copy[key] = new JObject { ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = zoneName };
                }
                return copy;
            }))
        };
        if (next != null)
            answer["@odata.nextLink"] = WithQuery(request.Url!, "$skip", next);
        return answer;
    }

    /// <summary>
    /// A Graph time: its dateTime in its own zone; an all-day date is taken in the asked zone.
    /// </summary>
    private static DateTimeOffset GraphTime(JToken time, TimeZoneInfo askedZone, bool isAllDay)
    {
        var local = DateTime.Parse((string)time["dateTime"], CultureInfo.InvariantCulture, DateTimeStyles.None);
        var zone = isAllDay ? askedZone : TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"] ?? "UTC");
        return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone.GetUtcOffset(local));
    }

    /// <summary>
    /// The Google events of a calendar overlapping [timeMin, timeMax); a date-only (all-day) event
    /// counts from midnight UTC.
    /// </summary>
    private static JObject GoogleEvents(JObject google, JObject calendar, System.Collections.Specialized.NameValueCollection query)
    {
        var from = query["timeMin"] == null ? DateTimeOffset.MinValue : DateTimeOffset.Parse(query["timeMin"], CultureInfo.InvariantCulture);
        var to = query["timeMax"] == null ? DateTimeOffset.MaxValue : DateTimeOffset.Parse(query["timeMax"], CultureInfo.InvariantCulture);
        // Events are returned as written, with singleEvents ignored, so recurring events are not
        // expanded into instances as Google does.
        var matching = ((JArray)calendar["events"] ?? []).Cast<JObject>()
            .Where(e => GoogleTime(e["start"]) < to && GoogleTime(e["end"]) > from)
            .OrderBy(e => GoogleTime(e["start"]))
            .ToArray();
        // The maxResults query is ignored here, unlike Google, which honours it. The page tokens
        // here are plain offsets.
        var (page, next) = Page(matching, (int?)google["pageSize"], query["pageToken"]);
        var answer = new JObject { ["kind"] = "calendar#events", ["items"] = new JArray(page.Cast<object>().ToArray()) };
        if (next != null)
            answer["nextPageToken"] = next;
        return answer;
    }

    private static DateTimeOffset GoogleTime(JToken time) =>
        time["dateTime"] != null
            ? DateTimeOffset.Parse((string)time["dateTime"], CultureInfo.InvariantCulture)
            : new DateTimeOffset(DateTime.Parse((string)time["date"], CultureInfo.InvariantCulture), TimeSpan.Zero);

    private static (JObject[] Page, string Next) Page(JObject[] items, int? pageSize, string skip)
    {
        var start = int.Parse(skip ?? "0", CultureInfo.InvariantCulture);
        var size = pageSize ?? 10;
        var page = items.Skip(start).Take(size).ToArray();
        return (page, start + size < items.Length ? (start + size).ToString(CultureInfo.InvariantCulture) : null);
    }

    private static string WithQuery(Uri url, string name, string value)
    {
        var query = HttpUtility.ParseQueryString(url.Query);
        query[name] = value;
        return new UriBuilder(url) { Query = query.ToString() }.Uri.ToString();
    }
}
