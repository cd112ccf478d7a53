/*
 * Runs the rgc command-line tool and checks what it prints. The two tail tests run a tail command
 * in-process on a background thread, send UDP datagrams to it until its output shows the expected
 * text, then call Complete and join the thread. The other tests start rgc.dll as a child process
 * through Rgc, with a chosen environment, and check its exit code and combined output. The session
 * test also runs a local HttpListener as the API and records each request for later asserts. xUnit
 * runs tests that share a collection one at a time.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Elrolix.Tests.Model;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Xunit;

namespace Elrolix.Tests.Cli;

[Collection(ProcessEnvironmentCollection.Name)]
public class RgcTests : IDisposable
{
    /// <summary>
    /// The tail thread writes while the test thread polls Text, so every read and write locks the
    /// builder.
    /// </summary>
    private sealed class Lines : IOutputLogger
    {
        private readonly StringBuilder _text = new();
        public string Text { get { lock (_text) return _text.ToString(); } }
        public void Write(string value) { lock (_text) _text.Append(value); }
        public void WriteLine() => Write("\n");
        public void WriteLine(string value) => Write(value + "\n");
        public void WriteLine(string format, params object[] values) => WriteLine(string.Format(format, values));
        public void WriteException(Exception exception) => WriteLine(exception.ToString());
        public void Dispose() { }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp directory, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rgc-tests").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void AgentTailPrintsTheCommandsItReceivesOverUdpAndEndsOnComplete()
    {
        var output = new Lines();
        var tail = new AgentTailCommand(NetworkTransmissionMode.Udp, false, false, output, new AgentConfiguration(new NameValueCollection()));
        Exception? failure = null;
        // The exception is caught and stored so the test can assert on it after the join; an
        // unhandled exception on a thread would end the test process.
        var thread = new Thread(() =>
        {
            try { tail.Execute(); }
            catch (Exception e) { failure = e; }
        });
        thread.Start();

        var command = new CommandBytes(CommandType.PROFILER_VERSION).Str("5.1.0").Bytes();
        // The datagram is resent every 200 ms, for up to 10 seconds, because the listener may not
        // be bound yet and UDP drops datagrams sent to an unbound port.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !output.Text.Contains("version '5.1.0'") && DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            using var sender = new UdpClient();
            sender.Send(command, new IPEndPoint(IPAddress.Loopback, 2799));
        }
        // Complete makes Execute return, so the join below can succeed within 5 seconds.
        tail.Complete();

        Assert.True(thread.Join(5000));
        Assert.Null(failure);
        Assert.Contains("[26b]: PROFILER_VERSION [7:3] @1000: version '5.1.0'", output.Text);
    }

    [Fact]
    public void ProfilerTailPrintsTheLogDatagramsSentToItsPort()
    {
        var output = new Lines();
        var tail = new ProfilerTailCommand(output, new AgentConfiguration(new NameValueCollection()));
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { tail.Execute(); }
            catch (Exception e) { failure = e; }
        });
        thread.Start();

        for (var deadline = DateTime.UtcNow.AddSeconds(10); !output.Text.Contains("profiler log line") && DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            using var sender = new UdpClient();
            // The datagram ends in a NUL. The assert expects the text followed by a newline, after
            // the sender's address and its ephemeral port, which the pattern matches as \d+.
            sender.Send("profiler log line\0"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, UdpReceiver.LOG_PROFILER_PORT));
        }
        tail.Complete();

        Assert.True(thread.Join(5000));
        Assert.Null(failure);
        Assert.Matches(@"\] 127\.0\.0\.1:\d+: profiler log line\n", output.Text);
    }

    [Fact]
    public void SessionIsRecordedListedUploadedToTheConfiguredApiAndDeleted()
    {
        var port = TestSupport.FreePort();
        var requests = new ConcurrentQueue<(string Method, string Path, string? ApiKey, byte[] Body)>();
        using var api = new HttpListener();
        api.Prefixes.Add($"http://127.0.0.1:{port}/");
        api.Start();
        // This fire-and-forget loop serves every request until the listener is disposed at the end
        // of the test.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await api.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                requests.Enqueue((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["x-apikey"], body.ToArray()));
                // A POST gets a JSON reply whose UploadUrl points back at this listener, so the
                // following PUT is captured too. Other methods get an empty response.
                if (context.Request.HttpMethod == "POST")
                {
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($$"""{"UploadUrl":"http://127.0.0.1:{{port}}/upload","ApplicationId":3}"""));
                }
                context.Response.Close();
            }
        });
        // The temp variables point at _root, so files that rgc writes land in the directory that
        // Dispose deletes.
        var environment = new Dictionary<string, string>
        {
            ["TMPDIR"] = _root, ["TMP"] = _root, ["TEMP"] = _root,
            ["Elrolix_SettingsDirectoryPath"] = Path.Combine(_root, "settings"),
            ["Elrolix_LogDirectoryPath"] = Path.Combine(_root, "logs"),
            ["Elrolix_ApiEndpoint"] = $"http://127.0.0.1:{port}",
            ["Elrolix_DefaultApiKey"] = "test-key"
        };

        // Two runs record two sessions, which the listing then reports.
        Assert.Equal(0, Rgc(environment, "-start-diagnostic", "1").ExitCode);
        Assert.Equal(0, Rgc(environment, "-start-diagnostic", "1").ExitCode);
        Assert.Contains("Found 2 session(s)", Rgc(environment, "-list-diagnostics").Output);

        // After the upload, sent[0] is the POST carrying the configured key in x-apikey, and
        // sent[1] is the PUT whose body is a zip archive.
        var upload = Rgc(environment, "-upload-diagnostic", "1");
        Assert.Equal(0, upload.ExitCode);
        Assert.Contains("Session deleted.", upload.Output);
        var sent = requests.ToArray();
        Assert.Equal(("POST", "/traces/diagnostics-upload-request", "test-key"), (sent[0].Method, sent[0].Path, sent[0].ApiKey));
        Assert.Equal(("PUT", "/upload"), (sent[1].Method, sent[1].Path));
        using (var package = new ZipArchive(new MemoryStream(sent[1].Body)))
        {
            Assert.NotNull(package.GetEntry("configuration.log"));
        }

        // The upload deleted one session; this deletes the other, so the final listing finds none.
        Assert.Contains("Deleted session", Rgc(environment, "-delete-diagnostic").Output);
        Assert.Contains("No diagnostic sessions found.", Rgc(environment, "-list-diagnostics").Output);
    }

    [Fact]
    public void HelpListsTheCommandsAndAnUnknownOptionGivesInvalidParameter()
    {
        var environment = new Dictionary<string, string> { ["Elrolix_SettingsDirectoryPath"] = Path.Combine(_root, "settings") };

        var help = Rgc(environment, "-help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("-upload-diagnostic : " + UploadSessionCommand.Description, help.Output);

        var unknown = Rgc(environment, "-bogus");
        // An unknown option gives exit code 10 and the usage text.
        Assert.Equal(10, unknown.ExitCode);
        Assert.Contains("rgc.exe -agenttail", unknown.Output);
    }

    [Fact]
    public void TestPrintsTheProfilerVariablesAndWhetherTheProfilerIsLoaded()
    {
        // OTHER_SETTING checks that a variable without a profiler-related name is not printed.
        var environment = new Dictionary<string, string>
        {
            ["Elrolix_SettingsDirectoryPath"] = Path.Combine(_root, "settings"),
            ["PROTON_API_KEY"] = "test-key", ["CORECLR_ENABLE_PROFILING"] = "0", ["OTHER_SETTING"] = "not-printed"
        };

        var test = Rgc(environment, "-test");

        Assert.Equal(0, test.ExitCode);
        Assert.Contains("PROTON_API_KEY=test-key\n", test.Output);
        Assert.Contains("CORECLR_ENABLE_PROFILING=0\n", test.Output);
        Assert.DoesNotContain("not-printed", test.Output);
        Assert.Contains("ElrolixProfiler.dll is not loaded", test.Output);
    }

    /// <summary>
    /// Runs rgc.dll from the test output directory through dotnet. ProcessStartInfo.Environment
    /// starts as a copy of this process's environment, and the entries given here are added or
    /// replace values.
    /// </summary>
    private static (int ExitCode, string Output) Rgc(Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "rgc.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        foreach (var (name, value) in environment)
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        // Both streams are read before the wait, so neither pipe can fill up and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // A run that takes more than 30 seconds is killed and fails the test.
        if (!process.WaitForExit(30_000))
        {
            process.Kill();
            Assert.Fail($"rgc {string.Join(' ', args)} did not end");
        }
        // Standard output comes first, then standard error, so asserts find text written to
        // either.
        return (process.ExitCode, output.Result + errors.Result);
    }
}
