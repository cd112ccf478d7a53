// Stand-in for the vendor's remote API (Elrolix APM), for local runs and tests.
//
// Start: dotnet run --project stubs/ApiServer -- --port 5099 --dir /tmp/api [--max-bulk-bytes N]
// Listens on http://127.0.0.1:<port>; point the agent at it with Elrolix_ApiEndpoint=http://127.0.0.1:<port>
// (and the metadata host settings at 127.0.0.1:<port>).
//
// Folder layout (<dir>):
//   requests/<seq>-<METHOD>-<path>.bin   body of each request received (seq is 6 digits, path with
//   requests/<seq>-<METHOD>-<path>.json  non [A-Za-z0-9._-] characters as '_'); the .json holds
//                                        seq, time, method, path, query, headers and body length.
//   apikeys.txt          optional: one API key a line; when present other keys get 403 (a blank key always does)
//   messages.json        pending agent messages, a JSON array of {Id, ApplicationApiKey, MessageType,
//                        MessageData}; served on every poll until the agent acknowledges a message
//                        (PUT with its Id), which removes it from the file
//   settings/<apikey>.json  body answered to POST /agent/settings for that x-apikey, as is
//   settings.json        body answered to POST /agent/settings for any other key, as is
//   azure-metadata.json  body answered to GET /metadata/instance
//   aws-metadata/<path>  file answered to GET /2016-09-02/meta-data/<path>; a folder answers its entry
//                        names one a line (sub-folders with a trailing '/')
//
// Routes:
//   POST /traces/bulk                        200 empty; 413 above --max-bulk-bytes
//   POST /agent/messages                     messages.json, else []
//   PUT  /agent/messages                     removes the message with the body's Id from messages.json, echoes the body
//   POST /agent/settings                     settings/<apikey>.json, else settings.json, else {"ApplicationSettings":{},"CustomSettings":null}
//   POST /traces/diagnostics-upload-request  {"UploadUrl":"http://127.0.0.1:<port>/uploads/<Key>","ApplicationId":<n>}
//                                            (n numbers the API keys in the order first seen)
//   PUT  /uploads/<key>                      200 empty (the upload is in requests/)
//   GET  /metadata/instance, /2016-09-02/meta-data/...  from the files above, else 404
//   anything else                            404
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
var port = int.Parse(builder.Configuration["port"] ?? throw new ArgumentException("--port is required"));
var dir = Path.GetFullPath(builder.Configuration["dir"] ?? throw new ArgumentException("--dir is required"));
var maxBulkBytes = long.Parse(builder.Configuration["max-bulk-bytes"] ?? long.MaxValue.ToString());
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();

var requestsDir = Directory.CreateDirectory(Path.Combine(dir, "requests")).FullName;
var seq = Directory.GetFiles(requestsDir, "*.json").Length;
var applicationIds = new ConcurrentDictionary<string, long>();
var messagesLock = new object();
string Sanitise(string s) => Regex.Replace(s, "[^A-Za-z0-9._-]+", "_").Trim('_');
string? ReadFile(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

app.Run(async ctx =>
{
    var req = ctx.Request;
    var path = req.Path.Value ?? "/";
    using var buffer = new MemoryStream();
    await req.Body.CopyToAsync(buffer);
    var body = buffer.ToArray();
    var apiKey = req.Headers["x-apikey"].ToString().Trim();

    var n = Interlocked.Increment(ref seq);
    var name = Path.Combine(requestsDir, $"{n:D6}-{req.Method}-{Sanitise(path)}");
    await File.WriteAllBytesAsync(name + ".bin", body);
    await File.WriteAllTextAsync(name + ".json", JsonSerializer.Serialize(new
    {
        Seq = n, Time = DateTimeOffset.Now, req.Method, Path = path, Query = req.QueryString.Value,
        Headers = req.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()), BodyLength = body.Length
    }, new JsonSerializerOptions { WriteIndented = true }));

    var (status, answer) = Answer(req.Method, path, apiKey, body);
    ctx.Response.StatusCode = status;
    if (answer != null)
    {
        ctx.Response.ContentType = answer.StartsWith('[') || answer.StartsWith('{') ? "application/json" : "text/plain";
        await ctx.Response.WriteAsync(answer);
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} #{n} {req.Method} {path}{req.QueryString} {body.Length}B key={(apiKey.Length > 4 ? "…" + apiKey[^4..] : apiKey)} -> {status}");
});

(int, string?) Answer(string method, string path, string apiKey, byte[] body)
{
    var isApi = path is "/traces/bulk" or "/agent/messages" or "/agent/settings" or "/traces/diagnostics-upload-request";
    var allowedKeys = ReadFile(Path.Combine(dir, "apikeys.txt"))?.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    if (isApi && (apiKey.Length == 0 || (allowedKeys != null && !allowedKeys.Contains(apiKey))))
    {
        return (403, null);
    }

    switch (method, path)
    {
        case ("POST", "/traces/bulk"):
            return body.Length > maxBulkBytes ? (413, null) : (200, null);
        case ("POST", "/agent/messages"):
            lock (messagesLock) return (200, ReadFile(Path.Combine(dir, "messages.json")) ?? "[]");
        case ("PUT", "/agent/messages"):
            var acked = JsonNode.Parse(body)!;
            var id = (acked["Id"] ?? acked["id"])?.GetValue<long>();
            lock (messagesLock)
            {
                var file = Path.Combine(dir, "messages.json");
                if (ReadFile(file) is { } pending)
                {
                    var left = new JsonArray(JsonNode.Parse(pending)!.AsArray()
                        .Where(m => (m!["Id"] ?? m["id"])?.GetValue<long>() != id).Select(m => m!.DeepClone()).ToArray());
                    File.WriteAllText(file, left.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            return (200, Encoding.UTF8.GetString(body));
        case ("POST", "/agent/settings"):
            return (200, ReadFile(Path.Combine(dir, "settings", Sanitise(apiKey) + ".json"))
                ?? ReadFile(Path.Combine(dir, "settings.json"))
                ?? """{"ApplicationSettings":{},"CustomSettings":null}""");
        case ("POST", "/traces/diagnostics-upload-request"):
            var key = JsonNode.Parse(body)?["Key"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
            return (200, JsonSerializer.Serialize(new
            {
                UploadUrl = $"http://127.0.0.1:{port}/uploads/{Uri.EscapeDataString(key)}",
                ApplicationId = applicationIds.GetOrAdd(apiKey, _ => applicationIds.Count + 1)
            }));
        case ("PUT", _) when path.StartsWith("/uploads/"):
            return (200, null);
        case ("GET", "/metadata/instance"):
            return ReadFile(Path.Combine(dir, "azure-metadata.json")) is { } azure ? (200, azure) : (404, null);
        case ("GET", _) when path.StartsWith("/2016-09-02/meta-data/"):
            var local = Path.GetFullPath(Path.Combine(dir, "aws-metadata", path["/2016-09-02/meta-data/".Length..]));
            if (!local.StartsWith(Path.Combine(dir, "aws-metadata"))) return (404, null);
            if (File.Exists(local)) return (200, File.ReadAllText(local));
            if (!Directory.Exists(local)) return (404, null);
            return (200, string.Join('\n', Directory.GetDirectories(local).Select(d => Path.GetFileName(d) + "/")
                .Concat(Directory.GetFiles(local).Select(Path.GetFileName)).Order()));
        default:
            return (404, null);
    }
}

Console.WriteLine($"Elrolix API stand-in on http://127.0.0.1:{port}, folder {dir}");
app.Run();
