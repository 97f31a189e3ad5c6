/*
 * Wraps the attendance server's HTTP API for the tray app, turning each endpoint into a typed
 * call. Write calls (pairing, clock-in/out, heartbeat, idle, recover, replay) all go through
 * PostAsync and SendRawAsync. These report a CallResult whose Outcome is decided by the response
 * status, or by the transport failure. Read calls (today, report, records, schedule, verdicts,
 * profile, settings) send GETs and parse the JSON themselves. They turn any failure into null or
 * an empty collection, and use Accepted to raise DeviceRejected on 401/403. Every request reads
 * the shared base URL and device token set by Configure, or by PairAsync for the base URL only.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNo.Tray;

/// <summary>Raw device-authenticated HTTP calls to the attendance API: JSON POSTs with a device token,
/// success judged by the response status.</summary>
public sealed class CyleNoClient : ICyleNoClient
{
    /// <summary>
    /// One client is shared by all calls. When the 15-second timeout elapses, SendAsync throws
    /// TaskCanceledException even though the caller's token was not cancelled; SendRawAsync reports
    /// that case as "timeout".
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Empty until Configure or PairAsync sets it. Every request URL is this value with a path that
    /// starts with "/" appended to it.
    /// </summary>
    private string _baseUrl = "";
    /// <summary>
    /// While this is null, Authenticate adds no Authorization header, so requests go out
    /// anonymously.
    /// </summary>
    private string? _deviceToken;

    public void Configure(string baseUrl, string? deviceToken)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _deviceToken = deviceToken;
    }

    /// <summary>
    /// Stores only the base URL. The device token comes back in PairingResult and reaches later
    /// calls only if the caller passes it to Configure.
    /// </summary>
    public async Task<(Outcome Outcome, PairingResult? Result, string? Error)> PairAsync(
        string baseUrl, string code, string fingerprint, string label, CancellationToken ct)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        // Sent without a token, because the device has none until this registration succeeds.
        var r = await PostAsync("/devices/register", new { code, fingerprint, label }, authenticate: false, ct);
        if (r.Outcome != Outcome.Ok) return (r.Outcome, null, r.Error);
        try
        {
            // On the Ok path SendRawAsync always supplies the response body, which makes the
            // null-forgiving Body safe to read here.
            var json = JsonDocument.Parse(r.Body!).RootElement;
            var result = new PairingResult(
                json.GetProperty("deviceId").GetGuid(),
                json.GetProperty("employeeId").GetGuid(),
                json.GetProperty("deviceToken").GetString()!);
            return (Outcome.Ok, result, null);
        }
        catch (Exception e)
        {
            // A missing property, a malformed GUID or unparsable JSON turns a successful HTTP
            // exchange into Refused, with the parser's message as the error.
            return (Outcome.Refused, null, e.Message);
        }
    }

    public async Task<(Outcome Outcome, ClockInResult? Result)> ClockInAsync(
        Guid employeeId, Guid? deviceId, Guid clientEventId, CancellationToken ct)
    {
        var r = await PostAsync("/attendance/clock-in",
            new { employeeId, deviceId, source = "Tray", clientEventId }, authenticate: true, ct);
        // Non-Ok outcomes pass through unchanged, so callers can still tell Unreachable apart from
        // Unauthenticated or Refused.
        if (r.Outcome != Outcome.Ok) return (r.Outcome, null);
        try
        {
            var json = JsonDocument.Parse(r.Body!).RootElement;
            // A JSON null status becomes an empty string rather than failing the result.
            return (Outcome.Ok, new ClockInResult(json.GetProperty("sessionId").GetGuid(),
                json.GetProperty("status").GetString() ?? ""));
        }
        catch
        {
            // The server accepted the clock-in, but the answer could not be read — a fault, not a
            // transport failure.
            return (Outcome.Refused, null);
        }
    }

    /// <summary>
    /// localRecordId is always serialized as an explicit JSON null.
    /// </summary>
    public Task<CallResult> ClockOutAsync(Guid employeeId, Guid? deviceId, Guid clientEventId, CancellationToken ct) =>
        PostAsync("/attendance/clock-out",
            new { employeeId, deviceId, localRecordId = (string?)null, clientEventId }, authenticate: true, ct);

    /// <summary>
    /// Returns the raw CallResult; the response body is not parsed.
    /// </summary>
    public Task<CallResult> HeartbeatAsync(Guid sessionId, CancellationToken ct) =>
        PostAsync("/attendance/heartbeat", new { sessionId }, authenticate: true, ct);

    /// <summary>
    /// The idle moment is sent as the supplied timestamp, not the time the request happens to go
    /// out.
    /// </summary>
    public Task<CallResult> IdleStartAsync(Guid sessionId, Guid clientEventId, DateTimeOffset at, CancellationToken ct) =>
        PostAsync("/attendance/idle/start", new { sessionId, clientEventId, at }, authenticate: true, ct);

    public Task<CallResult> IdleEndAsync(Guid sessionId, Guid clientEventId, DateTimeOffset at, CancellationToken ct) =>
        PostAsync("/attendance/idle/end", new { sessionId, clientEventId, at }, authenticate: true, ct);

    /// <summary>
    /// Sends the client-side clock-out time for the given session.
    /// </summary>
    public Task<CallResult> RecoverAsync(Guid sessionId, DateTimeOffset clientClockOutAt, CancellationToken ct) =>
        PostAsync("/attendance/recover", new { sessionId, clientClockOutAt }, authenticate: true, ct);

    /// <summary>
    /// Returns null on any failure: non-success status, bad JSON, a missing property, a transport
    /// error, or cancellation, because the bare catch swallows all of them. On 401/403 Accepted
    /// also raises DeviceRejected.
    /// </summary>
    public async Task<DaySummary?> TodayAsync(Guid employeeId, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/attendance/today/{employeeId}");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            if (!Accepted(response)) return null;
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            return new DaySummary(
                json.GetProperty("date").GetString() ?? "",
                json.GetProperty("timeAtWorkSec").GetInt32(),
                json.GetProperty("awaySec").GetInt32(),
                json.GetProperty("sessionCount").GetInt32());
        }
        catch
        {
            return null;
        }
    }

    public async Task<WorkReport?> ReportAsync(
        Guid employeeId, string from, string to, string bucket, CancellationToken ct)
    {
        try
        {
            // from, to and bucket are inserted into the query string exactly as passed, without
            // URL encoding.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_baseUrl}/attendance/report/{employeeId}?from={from}&to={to}&bucket={bucket}");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            if (!Accepted(response)) return null;
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            var rows = new List<ReportRow>();
            foreach (var row in json.GetProperty("rows").EnumerateArray())
            {
                rows.Add(new ReportRow(
                    row.GetProperty("label").GetString() ?? "",
                    row.GetProperty("from").GetString() ?? "",
                    row.GetProperty("to").GetString() ?? "",
                    row.GetProperty("timeAtWorkSec").GetInt32(),
                    row.GetProperty("realWorkSec").GetInt32(),
                    row.GetProperty("awaySec").GetInt32(),
                    row.GetProperty("idleMeasured").GetBoolean(),
                    row.GetProperty("leaveDays").GetDecimal()));
            }
            // If the server's from/to are JSON null, the values the caller asked for are used
            // instead.
            return new WorkReport(json.GetProperty("from").GetString() ?? from,
                json.GetProperty("to").GetString() ?? to,
                json.GetProperty("standardDaySec").GetInt32(), rows);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every failure yields an empty list, so callers cannot tell an error from a range with no
    /// records.
    /// </summary>
    public async Task<IReadOnlyList<RecordRow>> RecordsAsync(
        Guid employeeId, string from, string to, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_baseUrl}/attendance/export/{employeeId}?from={from}&to={to}");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            if (!Accepted(response)) return Array.Empty<RecordRow>();
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            var rows = new List<RecordRow>();
            foreach (var row in json.GetProperty("rows").EnumerateArray())
            {
                rows.Add(new RecordRow(
                    row.GetProperty("workDate").GetString() ?? "",
                    row.GetProperty("clockIn").GetString() ?? "",
                    row.GetProperty("clockOut").ValueKind == JsonValueKind.Null ? null : row.GetProperty("clockOut").GetString(),
                    row.GetProperty("timeAtWorkSec").GetInt32(),
                    row.GetProperty("realWorkSec").GetInt32(),
                    row.GetProperty("awaySec").GetInt32(),
                    row.GetProperty("idleMeasurable").GetBoolean(),
                    row.GetProperty("recovered").GetBoolean()));
            }
            return rows;
        }
        catch
        {
            return Array.Empty<RecordRow>();
        }
    }

    public async Task<DaySchedule?> ScheduleAsync(Guid employeeId, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/attendance/schedule/{employeeId}");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            if (!Accepted(response)) return null;
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            // Start and end times are read only for a FIXED schedule on a workday; otherwise both
            // are null, while the remaining fields are still read.
            var isFixed = json.GetProperty("scheduleKind").GetString() == "FIXED"
                && json.GetProperty("isWorkday").GetBoolean();
            return new DaySchedule(
                isFixed ? TimeOfDay(json.GetProperty("scheduledStart")) : null,
                isFixed ? TimeOfDay(json.GetProperty("scheduledEnd")) : null,
                json.GetProperty("isFallbackSchedule").GetBoolean(),
                json.GetProperty("lateMinutes").GetInt32(),
                json.GetProperty("earlyLeaveMinutes").GetInt32(),
                json.GetProperty("isPending").GetBoolean());
        }
        catch
        {
            return null;
        }
    }

    public async Task<IReadOnlyDictionary<string, DayVerdict>> VerdictsAsync(
        Guid employeeId, string from, string to, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_baseUrl}/attendance/judgment/{employeeId}?from={from}&to={to}");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            // A rejected response returns a new empty dictionary, so callers never receive null.
            if (!Accepted(response)) return new Dictionary<string, DayVerdict>();
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            var result = new Dictionary<string, DayVerdict>();
            foreach (var row in json.GetProperty("days").EnumerateArray())
            {
                var date = row.GetProperty("date").GetString() ?? "";
                // Rows are keyed by their date string, so a repeated date overwrites the earlier
                // entry, and rows with a null date collect under "".
                result[date] = new DayVerdict(date,
                    row.GetProperty("lateMinutes").GetInt32(),
                    row.GetProperty("earlyLeaveMinutes").GetInt32(),
                    row.GetProperty("isAbsent").GetBoolean());
            }
            return result;
        }
        catch
        {
            return new Dictionary<string, DayVerdict>();
        }
    }

    // "HH:mm" out of a JSON timestamp value; null when the value is missing or too short.
    private static string? TimeOfDay(JsonElement value) =>
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: >= 16 } s ? s[11..16] : null;

    public async Task<EmployeeProfile?> ProfileAsync(Guid employeeId, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/attendance/profile/{employeeId}");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            if (!Accepted(response)) return null;
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            return new EmployeeProfile(
                json.GetProperty("employeeName").GetString() ?? "",
                json.GetProperty("companyName").GetString() ?? "",
                json.GetProperty("orgUnitName").GetString() ?? "",
                json.GetProperty("countryCode").GetString() ?? "",
                json.TryGetProperty("locale", out var locale) ? locale.GetString() ?? "ko" : "ko");
        }
        catch
        {
            return null;
        }
    }

    public async Task<ServerSettings?> SettingsAsync(CancellationToken ct)
    {
        try
        {
            // This endpoint takes no employee id, only the device authentication.
            using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/attendance/settings");
            Authenticate(request);
            using var response = await _http.SendAsync(request, ct);
            if (!Accepted(response)) return null;
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonDocument.Parse(body).RootElement;
            return new ServerSettings(
                json.GetProperty("idleMinutes").GetInt32(),
                json.GetProperty("heartbeatSeconds").GetInt32());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Posts an already-serialized JSON body verbatim to the given path, always with the device
    /// token. The status-to-Outcome mapping is the same as for live calls.
    /// </summary>
    public Task<CallResult> ReplayAsync(string path, string bodyJson, CancellationToken ct) =>
        SendRawAsync(path, bodyJson, authenticate: true, ct);

    /// <summary>
    /// Serializes with default System.Text.Json options, so the JSON property names are exactly the
    /// anonymous-object member names, e.g. employeeId.
    /// </summary>
    private Task<CallResult> PostAsync(string path, object body, bool authenticate, CancellationToken ct) =>
        SendRawAsync(path, JsonSerializer.Serialize(body), authenticate, ct);

    private async Task<CallResult> SendRawAsync(string path, string bodyJson, bool authenticate, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            if (authenticate) Authenticate(request);

            using var response = await _http.SendAsync(request, ct);
            // The body is read before the status is checked, so error responses carry the server's
            // text as both Body and Error.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return new CallResult(Outcome.Ok, body, null);
            // 403 is treated like 401: the station can no longer record.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new CallResult(Outcome.Unauthenticated, body, body);
            // 5xx counts as Unreachable, like a network failure, while any other non-success
            // status, e.g. 400 or 409, is Refused. For example, 503 gives Unreachable and 404
            // gives Refused.
            if ((int)response.StatusCode >= 500)
                return new CallResult(Outcome.Unreachable, body, body);
            return new CallResult(Outcome.Refused, body, body);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates the HttpClient timeout from real cancellation. When the
            // caller's token was cancelled, the exception propagates instead of becoming a result.
            return new CallResult(Outcome.Unreachable, null, "timeout");
        }
        catch (HttpRequestException e)
        {
            // DNS, connection and TLS failures surface as HttpRequestException and map to
            // Unreachable with the exception message.
            return new CallResult(Outcome.Unreachable, null, e.Message);
        }
    }

    /// <summary>Fires when a read call is refused with 401 or 403 — the device binding is no longer
    /// accepted.</summary>
    public event Action? DeviceRejected;

    // Maps a read response to success or, on 401/403, fires DeviceRejected.
    private bool Accepted(HttpResponseMessage response)
    {
        // Only read calls use this. Write calls report 401/403 as Outcome.Unauthenticated and
        // never raise DeviceRejected.
        if (response.IsSuccessStatusCode) return true;
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            DeviceRejected?.Invoke();
        return false;
    }

    private void Authenticate(HttpRequestMessage request)
    {
        // The token goes in the "Device" scheme. TryAddWithoutValidation adds it without parsing
        // the header value.
        if (_deviceToken is not null)
            request.Headers.TryAddWithoutValidation("Authorization", "Device " + _deviceToken);
    }
}
