// STAND-IN: the attendance API server and its web portal, which cannot be had here.
// A small working replacement on loopback, holding everything in memory: the API (default
// 127.0.0.1:5249) answers the tray's calls from what was recorded; the portal (default
// 127.0.0.1:3000) issues pairing codes and lets a person end a session, revoke a device, add a
// notification and publish a release. Options (all optional):
//   --api-port N --portal-port N --idle-minutes N --heartbeat-seconds N
//   --name S --company S --unit S --country S --locale ko|en
//   --company-hours 09:00-18:00/12345 (start-end/weekdays, 0 = Sunday) | none
//   --release-version V --release-file PATH [--release-wrong-hash]
//   --data FILE (keeps devices, sessions and notifications across a restart of the stand-in)
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var options = args.Select((arg, i) => (arg, i)).Where(p => p.arg.StartsWith("--"))
    .ToDictionary(p => p.arg[2..], p => p.i + 1 < args.Length && !args[p.i + 1].StartsWith("--") ? args[p.i + 1] : "true");
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

var world = new World(Option("data", ""),
    new Employee(Guid.NewGuid(), Option("name", "Kim Minji"), Option("company", "Cyle Co."), Option("unit", "Development"),
        Option("country", "KR"), Option("locale", "ko")),
    int.Parse(Option("idle-minutes", "5")), int.Parse(Option("heartbeat-seconds", "30")),
    Hours.Parse(Option("company-hours", "09:00-18:00/12345")));
if (options.ContainsKey("release-file"))
    world.Publish(Option("release-version", "99.0.0"), Path.GetFileName(Option("release-file", "")),
        File.ReadAllBytes(Option("release-file", "")), options.ContainsKey("release-wrong-hash"));

var apiPort = Option("api-port", "5249");
var portalPort = Option("portal-port", "3000");
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{apiPort}", $"http://127.0.0.1:{portalPort}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var api = app.MapGroup("").RequireHost($"*:{apiPort}");
var portal = app.MapGroup("").RequireHost($"*:{portalPort}");

// --- API -----------------------------------------------------------------------------------

api.MapPost("/devices/register", (PairBody body) => world.Register(body.Code ?? "", body.Fingerprint ?? "", body.Label ?? ""));

api.MapPost("/attendance/clock-in", (HttpContext http, ClockBody body) =>
    world.Authorized(http, device => world.ClockIn(device, body)));
api.MapPost("/attendance/clock-out", (HttpContext http, ClockBody body) =>
    world.Authorized(http, device => world.ClockOut(device, body)));
api.MapPost("/attendance/heartbeat", (HttpContext http, SessionBody body) =>
    world.Authorized(http, device => world.Heartbeat(device, body)));
api.MapPost("/attendance/idle/start", (HttpContext http, SessionBody body) =>
    world.Authorized(http, device => world.Idle(device, body, start: true)));
api.MapPost("/attendance/idle/end", (HttpContext http, SessionBody body) =>
    world.Authorized(http, device => world.Idle(device, body, start: false)));
api.MapPost("/attendance/recover", (HttpContext http, SessionBody body) =>
    world.Authorized(http, device => world.Recover(device, body)));

api.MapGet("/attendance/today/{employeeId:guid}", (HttpContext http, Guid employeeId) =>
    world.Authorized(http, _ => world.Today()));
api.MapGet("/attendance/report/{employeeId:guid}", (HttpContext http, Guid employeeId, string from, string to, string bucket) =>
    world.Authorized(http, _ => world.Report(Day(from), Day(to), bucket)));
api.MapGet("/attendance/export/{employeeId:guid}", (HttpContext http, Guid employeeId, string from, string to) =>
    world.Authorized(http, _ => world.Export(Day(from), Day(to))));
api.MapGet("/attendance/schedule/{employeeId:guid}", (HttpContext http, Guid employeeId) =>
    world.Authorized(http, _ => world.Schedule()));
api.MapGet("/attendance/judgment/{employeeId:guid}", (HttpContext http, Guid employeeId, string from, string to) =>
    world.Authorized(http, _ => world.Judgment(Day(from), Day(to))));
api.MapGet("/attendance/profile/{employeeId:guid}", (HttpContext http, Guid employeeId) =>
    world.Authorized(http, _ => Results.Json(new
    {
        employeeName = world.Employee.Name, companyName = world.Employee.Company, orgUnitName = world.Employee.Unit,
        countryCode = world.Employee.Country, locale = world.Employee.Locale,
    })));
