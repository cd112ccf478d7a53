using System.Net;
using System.Net.Sockets;

namespace Elrolix.Tests;

/// <summary>
/// Helpers the test classes share: a free loopback port, the sample commands file, a silent logger.
/// </summary>
internal static class TestSupport
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The path of tests/data/sample.commands.hr, found upwards from the test binaries.
    /// </summary>
    public static string SampleCommandsFile()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "data", "sample.commands.hr")))
        {
            dir = dir.Parent!;
        }

        return Path.Combine(dir.FullName, "data", "sample.commands.hr");
    }
}

internal sealed class NullAgentLogger : Mindscape.Elrolix.Agent.Common.Logging.ILogger
{
    public void Log(string message) { }
    public void LogDebug(string message) { }
    public void LogException(Exception exception) { }
}
