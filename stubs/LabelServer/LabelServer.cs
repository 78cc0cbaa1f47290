// Stand-in for the label web application, which can't be had here: its printing API for the print
// agent (the calls Worker makes, Bearer agent key required) and, in place of the web application,
// a few calls without key to queue jobs and watch them. HttpListener, jobs kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs;

public sealed class Job
{
    public int Id { get; set; }
    public string Mode { get; set; } = "";
    public string Status { get; set; } = "queued";
    public string ClaimToken { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string Detail { get; set; } = "";
    public string SpoolId { get; set; } = "";
    public string Payload { get; set; } = "";
}

public sealed class LabelServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly string key;
    public readonly List<Job> Jobs = new();
    public JsonElement? Heartbeat { get; private set; }

    public LabelServer(string prefix, string key)
    {
        this.key = key;
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        var key = args.Length > 1 ? args[1] : NewKey();
        using var server = new LabelServer(prefix, key);
        Console.WriteLine("Label server stand-in on " + prefix + "\nAgent key: " + key);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>A key of the form the agent accepts: pa_&lt;n&gt;_&lt;24 hex&gt;_&lt;48 of A-Za-z0-9_-&gt;.</summary>
    public static string NewKey()
    {
        var bytes = new byte[48];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return "pa_" + (1 + bytes[0] % 999) + "_" + BitConverter.ToString(bytes, 1, 12).Replace("-", "").ToLowerInvariant() + "_" + Convert.ToBase64String(bytes, 12, 36).Replace('+', '-').Replace('/', '_');
    }

    public Job Queue(string payload)
    {
        lock (Jobs)
        {
            var job = new Job { Id = Jobs.Count + 1, Mode = JsonDocument.Parse(payload).RootElement.GetProperty("mode").GetString()!, Payload = payload };
            Jobs.Add(job);
            return job;
        }
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            int code;
            object answer;
            try { lock (Jobs) (code, answer) = Handle(context.Request); }
            catch (Exception e) { (code, answer) = (400, new { error = e.Message }); }
            var bytes = Encoding.UTF8.GetBytes(answer as string ?? JsonSerializer.Serialize(answer));
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    // Request bodies are read case-insensitively: Worker's ack sends ClaimToken.
    static string Field(JsonElement body, string name) =>
        body.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";

    (int, object) Handle(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "GET" && path == "") return (200, new { jobs = Jobs.Select(j => new { j.Id, j.Mode, j.Status, j.Detail, j.SpoolId }), heartbeat = Heartbeat });
        const string api = "/api/v1/printing/";
        if (request.HttpMethod != "POST" || !path.StartsWith(api)) return (404, new { error = "not found" });
        path = path.Substring(api.Length);
        string text;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
        var body = JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone();
        var match = Regex.Match(path, @"^(agent/)?jobs/(\d+)/(\w+)$");
        var job = match.Success ? Jobs.FirstOrDefault(j => j.Id == int.Parse(match.Groups[2].Value)) : null;
        if (match.Success && job is null) return (404, new { error = "no such job" });
        var verb = match.Groups[3].Value;
        if (!path.StartsWith("agent/"))
        {
            if (path == "jobs") return (200, new { id = Queue(text).Id });
            if (job is null || (verb != "requeue" && verb != "cancel")) return (404, new { error = "not found" });
            job.Status = verb == "cancel" ? "cancelled" : "queued";
            if (verb == "requeue") job.ClaimToken = job.InstanceId = "";
            return (200, new { job.Id, job.Status });
        }
        if (request.Headers["Authorization"] != "Bearer " + key) return (401, new { error = "unauthorized" });
        switch (job is null ? path : verb)
        {
            case "agent/heartbeat":
                Heartbeat = body;
                return (200, new { });
            case "agent/claim":
                var instance = Field(body, "instanceId");
                var held = Jobs.FirstOrDefault(j => j.InstanceId == instance && (j.Status == "claimed" || j.Status == "printing"));
                if (held is null && (held = Jobs.FirstOrDefault(j => j.Status == "queued")) is not null)
                {
                    held.Status = "claimed";
                    held.ClaimToken = Guid.NewGuid().ToString("N");
                    held.InstanceId = instance;
                }
                return (200, held is null ? new { job = (object?)null } : new { job = (object?)new { id = held.Id, status = held.Status }, claimToken = held.ClaimToken });
            case "agent/test":
                var tspl = "SIZE 58 mm,40 mm\r\nGAP 2 mm,0 mm\r\nCLS\r\nTEXT 24,24,\"3\",0,1,1,\"Print agent test\"\r\nQRCODE 24,72,L,5,A,0,\"" + Field(body, "requestId") + "\"\r\nPRINT 1\r\n";
                return (200, new { jobId = Queue(JsonSerializer.Serialize(new { mode = "tspl", raw = Convert.ToBase64String(Encoding.ASCII.GetBytes(tspl)) })).Id });
            case "state":
                return (200, new { status = job!.Status, claimToken = job.ClaimToken });
        }
        if (job is null) return (404, new { error = "not found" });
        if (job.ClaimToken == "" || Field(body, "claimToken") != job.ClaimToken) return (409, new { error = "not the current claim" });
        switch (verb)
        {
            case "images":
                return (200, job.Payload);
            case "begin":
                if (job.Status != "claimed" && job.Status != "printing") return (409, new { error = "job is " + job.Status });
                job.Status = "printing";
                return (200, new { });
            case "ack":
                var status = Field(body, "status");
                if (status != "done" && status != "error" && status != "uncertain") return (400, new { error = "unknown status " + status });
                job.Status = status;
                job.Detail = Field(body, "detail");
                job.SpoolId = Field(body, "spool_id");
                return (200, new { });
        }
        return (404, new { error = "not found" });
    }

    public void Dispose() => listener.Close();
}