api.MapGet("/attendance/settings", (HttpContext http) =>
    world.Authorized(http, _ => Results.Json(new { idleMinutes = world.IdleMinutes, heartbeatSeconds = world.HeartbeatSeconds })));

api.MapGet("/releases/latest", () => world.Release is { } r
    ? Results.Json(new { version = r.Version, fileName = r.FileName, url = "/releases/files/" + r.FileName, sha256 = r.Sha256 })
    : Results.NotFound());
api.MapGet("/releases/files/{name}", (string name) => world.Release is { } r && r.FileName == name
    ? Results.File(r.Bytes, "application/octet-stream", r.FileName)
    : Results.NotFound());

// --- portal --------------------------------------------------------------------------------

portal.MapGet("/devices", () => Results.Content(world.DevicesPage(), "text/html; charset=utf-8"));
portal.MapPost("/devices/{id:guid}/revoke", (Guid id) => world.Act(() => world.Revoke(id)));
portal.MapPost("/sessions/{id:guid}/end", (Guid id) => world.Act(() => world.EndSession(id)));
portal.MapPost("/notifications", () => world.Act(() => world.Unread++));
portal.MapPost("/notifications/read", () => world.Act(() => world.Unread = 0));
portal.MapPost("/releases", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file is null) return Results.BadRequest("a release needs a file");
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    return world.Act(() => world.Publish(form["version"].ToString(), Path.GetFileName(file.FileName), bytes.ToArray(),
        form.ContainsKey("wrongHash")));
}).DisableAntiforgery();
portal.MapGet("/{*path}", (string? path) => Results.Content(World.Page("/" + path,
    $"<p>Portal page <code>/{WebUtility.HtmlEncode(path)}</code>.</p><p><a href=\"/devices\">Devices</a></p>"),
    "text/html; charset=utf-8"));

app.Run();

static DateOnly Day(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

record PairBody(string? Code, string? Fingerprint, string? Label);

/// <summary>A clock-in or clock-out; a replayed one carries the time it was pressed.</summary>
record ClockBody(Guid EmployeeId, Guid? DeviceId, Guid ClientEventId, DateTimeOffset? OccurredAt);

/// <summary>Heartbeat, idle and recover bodies; a replayed idle event says OccurredAt instead of At.</summary>
record SessionBody(Guid SessionId, Guid? ClientEventId, DateTimeOffset? At, DateTimeOffset? OccurredAt, DateTimeOffset? ClientClockOutAt);

record Employee(Guid Id, string Name, string Company, string Unit, string Country, string Locale);

record Release(string Version, string FileName, byte[] Bytes, string Sha256);

sealed class Device
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Token { get; init; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    public required string Label { get; init; }
    public required string Fingerprint { get; init; }
    public bool Revoked { get; set; }
}

sealed class Session
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid DeviceId { get; init; }
    public required DateTimeOffset Start { get; init; }
    public DateTimeOffset? End { get; set; }
    public bool Recovered { get; set; }
    public DateTimeOffset? LastBeat { get; set; }
    public List<(DateTimeOffset Start, DateTimeOffset? End)> Away { get; init; } = [];
    public DateOnly WorkDate => DateOnly.FromDateTime(Start.LocalDateTime);

    public int AtWorkSec(DateTimeOffset now) => (int)((End ?? now) - Start).TotalSeconds;

    public int AwaySec(DateTimeOffset now) =>
        (int)Away.Sum(a => Math.Max(0, ((a.End ?? End ?? now) - a.Start).TotalSeconds));

    public void CloseAt(DateTimeOffset at)
    {
        End = at;
        var open = Away.FindIndex(a => a.End is null);
        if (open >= 0) Away[open] = (Away[open].Start, at);
    }
}

/// <summary>Company hours: FIXED start and end on the given weekdays; null when none are set.</summary>
record Hours(TimeOnly Start, TimeOnly End, string Weekdays)
{
    public static Hours? Parse(string text)
    {
        if (text == "none") return null;
        var parts = text.Split('/', '-');
        return new Hours(TimeOnly.Parse(parts[0]), TimeOnly.Parse(parts[1]), parts.Length > 2 ? parts[2] : "12345");
    }

    public bool IsWorkday(DateOnly day) => Weekdays.Contains(((int)day.DayOfWeek).ToString());
}

/// <summary>What --data keeps across a restart.</summary>
record Snapshot(Employee Employee, List<Device> Devices, List<Session> Sessions, Dictionary<Guid, Guid> Events, int Unread);

sealed class World
{
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private readonly object _gate = new();
    private readonly string _dataPath;
    private readonly Hours? _hours;
    private readonly Dictionary<string, DateTimeOffset> _codes = [];
    private readonly List<Device> _devices = [];
    private readonly List<Session> _sessions = [];
    /// <summary>Each clock event's clientEventId and the session it opened or closed.</summary>
    private readonly Dictionary<Guid, Session> _events = [];

    public World(string dataPath, Employee employee, int idleMinutes, int heartbeatSeconds, Hours? hours)
    {
        (_dataPath, Employee, IdleMinutes, HeartbeatSeconds, _hours) = (dataPath, employee, idleMinutes, heartbeatSeconds, hours);
        if (dataPath.Length == 0 || !File.Exists(dataPath)) return;
        var saved = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(dataPath), Json)!;
        Employee = employee with { Id = saved.Employee.Id };
        _devices.AddRange(saved.Devices);
        _sessions.AddRange(saved.Sessions);
        foreach (var (eventId, sessionId) in saved.Events) _events[eventId] = _sessions.First(s => s.Id == sessionId);
        Unread = saved.Unread;
    }

    public Employee Employee { get; }
    public int IdleMinutes { get; }
    public int HeartbeatSeconds { get; }
    public int Unread { get; set; }

    private void Keep()
    {
        if (_dataPath.Length == 0) return;
        File.WriteAllText(_dataPath, JsonSerializer.Serialize(
            new Snapshot(Employee, _devices, _sessions, _events.ToDictionary(e => e.Key, e => e.Value.Id), Unread), Json));
    }
    public Release? Release { get; private set; }

    private static DateTimeOffset Now => DateTimeOffset.Now;
    private static DateOnly TodayDate => DateOnly.FromDateTime(DateTime.Now);
    private static string Text(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public IResult Authorized(HttpContext http, Func<Device, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            var device = header.StartsWith("Device ")
                ? _devices.FirstOrDefault(d => d.Token == header["Device ".Length..] && !d.Revoked)
                : null;
            if (device is null) return Results.Text("unknown or revoked device", statusCode: 401);
            var result = handle(device);
            Keep();
            return result;
        }
    }

    public IResult Act(Action action)
    {
        lock (_gate)
        {
            action();
            Keep();
        }

        return Results.Redirect("/devices");
    }

    public IResult Register(string code, string fingerprint, string label)
    {
        lock (_gate)
        {
            if (!_codes.Remove(code, out var expires) || expires < Now)
                return Results.Text("invalid or expired code", statusCode: 400);
            var device = new Device { Label = label, Fingerprint = fingerprint };
            _devices.Add(device);
            Keep();
            return Results.Json(new { deviceId = device.Id, employeeId = Employee.Id, deviceToken = device.Token });
        }
    }

    private Session? OpenSession => _sessions.LastOrDefault(s => s.End is null);

    public IResult ClockIn(Device device, ClockBody body)
    {
        if (body.EmployeeId != Employee.Id) return Results.Text("not this device's employee", statusCode: 400);
        if (_events.TryGetValue(body.ClientEventId, out var seen))
            return Results.Json(new { sessionId = seen.End is null ? seen.Id : (Guid?)null, status = seen.End is null ? "open" : "closed" });
        if (OpenSession is not null) return Results.Text("already clocked in", statusCode: 409);
        var session = new Session { DeviceId = device.Id, Start = body.OccurredAt ?? Now };
        _sessions.Add(session);
        _events[body.ClientEventId] = session;
        return Results.Json(new { sessionId = session.Id, status = "open" });
    }

    public IResult ClockOut(Device device, ClockBody body)
    {
        if (body.EmployeeId != Employee.Id) return Results.Text("not this device's employee", statusCode: 400);
        if (_events.TryGetValue(body.ClientEventId, out var seen)) return Results.Json(new { sessionId = seen.Id, status = "closed" });
        if (OpenSession is not { } session) return Results.Text("no open session", statusCode: 409);
        session.CloseAt(body.OccurredAt ?? Now);
        _events[body.ClientEventId] = session;
        return Results.Json(new { sessionId = session.Id, status = "closed" });
    }

    private Session? Open(Guid sessionId) => _sessions.FirstOrDefault(s => s.Id == sessionId && s.End is null);

    public IResult Heartbeat(Device device, SessionBody body)
    {
        if (Open(body.SessionId) is not { } session) return Results.Text("session is not open", statusCode: 409);
        session.LastBeat = Now;
        return Results.Json(new { unread = Unread });
    }

    public IResult Idle(Device device, SessionBody body, bool start)
    {
        if (Open(body.SessionId) is not { } session) return Results.Text("session is not open", statusCode: 409);
        var at = body.At ?? body.OccurredAt ?? Now;
        var open = session.Away.FindIndex(a => a.End is null);
        if (start && open < 0) session.Away.Add((at, null));
        if (!start && open >= 0) session.Away[open] = (session.Away[open].Start, at);
        return Results.Json(new { sessionId = session.Id, away = start });
    }

    public IResult Recover(Device device, SessionBody body)
    {
        if (Open(body.SessionId) is not { } session) return Results.Text("session is not open", statusCode: 409);
        session.CloseAt(body.ClientClockOutAt ?? session.LastBeat ?? Now);
        session.Recovered = true;
        return Results.Json(new { sessionId = session.Id, status = "recovered" });
    }

    private List<Session> Between(DateOnly from, DateOnly to) =>
        _sessions.Where(s => s.WorkDate >= from && s.WorkDate <= to).OrderBy(s => s.Start).ToList();

    public IResult Today()
    {
        var today = Between(TodayDate, TodayDate);
        return Results.Json(new
        {
            date = Text(TodayDate), timeAtWorkSec = today.Sum(s => s.AtWorkSec(Now)),
            awaySec = today.Sum(s => s.AwaySec(Now)), sessionCount = today.Count,
        });
    }

    public IResult Report(DateOnly from, DateOnly to, string bucket)
    {
        var rows = new List<object>();
        for (var start = BucketStart(from, bucket); start <= to;)
        {
            var next = bucket switch
            {
                "week" => start.AddDays(7), "month" => start.AddMonths(1), "year" => start.AddYears(1), _ => start.AddDays(1),
            };
            var (rowFrom, rowTo) = (start < from ? from : start, next.AddDays(-1) > to ? to : next.AddDays(-1));
            var sessions = Between(rowFrom, rowTo);
            var atWork = sessions.Sum(s => s.AtWorkSec(Now));
            var away = sessions.Sum(s => s.AwaySec(Now));
            rows.Add(new
            {
                label = bucket switch
                {
                    "week" => start.ToString("MM-dd", CultureInfo.InvariantCulture) + "~",
                    "month" => start.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    "year" => start.ToString("yyyy", CultureInfo.InvariantCulture),
                    _ => start.ToString("MM-dd", CultureInfo.InvariantCulture),
                },
                from = Text(rowFrom), to = Text(rowTo), timeAtWorkSec = atWork, realWorkSec = atWork - away, awaySec = away,
                idleMeasured = true, leaveDays = 0m,
            });
            start = next;
        }

        return Results.Json(new { from = Text(from), to = Text(to), standardDaySec = 8 * 3600, rows });
    }

    private static DateOnly BucketStart(DateOnly day, string bucket) => bucket switch
    {
        "week" => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)),
        "month" => new DateOnly(day.Year, day.Month, 1),
        "year" => new DateOnly(day.Year, 1, 1),
        _ => day,
    };

    public IResult Export(DateOnly from, DateOnly to) => Results.Json(new
    {
        rows = Between(from, to).Select(s => new
        {
            workDate = Text(s.WorkDate), clockIn = s.Start.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
            clockOut = s.End?.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
            timeAtWorkSec = s.AtWorkSec(Now), realWorkSec = s.AtWorkSec(Now) - s.AwaySec(Now), awaySec = s.AwaySec(Now),
            idleMeasurable = true, recovered = s.Recovered,
        }),
    });

    /// <summary>Late against the day's first clock-in, early leave against its last clock-out.</summary>
    private (int Late, int Early, bool Pending) Judge(DateOnly day)
    {
        var sessions = Between(day, day);
        if (_hours is null || sessions.Count == 0) return (0, 0, day >= TodayDate);
        var start = day.ToDateTime(_hours.Start);
        var end = day.ToDateTime(_hours.End);
        var pending = sessions.Any(s => s.End is null) || (day == TodayDate && DateTime.Now < end);
        var late = (int)Math.Max(0, (sessions[0].Start.LocalDateTime - start).TotalMinutes);
        var early = pending ? 0 : (int)Math.Max(0, (end - sessions.Max(s => s.End!.Value).LocalDateTime).TotalMinutes);
        return (late, early, pending);
    }

    public IResult Schedule()
    {
        var today = TodayDate;
        var (late, early, pending) = Judge(today);
        return Results.Json(new
        {
            scheduleKind = _hours is null ? "NONE" : "FIXED",
            isWorkday = _hours?.IsWorkday(today) ?? today.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            scheduledStart = _hours is null ? null : today.ToDateTime(_hours.Start).ToString("s", CultureInfo.InvariantCulture),
            scheduledEnd = _hours is null ? null : today.ToDateTime(_hours.End).ToString("s", CultureInfo.InvariantCulture),
            isFallbackSchedule = _hours is null, lateMinutes = late, earlyLeaveMinutes = early, isPending = pending,
        });
    }

    public IResult Judgment(DateOnly from, DateOnly to)
    {
        var days = new List<object>();
        for (var day = from; _hours is not null && day <= to && day <= TodayDate; day = day.AddDays(1))
        {
            if (!_hours.IsWorkday(day)) continue;
            var (late, early, _) = Judge(day);
            days.Add(new
            {
                date = Text(day), lateMinutes = late, earlyLeaveMinutes = early,
                isAbsent = day < TodayDate && Between(day, day).Count == 0,
            });
        }

        return Results.Json(new { days });
    }

    public void Revoke(Guid deviceId) => _devices.Where(d => d.Id == deviceId).ToList().ForEach(d => d.Revoked = true);

    public void EndSession(Guid sessionId) => _sessions.FirstOrDefault(s => s.Id == sessionId && s.End is null)?.CloseAt(Now);

    public void Publish(string version, string fileName, byte[] bytes, bool wrongHash)
    {
        var hash = Convert.ToHexString(SHA256.HashData(wrongHash ? [.. bytes, 0] : bytes)).ToLowerInvariant();
        Release = new Release(version, fileName, bytes, hash);
    }

    /// <summary>Opening the devices page issues a new pairing code, valid for 10 minutes.</summary>
    public string DevicesPage()
    {
        lock (_gate)
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
            _codes[code] = Now.AddMinutes(10);
            var html = new StringBuilder();
            html.Append($"<p>Connection code: <b id=\"code\">{code}</b> (valid for 10 minutes)</p>");
            html.Append($"<p>{WebUtility.HtmlEncode(Employee.Name)} · {WebUtility.HtmlEncode(Employee.Company)} · unread {Unread} ");
            html.Append("<form method=\"post\" action=\"/notifications\" style=\"display:inline\"><button>Add a notification</button></form> ");
            html.Append("<form method=\"post\" action=\"/notifications/read\" style=\"display:inline\"><button>Mark all read</button></form></p>");
            html.Append("<h2>Devices</h2><ul>");
            foreach (var d in _devices)
                html.Append($"<li>{WebUtility.HtmlEncode(d.Label)} <code>{d.Id}</code> {(d.Revoked ? "revoked" : $"<form method=\"post\" action=\"/devices/{d.Id}/revoke\" style=\"display:inline\"><button>Revoke</button></form>")}</li>");
            html.Append("</ul><h2>Sessions</h2><ul>");
            foreach (var s in _sessions)
                html.Append($"<li><code>{s.Id}</code> {s.Start.ToLocalTime():yyyy-MM-dd HH:mm:ss} – {(s.End is { } end ? end.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : $"open <form method=\"post\" action=\"/sessions/{s.Id}/end\" style=\"display:inline\"><button>End</button></form>")}" +
                    $" away {string.Join(", ", s.Away.Select(a => $"{a.Start.ToLocalTime():HH:mm:ss}–{a.End?.ToLocalTime().ToString("HH:mm:ss") ?? "open"}"))}{(s.Recovered ? " recovered" : "")}</li>");
            html.Append("</ul><h2>Release</h2>");
            html.Append(Release is { } r ? $"<p>{r.Version} {WebUtility.HtmlEncode(r.FileName)} sha256 {r.Sha256}</p>" : "<p>none</p>");
            html.Append("<form method=\"post\" action=\"/releases\" enctype=\"multipart/form-data\">Version <input name=\"version\"> " +
                "<input type=\"file\" name=\"file\"> <label><input type=\"checkbox\" name=\"wrongHash\"> wrong hash</label> <button>Publish</button></form>");
            return Page("Devices", html.ToString());
        }
    }

    public static string Page(string title, string body) =>
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>";
}
